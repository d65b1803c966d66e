// Stands in for the account (sign-in) service behind ObvoLia.Core.Cloud.Account (ACCOUNT_API).
// Whoever completes the browser step is signed in; every account is neither Pro nor developer. Only a test's own
// call, MakeProForTests, makes an account Pro: no route or setting does.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace ObvoLia.Stubs;

public static class AccountService
{
    public sealed class Person(string name)
    {
        public string Name { get; } = name;
        public bool Pro { get; set; }
    }

    sealed class Login
    {
        public DateTime Started { get; } = DateTime.UtcNow;
        public string? Session { get; set; }
    }

    static readonly TimeSpan LoginLifetime = TimeSpan.FromMinutes(10);
    static readonly ConcurrentDictionary<string, Login> Logins = new();
    static readonly ConcurrentDictionary<string, Person> Sessions = new();

    /// <summary>The account behind a session, or null when there is none.</summary>
    public static Person? Who(string? session) =>
        session is not null && Sessions.TryGetValue(session, out var p) ? p : null;

    /// <summary>Test-only: makes the account behind the session Pro.</summary>
    public static void MakeProForTests(string session) => Who(session)!.Pro = true;

    /// <summary>Completes the browser step of every pending sign-in as <paramref name="name"/>, as the browser
    /// page does for one; returns how many it completed. For tests, which have no browser.</summary>
    public static int CompleteBrowserStep(string name)
    {
        var pending = Logins.Values.Where(l => Live(l) && l.Session is null).ToList();
        foreach (var l in pending) SignIn(l, name);
        return pending.Count;
    }

    static bool Live(Login l) => DateTime.UtcNow - l.Started < LoginLifetime;

    static void SignIn(Login l, string name)
    {
        var session = Token();
        Sessions[session] = new Person(name);
        l.Session = session;
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>POST /auth/start {device} → the code to poll and the browser step's address.</summary>
    internal static async Task StartAsync(HttpListenerContext ctx)
    {
        var code = Token()[..8];
        Logins[code] = new Login();
        await StubServer.JsonAsync(ctx, 200, new
        {
            code,
            url = $"http://{ctx.Request.Url!.Authority}/auth/browser?code={code}",
            interval = 1,
        });
    }

    /// <summary>GET /auth/browser?code=…[&amp;name=…]: the browser step. Signs in whoever opens it.</summary>
    internal static async Task BrowserAsync(HttpListenerContext ctx)
    {
        var code = ctx.Request.QueryString["code"] ?? "";
        if (!Logins.TryGetValue(code, out var l) || !Live(l))
        {
            await StubServer.PageAsync(ctx, 404, "This sign-in link has expired. Start again from ObvoLia.");
            return;
        }
        var name = ctx.Request.QueryString["name"] is { Length: > 0 } n ? n : "player-" + code[..4];
        if (l.Session is null) SignIn(l, name);
        await StubServer.PageAsync(ctx, 200, $"Signed in as {Who(l.Session)!.Name}. You can close this tab and go back to ObvoLia.");
    }

    /// <summary>POST /auth/poll {code} → pending, or done with the session (once); 404 when expired or unknown.</summary>
    internal static async Task PollAsync(HttpListenerContext ctx)
    {
        var code = StubServer.Str(await StubServer.BodyAsync(ctx), "code") ?? "";
        if (!Logins.TryGetValue(code, out var l) || !Live(l))
        {
            Logins.TryRemove(code, out _);
            await StubServer.JsonAsync(ctx, 404, new { error = "expired" });
            return;
        }
        if (l.Session is null) { await StubServer.JsonAsync(ctx, 200, new { status = "pending" }); return; }
        Logins.TryRemove(code, out _);
        await StubServer.JsonAsync(ctx, 200, new { status = "done", session = l.Session });
    }

    /// <summary>POST /me {session, device} → who it is and what it may use; 401 when the session is unknown.</summary>
    internal static async Task MeAsync(HttpListenerContext ctx)
    {
        var p = Who(StubServer.Str(await StubServer.BodyAsync(ctx), "session"));
        if (p is null) { await StubServer.JsonAsync(ctx, 401, new { error = "signed_out" }); return; }
        await StubServer.JsonAsync(ctx, 200, new { name = p.Name, pro = p.Pro, developer = false, reason = (string?)null });
    }

    /// <summary>POST /auth/logout {session}: the session ends.</summary>
    internal static async Task LogoutAsync(HttpListenerContext ctx)
    {
        var session = StubServer.Str(await StubServer.BodyAsync(ctx), "session");
        bool ended = session is not null && Sessions.TryRemove(session, out _);
        await StubServer.JsonAsync(ctx, 200, new { ended });
    }

    /// <summary>GET /buy?plan=…: checkout is not part of the stand-in, so nothing is sold and Pro stays off.</summary>
    internal static Task BuyAsync(HttpListenerContext ctx) => StubServer.PageAsync(ctx, 200,
        $"Checkout for the {ctx.Request.QueryString["plan"]} plan is not part of this stand-in: nothing is sold here and Pro stays off.");
}
