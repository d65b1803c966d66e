using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Cloud;

namespace ObvoLia.Tests;

/// <summary>A temp folder for one test; with root, also the Paths data root. Disposing it deletes the folder and
/// points every file setting the tests redirect (Paths, Account, Proof, AppSettings, NetBenchHistory, ProRecipe)
/// back at its default.</summary>
sealed class TempDir : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("obvolia").FullName;

    public TempDir(bool root = false)
    {
        if (root) Paths.PathOverride = Dir;
    }

    public string File(string name) => Path.Combine(Dir, name);

    public void Dispose()
    {
        Paths.PathOverride = null;
        Account.PathOverride = null;
        Proof.PathOverride = null;
        AppSettings.PathOverride = null!;
        NetBenchHistory.PathOverride = null;
        ProRecipe.PathOverride = null;
        Directory.Delete(Dir, true);
    }
}
