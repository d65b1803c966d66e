/*
 * Builds the catalog in two layers. LoadPublic reads the gzip-compressed JSON catalog embedded in
 * the assembly, whose entries lack their action lists. Merge then fills those lists from a recipe
 * document, which comes either from a per-user encrypted cache file (MergeCached) or from an HTTP
 * POST that also rewrites that cache (FetchAsync). Merged ids live in static sets shared by every
 * catalog, so Missing reports which entries of a public catalog still have no actions until
 * ResetForTests clears them.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

public static class ProRecipe
{
    /// <summary>
    /// Both Protect and Unprotect receive these bytes; changing them makes any existing cache
    /// undecryptable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObvoLia.Recipe.v1");
    /// <summary>
    /// Ids merged so far, across every call and catalog instance; re-merging the same recipe adds
    /// nothing.
    /// </summary>
    static readonly HashSet<string> MergedTweaks = new(), MergedRepairs = new();
    /// <summary>
    /// One client serves every fetch; a request over 30 seconds throws, and FetchAsync returns that
    /// exception's message.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>The recipe service. RECIPE_URL points it elsewhere, such as the stand-in in stubs/.</summary>
    public static string Url { get; set; } = Environment.GetEnvironmentVariable("RECIPE_URL") ?? "https://api.recipes.example/app/recipe";
    public static bool Loaded { get; private set; }
    public static event Action? Merged;

    /// <summary>Tests redirect the cache path so a real cached recipe can
    /// never leak into parity runs.</summary>
    public static string? PathOverride { get; set; }
    static string FilePath => PathOverride ?? Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "ObvoLia", "recipe.dat");

    /// <summary>The visible catalog shipped in the app. Every tweak and repair is
    /// here with its exact name, description, badges and warning; only its
    /// commands/values are absent. The Pro recipe merges them over this at
    /// load or run time.</summary>
    public static Catalog LoadPublic()
    {
        using var stream = typeof(ProRecipe).Assembly
            .GetManifestResourceStream("ObvoLia.catalog-public.json.gz")
            ?? throw new InvalidDataException("public catalog resource missing: run node scripts/split-catalog.mjs");
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        var c = JsonSerializer.Deserialize<Catalog>(gz, CatalogLoader.Options)
            ?? throw new InvalidDataException("catalog deserialized to null");
        // Schema versions up to 1 are accepted; anything newer throws before the catalog is
        // returned.
        if (c.SchemaVersion > 1)
            throw new NotSupportedException($"Catalog schemaVersion {c.SchemaVersion} is newer than this engine understands. Update the app.");
        // Merge looks tweaks up by id, so repeated ids are rejected here, each named once.
        var dupIds = c.Tweaks.GroupBy(t => t.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (dupIds.Count > 0)
            throw new InvalidDataException("duplicate tweak ids: " + string.Join(", ", dupIds));
        return c;
    }

    /// <summary>
    /// A catalog is public only when its Extra map has a "public" key; for any other catalog both
    /// Missing overloads return false.
    /// </summary>
    public static bool IsPublic(Catalog c) => c.Extra != null && c.Extra.ContainsKey("public");
    public static bool Missing(Catalog c, Tweak t) => IsPublic(c) && !MergedTweaks.Contains(t.Id);
    public static bool Missing(Catalog c, RepairDef r) => IsPublic(c) && !MergedRepairs.Contains(r.Id);

    public static int Merge(Catalog c, JsonElement recipe)
    {
        int n = 0;
        if (recipe.TryGetProperty("tweaks", out var ts))
            foreach (var t in c.Tweaks)
                if (ts.TryGetProperty(t.Id, out var det))
                {
                    // A tweak's recipe entry must carry apply, since GetProperty throws without
                    // it; revert is optional and becomes null when absent.
                    t.Apply = JsonSerializer.Deserialize<List<ActionSpec>>(det.GetProperty("apply"), CatalogLoader.Options) ?? new();
                    t.Revert = det.TryGetProperty("revert", out var rv)
                        ? JsonSerializer.Deserialize<List<ActionSpec>>(rv, CatalogLoader.Options) : null;
                    MergedTweaks.Add(t.Id);
                    n++;
                }
        if (recipe.TryGetProperty("repairs", out var rs))
            foreach (var r in c.Repairs)
                if (rs.TryGetProperty(r.Id, out var det))
                {
                    // Repairs are marked merged but not counted: the returned total counts tweaks
                    // only.
                    r.Fix = JsonSerializer.Deserialize<List<ActionSpec>>(det.GetProperty("fix"), CatalogLoader.Options) ?? new();
                    MergedRepairs.Add(r.Id);
                }
        // The profile is replaced only by a non-empty base64 string; otherwise the previous value
        // stays.
        if (recipe.TryGetProperty("nvidia", out var nv)
            && nv.TryGetProperty("baseProfileNip", out var nipB64)
            && nipB64.GetString() is { Length: >0 } b)
            NvidiaBaseNip = Convert.FromBase64String(b);
        // Set after any completed merge, even one that matched no ids.
        Loaded = true;
        return n;
    }
    public static byte[]? NvidiaBaseNip { get; private set; }

    public static bool MergeCached(Catalog c)
    {
        try
        {
            // CurrentUser scope ties the cache to this Windows user. A missing, foreign or damaged
            // file, or invalid JSON, ends in the catch with false.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            using var doc = JsonDocument.Parse(bytes);
            Merge(c, doc.RootElement);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Fetches (or refreshes) the cached recipe and merges it into the
    /// catalog; returns null on success, otherwise why it failed.</summary>
    public static async Task<string?> FetchAsync(Catalog c, string session, string device)
    {
        try
        {
            var res = await Http.PostAsJsonAsync(Url,
                new { session, device });
            if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return "not Pro on this PC";
            res.EnsureSuccessStatusCode();
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // Parsing before writing means a body that is not valid JSON throws here and never
            // replaces the cache.
            using var doc = JsonDocument.Parse(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
            Merge(c, doc.RootElement);
            // Only a fetch raises Merged; MergeCached merges silently.
            Merged?.Invoke();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public static void ResetForTests()
    {
        Loaded = false;
        MergedTweaks.Clear();
        MergedRepairs.Clear();
    }
}
