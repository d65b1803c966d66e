using System.IO;
using System.Text.Json;

namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// Boost's records (one JSON record per line), kept in ProgramData apart from the app's, at Path(): boost/sessions.jsonl.
/// Only the latest 200 are kept.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// One lock serializes reads and whole-file rewrites within this process, and holds across each
    /// read-then-rewrite; other processes writing the same file are not coordinated.
    /// </summary>
    private static readonly object Gate = new();

    // Tests throw their records away, so the store can be scoped to keep them out of the real records.
    public static string? PathOverride { get; set; } = Environment.GetEnvironmentVariable("BOOST_SESSIONS_FILE");

    public static string FilePath => PathOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObvoLia", "boost", "sessions.jsonl");

    /// <summary>
    /// Returns an empty list when the file is missing, and skips lines that fail to parse, so a
    /// single bad line never loses the rest.
    /// </summary>
    public static IReadOnlyList<SessionRecord> Load()
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return [];
            var list = new List<SessionRecord>();
            foreach (var line in File.ReadAllLines(FilePath))
            {
                try
                {
                    var r = JsonSerializer.Deserialize(line, BoostJson.Default.SessionRecord);
                    if (r != null) list.Add(r);
                }
                catch { /* a damaged line is dropped */ }
            }
            return list;
        }
    }

    /// <summary>
    /// Removes any older record with the same Id before adding this one, so re-appending replaces
    /// the record and moves it to the end.
    /// </summary>
    public static void Append(SessionRecord r) { lock (Gate) Save(Load().Where(x => x.Id != r.Id).Append(r)); }

    /// <summary>
    /// Replaces only an existing record; if no record has this Id, the file is rewritten unchanged.
    /// </summary>
    public static void Update(SessionRecord r) { lock (Gate) Save(Load().Select(x => x.Id == r.Id ? r : x)); }

    private static void Save(IEnumerable<SessionRecord> all)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // TakeLast keeps the newest 200 by file order, and older lines are dropped on every
            // save.
            File.WriteAllLines(FilePath, all.TakeLast(200).Select(x => JsonSerializer.Serialize(x, BoostJson.Default.SessionRecord)));
        }
    }
}

/// <summary>For tests only: swaps in an empty record file, and Dispose puts the real one back.</summary>
public sealed class SessionStoreScope : IDisposable
{
    private readonly string? _old;
    /// <summary>
    /// Deletes the file at the new path so each scope starts with no records; a failed delete is
    /// ignored.
    /// </summary>
    public SessionStoreScope(string path) { _old = SessionStore.PathOverride; SessionStore.PathOverride = path; try { File.Delete(path); } catch { } }
    public void Dispose() => SessionStore.PathOverride = _old;
}
