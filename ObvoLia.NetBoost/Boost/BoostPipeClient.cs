/*
 * Connects the UI to the host's pipe and raises Message for each JSON line read on a background
 * task. When reading ends, it raises a final "disconnected". Send writes one line and swallows
 * failures.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace ObvoLia.NetBoost.Boost;

/// <summary>The connection to the app (UI). The host keeps running with no one on the other end, so a failure does nothing.</summary>
public sealed class BoostPipeClient : IDisposable
{
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;

    public event Action<PipeMessage>? Message;

    public async Task<bool> ConnectAsync(int timeoutMs)
    {
        // Reconnecting drops the old pipe first; its reader task then ends and still raises
        // "disconnected".
        Dispose();
        var p = new NamedPipeClientStream(".", BoostHost.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Fails when the timeout passes, the host's single pipe instance is busy, or the caller
        // lacks the administrator or system access the host grants.
        try { await p.ConnectAsync(timeoutMs); }
        catch { p.Dispose(); return false; }
        _pipe = p;
        _writer = new StreamWriter(p) { AutoFlush = true };
        _ = Task.Run(async () =>
        {
            try
            {
                using var reader = new StreamReader(p);
                while (await reader.ReadLineAsync() is { } line)
                {
                    // Unparsable lines and handler exceptions are swallowed, so one bad message
                    // does not stop reading.
                    try { if (JsonSerializer.Deserialize(line, BoostJson.Default.PipeMessage) is { } m) Message?.Invoke(m); }
                    catch { }
                }
            }
            catch { }
            Message?.Invoke(new PipeMessage { Cmd = "disconnected" });
        });
        return true;
    }

    public void Send(PipeMessage m)
    {
        try { _writer?.WriteLine(JsonSerializer.Serialize(m, BoostJson.Default.PipeMessage)); }
        catch { }
    }

    /// <summary>
    /// Nulling the fields turns Send into a no-op until the next connect.
    /// </summary>
    public void Dispose() { try { _pipe?.Dispose(); } catch { } _pipe = null; _writer = null; }
}
