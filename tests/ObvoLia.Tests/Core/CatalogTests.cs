using System.Text.Json;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;
using ObvoLia.Stubs;
using Xunit;

namespace ObvoLia.Tests.Core;

// ProRecipe keeps its merge state in statics, shared with the App's catalog job tests.
[Collection("Paths")]
public sealed class CatalogTests : IDisposable
{
    public void Dispose() => ProRecipe.ResetForTests();

    /// <summary>The recipe split-catalog.mjs wrote next to the catalog when the App was built, as the stand-in serves it.</summary>
    private static JsonElement Recipe()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(RecipeService.RecipePath));
        return doc.RootElement.Clone();
    }

    [Fact]
    public void The_embedded_public_catalog_has_probes_but_no_commands_and_the_recipe_fills_every_entry()
    {
        Catalog c = ProRecipe.LoadPublic();
        Assert.True(ProRecipe.IsPublic(c));
        Assert.All(c.Tweaks, t =>
        {
            Assert.NotEmpty(t.Detect);
            Assert.Empty(t.Apply);
            Assert.Null(t.Revert);
            Assert.True(ProRecipe.Missing(c, t));
        });
        Assert.All(c.Repairs, r => Assert.Empty(r.Fix));
        Assert.Subset(c.Tweaks.Select(t => t.Section).ToHashSet(),
            new HashSet<string> { "system", "gpu", "network", "mouse_keyboard", "debloat", "highrisk" });
        Assert.NotEmpty(ToolDef.FromCatalog(c));
        Assert.NotEmpty(BenchDef.FromCatalog(c));
        Assert.False(c.Extra!.ContainsKey("nvidia"));

        Assert.Equal(c.Tweaks.Count, ProRecipe.Merge(c, Recipe()));
        Assert.All(c.Tweaks, t => Assert.False(ProRecipe.Missing(c, t)));
        Assert.All(c.Repairs, r => Assert.False(ProRecipe.Missing(c, r)));
        // The recipe carries the NVIDIA base profile as a .nip the profile job reads.
        Assert.Equal("1", NvidiaProfile.OursFrom(ProRecipe.NvidiaBaseNip!)["274197361"]);
        // Every action the recipe holds has an executor registered for its type.
        string[] executors = ["reg", "regdelete", "cmd", "powerplan", "nagle", "pnppower", "timersvc", "ini", "fixpriorities"];
        Assert.All(c.Tweaks.SelectMany(t => t.Apply.Concat(t.Revert ?? [])).Concat(c.Repairs.SelectMany(r => r.Fix)),
            a => Assert.Contains(a.Type, executors));
        // A High Risk tweak's protected tasks are tasks its own actions touch.
        var high = c.Tweaks.Single(t => RealEngineAdapter.ProtectedGroups(t).Count > 0);
        Assert.True(RealEngineAdapter.RequiresRiskAck(high));
        Assert.True(RealEngineAdapter.Effective(high, null).Apply.Count < high.Apply.Count);
    }
}
