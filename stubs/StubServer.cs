// Stands in for no server itself: the one listener on 127.0.0.1 that every stand-in in this folder answers on
// (AccountService, RecipeService, SpeedTest, RelayControl, UpdateService). Tests start it in-process with
// StubServer.Start(port) and stop it with Stop(); Program.cs starts it as a program.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ObvoLia.Stubs;

/// <summary>
/// Each request runs on its own task and is routed by method plus exact path, so a query string
/// never changes the route. Unknown routes get a 404 JSON error, a handler's exception becomes a
/// 500 carrying its message, and the response is closed in a finally.
/// </summary>
public sealed class StubServer
{
    delegate Task Handler(HttpListenerContext ctx);

    /// <summary>Method and path → the stand-in that answers it.</summary>
    static readonly Dictionary<string, Handler> Routes = new()
    {
        ["POST /auth/start"] = AccountService.StartAsync,
        ["GET /auth/browser"] = AccountService.BrowserAsync,
        ["POST /auth/poll"] = AccountService.PollAsync,
        ["POST /me"] = AccountService.MeAsync,
        ["POST /auth/logout"] = AccountService.LogoutAsync,
        ["GET /buy"] = AccountService.BuyAsync,
        ["POST /app/recipe"] = RecipeService.RecipeAsync,
        ["GET /__down"] = SpeedTest.DownAsync,
        ["POST /__up"] = SpeedTest.UpAsync,
        ["POST /boost/test"] = RelayControl.TestAsync,
        ["POST /boost/peer"] = RelayControl.PeerAsync,
        ["POST /boost/renew"] = RelayControl.RenewAsync,
        ["POST /boost/off"] = RelayControl.OffAsync,
        ["POST /boost/session"] = RelayControl.SessionAsync,
        ["GET /version"] = UpdateService.VersionAsync,
        ["GET /download"] = UpdateService.DownloadAsync,
    };

    readonly HttpListener _listener = new();
    public int Port { get; }
    /// <summary>The base address each setting of the app points at (ACCOUNT_API, BOOST_API, ...).</summary>
    public string Url => $"http://127.0.0.1:{Port}";

    StubServer(int port) => Port = port;

    /// <summary>Listens on 127.0.0.1:port; port 0 takes a free one.</summary>
    public static StubServer Start(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var s = new StubServer(port);
        s._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        s._listener.Start();
        _ = s.LoopAsync();
        return s;
    }

    public void Stop()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }   // stopped
            _ = Task.Run(() => AnswerAsync(ctx));
        }
    }

    static async Task AnswerAsync(HttpListenerContext ctx)
    {
        try
        {
            if (Routes.TryGetValue(ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath, out var h)) await h(ctx);
            else await JsonAsync(ctx, 404, new { error = "not_found" });
        }
        catch (Exception e)
        {
            try { await JsonAsync(ctx, 500, new { error = e.Message }); } catch { }
        }
        finally { try { ctx.Response.Close(); } catch { } }
    }

    /// <summary>The request's JSON body; anything else reads as an empty object.</summary>
    internal static async Task<JsonElement> BodyAsync(HttpListenerContext ctx)
    {
        // An empty or malformed body reads as {}, so each handler sees its fields as null and
        // sends its own error reply instead of failing the request.
        try { return (await JsonDocument.ParseAsync(ctx.Request.InputStream)).RootElement; }
        catch { return JsonDocument.Parse("{}").RootElement; }
    }

    internal static string? Str(JsonElement j, string name) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static Task JsonAsync(HttpListenerContext ctx, int status, object body) =>
        SendAsync(ctx, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(body));

    internal static Task PageAsync(HttpListenerContext ctx, int status, string text) =>
        SendAsync(ctx, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
            $"<!doctype html><title>ObvoLia</title><p style=\"font:16px sans-serif\">{WebUtility.HtmlEncode(text)}</p>"));

    static async Task SendAsync(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }
}
