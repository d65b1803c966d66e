/*
 * Reads the CPU-set layout, lists PCI interrupt devices with their MSI and affinity-policy
 * registry values, and samples per-CPU interrupt and DPC load. ReadTopology and ReadDevices feed
 * Recommend, which labels each device with text such as "pin CPU5", "RSS CPU2/4" or "clear forced
 * policy". PlanActions and IsInPlace both parse that same text, so they and Recommend must agree
 * on its format. MaskText turns an affinity mask into the "CPU2/4" form.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// Topology read (physical cores and efficiency classes from the CPU-set
/// API), IRQ-device census (PnP class + MSI + affinity policy),
/// placement recommendation and the registry actions that apply it.
/// </summary>
public static class AffinityService
{
    /// <summary>
    /// Network-adapter class key. NicClassKeys walks its subkeys, and the class keys it returns are
    /// this path plus a subkey name.
    /// </summary>
    private const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(nint info, uint len, out uint returned, nint process, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string id, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buf, int len, uint flags);

    public static Topology ReadTopology()
    {
        // Size probe with a null buffer: the call's result is ignored and only the byte count
        // written to ret is used.
        GetSystemCpuSetInformation(IntPtr.Zero, 0, out uint ret, IntPtr.Zero, 0);
        if (ret == 0) return new(Array.Empty<LogicalCpu>());
        nint buf = Marshal.AllocHGlobal((int)ret);
        try
        {
            if (!GetSystemCpuSetInformation(buf, ret, out uint got, IntPtr.Zero, 0))
                return new(Array.Empty<LogicalCpu>());
            var cs = new List<LogicalCpu>();
            int off = 0;
            // Walks variable-length records, reading fields at fixed offsets of the CPU-set
            // record: Size at 0, Group at 12, logical index at 14, core at 15, NUMA node at 17 and
            // efficiency class at 18.
            while (off < got)
            {
                int size = Marshal.ReadInt32(buf, off);
                short group = Marshal.ReadInt16(buf, off + 12);
                byte lpi = Marshal.ReadByte(buf, off + 14);
                byte core = Marshal.ReadByte(buf, off + 15);
                byte numaNode = Marshal.ReadByte(buf, off + 17);
                byte eff = Marshal.ReadByte(buf, off + 18);
                // Flattens group-relative numbers: group 1, logical 3 gives CPU 67. Core and node
                // are spaced 256 apart per group so equal byte values in different groups stay
                // distinct.
                cs.Add(new(group * 64 + lpi, group * 256 + core, eff, group * 256 + numaNode));
                // The record is added before this check, and a zero or negative size stops the
                // walk instead of looping forever on the same offset.
                if (size <= 0) break;
                off += size;
            }
            // Sorting by index makes Cpus[0] the lowest logical CPU, which Recommend treats as
            // core 0.
            return new(cs.OrderBy(c => c.Index).ToList());
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public static IReadOnlyList<IrqDevice> ReadDevices()
    {
        var mice = MouseControllerIds();
        var nicKeys = NicClassKeys();
        var result = new List<IrqDevice>();
        // Only PCI-enumerated devices are queried, so DeviceID always starts with "PCI\".
        using var s = new ManagementObjectSearcher(
            @"SELECT Name, DeviceID, PNPClass, Status FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\%'");
        foreach (ManagementObject mo in s.Get())
        {
            string? cls = mo["PNPClass"]?.ToString();
            // FirstOrDefault on the tuple array yields a default tuple with a null Kind for an
            // unlisted class, and the next line skips that device.
            string? kind = Classes.FirstOrDefault(c => string.Equals(c.Class, cls, StringComparison.OrdinalIgnoreCase)).Kind;
            if (kind is null) continue;
            if (mo["Status"]?.ToString() != "OK") continue;
            string id = mo["DeviceID"].ToString()!;
            string name = mo["Name"]?.ToString() ?? id;
            // Among USB-class devices, only those named as host controllers are kept.
            if (kind == "USB" && !name.Contains("Host Controller", StringComparison.OrdinalIgnoreCase)) continue;
            string path = @"SYSTEM\CurrentControlSet\Enum\" + id + @"\Device Parameters\Interrupt Management";
            using var msi = Registry.LocalMachine.OpenSubKey(path + @"\MessageSignaledInterruptProperties");
            using var pol = Registry.LocalMachine.OpenSubKey(path + @"\Affinity Policy");
            // MSI counts as supported only when MSISupported is a DWORD equal to 1.
            bool msiSupported = msi?.GetValue("MSISupported") is int mi && mi == 1;
            int? policy = pol?.GetValue("DevicePolicy") as int?;
            object? av = pol?.GetValue("AssignmentSetOverride");
            // A binary override is zero-padded to 8 bytes and its first 8 are read, so [0x10]
            // becomes mask 0x10, meaning CPU4. A DWORD goes through uint so a negative value is
            // not sign-extended into the upper 32 bits.
            ulong? mask = av switch
            {
                byte[] b when b.Length > 0 => BitConverter.ToUInt64(b.Concat(new byte[8]).Take(8).ToArray()),
                int i => (uint)i,
                long l => (ulong)l,
                _ => null,
            };
            // Match by DeviceInstanceID, not the class-key subkey path:
            // which 4-digit subkey an adapter sits under differs per machine.
            (string? classKey, bool rssCapable, string? rssEnabled) nic = kind == "NIC" && nicKeys.TryGetValue(id, out var nk)
                ? (nk.ClassKey, nk.RssCapable, nk.RssEnabled) : (null, false, null);
            // MousePath is true when this controller is the PCI ancestor of a working mouse.
            result.Add(new(name, id, kind, msiSupported, policy, mask, mice.Contains(id),
                nic.rssCapable, nic.classKey, nic.rssEnabled));
        }
        // Rows are ordered by position in Classes, with mouse-path devices first within a kind,
        // then by name.
        return result.OrderBy(d => Array.FindIndex(Classes, c => c.Kind == d.Kind)).ThenByDescending(d => d.MousePath)
            .ThenBy(d => d.Name).ToList();
    }

    /// <summary>Instance id to net-class key for every adapter that has
    /// one.</summary>
    public static Dictionary<string, string> NicClassKeyMap() =>
        NicClassKeys().Where(kv => kv.Value.ClassKey is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value.ClassKey!, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every net-class adapter keyed by DeviceInstanceID, with
    /// whether RSS can be steered at all from the driver's registry
    /// (*RSSBaseProcNumber subkey under Ndi\Params).</summary>
    private static Dictionary<string, (string? ClassKey, bool RssCapable, string? RssEnabled)> NicClassKeys()
    {
        // Case-insensitive keys let WMI DeviceIDs match DeviceInstanceID values regardless of
        // casing.
        var map = new Dictionary<string, (string?, bool, string?)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var def = Registry.LocalMachine.OpenSubKey(NetClass);
            // A missing class key gives an empty array, so the result is an empty map.
            foreach (string sub in def?.GetSubKeyNames() ?? [])
            {
                // Errors are caught per subkey, so an unreadable subkey is skipped and the rest
                // are still read.
                try
                {
                    using var k = def!.OpenSubKey(sub);
                    // Subkeys without a string DeviceInstanceID are ignored. RssCapable records
                    // only whether the *RSSBaseProcNumber parameter subkey exists, and RssEnabled
                    // is the raw *RSS value as text.
                    if (k?.GetValue("DeviceInstanceID") is string inst)
                        using (var p = k.OpenSubKey(@"Ndi\Params\*RSSBaseProcNumber"))
                            map[inst] = (NetClass + @"\" + sub, p is not null, k.GetValue("*RSS")?.ToString());
                }
                catch { }
            }
        }
        catch { }
        // Any failure leaves a partial or empty map, never an exception.
        return map;
    }

    /// <summary>The registry effects of one recommendation: DevicePolicy +
    /// AssignmentSetOverride under the device's Affinity Policy key for a
    /// pin, and under the NIC class key two REG_SZ values for RSS. Plain
    /// masks cover group 0 only, so pins past CPU 63 plan nothing.</summary>
    public static IReadOnlyList<ActionSpec> PlanActions(AffinityRec r)
    {
        var dev = r.Device;
        var acts = new List<ActionSpec>();
        // Values are stored as JsonElement inside each action spec.
        ActionSpec Reg(string path, string name, string type, object value) => new()
        { Type = "reg", Hive = "HKLM", Path = path, Name = name, ValueType = type,
          Value = JsonSerializer.SerializeToElement(value) };
        ActionSpec Del(string path, string name) => new()
        { Type = "regdelete", Hive = "HKLM", Path = path, Name = name };
        // "pin CPU" is 7 characters, so "pin CPU12" parses to 12. CPUs of 64 and above fall
        // through, because one ulong mask cannot name them.
        if (r.Recommendation.StartsWith("pin CPU") && int.TryParse(r.Recommendation[7..], out int cpu)
            && cpu < 64)
        {
            // DevicePolicy 4 is the same value IsInPlace requires for a pin.
            acts.Add(Reg(dev.AffinityKey, "DevicePolicy", "DWord", 4));
            // On a little-endian machine, CPU 5 gives bytes [32,0,0,0,0,0,0,0]. These are
            // converted to ints so they serialize as a JSON number array, because a byte[] would
            // serialize as a base64 string.
            acts.Add(Reg(dev.AffinityKey, "AssignmentSetOverride", "Binary",
                BitConverter.GetBytes(1UL << cpu).Select(b => (int)b).ToArray()));
            return acts;
        }
        if (r.Recommendation.StartsWith("RSS CPU") && dev.NicClassKey is not null)
        {
            // "RSS CPU2/4" splits to ["2","4"], which writes base processor "2" and a processor
            // count of "2".
            string[] cs = r.Recommendation[7..].Split('/');
            acts.Add(Reg(dev.NicClassKey, "*RSSBaseProcNumber", "String", cs[0]));
            acts.Add(Reg(dev.NicClassKey, "*MaxRssProcessors", "String", cs.Length.ToString()));
            // A forced DevicePolicy is deleted along with the RSS change. IsInPlace requires it
            // gone before it reports the row as applied.
            if (dev.HasForcedPolicy) acts.Add(Del(dev.AffinityKey, "DevicePolicy"));
            return acts;
        }
        // The override mask is deleted only when one was read, so no delete is planned for a value
        // that is absent.
        if (r.Recommendation == "clear forced policy")
        {
            acts.Add(Del(dev.AffinityKey, "DevicePolicy"));
            if (dev.Mask is not null) acts.Add(Del(dev.AffinityKey, "AssignmentSetOverride"));
        }
        // Any other recommendation text produces an empty list.
        return acts;
    }

    /// <summary>Whether the registry already matches a row. Only claims
    /// what the row plans; OS-default rows are always in place.</summary>
    public static bool IsInPlace(AffinityRec r)
    {
        var dev = r.Device;
        // This mirrors the pin branch of PlanActions. The mask must equal the single bit exactly,
        // so extra CPUs in the mask mean the row is not in place.
        if (r.Recommendation.StartsWith("pin CPU") && int.TryParse(r.Recommendation[7..], out int cpu) && cpu < 64)
            return dev.DevicePolicy == 4 && dev.Mask == 1UL << cpu;
        if (r.Recommendation == "clear forced policy") return !dev.HasForcedPolicy;
        // OS-default and unpinned rows, and pins past CPU 63, plan nothing, so they always count as applied.
        if (!r.Recommendation.StartsWith("RSS CPU") || dev.NicClassKey is null) return true;
        // RSS state is read from the live registry rather than the device snapshot. If the key is
        // missing, the first comparison is false and the && stops before k is dereferenced.
        using var k = Registry.LocalMachine.OpenSubKey(dev.NicClassKey);
        return k?.GetValue("*RSSBaseProcNumber")?.ToString() == r.Recommendation[7..].Split('/')[0]
            && k.GetValue("*MaxRssProcessors")?.ToString() == r.Recommendation[7..].Split('/').Length.ToString()
            && !dev.HasForcedPolicy;
    }

    /// <summary>
    /// Maps each working mouse to the PCI device it hangs off, by walking up the device tree.
    /// </summary>
    private static HashSet<string> MouseControllerIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT DeviceID FROM Win32_PnPEntity WHERE PNPClass='Mouse' AND Status='OK'");
            foreach (ManagementObject mo in s.Get())
            {
                // A mouse whose device node cannot be located (nonzero result) is skipped.
                if (CM_Locate_DevNodeW(out uint inst, mo["DeviceID"].ToString()!, 0) != 0) continue;
                // At most 12 parent hops are taken. The walk stops at the first ancestor whose ID
                // starts with PCI\, or at any failed lookup.
                for (int hop = 0; hop < 12; hop++)
                {
                    if (CM_Get_Parent(out uint parent, inst, 0) != 0) break;
                    inst = parent;
                    // A 512-char buffer is used, and its trailing NULs are trimmed before the ID
                    // is compared.
                    var buf = new char[512];
                    if (CM_Get_Device_IDW(inst, buf, buf.Length, 0) != 0) break;
                    string devId = new string(buf).TrimEnd('\0');
                    if (devId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) { ids.Add(devId); break; }
                }
            }
        }
        catch { }
        // A WMI failure yields an empty set, so no controller is marked as a mouse path.
        return ids;
    }

    /// <summary>PnP class name to device kind; the array order is also
    /// the display order.</summary>
    private static readonly (string Class, string Kind)[] Classes =
    {
        ("Display", "GPU"), ("USB", "USB"), ("Net", "NIC"), ("MEDIA", "Audio"),
    };

    /// <summary>Each row in the shape the placement panel shows: GPU and
    /// mouse controller get their own P-core (never core 0), NICs are
    /// steered through RSS, everything else is left to the OS.</summary>
    public static IReadOnlyList<AffinityRec> Recommend(Topology topo, IReadOnlyList<IrqDevice> devices)
    {
        // Candidate cores are distinct physical cores in efficiency class topo.PClass, excluding
        // the core holding the lowest logical CPU, in ascending order.
        var free = topo.Cpus.Where(c => c.Efficiency == topo.PClass && c.Core != topo.Cpus[0].Core)
            .Select(c => c.Core).Distinct().OrderBy(c => c).ToList();
        // Take clamps the preferred index and removes the chosen core. With free [1,2,3], Take(1)
        // returns 2 and then Take(2) clamps to index 1 and returns 3.
        int? Take(int preferIndex)
        {
            if (free.Count == 0) return null;
            int core = free[Math.Min(preferIndex, free.Count - 1)];
            free.Remove(core);
            return core;
        }
        // The stable descending sort puts names containing those strings first. Otherwise the
        // first GPU listed wins.
        var gpu = devices.Where(d => d.Kind == "GPU")
            .OrderByDescending(d => d.Name.Contains("NVIDIA") || d.Name.Contains("Radeon RX") || d.Name.Contains("Arc"))
            .FirstOrDefault();
        // Only the first USB controller on a mouse path is pinned.
        var mouseUsb = devices.FirstOrDefault(d => d.Kind == "USB" && d.MousePath);
        int? gpuCore = gpu is null ? null : Take(1); // second P-core: adjacent, not contended
        // The mouse picks after the GPU, so the two never receive the same core.
        int? mouseCore = mouseUsb is null ? null : Take(2);
        var recs = new List<AffinityRec>();
        foreach (var d in devices)
        {
            if (d == gpu && gpuCore is not null)
                recs.Add(new(d, "pin CPU" + topo.FirstLogical(gpuCore.Value),
                    "dedicated physical core, never core 0, one SMT sibling only", false));
            else if (d == mouseUsb && mouseCore is not null)
                recs.Add(new(d, "pin CPU" + topo.FirstLogical(mouseCore.Value),
                    "mouse path: dedicated core, away from GPU and NIC", false));
            // A NIC whose driver has no RSS steering key gets no steering
            // recommendation; a policy a guide left behind is cleared.
            else if (d.Kind == "NIC" && !d.RssCapable && d.HasForcedPolicy)
                recs.Add(new(d, "clear forced policy", "leftover forced policy from an old guide · driver exposes no RSS base CPU, so the OS places it" +
                    (d.RssEnabled == "0" ? " · note: RSS is switched off on this adapter" : ""), false));
            else if (d.Kind == "NIC" && !d.RssCapable)
                recs.Add(new(d, "OS default", "driver exposes no RSS base CPU: nothing honest to steer", true));
            else if (d.Kind == "NIC")
            {
                // MaxRssProcessors is written as the number of CPUs listed here.
                var rssCpus = free.Take(2).Select(topo.FirstLogical).ToList();
                // RSS uses up to the first two remaining free cores without removing them, so
                // several NICs can share them. With no free cores left, the row falls back to "OS
                // default".
                recs.Add(new(d, rssCpus.Count > 0 ? "RSS CPU" + string.Join("/", rssCpus) : "OS default",
                    "RSS is the right lever for NICs, not a raw mask", false));
            }
            else if (d.Kind == "Audio")
                recs.Add(new(d, "unpinned", "deliberately untouched: shared-core tolerant", true));
            else
                recs.Add(new(d, "OS default", d.Kind == "USB"
                    ? "no mouse on this controller: left to the OS" : "secondary device: left to the OS", true));
        }
        return recs;
    }

    /// <summary>
    /// Lists the set bits of the mask: 0x14 gives "CPU2/4", and 0 gives "none".
    /// </summary>
    public static string MaskText(ulong mask)
    {
        var cpus = Enumerable.Range(0, 64).Where(i => (mask & (1UL << i)) != 0).ToList();
        return cpus.Count == 0 ? "none" : "CPU" + string.Join("/", cpus);
    }

    /// <summary>Per-CPU interrupt/DPC activity averaged over a time
    /// window.</summary>
    public sealed record CoreLoad(int Cpu, double DpcPct, double IntPct, double DpcsPerSec);

    /// <summary>
    /// Instance names are "group,number", so "1,3" maps to CPU 67, the same flattening ReadTopology
    /// uses.
    /// </summary>
    public static IReadOnlyList<CoreLoad> SampleCores(TimeSpan window, IProgress<double>? progress = null)
    {
        // Per-CPU (index = logical CPU, _Total skipped) so placement is judged
        // against actual ISR/DPC activity, not guessed. Every counter is
        // disposed on every exit path.
        var cores = new PerformanceCounterCategory("Processor Information").GetInstanceNames()
            .Where(n => n.Contains(',') && !n.EndsWith("_Total"))
            .Select(n => (Name: n, Cpu: int.Parse(n.Split(',')[0]) * 64 + int.Parse(n.Split(',')[1]))).OrderBy(x => x.Cpu).ToList()
            .Select(i => (i.Cpu, Dpc: new PerformanceCounter("Processor Information", "% DPC Time", i.Name),
                               Int: new PerformanceCounter("Processor Information", "% Interrupt Time", i.Name),
                               Queued: new PerformanceCounter("Processor Information", "DPCs Queued/sec", i.Name))).ToList();
        try
        {
            // A first NextValue only primes each rate counter, because that first read has no
            // earlier sample to compare against.
            foreach (var (_, d, i, q) in cores) { d.NextValue(); i.NextValue(); q.NextValue(); }
            // One second per step, reported after each, so a caller can
            // drive a progress bar over the whole window.
            var acc = cores.ToDictionary(c => c.Cpu, _ => (Dpc: 0.0, Int: 0.0, Queued: 0.0));
            // The window is truncated to whole seconds with a minimum of one step, so 5.9 s gives
            // 5 samples and 0.4 s gives 1.
            int steps = Math.Max(1, (int)window.TotalSeconds);
            for (int step = 1; step <= steps; step++)
            {
                // Blocks the calling thread for the whole window.
                Thread.Sleep(1000);
                foreach (var c in cores)
                {
                    var (dpc, intr, queued) = acc[c.Cpu];
                    acc[c.Cpu] = (dpc + c.Dpc.NextValue(), intr + c.Int.NextValue(), queued + c.Queued.NextValue());
                }
                progress?.Report((double)step / steps);
            }
            // Each figure is the sum of the per-second samples divided by the step count.
            return acc.Select(kv => new CoreLoad(kv.Key, kv.Value.Dpc / steps, kv.Value.Int / steps, kv.Value.Queued / steps)).ToList();
        }
        finally
        {
            foreach (var (_, d, i, q) in cores)
            {
                d.Dispose(); i.Dispose(); q.Dispose();
            }
        }
    }
}
