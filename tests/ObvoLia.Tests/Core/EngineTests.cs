/*
 * Drives Engine end to end against a real Journal kept in a per-test temp directory. Every catalog
 * action is a shell command that exits with a chosen code. Each test builds a Catalog and runs
 * Apply or Fix with a Prompt. It then reads the outcome back from the journal and from the log
 * callback.
 */
using ObvoLia.Core;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.Core;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory and
    /// its own journal file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obvolia-engine").FullName;
    private readonly Journal _journal;

    public EngineTests() => _journal = new Journal(Path.Combine(_dir, "journal.jsonl"));

    /// <summary>
    /// The recursive delete removes the journal together with the directory.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The action runs sh, so these tests need a POSIX shell on the path.
    /// </summary>
    private static ActionSpec Exit(int code) => new() { Type = "cmd", Exe = "sh", Args = $"-c \"exit {code}\"" };

    private static Tweak Tweak(string id, string? confirm = null) =>
        new() { Id = id, Name = "Tweak " + id, Section = "system", Tier = "competitive", Confirm = confirm, Apply = [Exit(3)] };

    [Fact]
    public void Apply_runs_each_action_through_its_executor_and_journals_the_exit_code_and_result()
    {
        var log = new List<string>();
        var catalog = new Catalog { Tweaks = [Tweak("t1"), Tweak("t2")] };
        // Only "t2" is named, so exactly one write is journaled even though t1 is also in the
        // catalog.
        new Engine(catalog, _journal, log.Add).Apply("manual", ["t2"], new Prompt(true));

        var write = Assert.Single(_journal.GetLiveWrites());
        Assert.Equal(("t2", "cmd", "sh", 3), (write.TweakId, write.Action, write.Exe, write.Code));
        var result = _journal.ReadAll()[^1];
        Assert.Equal(("applyResult", "t2", true), (result.Kind, result.TweakId, result.Verified));
        Assert.Contains(log, l => l.Contains("exit 3"));
    }

    [Fact]
    public void A_declined_confirm_skips_the_tweak_and_fix_journals_under_the_repair_key()
    {
        var prompt = new Prompt(false);
        var catalog = new Catalog
        {
            Tweaks = [Tweak("asks", confirm: "Removes the Xbox app.")],
            Repairs = [new RepairDef { Id = "r1", Name = "R", Fix = [Exit(0)] }],
        };
        var engine = new Engine(catalog, _journal, _ => { });

        // Even with no Ids passed, the prompt is asked about the tweak that has a Confirm text. It
        // answers false, so nothing reaches the journal.
        engine.Apply("manual", [], prompt);
        Assert.Equal([("Tweak asks", "Removes the Xbox app.")], prompt.Asked);
        Assert.Empty(_journal.ReadAll());

        engine.Fix(prompt);
        // A repair's writes are journaled with "repair:" plus the repair Id as their TweakId.
        Assert.Equal("repair:r1", Assert.Single(_journal.GetLiveWrites()).TweakId);
    }
}
