using System.Text;
using System.Text.Json;
using ObvoLia.Core.Models;

namespace ObvoLia.Core;

/// <summary>
/// The append-only journal (one JSON entry per line). Every write is recorded with its prior
/// state before it happens; a revert is a new line pointing at the write through revertOf, so the
/// live writes are the ones nothing points at. Several instances may share one file.
/// </summary>
public sealed class Journal
{
    private readonly string _path;
    private readonly Action<string>? _log;

    /// <summary><paramref name="log"/> hears about lines that cannot be read (a write torn by a crash).</summary>
    public Journal(string path, Action<string>? log = null)
    {
        _path = path;
        _log = log;
    }

    /// <summary>Stamps the entry with a fresh id and time, then appends it as one line.</summary>
    public JournalEntry Append(JournalEntry e)
    {
        e.Id = Guid.NewGuid().ToString("N");
        e.Ts = DateTimeOffset.Now.ToString("o");
        byte[] line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(e, CatalogLoader.Options) + "\n");
        // One write call per line, in append mode and shared with the other instances, so lines of
        // two writers never interleave.
        using var s = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        s.Write(line);
        return e;
    }

    /// <summary>Journals the write first, then runs it; a write that throws is closed out by an
    /// abort line and the exception goes on to the caller.</summary>
    public void WriteThrough(JournalEntry entry, Action write)
    {
        Append(entry);
        try { write(); }
        catch
        {
            Abort(entry);
            throw;
        }
    }

    /// <summary>Closes out a write that never took effect.</summary>
    public void Abort(JournalEntry w) => Append(new JournalEntry
    {
        Kind = "revert", Action = "aborted", RevertOf = w.Id, TweakId = w.TweakId,
    });

    /// <summary>Records that a write was undone; the caller runs the undo first.</summary>
    public void MarkReverted(JournalEntry w) => Append(new JournalEntry
    {
        Kind = "revert", RevertOf = w.Id, TweakId = w.TweakId,
    });

    /// <summary>Every entry, oldest first. An empty list when there is no journal yet.</summary>
    public IReadOnlyList<JournalEntry> ReadAll()
    {
        List<JournalEntry> all = new();
        if (!File.Exists(_path)) return all;
        using var s = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var r = new StreamReader(s, Encoding.UTF8);
        int n = 0;
        while (r.ReadLine() is { } line)
        {
            n++;
            if (line.Trim().Length == 0) continue;
            JsonElement raw;
            try { raw = JsonSerializer.Deserialize<JsonElement>(line); }
            catch (JsonException)
            {
                _log?.Invoke($"journal line {n} unreadable, skipped");
                continue;
            }
            // Entries of the older format carry no id, so no revert can point at them.
            if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty("id", out _))
                throw new LegacyJournalException(_path, n);
            all.Add(raw.Deserialize<JournalEntry>(CatalogLoader.Options)!);
        }
        return all;
    }

    /// <summary>Writes that no revert points at, newest first.</summary>
    public IReadOnlyList<JournalEntry> GetLiveWrites()
    {
        IReadOnlyList<JournalEntry> all = ReadAll();
        HashSet<string> closed = all.Where(e => e.Kind == "revert" && e.RevertOf is not null)
            .Select(e => e.RevertOf!).ToHashSet();
        return all.Where(e => e.Kind == "write" && !closed.Contains(e.Id)).Reverse().ToList();
    }
}

/// <summary>The journal was written by an older build whose entries have no ids.</summary>
public sealed class LegacyJournalException : Exception
{
    public LegacyJournalException(string path, int line)
        : base($"{path} line {line} is in the legacy journal format (no entry id)") { }
}
