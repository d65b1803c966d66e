using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Executors;
using Xunit;

namespace ObvoLia.Tests.App;

// The Cynovel page's config card: its keys journaled under CynovelConfig.JournalKey, reverted through
// RealEngineAdapter, with the journal and backups under a temp Paths root.
[Collection("Paths")]
public sealed class CynovelConfigTests : IDisposable
{
    private readonly TempDir _tmp = new(root: true);

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public async Task Apply_writes_each_missing_key_journaled_and_revert_puts_the_file_back()
    {
        const string before = "[/Script/FortniteGame.FortGameUserSettings]\nbUseVSync=True\nbMotionBlur=False\n\n[ScalabilityGroups]\nsg.ShadowQuality=3\n";
        string ini = _tmp.File("GameUserSettings.ini");
        File.WriteAllText(ini, before);
        var real = new RealEngineAdapter(new Prompt(false));
        Assert.False(CynovelConfig.IsApplied(ini));

        // bMotionBlur already holds its value: seven of the eight keys are written.
        var (keys, backup) = CynovelConfig.Apply(new Journal(Paths.Journal), ini);
        Assert.Equal(7, keys);
        Assert.True(CynovelConfig.IsApplied(ini));
        Assert.Equal(before, File.ReadAllText(backup));
        Assert.Equal(7, real.LiveWritesWithPrefix(CynovelConfig.JournalKey));

        var reverted = await real.RevertCynovelAsync();
        Assert.True(reverted.Success, reverted.Message);
        Assert.Equal(before, File.ReadAllText(ini).ReplaceLineEndings("\n"));
        Assert.Equal(0, real.LiveWritesWithPrefix(CynovelConfig.JournalKey));
    }
}
