namespace ObvoLia.App.Services;

/// <summary>
/// A PCI device that raises interrupts, as read from PnP and its Interrupt Management keys: kind
/// (GPU/USB/NIC/Audio), MSI support, the affinity policy and mask in force, whether the mouse hangs
/// off it, and for a NIC its class key and RSS state.
/// </summary>
public sealed record IrqDevice(string Name, string InstanceId, string Kind, bool MsiSupported,
    int? DevicePolicy, ulong? Mask, bool MousePath, bool RssCapable, string? NicClassKey, string? RssEnabled)
{
    /// <summary>The device's Affinity Policy key under HKLM.</summary>
    public string AffinityKey => @"SYSTEM\CurrentControlSet\Enum\" + InstanceId + @"\Device Parameters\Interrupt Management\Affinity Policy";

    /// <summary>A policy other than the machine default (0) is set on the device.</summary>
    public bool HasForcedPolicy => DevicePolicy is { } p && p != 0;
}

/// <summary>One placement row: the device, what to do with it ("pin CPU4", "RSS CPU4/6", "OS default",
/// "clear forced policy", "unpinned"), why, and whether the row only informs.</summary>
public sealed record AffinityRec(IrqDevice Device, string Recommendation, string Note, bool Passive);
