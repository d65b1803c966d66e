using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace ObvoLia.App.Services;

/// <summary>
/// In-app updates: GET /version for the newest release. Two independent checks before anything runs:
/// the installer must match the published SHA-256, and it must be signed by our certificate.
/// </summary>
public static class Updater
{
    public const string Publisher = "ObvoLia LLC";

    /// <summary>Informational version without build metadata, else the assembly version.</summary>
    public static Version Current { get; } =
        Version.TryParse(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0], out var v)
        ? v
        : Assembly.GetExecutingAssembly().GetName().Version ?? new Version();

    /// <summary>
    /// One shared client; the five-minute timeout covers the whole installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The update service. UPDATES_API points it elsewhere, such as the stand-in in stubs/.</summary>
    public static string Api { get; set; } = Environment.GetEnvironmentVariable("UPDATES_API") ?? "https://api.updates.example";

    /// <summary>Newest published release if it is newer than the running build, otherwise null.</summary>
    public static async Task<Release?> CheckAsync()
    {
        try
        {
            Release? r = await Http.GetFromJsonAsync<Release>(Api + "/version");
            // Returns null for an unparsable version as well as for an equal or older one.
            return r != null && IsNewer(r.Version, Current) ? r : null;
        }
        catch { return null; } // offline is not an error
    }

    /// <summary>
    /// Version.TryParse needs two to four numeric parts, so "1.2.3-beta" is never treated as newer.
    /// </summary>
    public static bool IsNewer(string published, Version current) =>
        Version.TryParse(published, out var v) && v > current;

    /// <summary>True when the file's SHA-256 equals the published hex digest.</summary>
    public static bool HashMatches(byte[] file, string sha256) =>
        Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase);

    public sealed class Release
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }

    /// <summary>Downloads, verifies both locks, returns the installer's path. Throws with a reason on either mismatch.</summary>
    public static async Task<string> DownloadAsync(Release r, IProgress<double>? progress = null)
    {
        using var resp = await Http.GetAsync(Api + "/download",
            HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Falls back to the published size when the server sends no length; with neither, progress
        // is not reported.
        var total = resp.Content.Headers.ContentLength ?? r.Size;

        byte[] bytes;
        using (var src = await resp.Content.ReadAsStreamAsync())
        using (var ms = new MemoryStream())
        {
            var buf = new byte[81920]; long got = 0; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                ms.Write(buf, 0, n);
                got += n;
                // Example: 40 MB received of 80 MB reports 0.5.
                if (total > 0) progress?.Report((double)got / total);
            }
            bytes = ms.ToArray();
        }

        // The hash is checked on the in-memory bytes before anything touches disk; a mismatch
        // leaves no file behind.
        if (!HashMatches(bytes, r.Sha256))
            throw new InvalidDataException("the download did not match the published fingerprint (SHA-256); nothing was installed");

        // The version string goes into the file name as given.
        var path = Path.Combine(Path.GetTempPath(), "ObvoLia-Setup-" + r.Version + ".exe");
        await File.WriteAllBytesAsync(path, bytes);
        // The signature can only be read from a file, so this check runs after writing and deletes
        // the file when it fails.
        if (!SignedByUs(path))
        {
            File.Delete(path);
            throw new InvalidDataException("the installer is not signed by ObvoLia LLC; nothing was installed");
        }
        return path;
    }

    /// <summary>True when Windows trusts the file's signature (intact, chained to a trusted root, not
    /// revoked) and the signing certificate names the publisher.</summary>
    public static bool SignedByUs(string path)
    {
        try
        {
            if (!TrustedSignature(path)) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // Compares the certificate's simple name with the publisher exactly, case included; an
            // unsigned or unreadable file returns false.
            return cert.GetNameInfo(X509NameType.SimpleName, false) == Publisher;
        }
        catch { return false; }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo { public uint Size; public nint FilePath, File, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size; public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice; public nint FileInfo;
        public uint StateAction; public nint StateData, UrlReference;
        public uint ProvFlags, UiContext; public nint SignatureSettings;
    }

    /// <summary>WinVerifyTrust with the Authenticode policy (WINTRUST_ACTION_GENERIC_VERIFY_V2): the file's
    /// hash matches its signature and the chain is trusted, revocation checked along the whole chain.</summary>
    private static unsafe bool TrustedSignature(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        fixed (char* p = path)
        {
            var file = new WinTrustFileInfo { Size = (uint)sizeof(WinTrustFileInfo), FilePath = (nint)p };
            // No UI (2), revocation over the whole chain (1), a file (1), no state kept (0).
            var data = new WinTrustData { Size = (uint)sizeof(WinTrustData), UiChoice = 2, RevocationChecks = 1,
                UnionChoice = 1, FileInfo = (nint)(&file), StateAction = 0 };
            return WinVerifyTrust(-1, ref action, ref data) == 0;
        }
    }

    /// <summary>Runs the installer silently once this process has exited.</summary>
    public static void InstallAfterExit(string installer)
    {
        // The installer waits for this process to exit so that it can replace the running files.
        var pid = Environment.ProcessId;
        // Single quotes inside the path are doubled so the PowerShell single-quoted string stays
        // intact.
        var cmd = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Start-Process -FilePath '{installer.Replace("'", "''")}' " +
                  "-ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/CLOSEAPPLICATIONS'";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", cmd },
            UseShellExecute = false, CreateNoWindow = true,
        });
    }
}
