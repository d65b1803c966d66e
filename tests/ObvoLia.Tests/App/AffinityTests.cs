/*
 * Checks that AffinityService assigns interrupt placements to devices from a CPU topology, turns
 * each placement into registry actions, and that RealEngineAdapter applies and reverts those
 * writes through a journal key per device. The first test feeds one device list through a flat and
 * a hybrid topology and compares the recommendation strings. The second turns hand-made
 * recommendations into action lists and checks names, value types and values. The third runs under
 * a temporary Paths root with Pro forced on, and its expectations split on whether the process
 * runs on Windows, since only there does the registry exist.
 */
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.App;

// Paths.PathOverride is process-wide: tests that redirect it share this collection.
[Collection("Paths")]
public class AffinityTests
{
    private static readonly IrqDevice Gpu = new("NVIDIA GeForce RTX 4070", @"PCI\VEN_10DE&DEV_2786\4&1", "GPU", true, null, null, false, false, null, null);
    private static readonly IrqDevice MouseUsb = new("USB xHCI Host Controller", @"PCI\VEN_8086&DEV_7AE0\3&2", "USB", true, null, null, true, false, null, null);
    private static readonly IrqDevice OtherUsb = new("USB Host Controller 2", @"PCI\VEN_1022&DEV_43EE\3&3", "USB", true, null, null, false, false, null, null);
    /// <summary>
    /// Of the six devices only this one carries a class key path; the RSS actions checked later are
    /// written under it, while pin actions go to AffinityKey.
    /// </summary>
    private static readonly IrqDevice Nic = new("Intel Ethernet I226-V", @"PCI\VEN_8086&DEV_125C\3&4", "NIC", true, 4, 1UL << 2, false, true,
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001", "1");
    /// <summary>
    /// It carries the same 4 and 1UL &lt;&lt; 2 values as Nic, but false where Nic has true, and it
    /// is the one the recommendation says to clear.
    /// </summary>
    private static readonly IrqDevice OldNic = new("Realtek PCIe GbE", @"PCI\VEN_10EC&DEV_8168\3&5", "NIC", false, 4, 1UL << 2, false, false, null, null);
    private static readonly IrqDevice Audio = new("High Definition Audio Controller", @"PCI\VEN_8086&DEV_7AD0\3&6", "Audio", true, null, null, false, false, null, null);
    /// <summary>
    /// Both Recommend calls see all six devices, so each device's result depends on what the ones
    /// before it took.
    /// </summary>
    private static readonly IrqDevice[] Devices = [Gpu, MouseUsb, OtherUsb, Nic, OldNic, Audio];

    // Cores c0..cN with two SMT siblings each; efficiency class per core.
    private static Topology Topo(params int[] effPerCore) =>
        new(effPerCore.SelectMany((eff, core) => new[] { new LogicalCpu(core * 2, core, eff, 0), new LogicalCpu(core * 2 + 1, core, eff, 0) }).ToList());

    /// <summary>
    /// Single throws if a device has no recommendation or has more than one, so each device must
    /// get exactly one.
    /// </summary>
    private static string Rec(IReadOnlyList<AffinityRec> recs, IrqDevice d) => recs.Single(r => r.Device == d).Recommendation;

    [Fact]
    public void Recommend_places_gpu_mouse_and_nic_on_distinct_p_cores_never_core_0()
    {
        // Four cores of efficiency class 0 give CPUs 0 to 7, with core k's first sibling at CPU
        // 2k: CPU4 is core 2, CPU6 is core 3 and CPU2 is core 1.
        var flat = AffinityService.Recommend(Topo(0, 0, 0, 0), Devices);
        Assert.Equal("pin CPU4", Rec(flat, Gpu));          // second free P-core
        Assert.Equal("pin CPU6", Rec(flat, MouseUsb));
        Assert.Equal("RSS CPU2", Rec(flat, Nic));          // what is left, never core 0
        Assert.Equal("clear forced policy", Rec(flat, OldNic));
        Assert.Equal("OS default", Rec(flat, OtherUsb));
        Assert.Equal("unpinned", Rec(flat, Audio));

        // Hybrid: two P-cores, four E-cores. Only P-core 1 is free; E-cores never take a pin.
        var hybrid = AffinityService.Recommend(Topo(1, 1, 0, 0, 0, 0), Devices);
        // CPU2 is core 1's first sibling. Core 0 is kept free, so once the GPU takes core 1 the
        // mouse controller and the NIC get no pin.
        Assert.Equal("pin CPU2", Rec(hybrid, Gpu));
        Assert.Equal("OS default", Rec(hybrid, MouseUsb));
        Assert.Equal("OS default", Rec(hybrid, Nic));
    }

    [Fact]
    public void PlanActions_writes_policy_and_mask_for_a_pin_and_rss_keys_for_a_nic()
    {
        var pin = AffinityService.PlanActions(new AffinityRec(Gpu, "pin CPU4", "", false));
        Assert.All(pin, a => Assert.Equal(Gpu.AffinityKey, a.Path));
        // A pin is two writes to the same key: first the policy, then the mask.
        Assert.Equal(("DevicePolicy", "DWord", 4), (pin[0].Name, pin[0].ValueType, pin[0].Value!.Value.GetInt32()));
        // The mask is eight bytes with the lowest byte first: CPU4 sets bit 4, which is 16 in byte
        // 0.
        Assert.Equal(new[] { 16, 0, 0, 0, 0, 0, 0, 0 }, pin[1].Value!.Value.EnumerateArray().Select(b => b.GetInt32()));

        // RSS steering goes to the class key; the forced policy a guide left behind is deleted.
        var rss = AffinityService.PlanActions(new AffinityRec(Nic, "RSS CPU4/6", "", false));
        // RSS CPU4/6 starts at CPU 4 and spans two processors, 4 and 6; both values are written as
        // strings.
        Assert.Equal(new[] { "*RSSBaseProcNumber=\"4\"", "*MaxRssProcessors=\"2\"", "DevicePolicy=" },
            rss.Select(a => a.Name + "=" + a.Value?.GetRawText()));
        Assert.Equal("regdelete", rss[2].Type);

        Assert.Equal(new[] { "DevicePolicy", "AssignmentSetOverride" },
            AffinityService.PlanActions(new AffinityRec(OldNic, "clear forced policy", "", false)).Select(a => a.Name));
        Assert.Empty(AffinityService.PlanActions(new AffinityRec(Audio, "unpinned", "", true)));
        Assert.Empty(AffinityService.PlanActions(new AffinityRec(Gpu, "pin CPU64", "", false)));   // past a group-0 mask
    }

    [Fact]
    public async Task Apply_and_revert_go_through_the_device_journal_key()
    {
        using var tmp = new TempDir(root: true);
        // Entitlement is process-wide; the finally block resets it to null so later tests see the
        // normal state.
        Entitlement.SetForTests(true);
        try
        {
            Assert.True(Entitlement.RequirePro());
            var real = new RealEngineAdapter(new Prompt(true));
            var key = RealEngineAdapter.AffinityJournalKey(Gpu);
            // The key is "affinity:" followed by the device's instance path, so each device's
            // journal entries stay apart.
            Assert.Equal(@"affinity:PCI\VEN_10DE&DEV_2786\4&1", key);

            var rec = new AffinityRec(Gpu, "pin CPU4", "", false);
            if (!OperatingSystem.IsWindows())
            {
                // Here the registry (Windows only) fails the read before the journaled write: nothing live.
                await Assert.ThrowsAnyAsync<SystemException>(() => real.ApplyAffinityAsync(rec, consented: true));
                Assert.Equal(0, real.LiveAffinityWrites(Gpu));
            }

            // Nothing live: revert refuses. A write journaled under the key is what revert consumes.
            Assert.False((await real.RevertAffinityAsync(Gpu)).Success);
            // This journal entry records that DevicePolicy did not exist before the write, so a
            // revert would delete it.
            new Journal(Paths.Journal).Append(new JournalEntry
            {
                Kind = "write", TweakId = key, Action = "reg",
                Pre = new RegPre { Existed = false, Hive = "HKLM", Path = Gpu.AffinityKey, Name = "DevicePolicy" },
            });
            Assert.Equal(1, real.LiveAffinityWrites(Gpu));
            if (OperatingSystem.IsWindows())
            {
                // The revert consumes the journaled write, so the live count drops back to zero.
                Assert.True((await real.RevertAffinityAsync(Gpu)).RestartRequired);
                Assert.Equal(0, real.LiveAffinityWrites(Gpu));
            }
            else
            {
                await Assert.ThrowsAnyAsync<SystemException>(() => real.RevertAffinityAsync(Gpu));
            }
        }
        finally { Entitlement.SetForTests(null); }
    }
}
