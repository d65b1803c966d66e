using System.Management;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Clears "Allow the computer to turn off this device to save power" on USB and HID devices
/// (WMI MSPower_DeviceEnable). Each device is journaled with the setting it had.
/// </summary>
public sealed class PnpPowerExecutor : IActionExecutor
{
    static readonly string[] Buses = [@"USB\", @"HID\"];

    public IEnumerable<string> Types => ["pnppower"];

    /// <summary>The power-management entries of the USB and HID devices.</summary>
    static List<ManagementObject> Devices()
    {
        using var s = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSPower_DeviceEnable");
        return s.Get().Cast<ManagementObject>()
            .Where(mo => mo["InstanceName"] is string n && Buses.Any(b => n.StartsWith(b, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    static void SetEnable(ManagementObject mo, bool enable)
    {
        mo["Enable"] = enable;
        mo.Put();
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        foreach (var mo in Devices().Where(d => d["Enable"] is true))
        {
            var instance = (string)mo["InstanceName"];
            ctx.Journal.WriteThrough(new JournalEntry
            {
                Kind = "write", TweakId = tweakId, Action = "pnppower", Instance = instance,
                Pre = new RegPre { Existed = true, Enable = true },
            }, () => SetEnable(mo, false));
            ctx.Narrate("  allow-sleep off: " + instance);
        }
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        var mo = Devices().FirstOrDefault(d => (string)d["InstanceName"] == w.Instance);
        // A device that has been unplugged since has nothing to restore.
        if (mo is null) { ctx.Narrate("gone: " + w.Instance); return; }
        SetEnable(mo, w.Pre?.Enable ?? true);
        ctx.Narrate("restored: allow-sleep on " + w.Instance);
    }

    /// <summary>Detect: no USB or HID device may be powered down to save power.</summary>
    public static bool IsApplied() => Devices().All(d => d["Enable"] is not true);
}
