using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// The "Don't let Windows suspend my USB devices" pack: turns off the idle and
/// selective-suspend values under the keyboard and mouse device nodes and their
/// parents, walking up the device tree and stopping at the PCI controller.
/// </summary>
public static class UsbIdlePack
{
    public const string JournalKey = "usb_idle_pack";

    /// <summary>The power-management values the pack sets to 0.</summary>
    public static readonly string[] Values =
    [
        "EnhancedPowerManagementEnabled", "AllowIdleIrpInD3", "EnableSelectiveSuspend",
        "DeviceSelectiveSuspended", "SelectiveSuspendEnabled", "SelectiveSuspendOn",
        "WaitWakeEnabled", "D3ColdSupported", "WdfDirectedPowerTransitionEnable",
        "EnableIdlePowerManagement", "IdleInWorkingState",
    ];

    /// <summary>Values deliberately left out of the pack.</summary>
    public static readonly string[] Rejected =
    [
        "EnumerationRetryCount", "ExtPropDescSemaphore", "IoLatencyCap",
        "DmaRemappingCompatible", "DmaRemappingCompatibleSelfhost",
    ];

    /// <summary>Non-zero DWORD values from the list, with where they live and their current reading.</summary>
    public static IReadOnlyList<IdleValue> Plan()
    {
        // Only non-zero DWORD values are planned; values already 0, missing, or of another kind
        // are skipped.
        var plan = new List<IdleValue>();
        foreach (var (dev, label) in InputChain())
        {
            // Each device instance is searched along with its subkeys, such as Device Parameters,
            // where the power values live.
            foreach (var sub in SubKeys(@"SYSTEM\CurrentControlSet\Enum\" + dev))
            {
                using var key = Registry.LocalMachine.OpenSubKey(sub);
                if (key is null) continue;
                foreach (var name in Values)
                    if (key.GetValue(name) is int cur && key.GetValueKind(name) == RegistryValueKind.DWord && cur != 0)
                        plan.Add(new IdleValue(label, sub, name, cur));
            }
        }
        return plan;
    }

    /// <summary>The actions for a confirmed plan - one `reg` write of 0 per value, same shape as the tweak table.</summary>
    public static IReadOnlyList<ActionSpec> Actions(IEnumerable<IdleValue> plan) => plan.Select(v =>
        new ActionSpec
        {
            Type = "reg", Hive = "HKLM", Path = v.Path, Name = v.Name,
            ValueType = "DWord", Value = JsonSerializer.SerializeToElement(0),
        }).ToList();

    /// <summary>The key and its subkeys up to three levels down, skipping Properties.</summary>
    private static IEnumerable<string> SubKeys(string root)
    {
        var stack = new Stack<(string path, int depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (p, depth) = stack.Pop();
            yield return p;
            // Depth counts from the device key: depth 3 is still returned, but its children are
            // not visited.
            if (depth >= 3) continue;
            string[] subs;
            // A key that cannot be opened or read is skipped without stopping the walk.
            try { using var k = Registry.LocalMachine.OpenSubKey(p); subs = k?.GetSubKeyNames() ?? Array.Empty<string>(); }
            catch { continue; }
            // Properties is skipped; its subtree is not searched for these values.
            foreach (var sub in subs)
                if (sub != "Properties") stack.Push((p + @"\" + sub, depth + 1));
        }
    }

    /// <summary>
    /// Keyboard/mouse device nodes plus their parents; the walk stops at ROOT\ or ACPI\
    /// and ends after the first PCI\ parent.
    /// </summary>
    public static IReadOnlyList<(string dev, string label)> InputChain()
    {
        // Case-insensitive keys with TryAdd keep each device once, with the first label it got,
        // when several inputs share a hub or controller.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var q = new System.Management.ManagementObjectSearcher(
                "SELECT DeviceID, Name FROM Win32_PnPEntity WHERE (PNPClass='Mouse' OR PNPClass='Keyboard') AND Status='OK'");
            foreach (System.Management.ManagementObject o in q.Get())
            {
                // DeviceID is assumed present on every returned PnP entity.
                var id = o["DeviceID"].ToString()!;
                var name = o["Name"]?.ToString() ?? id;
                result.TryAdd(id, name);
                // A device that cfgmgr32 cannot locate keeps its own entry but gets no parents.
                if (CM_Locate_DevNodeW(out uint inst, id, 0) != 0) continue;
                // At most 12 parents are visited, which bounds the walk if no root, ACPI or PCI
                // node is reached.
                for (int depth = 0; depth < 12 && CM_Get_Parent(out var p, inst, 0) == 0; depth++)
                {
                    inst = p;
                    var buf = new char[512];
                    if (CM_Get_Device_IDW(inst, buf, buf.Length, 0) != 0) break;
                    var parentId = new string(buf).TrimEnd('\0');
                    // Root and ACPI nodes are not added; the walk stops before them.
                    if (parentId.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase)
                        || parentId.StartsWith("ACPI\\", StringComparison.OrdinalIgnoreCase)) break;
                    result.TryAdd(parentId, name + " (path)");
                    // The PCI controller is added, then the walk stops there.
                    if (parentId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) break;
                }
            }
        }
        catch { }
        // Any WMI failure leaves whatever was collected so far; order follows insertion.
        return result.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    // cfgmgr32: walks from a device node to its parents.
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string id, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buf, int len, uint flags);
}

public sealed record IdleValue(string DeviceName, string Path, string Name, int Current);
