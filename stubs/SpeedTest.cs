// Stands in for the speed test at https://speed.cloudflare.com (NETBENCH_SPEED_API): /__down sends the bytes asked
// for, /__up reads whatever is sent. It measures nothing itself: NetBenchService times both ends.
using System.Net;

namespace ObvoLia.Stubs;

public static class SpeedTest
{
    /// <summary>GET /__down?bytes=N → N bytes.</summary>
    internal static async Task DownAsync(HttpListenerContext ctx)
    {
        if (!long.TryParse(ctx.Request.QueryString["bytes"], out var n) || n < 0)
        {
            await StubServer.JsonAsync(ctx, 400, new { error = "bytes" });
            return;
        }
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength64 = n;
        var buf = new byte[64 * 1024];
        for (long left = n; left > 0; left -= buf.Length)
            await ctx.Response.OutputStream.WriteAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
    }

    /// <summary>POST /__up: reads the body to its end.</summary>
    internal static async Task UpAsync(HttpListenerContext ctx)
    {
        await ctx.Request.InputStream.CopyToAsync(Stream.Null);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentLength64 = 0;
    }
}
