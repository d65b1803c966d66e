namespace ObvoLia.App.Services;

/// <summary>One logical processor as the CPU-set API reports it: its index, the physical core it sits
/// on, its efficiency class (higher is faster) and its last-level cache.</summary>
public sealed record LogicalCpu(int Index, int Core, int Efficiency, int Llc);

/// <summary>The processor layout: every logical CPU, ordered by index.</summary>
public sealed record Topology(IReadOnlyList<LogicalCpu> Cpus)
{
    /// <summary>Physical cores.</summary>
    public int Cores => Cpus.Select(c => c.Core).Distinct().Count();

    /// <summary>The performance cores' efficiency class: the highest one present.</summary>
    public int PClass => Cpus.Count == 0 ? 0 : Cpus.Max(c => c.Efficiency);

    /// <summary>P-cores and E-cores side by side (more than one efficiency class).</summary>
    public bool Hybrid => Cpus.Select(c => c.Efficiency).Distinct().Count() > 1;

    /// <summary>The lowest logical CPU on a physical core: the one a pin names.</summary>
    public int FirstLogical(int core) => Cpus.Where(c => c.Core == core).Min(c => c.Index);

    /// <summary>"8 cores / 16 threads", with the P/E split on a hybrid part.</summary>
    public string Summary =>
        $"{Cores} cores / {Cpus.Count} threads" + (Hybrid
            ? $" · {Cpus.Where(c => c.Efficiency == PClass).Select(c => c.Core).Distinct().Count()} P + " +
              $"{Cpus.Where(c => c.Efficiency < PClass).Select(c => c.Core).Distinct().Count()} E"
            : "");
}
