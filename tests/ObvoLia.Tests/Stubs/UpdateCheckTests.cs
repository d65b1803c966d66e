/*
 * Checks Updater against Stand. CheckAsync returns null when the published version equals
 * UpdateService.Version, and returns a release with its size when the published version is newer.
 * DownloadAsync first compares the file's SHA-256 with the published hash, then requires a
 * signature. UpdateService.Installer names the file that is served, so rewriting it changes what
 * gets downloaded.
 */
using System.Security.Cryptography;
using ObvoLia.App.Services;
using ObvoLia.Stubs;
using Xunit;

namespace ObvoLia.Tests.Stubs;

[Collection("Paths")]
public class UpdateCheckTests
{
    [Fact]
    public async Task A_newer_release_is_offered_an_equal_one_not_and_the_download_needs_the_hash_then_the_signer()
    {
        using var tmp = new TempDir();
        Updater.Api = Stand.Url;
        UpdateService.Installer = tmp.File("setup.exe");
        try
        {
            File.WriteAllBytes(UpdateService.Installer, RandomNumberGenerator.GetBytes(1000));
            // When the reported version equals the current one, no update is offered.
            UpdateService.Version = Updater.Current.ToString();
            Assert.Null(await Updater.CheckAsync());

            UpdateService.Version = $"{Updater.Current.Major + 1}.0.0";
            var r = await Updater.CheckAsync();
            Assert.NotNull(r);
            Assert.Equal(1000, r.Size);

            // The file served no longer matches what was published.
            File.WriteAllBytes(UpdateService.Installer, RandomNumberGenerator.GetBytes(1000));
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(r));
            Assert.Contains("SHA-256", ex.Message);

            // It matches, but nobody signed it.
            r = await Updater.CheckAsync();
            ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(r!));
            Assert.Contains("not signed", ex.Message);
            // A rejected download leaves no installer in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ObvoLia-Setup-" + r!.Version + ".exe")));
        }
        finally { UpdateService.Installer = null; UpdateService.Version = null; }
    }
}
