// Stands in for the update service at https://api.updates.example (UPDATES_API): /version publishes the installer's
// version, real size and SHA-256, /download serves the installer itself (Updater.CheckAsync, DownloadAsync).
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace ObvoLia.Stubs;

public static class UpdateService
{
    /// <summary>The installer to offer (--installer or STUBS_INSTALLER); none means no release is published.</summary>
    public static string? Installer { get; set; } = Environment.GetEnvironmentVariable("STUBS_INSTALLER");

    /// <summary>The version it is published as (--update-version or STUBS_UPDATE_VERSION); without one, the
    /// installer's own file version.</summary>
    public static string? Version { get; set; } = Environment.GetEnvironmentVariable("STUBS_UPDATE_VERSION");

    /// <summary>GET /version → {version, sha256, size} of the installer as it is on disk now.</summary>
    internal static async Task VersionAsync(HttpListenerContext ctx)
    {
        if (Installer is not { } path || !File.Exists(path)) { await StubServer.JsonAsync(ctx, 404, new { error = "no_release" }); return; }
        var bytes = await File.ReadAllBytesAsync(path);
        await StubServer.JsonAsync(ctx, 200, new
        {
            version = Version ?? FileVersionInfo.GetVersionInfo(path).FileVersion ?? "0.0.0",
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            size = bytes.LongLength,
        });
    }

    /// <summary>GET /download → the installer's bytes.</summary>
    internal static async Task DownloadAsync(HttpListenerContext ctx)
    {
        if (Installer is not { } path || !File.Exists(path)) { await StubServer.JsonAsync(ctx, 404, new { error = "no_release" }); return; }
        await using var f = File.OpenRead(path);
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength64 = f.Length;
        await f.CopyToAsync(ctx.Response.OutputStream);
    }
}
