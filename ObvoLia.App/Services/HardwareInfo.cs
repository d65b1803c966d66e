using System.Management;
using System.Text.RegularExpressions;
using ObvoLia.Core;
using ObvoLia.Core.Executors;

namespace ObvoLia.App.Services;

// Hardware/OS identity shown on the dashboard's machine card.
public sealed record HardwareInfo(string Cpu, string Gpu, string Ram, string Os, string Host,
                                  string PowerPlan, string Panel = "unknown",
                                  int FrameCap = 0, string Nic = "unknown",
                                  string Chassis = "unknown", string RamKind = "")
{
    /// <summary>Panel line with the frame cap appended when one is set
    /// ("… → frame cap 162"), the bare panel line otherwise.</summary>
    public string PanelLine => FrameCap > 0 ? $"{Panel} → frame cap {FrameCap}" : Panel;

    /// <summary>Short CPU name for the dense card: (R)/(TM) marks, the "@ speed" tail and a
    /// trailing "CPU"/"Processor"/"N-Core Processor" removed.</summary>
    public string CpuName => ShortCpu(Cpu);

    /// <summary>GPU without the driver-version append.</summary>
    public string GpuName => Gpu.Split(" · ")[0];

    /// <summary>RAM with the memory type/speed and stick layout suffix, shown only when known.</summary>
    public string RamLine => RamKind.Length > 0 ? Ram + " · " + RamKind : Ram;

    // The card's rows, in display order.
    public IReadOnlyList<Row> Rows =>
    [
        new("CPU", ShortCpu(Cpu)),
        new("GPU", Gpu),
        new("PANEL", PanelLine),
        new("NIC", Nic),
        new("RAM", RamLine),
        new("OS", $"{Os} · chassis: {Chassis}"),
        new("POWER", PowerPlan),
    ];

    /// <summary>
    /// Worked example: "Intel(R) Core(TM) i7-6700 CPU @ 3.40GHz" becomes "Intel Core i7-6700". The
    /// "@" tail is cut first, so that "CPU" ends up at the end where the regex can match it.
    /// </summary>
    public static string ShortCpu(string name)
    {
        var s = name
            .Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
        var at = s.IndexOf(" @ ", StringComparison.Ordinal);   // "… CPU @ 3.40GHz"
        if (at > 0) s = s[..at];
        // Only a suffix is removed. The word "Processor" in the middle of a name is kept.
        s = Regex.Replace(s, @"\s+(CPU|Processor|\d+-Core Processor)\s*$", "", RegexOptions.IgnoreCase);
        // Deleting the marks leaves double spaces, and this collapses them.
        return Regex.Replace(s, @"\s{2,}", " ").Trim();
    }
    public sealed record Row(string Label, string Value);
}

/// <summary>Read-only hardware/OS identity. CPU/GPU/RAM/OS from WMI (fast, no admin needed);
/// power plan via powercfg /getactivescheme (a read, not a change, so not journaled).</summary>
public static class SystemInfoService
{
    public static HardwareInfo Read()
    {
        // Returns the property of the first result only, or "unknown" when a query has no rows,
        // gives null, or throws.
        string One(string query, string prop)
        {
            try
            {
                using var s = new ManagementObjectSearcher(query);
                foreach (ManagementObject o in s.Get())
                    return o[prop]?.ToString()?.Trim() ?? "unknown";
            }
            catch { }
            return "unknown";
        }

        var cpu = One("select Name from Win32_Processor", "Name");
        var gpu = One("select Name from Win32_VideoController where VideoProcessor is not null", "Name");
        // With an NVIDIA GPU present, the installed driver line replaces the WMI adapter name.
        var driverLine = CleanDriverGuide.DriverLine();
        // The driver line is used unless it begins with "no NVIDIA", meaning an NVIDIA card was
        // found. GpuName later cuts the part after " · ".
        if (!driverLine.StartsWith("no NVIDIA")) gpu = driverLine;
        double ramBytes = 0;
        try
        {
            using var s = new ManagementObjectSearcher("select TotalPhysicalMemory from Win32_ComputerSystem");
            foreach (ManagementObject o in s.Get())
                ramBytes = Convert.ToDouble(o["TotalPhysicalMemory"]);
        }
        catch { }
        // 1073741824 is 2^30. For example, 34359738368 bytes shows as "32 GB". F0 rounds, so 15.9
        // GiB shows as 16.
        var ram = ramBytes > 0 ? $"{ramBytes / 1073741824.0:F0} GB" : "unknown";
        var os = $"{One("select Caption from Win32_OperatingSystem", "Caption")} · build {Environment.OSVersion.Version.Build}";

        var plan = "unknown";
        try
        {
            var (_, o) = CmdExecutor.Run("powercfg.exe", "/getactivescheme");
            // The plan name is whatever sits between the first "(" and the first ")" in the
            // powercfg output.
            var a = o.IndexOf('('); var b = o.IndexOf(')');
            if (a >= 0 && b > a) plan = o[(a + 1)..b];
        }
        catch { }

        // Primary display's panel line. Read-only (no mode change here); one enum call.
        var panel = "unknown";
        try
        {
            // Sorting by Primary descending puts the primary display first. When there is no
            // primary, the first display enumerated is used.
            var monitor = DisplayService.Enumerate().OrderByDescending(m => m.Primary).FirstOrDefault();
            if (monitor is not null)
                panel = monitor.CurrentHz < monitor.MaxHz
                    ? $"{monitor.Width}×{monitor.Height} @ {monitor.CurrentHz} Hz (panel max {monitor.MaxHz})"
                    : $"{monitor.Width}×{monitor.Height} @ {monitor.CurrentHz} Hz";
        }
        catch { }

        int frameCap = 0;
        try { frameCap = IniExecutor.AutoFrameCap(); } catch { }

        var chassis = "unknown";
        try { chassis = Core.SystemInfo.IsLaptop() ? "laptop" : "desktop"; } catch { }

        return new HardwareInfo(cpu, gpu, ram, os, Environment.MachineName, plan, panel, frameCap,
            NicLine(), chassis, RamKind());
    }

    // "DDR5-4800 · 2x32 GB" from Win32_PhysicalMemory; empty when WMI has nothing
    // (virtual machines often report SMBIOS memory type 0) so the row stays just "64 GB".
    private static string RamKind()
    {
        try
        {
            var sticks = new List<(int Type, long Mhz, long Bytes)>();
            using var s = new ManagementObjectSearcher(
                "SELECT SMBIOSMemoryType, ConfiguredClockSpeed, Speed, Capacity FROM Win32_PhysicalMemory");
            foreach (ManagementObject o in s.Get())
            {
                // A missing value or one that will not convert counts as 0, so a single bad
                // property does not drop the whole stick.
                long N(string k) { try { return Convert.ToInt64(o[k] ?? 0); } catch { return 0; } }
                sticks.Add(((int)N("SMBIOSMemoryType"),
                            N("ConfiguredClockSpeed") is var c && c > 0 ? c : N("Speed"),
                            N("Capacity")));
            }
            return DescribeRam(sticks);
        }
        catch { return ""; }
    }

    // Pure: memory type from the first stick, the highest reported speed, and an "NxM GB"
    // layout only when every stick has the same capacity (mixed sizes get no layout).
    public static string DescribeRam(IReadOnlyList<(int Type, long Mhz, long Bytes)> sticks)
    {
        if (sticks.Count == 0) return "";
        // SMBIOS memory type codes; "" for anything else (0 unknown/virtual, 2 DRAM, …).
        var ddr = sticks[0].Type switch { 20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => "" };
        // With mixed sticks, the highest speed wins. For example, sticks at 4800 and 5600 show as
        // DDR5-5600.
        var mhz = sticks.Max(x => x.Mhz);
        var spec = ddr.Length > 0 && mhz > 0 ? $"{ddr}-{mhz}" : ddr.Length > 0 ? ddr : mhz > 0 ? $"{mhz} MT/s" : "";
        // Integer division, so any stick under 1 GiB gives 0. The All(g > 0) check then drops the
        // layout, instead of printing a size such as "2x0 GB".
        var sticksGb = sticks.Select(x => x.Bytes / 1073741824).ToList();
        // Two 32 GiB sticks of type 34 at 4800 give "DDR5-4800 · 2x32 GB". A mix of 16 and 32
        // gives "DDR5-4800".
        var capacity = sticksGb.All(g => g > 0) && sticksGb.Distinct().Count() == 1
            ? $"{sticks.Count}x{sticksGb[0]} GB" : "";
        return string.Join(" · ", new[] { spec, capacity }.Where(x => x.Length > 0));
    }

    /// <summary>Connected adapters only; wired before Wi-Fi. MAC omitted. RSS state read from
    /// the wired adapter's class key (*RSS).</summary>
    private static string NicLine()
    {
        try
        {
            var nic = NicTuning.Adapters().Where(x => x.Up)
                .OrderBy(x => x.Wifi).FirstOrDefault();   // false sorts first: wired adapters lead
            if (nic is null) return "no connected adapter";
            var rss = "";
            // RSS is read only for a wired adapter with a class key. Wi-Fi adapters show no RSS
            // state.
            if (!nic.Wifi && nic.ClassKey is { } key)
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                    rss = k?.GetValue("*RSS")?.ToString() switch { "1" => " · RSS on", "0" => " · RSS off", _ => "" };
            return nic.Description + (nic.Wifi ? " · Wi-Fi" : "") + rss;
        }
        catch { return "unknown"; }
    }
}
