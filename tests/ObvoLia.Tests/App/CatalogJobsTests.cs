/*
 * Runs RealEngineAdapter's jobs end to end: apply, revert, revert all, toolbox runs and the
 * public-catalog refusal. Each test builds a small Catalog in memory whose actions are sh commands
 * that create or delete flag files in the temp root. It then checks three things against each
 * other: the files on disk, the journal at Paths.Journal and the state the scan reports. Tests
 * share the process-wide Paths root, so they run in the Paths collection and clean up in Dispose.
 */
using System.Text.Json;
using ObvoLia.App.Services;
using ObvoLia.App.ViewModels;
using ObvoLia.Core;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.App;

// The catalog jobs of the tweaks, toolbox and journal pages, through RealEngineAdapter with a journal
// under a temp Paths root. Their actions are cmd actions that run on this machine (sh).
[Collection("Paths")]
public sealed class CatalogJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp root and
    /// therefore its own empty journal.
    /// </summary>
    private readonly TempDir _tmp = new(root: true);

    /// <summary>
    /// ProRecipe state is process-wide, so it is reset before the temp root goes, so that no test's
    /// recipe state reaches the next one.
    /// </summary>
    public void Dispose()
    {
        ProRecipe.ResetForTests();
        _tmp.Dispose();
    }

    /// <summary>
    /// The script is wrapped in double quotes after -c, so a script here must not contain a double
    /// quote itself; for example, Sh("rm X.flag") gives Args -c "rm X.flag".
    /// </summary>
    private static ActionSpec Sh(string script) => new() { Type = "cmd", Exe = "sh", Args = "-c \"" + script + "\"" };

    // A tweak that creates a file, with its explicit undo; no detect probe, so verify reads applied.
    private Tweak FileTweak(string id, bool removal = false) => new()
    {
        Id = id, Name = id, Section = "system", Tier = "competitive", RevertMode = "explicit",
        Apply = [Sh("touch " + Flag(id))], Revert = [Sh("rm " + Flag(id))],
        Extra = removal ? new() { ["removal"] = JsonSerializer.SerializeToElement(true) } : null,
    };

    /// <summary>
    /// Each tweak id maps to its own file, so a tweak's applied state on disk is a File.Exists
    /// check.
    /// </summary>
    private string Flag(string id) => _tmp.File(id + ".flag");

    private static Catalog With(params Tweak[] tweaks) => new() { Tweaks = [.. tweaks] };

    [Fact]
    public async Task Apply_then_revert_one_tweak_is_journaled_and_seen_by_the_scan()
    {
        // Before any apply the journal is empty, which is what makes the removal read n/a.
        var real = new RealEngineAdapter(new Prompt(true));
        var t = FileTweak("t_remove", removal: true);
        var catalog = With(t);
        // A removal the journal owns no write for is not ours to revert: the card reads n/a.
        Assert.Equal(UiTweakState.NotApplicable, (await real.ScanAsync(catalog)).States[t.Id]);

        var applied = await real.ApplyAsync(catalog, t);
        Assert.True(applied.Success, applied.Message);
        Assert.True(File.Exists(Flag(t.Id)));
        // One apply of a one-action tweak yields exactly one live write, keyed by the tweak id
        // with the cmd exit code 0.
        var write = Assert.Single(new Journal(Paths.Journal).GetLiveWrites());
        Assert.Equal(("write", "cmd", t.Id, (int?)0), (write.Kind, write.Action, write.TweakId, write.Code));
        Assert.Equal(UiTweakState.Applied, (await real.ScanAsync(catalog)).States[t.Id]);

        // Revert runs the tweak's explicit Revert action, rm of the same flag file.
        var reverted = await real.RevertAsync(catalog, t);
        Assert.True(reverted.Success, reverted.Message);
        Assert.False(File.Exists(Flag(t.Id)));
        // Revert appends an entry whose RevertOf is the write's Id, and logs an applyResult for
        // the tweak with Verified true; GetLiveWrites then returns nothing.
        var all = new Journal(Paths.Journal).ReadAll();
        Assert.Contains(all, e => e.Kind == "revert" && e.RevertOf == write.Id);
        Assert.Contains(all, e => e.Kind == "applyResult" && e.TweakId == t.Id && e.Verified == true);
        Assert.Empty(new Journal(Paths.Journal).GetLiveWrites());
        Assert.Equal(UiTweakState.NotApplicable, (await real.ScanAsync(catalog)).States[t.Id]);
        // Nothing live any more: a second revert refuses.
        Assert.False((await real.RevertAsync(catalog, t)).Success);
    }

    [Fact]
    public async Task Revert_all_plans_one_card_per_owner_and_leaves_no_live_write()
    {
        var catalog = With(FileTweak("t_a"), FileTweak("t_remove", removal: true));
        // Each entry gets a fresh Guid as its Id, so the two t_a writes below stay distinct
        // entries.
        JournalEntry W(string key, string exe = "sh", string? args = null) =>
            new() { Id = Guid.NewGuid().ToString("N"), Kind = "write", TweakId = key, Action = "cmd", Exe = exe, Args = args };
        var task = W(@"startup:task:\X:Y", "schtasks.exe", "/Change /TN \"\\X\\Y\" /Disable");
        var live = new[] { W("t_a"), W("t_remove"), task, W("tool:netreset", "netsh.exe", "winsock reset"), W("t_a") };

        // Writes are grouped by owner key in the order each key first appears, so t_a counts 2
        // writes. For this input the kinds come out as a catalog tweak, a catalog removal, a
        // replayable task toggle and a one-way tool write.
        var plan = RealEngineAdapter.PlanRevertAll(live, catalog);
        Assert.Equal(new[]
        {
            ("t_a", RealEngineAdapter.RevertKind.Tweak, 2), ("t_remove", RealEngineAdapter.RevertKind.Removal, 1),
            (@"startup:task:\X:Y", RealEngineAdapter.RevertKind.Replay, 1), ("tool:netreset", RealEngineAdapter.RevertKind.OneWay, 1),
        }, plan.Select(g => (g.Key, g.Kind, g.Writes)));
        // The replay of a task toggle is the same command with the trailing switch swapped.
        Assert.Equal("/Change /TN \"\\X\\Y\" /Enable", RealEngineAdapter.InverseArgs(task));
        // Here /F follows /Disable, so the trailing switch is not the one to swap, and no inverse
        // comes back.
        Assert.Null(RealEngineAdapter.InverseArgs(W("t", "schtasks.exe", "/Change /TN \"X\" /Disable /F")));
        // Task-named undo commands are narrowed to the tasks the live writes touched.
        List<ActionSpec> reverts = [new() { Type = "cmd", Exe = "schtasks.exe", Args = "/Change /TN \"\\A\" /Enable" },
                                    new() { Type = "cmd", Exe = "schtasks.exe", Args = "/Change /TN \"\\B\" /Enable" }];
        // Only the \A undo survives because the one live write names task \A; the \B undo is
        // dropped.
        Assert.Equal("/Change /TN \"\\A\" /Enable",
            Assert.Single(RealEngineAdapter.RevertsFor(reverts, [W("x", "schtasks.exe", "/Change /TN \"\\A\" /Disable")])).Args);

        var real = new RealEngineAdapter(new Prompt(true));
        var two = With(FileTweak("t_a"), FileTweak("t_b"));
        foreach (var t in two.Tweaks) Assert.True((await real.ApplyAsync(two, t)).Success);
        Assert.Equal(2, new Journal(Paths.Journal).GetLiveWrites().Count);
        // With two tweaks applied there are two live writes, and the summary counts both as
        // restored.
        var r = await real.RevertAllAsync(two);
        Assert.True(r.Success, r.Message);
        Assert.Equal("Revert all: 2 restored", r.Message);
        Assert.Empty(new Journal(Paths.Journal).GetLiveWrites());
        Assert.False(File.Exists(Flag("t_a")) || File.Exists(Flag("t_b")));
    }

    [Fact]
    public async Task Toolbox_tools_come_from_the_catalog_run_journaled_and_count_no_restorable_command()
    {
        // The $$ raw string makes {{...}} the interpolation, so Flag("tool") is inserted while
        // single braces stay literal JSON.
        var catalog = JsonSerializer.Deserialize<Catalog>($$"""
            {"tools": [
              {"id": "touch", "name": "Touch", "desc": "makes a file", "actions": [{"type": "cmd", "exe": "sh", "args": "-c \"touch {{Flag("tool")}}\""}]},
              {"id": "later", "name": "Later", "pending": "coming soon"},
              {"id": "fails", "name": "Fails", "actions": [{"type": "cmd", "exe": "sh", "args": "-c \"exit 3\""}]}]}
            """, CatalogLoader.Options)!;
        // Tools keep catalog order, including the pending one that has no actions.
        var tools = ToolDef.FromCatalog(catalog);
        Assert.Equal(["touch", "later", "fails"], tools.Select(t => t.Id));
        var real = new RealEngineAdapter(new Prompt(true));

        var ran = await real.RunToolAsync(tools[0]);
        Assert.True(ran.Success, ran.Message);
        Assert.True(File.Exists(Flag("tool")));
        var w = Assert.Single(new Journal(Paths.Journal).GetLiveWrites());
        // Tool writes are journaled under "tool:" plus the tool id.
        Assert.Equal(("tool:touch", "cmd", (int?)0), (w.TweakId, w.Action, w.Code));
        // A command has no prior state: nothing for Revert to restore.
        Assert.False(tools[0].Restorable);
        Assert.Equal(0, real.RestorableToolWrites(tools[0]));
        Assert.False((await real.RevertToolAsync(tools[0])).Success);

        // A pending tool reports its id and pending text instead of running.
        Assert.Equal("later: pending · coming soon", (await real.RunToolAsync(tools[1])).Message);
        // A nonzero exit counts as a warning and fails the run; the message names the tool, the
        // exe and the exit code.
        var failed = await real.RunToolAsync(tools[2]);
        Assert.False(failed.Success);
        Assert.Equal("Fails: finished with 1 warning(s) · sh exit 3", failed.Message);
        // Live writes go from one to two across the pending and failing runs.
        Assert.Equal(2, new Journal(Paths.Journal).GetLiveWrites().Count);
        // The shipped catalog has a tool that Revert can restore.
        Assert.Contains(ToolDef.FromCatalog(ProRecipe.LoadPublic()), t => t.Restorable);
    }

    [Fact]
    public async Task A_public_catalog_refuses_apply_without_the_recipe_and_writes_nothing()
    {
        // Reset first so that no recipe from an earlier test is loaded.
        ProRecipe.ResetForTests();
        var t = new Tweak { Id = "t_pub", Name = "t_pub", Section = "system", Tier = "competitive" };
        var catalog = With(t);
        catalog.Extra = new() { ["public"] = JsonSerializer.SerializeToElement(true) };
        var real = new RealEngineAdapter(new Prompt(true));

        // Both the single apply and the competitive apply are refused with the same recipe
        // message.
        var refused = await real.ApplyAsync(catalog, t);
        Assert.False(refused.Success);
        Assert.Contains("the Pro recipe has not downloaded", refused.Message);
        Assert.Contains("the Pro recipe has not downloaded", (await real.ApplyCompetitiveAsync(catalog)).Message);
        // An empty journal shows the refusal comes before any write.
        Assert.Empty(new Journal(Paths.Journal).ReadAll());
    }

    [Fact]
    public void Catalog_sections_show_under_the_shell_names()
    {
        // The catalog's mouse_keyboard section is the shell's "input" filter, labelled for the section bar.
        Assert.Equal("input", TweakVm.UiSection("mouse_keyboard"));
        // The catalog section id is first mapped to the shell filter, and the filter is what gets
        // the label.
        Assert.Equal("Mouse and keyboard", MainVm.SectionLabel(TweakVm.UiSection("mouse_keyboard")));
        // highrisk comes back unchanged as its own label.
        Assert.Equal("highrisk", MainVm.SectionLabel("highrisk"));
    }
}
