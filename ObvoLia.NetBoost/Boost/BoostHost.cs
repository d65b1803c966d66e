using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// The body of NetBoost.exe: a background process that runs only while the game is running.
///   Talking to the UI (the app) = a named pipe, one JSON message per line.
///   One instance at a time = the Global\ObvoLiaBoost mutex.
///   Tray icon = Tray.
/// </summary>
public static class BoostHost
{
    public const string PipeName = "ObvoLiaBoost";
    public const string MutexName = "Global\\ObvoLiaBoost";
    // A marker that tells whether the app is running: only whether it can be opened is checked.
    public const string AppMutexName = "Global\\ObvoLiaRunning";

    public static bool Running()
    {
        try { using var m = Mutex.OpenExisting(MutexName); return true; } catch { return false; }
    }

    public static async Task<int> RunAsync()
    {
        // Owning the named mutex marks this process as the one boost host; Running() only checks
        // whether it can be opened.
        using var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew) return 0; // A second instance exits quietly.

        // Shared with the pipe loop and the tray, so a stop from any of them ends the engine run.
        var stop = new CancellationTokenSource();
        var gate = new object();
        // client is replaced and cleared from the pipe thread, so every write and reset goes
        // through gate.
        StreamWriter? client = null;
        BoostStart? start = null;
        BoostEngine? engine = null;
        Task<SessionRecord>? run = null;

        void Send(PipeMessage m)
        {
            lock (gate)
            {
                try { client?.WriteLine(JsonSerializer.Serialize(m, BoostJson.Default.PipeMessage)); }
                catch { client = null; } // Keeps running even with no one listening.
            }
        }

        var tray = new Tray(() => stop.Cancel(), () => OpenApp(start?.AppPath));
        try
        {
            tray.Start();

            // The accepting side. The app may open later, so while no one is connected it collects quietly.
            _ = Task.Run(async () =>
            {
                // Only one client is served at a time; after it disconnects a new pipe instance is
                // created and waits for the next one.
                while (!stop.IsCancellationRequested)
                {
                    var pipe = CreatePipe();
                    try
                    {
                        await pipe.WaitForConnectionAsync(stop.Token);
                        using var reader = new StreamReader(pipe);
                        // The writer wraps the same pipe as the reader; clearing it in finally
                        // stops Send from writing to a disposed pipe.
                        lock (gate) client = new StreamWriter(pipe) { AutoFlush = true };
                        // A client joining mid-session gets the current state right away instead
                        // of waiting for the next change.
                        if (engine != null) Send(new PipeMessage { Cmd = "status", Status = engine.Status });
                        while (true)
                        {
                            var line = await reader.ReadLineAsync();
                            if (line == null) break;
                            PipeMessage? m;
                            try { m = JsonSerializer.Deserialize(line, BoostJson.Default.PipeMessage); }
                            catch { continue; }
                            // Only the first start is accepted; run stays non-null, so later start
                            // messages are ignored.
                            if (m?.Cmd == "start" && m.Start != null && run == null)
                            {
                                start = m.Start;
                                engine = new BoostEngine(start, st => { tray.SetTip(Tray.TipFor(st)); Send(new PipeMessage { Cmd = "status", Status = st }); });
                                run = engine.RunAsync(stop.Token);
                            }
                            else if (m?.Cmd == "stop") stop.Cancel();
                            else if (m?.Cmd == "status" && engine != null) Send(new PipeMessage { Cmd = "status", Status = engine.Status });
                        }
                    }
                    catch { /* if the connection drops, the pipe is made again at the top of the loop */ }
                    finally { lock (gate) client = null; pipe.Dispose(); }
                }
            });

            // If no start arrives within 60 seconds the host exits with code 1; the loop polls
            // every 100 ms.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (run == null)
            {
                if (DateTime.UtcNow > deadline) return 1; // started, but no start order came
                await Task.Delay(100);
            }

            var record = await run;
            SessionStore.Append(record);
            // Sends the final status before the closing delay, so a connected app sees the verdict
            // before the pipe goes away.
            Send(new PipeMessage { Cmd = "bye", Status = engine!.Status });

            // Only these verdicts show the engine's message as a tray balloon.
            if (record.Verdict is "direct_faster" or "fell_back" or "no_data" or "off")
            {
                var note = engine!.Status.Message;
                if (note != null) tray.Balloon("ObvoLia Boost", note);
            }

            // While connected, the UI reads the same record. While not (the app was closed during the
            // game, say), SessionRecord.NeedsSurvey decides whether the next start may show it.
            // Only for a session worth rating is the app opened, and only when it is not running.
            if (record.NeedsSurvey && !AppRunning()) OpenApp(start?.AppPath);

            // Time to see the result; a session that did not keep its boost shows a little longer.
            await Task.Delay(record.Verdict == "kept" ? 500 : 6000);
            // Returning disposes the mutex, which lets a later boost host start.
            return 0;
        }
        finally { tray.Dispose(); }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // Access is set so only administrators and the system can connect.
        var security = new PipeSecurity();
        // Only Administrators and LocalSystem get access rules, so other accounts cannot open the
        // pipe.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // maxInstances is 1, so a second client cannot connect while one is attached; 0 buffer
        // sizes leave buffering to the system default.
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    public static bool AppRunning()
    {
        try { using var m = Mutex.OpenExisting(AppMutexName); return true; } catch { return false; }
    }

    private static void OpenApp(string? path)
    {
        // Does nothing without an existing app path, or when the app's mutex already exists, so it
        // never starts a second copy.
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || AppRunning()) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = false }); } catch { }
    }
}
