using Microsoft.Win32;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>A DevicePriority value left on one device's interrupt affinity policy.</summary>
public sealed record PriorityOverride(string Path, string DeviceDesc, int Value);

/// <summary>
/// Clears interrupt priority overrides (Affinity Policy\DevicePriority) that other tools leave on
/// PCI devices. Each device is asked about on its own; each cleared value is journaled with its
/// prior state so revert puts it back.
/// </summary>
public sealed class FixPrioritiesExecutor : IActionExecutor
{
    const string Pci = @"SYSTEM\CurrentControlSet\Enum\PCI";
    const string Policy = @"Device Parameters\Interrupt Management\Affinity Policy";
    const string Name = "DevicePriority";

    public IEnumerable<string> Types => ["fixpriorities"];

    /// <summary>Every PCI device whose affinity policy sets a DevicePriority.</summary>
    public static List<PriorityOverride> FindOverrides()
    {
        var found = new List<PriorityOverride>();
        using var pci = Registry.LocalMachine.OpenSubKey(Pci);
        if (pci is null) return found;
        foreach (var dev in pci.GetSubKeyNames())
        {
            using var d = pci.OpenSubKey(dev);
            foreach (var inst in d?.GetSubKeyNames() ?? [])
            {
                var path = $@"{Pci}\{dev}\{inst}";
                using var policy = Registry.LocalMachine.OpenSubKey(path + "\\" + Policy);
                if (policy?.GetValue(Name) is not int v) continue;
                using var k = Registry.LocalMachine.OpenSubKey(path);
                // DeviceDesc reads "@oem.inf,%key%;Readable name": the part after the last ';'.
                var desc = k?.GetValue("DeviceDesc") as string ?? dev;
                found.Add(new PriorityOverride(path + "\\" + Policy, desc[(desc.LastIndexOf(';') + 1)..], v));
            }
        }
        return found;
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        foreach (var o in FindOverrides())
        {
            if (!ctx.Confirm("Interrupt priority · " + o.DeviceDesc,
                    $"DevicePriority={o.Value} is set on this device by another tool. Clear it so Windows schedules its interrupts normally?"))
            {
                ctx.Narrate("  skipped: " + o.DeviceDesc);
                continue;
            }
            ctx.Journal.WriteThrough(new JournalEntry
            {
                Kind = "write", TweakId = tweakId, Action = "fixpriorities",
                Pre = RegistryExecutor.ReadPre("HKLM", o.Path, Name),
            }, () => RegistryExecutor.DeleteValue("HKLM", o.Path, Name));
            ctx.Narrate($"  cleared: {o.DeviceDesc} · DevicePriority={o.Value}");
        }
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        RegistryExecutor.RestorePre(w.Pre!);
        ctx.Narrate($"restored: DevicePriority on {w.Pre!.Path}");
    }
}
