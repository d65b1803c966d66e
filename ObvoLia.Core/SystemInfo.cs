using System.Management;

namespace ObvoLia.Core;

public static class SystemInfo
{
    /// <summary>SMBIOS chassis types of portable machines: portable, laptop, notebook, hand held,
    /// sub notebook, tablet, convertible, detachable.</summary>
    static readonly ushort[] Portable = [8, 9, 10, 11, 14, 30, 31, 32];

    public static bool IsLaptop()
    {
        using var s = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
        return s.Get().Cast<ManagementObject>()
            .Any(mo => mo["ChassisTypes"] is ushort[] types && types.Any(Portable.Contains));
    }
}
