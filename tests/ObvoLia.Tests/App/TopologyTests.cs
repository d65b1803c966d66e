using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.App;

public class TopologyTests
{
    [Fact]
    public void Topology_counts_cores_and_finds_the_p_class_on_flat_and_hybrid_cpu_sets()
    {
        // 4 cores with SMT on one cache.
        var flat = new Topology(Enumerable.Range(0, 8).Select(i => new LogicalCpu(i, i / 2, 0, 0)).ToList());
        Assert.Equal((4, 0, false, 6), (flat.Cores, flat.PClass, flat.Hybrid, flat.FirstLogical(3)));
        Assert.Equal("4 cores / 8 threads", flat.Summary);

        // 2 P-cores with SMT (class 1) then 4 E-cores (class 0), as a hybrid part lists them.
        var hybrid = new Topology([new(0, 0, 1, 0), new(1, 0, 1, 0), new(2, 1, 1, 0), new(3, 1, 1, 0),
                                   new(4, 2, 0, 0), new(5, 3, 0, 0), new(6, 4, 0, 0), new(7, 5, 0, 0)]);
        Assert.Equal((6, 1, true, 2, 5), (hybrid.Cores, hybrid.PClass, hybrid.Hybrid, hybrid.FirstLogical(1), hybrid.FirstLogical(3)));
        Assert.Equal("6 cores / 8 threads · 2 P + 4 E", hybrid.Summary);
        // The background die of a hybrid part is its E-cores.
        Assert.Equal(0xF0UL, CoreMap.BackgroundMask(hybrid));
    }
}
