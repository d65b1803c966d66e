/*
 * Finds the machine's physical network adapters through CIM, reads each adapter's advanced driver
 * properties, and checks them against the fixed Rules table to get one row per setting.
 * Plan(adapter) reads the live values and hands them to the pure Plan(wifi, props). Actions then
 * turns the rows that need a change into registry writes under that adapter's class key. Rows come
 * out in Rules order, filtered by adapter type. JournalKey gives every consumer the same key
 * string for an adapter.
 */
using ObvoLia.Core.Models;
using System.Management;
using System.Text.Json;

namespace ObvoLia.App.Services;

/// <summary>
/// One row of a plan. Now is the driver's current display value, Target is the chosen valid display
/// value, and TargetRegValue is its raw registry string. State is "absent", "ok", "kept" or
/// "change", as Plan sets it.
/// </summary>
public sealed record NicRow(
    string Label, string Keyword, string Now, string Target,
    string? TargetRegValue, string State, string Evidence, string Note);

/// <summary>
/// Target lists the acceptable display values in order of preference, and the first one that
/// matches wins. WifiOnly and EthernetOnly limit a rule to one adapter type, and a rule with
/// neither flag applies to both. Kept marks a value to keep as it is: a match reports "kept", and a
/// mismatch gets a "Restoring: " note.
/// </summary>
public sealed record NicRule(
    string Keyword, string Label, string[] Target, string Evidence, string Note,
    bool WifiOnly = false, bool EthernetOnly = false, bool Kept = false);

public static class NicTuning
{
    /// <summary>Journal key for this adapter: "nic:" + PNP id. ONE source of
    /// truth so every consumer agrees: Apply, Revert, the warning that follows a
    /// live transport switch, and the rules readout. A second key string compiles
    /// fine, changes nothing visibly, and reverts silently nowhere.</summary>
    public static string JournalKey(NicAdapter a) => "nic:" + a.PnpId;

    /// <summary>Physical adapters only, with the class key wifi.ps1 writes into.</summary>
    public static IReadOnlyList<NicAdapter> Adapters()
    {
        // This map is keyed by PnP id. An adapter with no entry gets a null ClassKey, which later
        // makes Actions return nothing for it.
        var classKeys = AffinityService.NicClassKeyMap();
        var list = new List<NicAdapter>();
        try
        {
            // Queries MSFT_NetAdapter in root\StandardCimv2. The searcher is disposed when the try
            // block ends, including when it ends through an exception.
            using var q = new ManagementObjectSearcher(
                @"root\StandardCimv2",
                "SELECT Name, InterfaceDescription, PnPDeviceID, NdisPhysicalMedium, MediaConnectState, ConnectorPresent, HardwareInterface FROM MSFT_NetAdapter");
            foreach (ManagementObject o in q.Get())
            {
                // Skips an adapter only when HardwareInterface is explicitly false. A null or
                // non-bool value lets the adapter through.
                if (o["HardwareInterface"] is bool hw && !hw) continue;
                var pnp = o["PnPDeviceID"]?.ToString();
                // Without a PnP id there is neither a journal key nor a class-key lookup, so the
                // adapter is dropped.
                if (string.IsNullOrEmpty(pnp)) continue;
                // A missing medium counts as 0, so it falls into the unknown-but-present case
                // below.
                var medium = Convert.ToUInt32(o["NdisPhysicalMedium"] ?? 0u);
                bool wifi = medium == 9;
                // Medium 9 is the only value treated as Wi-Fi. Mediums 14 and 0 pass as non-Wi-Fi,
                // and every other medium is dropped.
                if (!wifi && medium != 14 && medium != 0) continue; // 802.3, native 802.11, or unknown-but-present
                // Up is true only when MediaConnectState equals 1. ClassKey is null when the map
                // has no entry for this PnP id.
                list.Add(new NicAdapter(
                    o["Name"]!.ToString()!, o["InterfaceDescription"]?.ToString() ?? "", pnp,
                    wifi, Convert.ToUInt32(o["MediaConnectState"] ?? 0u) == 1,
                    classKeys.TryGetValue(pnp, out var k) ? k : null));
            }
        }
        catch
        {
            // CIM unreachable: no adapters rather than a crash; the card says so.
        }
        // If an exception stops the loop partway, the adapters collected so far are still
        // returned. Sorting puts connected adapters first, because true sorts ahead of false when
        // descending. Within each group, Ethernet comes before Wi-Fi. Example: an up Wi-Fi, a down
        // Ethernet and an up Ethernet come out as up Ethernet, up Wi-Fi, down Ethernet.
        return list.OrderByDescending(a => a.Up).ThenBy(a => a.Wifi).ToList();
    }

    /// <summary>Read the adapter's live values and map each rule onto them. Wi-Fi
    /// vs Ethernet choose their own rule sets: the same display name means
    /// different things on a radio.</summary>
    public static IReadOnlyList<NicRow> Plan(NicAdapter a)
    {
        // Keyed by registry keyword and compared case-insensitively, so a rule's keyword matches
        // however the driver cases it. Valid and ValidReg are index-paired: position i of one
        // matches position i of the other.
        var now = new Dictionary<string, (string Display, string[] Valid, string[] ValidReg)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Backslashes and single quotes in the adapter name are escaped so the name stays one
            // string literal in the WHERE clause. Example: a'b becomes 'a\'b'.
            using var q = new ManagementObjectSearcher(
                @"root\StandardCimv2",
                "SELECT RegistryKeyword, DisplayValue, ValidDisplayValues, ValidRegistryValues FROM MSFT_NetAdapterAdvancedPropertySettingData WHERE Name = '"
                + a.Name.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            foreach (ManagementObject o in q.Get())
            {
                // A property with no keyword can't be matched to any rule, so it is skipped.
                var kw = o["RegistryKeyword"]?.ToString();
                if (kw == null) continue;
                // A repeated keyword overwrites the earlier entry. Missing arrays become empty, so
                // no target can match and the row later reports "absent".
                now[kw] = (
                    o["DisplayValue"]?.ToString() ?? "",
                    o["ValidDisplayValues"] as string[] ?? Array.Empty<string>(),
                    o["ValidRegistryValues"] as string[] ?? Array.Empty<string>());
            }
        }
        catch { }
        // If the query fails, the dictionary stays empty or partly filled, and every rule without
        // an entry comes out "absent".
        return Plan(a.Wifi, now);
    }

    /// <summary>Pure mapping for tests. A target matches a valid display value
    /// exactly or by prefix; the row carries the matching raw registry value.</summary>
    public static IReadOnlyList<NicRow> Plan(
        bool wifi, IReadOnlyDictionary<string, (string Display, string[] Valid, string[] ValidReg)> props)
    {
        var rows = new List<NicRow>();
        // Wi-Fi adapters get every rule not marked EthernetOnly, and Ethernet adapters get every
        // rule not marked WifiOnly.
        foreach (var r in Rules.Where(r => wifi ? !r.EthernetOnly : !r.WifiOnly))
        {
            // The driver doesn't expose the keyword at all, so Now stays empty as well as Target.
            if (!props.TryGetValue(r.Keyword, out var p))
            {
                rows.Add(new NicRow(r.Label, r.Keyword, "", "", null, "absent", r.Evidence,
                    "Not exposed by this driver."));
                continue;
            }
            // Each target is tried in order: first an exact case-insensitive match, then the first
            // valid value that starts with the target. The first hit stops the search. Example: if
            // the driver offers "Lowest" and "Medium", the target "1. Lowest" fails both tests,
            // and "Lowest" then matches exactly at index 0.
            int idx = -1;
            foreach (var want in r.Target)
            {
                idx = Array.FindIndex(p.Valid,
                    d => d.Equals(want, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                {
                    idx = Array.FindIndex(p.Valid,
                        d => d.StartsWith(want, StringComparison.OrdinalIgnoreCase));
                }
                if (idx >= 0) break;
            }
            // The index must also fall within ValidReg, because the raw registry value is taken
            // from the same position. Unlike the branch above, this "absent" row still reports the
            // current display value.
            if (idx < 0 || idx >= p.ValidReg.Length)
            {
                rows.Add(new NicRow(r.Label, r.Keyword, p.Display, "", null, "absent", r.Evidence,
                    "This driver offers no matching value."));
                continue;
            }
            // Compared case-insensitively: the registry read path stringifies
            // whatever REG_SZ type a vendor driver chose, so "WakeOnLink" can
            // come back "Disabled" while wifi.ps1 wrote "disabled", and an
            // exact compare reports a settled state as CHANGE on every
            // re-probe of the machine that actually ran the revert.
            string display = p.Valid[idx];
            bool same = p.Display.Equals(display, StringComparison.OrdinalIgnoreCase);
            // A matching value reports "kept" for Kept rules and "ok" for all others. Any mismatch
            // is "change", whether or not the rule is Kept.
            string state = same ? (r.Kept ? "kept" : "ok") : "change";
            // Example: a checksum offload rule whose current value is "Disabled" gets state
            // "change" and a note that begins "Restoring: ".
            string note = r.Kept && !same ? "Restoring: " + r.Note : r.Note;
            // TargetRegValue is the raw registry string that sits at the same index as the chosen
            // display value. Actions writes exactly this string.
            rows.Add(new NicRow(r.Label, r.Keyword, p.Display, display, p.ValidReg[idx],
                state, r.Evidence, note));
        }
        return rows;
    }

    /// <summary>The rules, each with its evidence.</summary>
    public static readonly NicRule[] Rules =
    {
        new("ITR", "Interrupt Moderation Rate", new[] { "Minimal" }, "M-OWN",
            "Measured on an i210: Off (~2.65M intr/s) and Minimal (~640K) gave comparable DPC latency at game-scale traffic. Minimal is the pick; Off is a legitimate override, not a free win.",
            EthernetOnly: true),
        new("*InterruptModeration", "Interrupt Moderation", new[] { "Enabled" }, "M-OWN",
            "Left on: with a Minimal rate (where exposed) moderation costs nothing measurable, and switching it off multiplies interrupts.",
            EthernetOnly: true, Kept: true),
        new("*EEE", "Energy-Efficient Ethernet", new[] { "Disabled", "Off" }, "CONS",
            "Link-level power napping: off for latency consistency.",
            EthernetOnly: true),
        new("*FlowControl", "Flow Control", new[] { "Disabled", "Off" }, "CONS",
            "Pause frames off on a clean home link.",
            EthernetOnly: true),
        new("*RscIPv4", "Recv Segment Coalescing (IPv4)", new[] { "Disabled" }, "CONS",
            "Coalescing trades latency for throughput: the wrong trade for games.",
            EthernetOnly: true),
        new("*RscIPv6", "Recv Segment Coalescing (IPv6)", new[] { "Disabled" }, "CONS",
            "Same as IPv4.",
            EthernetOnly: true),
        new("AdaptiveIFS", "Adaptive Inter-Frame Spacing", new[] { "Disabled" }, "CONS",
            "Intel-specific pacing: off.",
            EthernetOnly: true),
        new("*LsoV2IPv4", "Large Send Offload v2 (IPv4)", new[] { "Disabled" }, "ANEC",
            "Scene-standard off. Honest tier: a bulk-send feature game traffic barely touches.",
            EthernetOnly: true),
        new("*LsoV2IPv6", "Large Send Offload v2 (IPv6)", new[] { "Disabled" }, "ANEC",
            "Same as IPv4.",
            EthernetOnly: true),
        new("EnableGreenEthernet", "Green Ethernet (Realtek)", new[] { "Disabled" }, "CONS",
            "Realtek power saving on the link: off.",
            EthernetOnly: true),
        new("PowerSavingMode", "Power Saving Mode (Realtek)", new[] { "Disabled" }, "CONS",
            "Realtek adapter power saving: off.",
            EthernetOnly: true),
        new("AutoDisableGigabit", "Auto Disable Gigabit (Realtek)", new[] { "Disabled" }, "CONS",
            "Stops the link dropping to 100 Mbps to save power.",
            EthernetOnly: true),
        new("ULPMode", "Ultra Low Power Mode (Intel)", new[] { "Disabled" }, "CONS",
            "Intel deep link power state: off.",
            EthernetOnly: true),
        new("*RSS", "Receive Side Scaling", new[] { "Enabled" }, "CONS",
            "On: spreads receive work across cores. Which cores is the Affinity Lab's job, where topology rules apply.",
            EthernetOnly: true),
        new("AdvancedEEE", "Advanced EEE (Realtek)", new[] { "Disabled" }, "CONS",
            "Realtek's extra link power saving: off.",
            EthernetOnly: true),
        new("GigaLite", "Gigabit Lite (Realtek)", new[] { "Disabled" }, "CONS",
            "Low-power gigabit mode: off.",
            EthernetOnly: true),
        new("ReduceSpeedOnPowerDown", "Reduce Speed On Power Down (Intel)", new[] { "Disabled" }, "CONS",
            "Stops the link renegotiating to a slower speed.",
            EthernetOnly: true),
        new("SipsEnabled", "System Idle Power Saver (Intel)", new[] { "Disabled" }, "CONS",
            "Intel idle link power saving: off.",
            EthernetOnly: true),
        new("WakeOnLink", "Wake on Link Settings (Intel)", new[] { "Disabled" }, "CONS",
            "Housekeeping: no in-game effect; stops cable events waking the PC.",
            EthernetOnly: true),
        new("*SelectiveSuspend", "Selective Suspend (USB adapters)", new[] { "Disabled" }, "CONS",
            "USB network adapters napping between packets: off.",
            EthernetOnly: true),
        new("*WakeOnMagicPacket", "Wake on Magic Packet", new[] { "Disabled" }, "CONS",
            "Housekeeping: no in-game effect; stops the network waking the PC from sleep."),
        new("*WakeOnPattern", "Wake on Pattern Match", new[] { "Disabled" }, "CONS",
            "Housekeeping: no in-game effect; stops random traffic waking the PC."),
        new("*ModernStandbyWoLMagicPacket", "Wake from Modern Standby", new[] { "Disabled" }, "CONS",
            "Housekeeping: same as Wake on Magic Packet, for Modern Standby."),
        new("*PMARPOffload", "ARP Offload", new[] { "Disabled" }, "CONS",
            "A sleep-time feature (the card answers network pings while the PC sleeps): off."),
        new("*PMNSOffload", "NS Offload", new[] { "Disabled" }, "CONS",
            "Same as ARP Offload, for IPv6: off."),
        new("*DeviceSleepOnDisconnect", "Device Sleep on Disconnect", new[] { "Disabled" }, "CONS",
            "Stops the adapter powering down when the link drops for a moment."),
        new("*IPChecksumOffloadIPv4", "IPv4 Checksum Offload", new[] { "Rx & Tx Enabled" }, "CONS",
            "Kept on: disabling burns CPU for zero latency win. Restored if a tweak pack switched it off.",
            EthernetOnly: true, Kept: true),
        new("*TCPChecksumOffloadIPv4", "TCP Checksum Offload (IPv4)", new[] { "Rx & Tx Enabled" }, "CONS",
            "Kept on (restored if a pack switched it off).",
            EthernetOnly: true, Kept: true),
        new("*TCPChecksumOffloadIPv6", "TCP Checksum Offload (IPv6)", new[] { "Rx & Tx Enabled" }, "CONS",
            "Kept on (restored if a pack switched it off).",
            EthernetOnly: true, Kept: true),
        new("*UDPChecksumOffloadIPv4", "UDP Checksum Offload (IPv4)", new[] { "Rx & Tx Enabled" }, "CONS",
            "Kept on (restored if a pack switched it off).",
            EthernetOnly: true, Kept: true),
        new("*UDPChecksumOffloadIPv6", "UDP Checksum Offload (IPv6)", new[] { "Rx & Tx Enabled" }, "CONS",
            "Kept on (restored if a pack switched it off).",
            EthernetOnly: true, Kept: true),
        // Wi-Fi tier: only felt on-link.
        new("BgScanGlobalBlocking", "Background scan blocking", new[] { "On Good RSSI" }, "CONS",
            "Background network scans cause periodic ping spikes. Blocks them while your signal is good; still scans if it drops.",
            WifiOnly: true),
        new("RoamAggressiveness", "Roaming Aggressiveness", new[] { "1. Lowest", "Lowest" }, "CONS",
            "A desk PC does not roam: lowest stops hunting for other access points mid-match.",
            WifiOnly: true),
        new("MIMOPowerSaveMode", "MIMO Power Save Mode", new[] { "No SMPS" }, "CONS",
            "Keeps every antenna chain awake.",
            WifiOnly: true),
        new("*PacketCoalescing", "Packet Coalescing", new[] { "Disabled" }, "CONS",
            "Batching packets to save power adds delay: off.",
            WifiOnly: true),
        new("uAPSDSupport", "U-APSD support", new[] { "Disabled" }, "ANEC",
            "Wi-Fi power-save delivery: off.",
            WifiOnly: true),
        new("RoamingPreferredBandType", "Preferred Band", new[] { "3. Prefer 5GHz band", "Prefer 5GHz band" }, "CONS",
            "5 GHz: less crowded, lower latency than 2.4 GHz.",
            WifiOnly: true),
    };

    /// <summary>Translate the current rows into actions against THIS adapter
    /// (reg path = the adapter's own class key, found by wifi.ps1's identity
    /// mapping, never guessed from the instance index). Only rows that need a
    /// change and expose a registry value become actions.</summary>
    public static IReadOnlyList<ActionSpec> Actions(NicAdapter a, IEnumerable<NicRow> rows)
    {
        // Without a class key there is no registry path to write to, so no actions are produced
        // even when rows show changes.
        if (a.ClassKey == null) return Array.Empty<ActionSpec>();
        // Each remaining row becomes an HKLM String write, named by its keyword, under the
        // adapter's own class key. The value is serialized as a JSON string element. Rows in
        // states "ok", "kept" or "absent" produce nothing.
        return rows
            .Where(r => r.State == "change" && r.TargetRegValue != null)
            .Select(r => new ActionSpec
            {
                Type = "reg", Hive = "HKLM", Path = a.ClassKey,
                Name = r.Keyword, ValueType = "String",
                Value = JsonSerializer.SerializeToElement(r.TargetRegValue),
            })
            .ToList();
    }
}
