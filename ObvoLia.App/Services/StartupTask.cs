using System.IO;
using System.Security.Principal;
using System.Text;
using ObvoLia.Core.Executors;

namespace ObvoLia.App.Services;

/// <summary>"Start when I log in" as a Task Scheduler logon task. The task runs ObvoLia
/// directly at the user's highest token, so there is no UAC prompt at sign-in.
/// Installed builds only: a task must point at the installed exe or the login just fails.</summary>
public static class StartupTask
{
    /// <summary>The logon task's name, used by every schtasks call.</summary>
    public const string TaskName = "ObvoLia";

    /// <summary>The command-line switch the logon task passes to the app.</summary>
    public const string Arg = "--startup";

    /// <summary>The task document (Task Scheduler schema version 1.2) for a logon trigger
    /// with a 10 second delay, run at the highest available level.</summary>
    public static string Xml(string exe, string userSid)
    {
        // SecurityElement.Escape returns null only for null input. The fallback keeps a null piece
        // from putting nothing into the document silently.
        static string E(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        // Register writes this text with Encoding.Unicode, which matches the UTF-16 declaration
        // here. If the declaration and the file bytes disagree, schtasks rejects the import.
        return $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Author>ObvoLia</Author>
    <Description>Opens ObvoLia when you sign in to Windows. Turn it off in the app: your name (top right), Settings, Start with Windows.</Description>
  </RegistrationInfo>
  <Triggers>
    <LogonTrigger>
      <Enabled>true</Enabled>
      <UserId>{E(userSid)}</UserId>
      <Delay>PT10S</Delay>
    </LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{E(userSid)}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>5</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>""{E(exe)}""</Command>
      <Arguments>{Arg}</Arguments>
      <WorkingDirectory>{E(Path.GetDirectoryName(exe) ?? "")}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>";
    }

    /// <summary>Our own installed exe, or null for a dev build. The gate every caller needs:
    /// `dotnet run` sits under bin\... and has no unins000.exe beside it.</summary>
    public static string? InstalledExe()
    {
        // ProcessPath is the real exe path even when the app is launched through a shortcut. It
        // can be null, and then the build is treated as not installed.
        var exe = Environment.ProcessPath;
        if (exe is null || !Path.GetFileName(exe).Equals("ObvoLia.App.exe", StringComparison.OrdinalIgnoreCase))
            return null;
        // The file-name check and the uninstaller check must both pass. A renamed copy, or an exe
        // with no uninstaller beside it, returns null, so no task is ever pointed at it.
        return File.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "unins000.exe")) ? exe : null;
    }

    /// <summary>The exe our task currently points at (Command element), read from schtasks'
    /// XML export. Null when the query fails (no task), empty when the export has no Command.</summary>
    public static string? RegisteredCommand()
    {
        try
        {
            // The exit code is what separates "no task" (non-zero, giving null) from "task with no
            // Command" (giving an empty string). Sync and Remove both depend on that difference.
            var (code, xml) = CmdExecutor.Run("schtasks.exe", $"/Query /TN \"{TaskName}\" /XML");
            if (code != 0) return null;
            var i = xml.IndexOf("<Command>", StringComparison.Ordinal);
            var j = xml.IndexOf("</Command>", StringComparison.Ordinal);
            // The 9 is the length of "<Command>". The value is unescaped and then its quotes are
            // stripped, because Xml wraps the path in escaped quotes. For example, "C:\A &amp;
            // B\x.exe" comes back as C:\A & B\x.exe.
            return i < 0 || j <= i ? "" : SecurityElementUnescape(xml[(i + 9)..j]).Trim('"');
        }
        catch { return null; }
    }
    // The five escapes SecurityElement.Escape writes, reversed.
    private static string SecurityElementUnescape(string s) => s
        .Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&lt;", "<")
        .Replace("&gt;", ">").Replace("&amp;", "&");

    /// <summary>Creates or repoints the task at <paramref name="exe"/>. Returns null or the
    /// schtasks output (caller surfaces it). /F overwrites, so retries and exe moves are safe.</summary>
    public static string? Register(string exe)
    {
        // The process id in the name keeps two instances from overwriting each other's file. The
        // finally block deletes the file whether or not the import works.
        var path = Path.Combine(Path.GetTempPath(), $"ObvoLia-startup-{Environment.ProcessId}.xml");
        try
        {
            // A missing SID is thrown here so it ends up in the catch below. The caller then gets
            // a message instead of an exception.
            var sid = WindowsIdentity.GetCurrent().User?.Value
                      ?? throw new InvalidOperationException("no user SID");
            File.WriteAllText(path, Xml(exe, sid), Encoding.Unicode);
            // /F replaces an existing task of the same name, so calling this again with a new exe
            // path repoints the task in place.
            var (code, output) = CmdExecutor.Run("schtasks.exe", $"/Create /TN \"{TaskName}\" /XML \"{path}\" /F");
            return code == 0 ? null : output.Trim();
        }
        catch (Exception ex) { return ex.Message; }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Deletes the task only when the query finds it, so there is no error output when nothing is
    /// registered. Any failure is swallowed.
    /// </summary>
    public static void Remove()
    {
        try
        {
            // RegisteredCommand returns null both when no task exists and when the query throws.
            // In either case nothing is deleted.
            if (RegisteredCommand() is not null)
                CmdExecutor.Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F");
        }
        catch { }
    }

    /// <summary>Re-applies the persisted choice (default on) on an installed build: registers the
    /// task when it is missing or points at another exe, removes it when start is not wanted.
    /// Logged when the task cannot be written.</summary>
    public static void Sync()
    {
        // Dev builds return here without touching the task or the setting, so a run from the build
        // output cannot register itself.
        var exe = InstalledExe();
        if (exe is null) return;
        var s = AppSettings.Load();
        // The default is written to settings only once, at the first launch of an installed build.
        // A failed save just means the default applies again next time.
        if (s.StartWithWindows is null)
        {
            s.StartWithWindows = true; // default on
            try { s.Save(); } catch { }
        }
        var registered = RegisteredCommand();
        if (Wanted(s))
        {
            // Registers only when the task is missing or points at a different exe (compared
            // without case, since Windows paths ignore case). When it already matches, nothing is
            // written.
            if ((registered is null || !string.Equals(registered, exe, StringComparison.OrdinalIgnoreCase))
                && Register(exe) is { } err)
                Log($"start with Windows not set: {err}");
        }
        else if (registered is not null)
            Remove();
    }

    /// <summary>
    /// An unset value counts as on, the same default Sync writes.
    /// </summary>
    public static bool Wanted(AppSettings s) => s.StartWithWindows ?? true;

    /// <summary>The switch: persist the choice and touch the task. Returns null on success, the
    /// human reason the task could not be written (persisted anyway, re-applied next launch), or
    /// that an "off" could not be persisted.</summary>
    public static string? Set(bool on)
    {
        var s = AppSettings.Load();
        s.StartWithWindows = on;
        // The task is still changed when the save fails, so the choice holds for this session. A
        // lost "off" is said: the next launch would take the default and turn it back on.
        string? unsaved = null;
        try { s.Save(); }
        catch { unsaved = "Turned off for now, but the choice could not be saved, so the next launch turns it back on."; }
        var exe = InstalledExe();
        if (exe is null)
            return on ? "Only the installed app can start with Windows." : null;
        if (!on) { Remove(); return unsaved; }
        return Register(exe);
    }

    // Appends to the crash log; never throws.
    private static void Log(string line)
    {
        // Log lines are appended with local time. Any failure to write is dropped so that logging
        // never breaks Sync.
        try { File.AppendAllText("C:\\ProgramData\\ObvoLia\\crash.log", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] StartupTask: {line}\n"); }
        catch {}
    }
}
