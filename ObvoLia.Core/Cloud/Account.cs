using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObvoLia.Core.Cloud;

/// <summary>
/// The client of the account service: Discord sign-in through the browser, then who is signed in and
/// whether the service grants Pro on this PC. Pro is only ever what the service last answered.
/// <para/>The service (JSON, POST unless said):
///   /auth/start {device} → {code, url, interval}: url is the browser step, interval the seconds between polls;
///   /auth/poll {code} → {status: "pending"} or {status: "done", session}; 404 once the code has expired;
///   /me {session, device} → {name, pro, developer, reason}; 401 when the session has ended;
///   /auth/logout {session};
///   GET /buy?plan=… is the checkout page, opened in the browser.
/// </summary>
public static class Account
{
    /// <summary>The service's address. ACCOUNT_API points it elsewhere, such as the stand-in in stubs/.</summary>
    public static string Api { get; set; } = Environment.GetEnvironmentVariable("ACCOUNT_API") is { Length: > 0 } api ? api : "https://api.accounts.example";

    /// <summary>Tests redirect the sign-in file so a real session never mixes into a run.</summary>
    public static string? PathOverride { get; set; } = Environment.GetEnvironmentVariable("ACCOUNT_FILE");
    static string FilePath => PathOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvoLia", "account.json");

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Who is signed in, as the service last said. Reason says why Pro is off on this PC ("device_limit").</summary>
    public sealed record Profile(string Name, bool Pro, bool Developer, string? Reason);

    /// <summary>True whenever the app has a service to ask, which the running program always does.</summary>
    public static bool Configured => Api.Length > 0;
    public static Profile? Current { get; private set; }
    public static bool IsPro => Current?.Pro == true;
    public static bool IsDeveloper => Current?.Developer == true;

    /// <summary>Fires when the signed-in account or what it may use changes. May fire off the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>The session the service handed out at sign-in, or null when signed out.</summary>
    public static string? Session => Load().Session;

    /// <summary>This PC's id, made on first use; it stays across sign-outs because it names the PC, not the person.</summary>
    public static string DeviceId
    {
        get
        {
            var s = Load();
            if (s.Device is { Length: > 0 } d) return d;
            s.Device = Guid.NewGuid().ToString("N");
            try { Save(s); } catch { }
            return s.Device;
        }
    }

    /// <summary>Asks the service who is signed in. An ended session signs out; offline keeps what it last said.</summary>
    public static async Task RefreshAsync()
    {
        Profile? now = null;
        if (Session is { } session)
        {
            try
            {
                using var r = await Http.PostAsJsonAsync(Api + "/me", new { session, device = DeviceId });
                if (r.StatusCode == HttpStatusCode.Unauthorized) Forget();
                else
                {
                    r.EnsureSuccessStatusCode();
                    var j = await r.Content.ReadFromJsonAsync<JsonElement>();
                    now = new Profile(
                        j.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        j.TryGetProperty("pro", out var p) && p.ValueKind == JsonValueKind.True,
                        j.TryGetProperty("developer", out var d) && d.ValueKind == JsonValueKind.True,
                        j.TryGetProperty("reason", out var why) && why.ValueKind == JsonValueKind.String ? why.GetString() : null);
                }
            }
            catch { return; }
        }
        Set(now);
    }

    /// <summary>Opens the browser step and waits until the service says it is done. Returns null when
    /// signed in, otherwise what went wrong.</summary>
    public static async Task<string?> LoginAsync(CancellationToken ct)
    {
        try
        {
            string code;
            TimeSpan every;
            using (var r = await Http.PostAsJsonAsync(Api + "/auth/start", new { device = DeviceId }, ct))
            {
                r.EnsureSuccessStatusCode();
                var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
                code = j.GetProperty("code").GetString()!;
                every = TimeSpan.FromSeconds(j.TryGetProperty("interval", out var iv) ? iv.GetDouble() : 2);
                Open(j.GetProperty("url").GetString()!);
            }
            string? session = null;
            while (session is null)
            {
                await Task.Delay(every, ct);
                using var p = await Http.PostAsJsonAsync(Api + "/auth/poll", new { code }, ct);
                if (p.StatusCode == HttpStatusCode.NotFound) return "The sign-in expired. Press the button to start again.";
                p.EnsureSuccessStatusCode();
                var j = await p.Content.ReadFromJsonAsync<JsonElement>(ct);
                if (j.GetProperty("status").GetString() == "done") session = j.GetProperty("session").GetString();
            }
            var s = Load();
            s.Session = session;
            Save(s);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return "Sign-in cancelled."; }
        catch (Exception e) { return "Sign-in didn't finish: " + e.Message; }
        await RefreshAsync();
        return Current is null ? "Signed in, but the ObvoLia server didn't answer. Try again in a minute." : null;
    }

    /// <summary>Ends the session at the service and here.</summary>
    public static async Task SignOutAsync()
    {
        if (Session is { } session)
            try { using var _ = await Http.PostAsJsonAsync(Api + "/auth/logout", new { session }); } catch { }
        Forget();
        Set(null);
    }

    /// <summary>Opens a page in the default browser. A browser that will not start leaves the window's own text
    /// to explain what to do.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    public static string BuyUrlFor(string plan) => Api + "/buy?plan=" + Uri.EscapeDataString(plan);

    static void Set(Profile? now)
    {
        if (now == Current) return;
        Current = now;
        Changed?.Invoke();
    }

    static void Forget()
    {
        var s = Load();
        s.Session = null;
        try { Save(s); } catch { }
    }

    sealed class Saved
    {
        public string? Session { get; set; }
        public string? Device { get; set; }
    }

    /// <summary>A missing or unreadable file reads as signed out.</summary>
    static Saved Load()
    {
        try { return JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); }
    }

    static void Save(Saved s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, Json));
    }
}
