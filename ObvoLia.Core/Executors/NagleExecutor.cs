/*
 * Writes TcpAckFrequency and TCPNoDelay as DWORD 1 under each TCP/IP interface key that holds a
 * usable address, passing every write to the journal together with the value it replaces. Revert
 * restores that recorded prior state. ActiveInterfaces is recomputed on each call and shared by
 * Apply and the IsApplied detect, so both judge the same set of interfaces.
 */
using System.Text.Json;
using Microsoft.Win32;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Turns off Nagle's algorithm and delayed ACKs (TcpAckFrequency=1, TCPNoDelay=1) on every TCP/IP
/// interface that has an address. Each value is journaled with its prior state.
/// </summary>
public sealed class NagleExecutor : IActionExecutor
{
    public const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    /// <summary>
    /// Both names go on every interface, so each active interface gives two journal entries.
    /// </summary>
    static readonly string[] Names = ["TcpAckFrequency", "TCPNoDelay"];

    public IEnumerable<string> Types => ["nagle"];

    /// <summary>Registry paths of the interfaces with a static or DHCP address.</summary>
    public static List<string> ActiveInterfaces()
    {
        using var root = Registry.LocalMachine.OpenSubKey(Interfaces);
        var list = new List<string>();
        if (root is null) return list;
        foreach (var id in root.GetSubKeyNames())
        {
            using var k = root.OpenSubKey(id);
            var dhcp = k?.GetValue("DhcpIPAddress") as string;
            var ip = k?.GetValue("IPAddress") as string[];
            if ((dhcp is { Length: > 0 } && dhcp != "0.0.0.0") || (ip?.Any(a => a.Length > 0 && a != "0.0.0.0") ?? false))
                list.Add(Interfaces + "\\" + id);
        }
        return list;
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        // One JSON 1 serves as both the journaled Post and the DWord written.
        var one = JsonSerializer.SerializeToElement(1);
        foreach (var path in ActiveInterfaces())
            foreach (var name in Names)
            {
                ctx.Journal.WriteThrough(new JournalEntry
                {
                    Kind = "write", TweakId = tweakId, Action = "nagle",
                    Pre = RegistryExecutor.ReadPre("HKLM", path, name), Post = one,
                }, () => RegistryExecutor.WriteValue("HKLM", path, name, "DWord", one));
                ctx.Narrate($"  {path.Split('\\').Last()} : {name} = 1");
            }
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        RegistryExecutor.RestorePre(w.Pre!);
        ctx.Narrate($"restored: {w.Pre!.Path.Split('\\').Last()} : {w.Pre.Name}");
    }

    /// <summary>Detect: both values are 1 on every active interface.</summary>
    public static bool IsApplied()
    {
        var paths = ActiveInterfaces();
        // With no active interface this reads false, not a vacuous true.
        return paths.Count > 0 && paths.All(p => Names.All(n =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(p);
            // Only a DWORD 1 passes, since a string or QWORD value does not read back as an int.
            return k?.GetValue(n) is int v && v == 1;
        }));
    }
}
