using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ObvoLia.Core;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// The NVIDIA "Base Profile": backed up, imported and restored by driving
/// nvidiaProfileInspector (bundled under tools/nvidiaProfileInspector) privately
/// in its own folder.
/// </summary>
public static class NvidiaProfile
{
    public const string JournalKey = "nvidia:base";
    public const string BaseProfile = "Base Profile"; // the driver's canonical names
    public static string BundledExe => Path.Combine(AppContext.BaseDirectory, "tools", "nvidiaProfileInspector", "nvidiaProfileInspector.exe");

    // NPI insists on its exe directory being writable, which the Program Files
    // install is not — so every run happens in a per-user copy.
    public static string WorkDir => Path.Combine(Path.GetDirectoryName(Paths.Journal)!, "npi");

    public static bool ToolPresent => File.Exists(BundledExe);

    /// <summary>True when any video controller's name contains "NVIDIA".</summary>
    public static bool HasNvidiaGpu()
    {
        try
        {
            // Any WMI failure falls through to false, the same as finding no NVIDIA controller.
            using var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            foreach (var mo in s.Get())
                if (mo["Name"]?.ToString()?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true) return true;
        }
        catch { }
        return false;
    }

    private static string WorkExe()
    {
        Directory.CreateDirectory(WorkDir);
        var src = Path.GetDirectoryName(BundledExe)!;
        foreach (var name in new[] { "nvidiaProfileInspector.exe", "nvidiaProfileInspector.exe.config" })
        {
            var from = Path.Combine(src, name); var to = Path.Combine(WorkDir, name);
            // The copy is redone only when it is missing or its length differs from the bundled
            // file, so repeat runs skip it.
            if (File.Exists(from) && (!File.Exists(to) || new FileInfo(to).Length != new FileInfo(from).Length))
                File.Copy(from, to, true);
        }
        return Path.Combine(WorkDir, "nvidiaProfileInspector.exe");
    }

    private static void Run(params string[] args)
    {
        var psi = new ProcessStartInfo(WorkExe()) { WorkingDirectory = WorkDir, UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each value as one argument, so a path with spaces stays intact.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start NVIDIA Profile Inspector");
        // The wait is 120_000 ms, two minutes; on timeout the whole process tree is killed before
        // throwing.
        if (!p.WaitForExit(120_000)) { try { p.Kill(true); } catch { } throw new TimeoutException("NVIDIA Profile Inspector did not finish in 2 minutes"); }
    }

    /// <summary>Settings id (hex) -> current value (hex string) ON TOP of defaults.</summary>
    public static Dictionary<string, string> ExportBase()
    {
        WorkExe();
        // Stale exports are deleted first so the newest-file pick below can only see this run's
        // output.
        foreach (var f in Directory.GetFiles(WorkDir, "CustomProfiles_*.nip")) File.Delete(f);
        Run("-exportCustomized");
        var found = Directory.GetFiles(WorkDir, "CustomProfiles_*.nip")
            .OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
            ?? throw new IOException("NVIDIA Profile Inspector produced no export (is the NVIDIA driver installed?)");
        var doc = LoadNip(File.ReadAllBytes(found));
        // The export is deleted once parsed, so nothing is left for the next run to mistake for
        // its own output.
        File.Delete(found);
        return Settings(doc, BaseProfile);
    }

    public static XmlDocument LoadNip(byte[] bytes) // strip BOM
    {
        // A byte order mark picks the decoding and is consumed, so both UTF-8 exports and the
        // UTF-16 backups saved by BackupDoc parse.
        using var sr = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true);
        var doc = new XmlDocument();
        doc.LoadXml(sr.ReadToEnd());
        return doc;
    }


    public static Dictionary<string, string> Settings(XmlDocument doc, string profile)
    {
        var map = new Dictionary<string, string>();
        foreach (XmlNode n in doc.SelectNodes("/ArrayOfProfile/Profile")!)
        {
            // The name match is exact and case-sensitive; if several profiles match, their
            // settings merge and later ones overwrite earlier ids.
            if (n["ProfileName"]?.InnerText != profile) continue;
            foreach (XmlNode s in n.SelectNodes("Settings/ProfileSetting")!)
            {
                var id = s["SettingID"]?.InnerText;
                // A setting without an id is dropped; one without a value maps to an empty string.
                if (id != null) map[id] = s["SettingValue"]?.InnerText ?? "";
            }
        }
        return map;
    }


    /// <summary>The one place the "should we write?" decision lives. Returns null
    /// when a write is due.</summary>
    public static string? SkipReason(bool gpu, bool toolPresent, bool hasNip, int live, bool reset, bool busy)
        => !gpu ? "no NVIDIA GPU on this PC"
         : busy ? "another NVIDIA profile apply or revert is still running"
         : live > 0 && reset ? "a driver install reset it to NVIDIA defaults: on the GPU page press Revert, then Apply"
         : live > 0 ? "already applied (journaled, Revert restores your previous profile)"
         : !toolPresent ? "the bundled Profile Inspector is missing: reinstall ObvoLia"
         : !hasNip ? "the Pro recipe with the profile is not downloaded yet: sign in with internet on, then run it again"
         : null;

    /// <summary>Are all our settings already live, as the same hex values
    /// we wrote — or has a driver install replaced them?</summary>
    public static bool InPlace(IReadOnlyDictionary<string, string> current, IReadOnlyDictionary<string, string> ours)
        => ours.All(kv => current.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>Our settings out of a .nip's bytes — what "our values still in
    /// place" means regardless of how the file is named.</summary>
    public static Dictionary<string, string> OursFrom(byte[] nip) => Settings(LoadNip(nip), BaseProfile);

    /// <summary>The backup file's shape: a .nip holding only the Base Profile,
    /// the exported one or, when there is none, an empty one.</summary>
    public static XmlDocument BackupDoc(XmlDocument? export)
    {
        var doc = new XmlDocument();
        // Because of this declaration, Save writes the file as UTF-16.
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-16", null));
        var root = doc.AppendChild(doc.CreateElement("ArrayOfProfile"))!;
        XmlNode? bp = null;
        if (export is not null)
            foreach (XmlNode n in export.SelectNodes("/ArrayOfProfile/Profile")!)
                if (n["ProfileName"]?.InnerText == BaseProfile) bp = n;
        // ImportNode deep-copies, since a node from another document cannot be appended directly.
        if (bp != null) root.AppendChild(doc.ImportNode(bp, true));
        else
        {
            var p = root.AppendChild(doc.CreateElement("Profile"))!;
            p.AppendChild(doc.CreateElement("ProfileName"))!.InnerText = BaseProfile;
            p.AppendChild(doc.CreateElement("Executeables")); // NPI's spelling
            p.AppendChild(doc.CreateElement("Settings"));
        }
        return doc;
    }

    /// <summary>The one write path: back the profile up first, journal the backup
    /// so Revert can put it back, then silent-import our recipe over it.</summary>
    public static string Apply(Journal journal, byte[] nip, IProgress<string>? progress = null)
    {
        Paths.EnsureAll();
        progress?.Report("backup · exporting your current Base Profile");
        WorkExe();
        foreach (var f in Directory.GetFiles(WorkDir, "CustomProfiles_*.nip")) File.Delete(f);
        Run("-exportCustomized");
        var lastExport = Directory.GetFiles(WorkDir, "CustomProfiles_*.nip")
            .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
        // null means NPI exported nothing: the backup then holds an empty Base Profile.
        XmlDocument? userProfile = null;
        if (lastExport != null) { userProfile = LoadNip(File.ReadAllBytes(lastExport)); File.Delete(lastExport); }
        // The name carries local time in yyyyMMdd-HHmmss, so each apply gets its own file unless
        // two run in the same second.
        var backup = Path.Combine(Paths.Backups, $"NvidiaBaseProfile-{DateTime.Now:yyyyMMdd-HHmmss}.nip");
        BackupDoc(userProfile).Save(backup);
        progress?.Report("backup saved · " + Path.GetFileName(backup) + " · journal line written before any change");
        var entry = new JournalEntry { Kind = "write", TweakId = JournalKey, Action = "nvpi", File = backup, Name = "Base Profile" };
        // The journal line is written before the import runs, so Revert has the backup even if the
        // import or the app dies midway.
        journal.Append(entry);
        try
        {
            var nipPath = Path.Combine(WorkDir, "ObvoLia.nip");
            File.WriteAllBytes(nipPath, nip);
            progress?.Report($"import · ObvoLia.nip · {OursFrom(nip).Count} settings into the Base Profile");
            Run("-silentImport", nipPath);
        }
        catch { journal.Abort(entry); throw; }
        return backup;
    }

    /// <summary>Revert: put the profile back exactly as we found it.</summary>
    public static void Restore(string backup)
    {
        if (!File.Exists(backup)) throw new FileNotFoundException("the Base Profile backup is missing", backup);
        Run("-silentImport", backup);
    }
}

/// <summary>Journal-side plumbing only: applying goes through NvidiaProfile.Apply;
/// Revert restores the journaled backup.</summary>
public sealed class NvpiExecutor : IActionExecutor
{
    public IEnumerable<string> Types => new[] { "nvpi" };
    /// <summary>
    /// Always throws: this executor only handles Revert.
    /// </summary>
    public void Apply(string tweakId, ActionSpec a, ExecContext ctx) => throw new NotSupportedException("nvpi applies through NvidiaProfile.Apply");
    public void Revert(JournalEntry w, ExecContext ctx)
    {
        NvidiaProfile.Restore(w.File);
        ctx.Narrate("restored: NVIDIA Base Profile from " + Path.GetFileName(w.File));
    }
}
