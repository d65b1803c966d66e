/*
 * Exercises Journal's JSON-lines file. WriteThrough records an entry before running its action
 * and, if the action throws, appends a revert whose Action is "aborted". MarkReverted appends a
 * revert that points at the original Id. GetLiveWrites returns the write entries that have not
 * been reverted, newest first. Opening a second Journal on the same path shows that this state
 * lives in the file, not in the instance. The last test covers a partial trailing line and a file
 * in an older shape.
 */
using ObvoLia.Core;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.Core;

public sealed class JournalTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obvolia-journal").FullName;
    /// <summary>
    /// This is a property rather than a field because a C# field initializer cannot read the
    /// instance field _dir.
    /// </summary>
    private string File_ => Path.Combine(_dir, "journal.jsonl");

    public void Dispose() => Directory.Delete(_dir, true);

    private static JournalEntry Write(string tweak) => new() { Kind = "write", TweakId = tweak, Action = "reg" };

    [Fact]
    public void A_write_through_is_journaled_before_it_runs_and_a_failing_one_is_aborted_and_rethrown()
    {
        var j = new Journal(File_);
        var ok = Write("a");
        int linesWhenWriting = -1;
        // The callback counts the lines on disk while the action runs, so a count of 1 proves the
        // entry was written before the action.
        j.WriteThrough(ok, () => linesWhenWriting = File.ReadAllLines(File_).Length);
        Assert.Equal(1, linesWhenWriting);
        // WriteThrough assigns an Id to the entry object it was given.
        Assert.NotEmpty(ok.Id);

        var bad = Write("b");
        // The action's own exception reaches the caller after the abort has been journaled.
        Assert.Throws<InvalidOperationException>(() => j.WriteThrough(bad, () => throw new InvalidOperationException("denied")));

        // A second instance on the same file sees both writes and the abort.
        var all = new Journal(File_).ReadAll();
        Assert.Equal(["write", "write", "revert"], all.Select(e => e.Kind));
        Assert.Equal(("aborted", bad.Id, "b"), (all[2].Action, all[2].RevertOf, all[2].TweakId));
        // The aborted write is not counted as live.
        Assert.Equal([ok.Id], j.GetLiveWrites().Select(w => w.Id));
    }

    [Fact]
    public void Live_writes_are_newest_first_and_a_reverted_write_leaves_them()
    {
        var j = new Journal(File_);
        var first = j.Append(Write("first"));
        var second = j.Append(Write("second"));
        // A "note" entry is ignored by GetLiveWrites even though it shares a TweakId with a write.
        j.Append(new JournalEntry { Kind = "note", TweakId = "second", Action = "riskAck" });
        var third = j.Append(Write("third"));
        Assert.Equal(["third", "second", "first"], j.GetLiveWrites().Select(w => w.TweakId));

        // The revert carries the TweakId of the write it reverts, as the next assertion checks.
        j.MarkReverted(second);
        Assert.Equal([third.Id, first.Id], j.GetLiveWrites().Select(w => w.Id));
        var revert = j.ReadAll()[^1];
        Assert.Equal(("revert", second.Id, "second"), (revert.Kind, revert.RevertOf, revert.TweakId));
    }

    [Fact]
    public void A_legacy_journal_throws_and_a_torn_last_line_is_skipped_and_reported()
    {
        var logged = new List<string>();
        var j = new Journal(File_, logged.Add);
        j.Append(Write("a"));
        // Appends a JSON object cut off partway through a key, which is what an interrupted append
        // leaves behind.
        File.AppendAllText(File_, "{\"kind\":\"write\",\"tweakId\":\"b\",\"act");
        Assert.Single(j.GetLiveWrites());
        // The logger passed to the constructor receives exactly one message, for the skipped line.
        Assert.Single(logged);

        // Replaces the file with one complete line in an older shape. Reading it throws instead of
        // skipping the line.
        File.WriteAllText(File_, "{\"kind\":\"write\",\"tweakId\":\"old\",\"action\":\"reg\"}\n");
        Assert.Throws<LegacyJournalException>(() => j.GetLiveWrites());
    }
}
