using System.IO.MemoryMappedFiles;
using System.Management;
using System.Text;

namespace ObvoLia.App.Services;

/// <summary>
/// Where the CPU temperature comes from.
///
/// Windows does not give a user-mode process the CPU temperature without a kernel driver behind it.
/// This app loads no such driver of its own; it reads the figures that a monitoring tool the user
/// already runs publishes, so the source is a chain and this reports which rung answered.
/// </summary>
public static class CpuTempSource
{
    /// <summary>The package sensor by HWiNFO's own labels, most authoritative first.</summary>
    static readonly string[] PackageLabels =
    {
        "CPU Package", "CPU (Tctl/Tdie)", "CPU Die (average)", "Core Max", "CPU",
    };

    /// <summary>
    /// The label is a fixed 128-byte field, NUL padded, at byte 12 of a reading record of at least 292
    /// bytes (header field order per HWiNFO's SENS_SM2 layout). The value is a double at byte 284.
    /// </summary>
    public const int LabelOffset = 12;
    /// <summary>
    /// A record needs ValueOffset plus 8 bytes, 292, for the double to fit; ParseHwInfo rejects
    /// smaller record sizes.
    /// </summary>
    public const int ValueOffset = 284;

    /// <summary>One attempt: HWiNFO shared memory first, then LibreHardwareMonitor, then OpenHardwareMonitor.</summary>
    public static Reading? TryRead() => TryHwInfo() ?? TryWmi(@"LibreHardwareMonitor") ?? TryWmi(@"OpenHardwareMonitor");

    /// <summary>
    /// HWiNFO publishes its sensors as a named shared-memory block (signature HWiS) once "Shared Memory
    /// Support" is on. The readings are fixed-size records of (type, label, value).
    /// </summary>
    public static Reading? TryHwInfo()
    {
        try
        {
            // Opening with read rights only means the app never writes into the monitoring tool's
            // block.
            using var mmf = MemoryMappedFile.OpenExisting("Global\\HWiNFO_SENS_SM2", MemoryMappedFileRights.Read);
            using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            var header = new byte[44];
            view.ReadArray(0, header, 0, header.Length);
            // Bytes 32, 36 and 40 of the header hold the first-record offset, the record size and
            // the record count.
            int off = BitConverter.ToInt32(header, 32), size = BitConverter.ToInt32(header, 36), n = BitConverter.ToInt32(header, 40);
            // The product is computed in long so a large size times count cannot overflow int
            // before the bound check.
            long end = (long)off + (long)size * n;
            // The 8,000,000 cap bounds the array allocated next, whatever the header claims.
            if (off <= 0 || size <= 0 || n <= 0 || end > view.Capacity || end > 8_000_000) return null;
            var data = new byte[end];
            // The copy starts at 0, so record offsets taken from the header index straight into
            // this array.
            view.ReadArray(0, data, 0, data.Length);
            var reading = ParseHwInfo(data);
            return reading is { } r ? new Reading(r, "HWiNFO") : null;
        }
        catch { /* not mapped: the other rungs answer */ }
        return null;
    }

    /// <summary>Pure over the bytes so the offsets can be proved against a synthetic block.</summary>
    public static double? ParseHwInfo(byte[] b)
    {
        if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "HWiS") return null;
        int off = BitConverter.ToInt32(b, 32), size = BitConverter.ToInt32(b, 36), n = BitConverter.ToInt32(b, 40);
        // A record smaller than 292 bytes cannot hold the value double, so the whole block is
        // rejected.
        if (size < ValueOffset + 8 || off <= 0) return null;
        var temps = new List<(string Label, double Value)>();
        for (int i = 0; i < n; i++)
        {
            int rec = off + i * size;
            // Stops at the first record that would read past the array, so a short copy yields
            // fewer readings, never an exception.
            if (rec + ValueOffset + 8 > b.Length) break;
            // Records whose type field is not 1 are skipped, so only temperature readings are
            // considered.
            if (BitConverter.ToInt32(b, rec) != 1) continue; // SENSOR_READING_TYPE_TEMP
            string label = Encoding.ASCII.GetString(b, rec + LabelOffset, 128);
            // The label is NUL padded; everything from the first NUL on is cut off.
            int cut = label.IndexOf('\0');
            string name = (cut >= 0 ? label[..cut] : label).Trim();
            temps.Add((name, BitConverter.ToDouble(b, rec + ValueOffset)));
        }
        // Labels are tried in PackageLabels order, so an earlier label wins even if a later one
        // also appears.
        foreach (string want in PackageLabels)
        {
            var hit = temps.FirstOrDefault(t => t.Label.Equals(want, StringComparison.OrdinalIgnoreCase));
            // Readings outside 0 to 125 exclusive are treated as bogus and the next label is
            // tried.
            if (hit.Label is not null && hit.Value is > 0 and < 125) return hit.Value;
        }
        return null;
    }

    static Reading? TryWmi(string ns)
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\" + ns,
                "SELECT Name, Value, Identifier FROM Sensor WHERE SensorType='Temperature'");
            var temps = s.Get().Cast<ManagementObject>()
                         .Where(o => (o["Identifier"]?.ToString() ?? "").Contains("cpu", StringComparison.OrdinalIgnoreCase))
                         .Select(o => (Label: o["Name"]?.ToString() ?? "", Value: Convert.ToDouble(o["Value"])))
                         .ToList();
            // The monitors expose named rows; prefer the package figure over an average.
            foreach (string want in PackageLabels.Append("Core (Tctl/Tdie)").Append("Core Average"))
            {
                var hit = temps.FirstOrDefault(t => t.Label.Equals(want, StringComparison.OrdinalIgnoreCase));
                if (hit.Label is not null && hit.Value is > 0 and < 125)
                    return new Reading(hit.Value, ns);
            }
        }
        catch { /* namespace not installed */ }
        return null;
    }

    public sealed record Reading(double Celsius, string Source);
}
