/*
 * Turns a topology into per-role affinity masks. Cpus off the background die are grouped by
 * physical core, and `For` then returns one of two layouts. Small machines get a shared layout
 * where every role uses the same mask. Larger ones get three dedicated cores, chosen with pinned
 * cpus avoided where possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoLia.App.Services
{
    // Render, RHI and audio each get one physical core off the background die; the
    // remaining cores are the workers.
    public sealed record SessionLayout(
        Topology Topo,
        bool Small,
        ulong Render,
        ulong Rhi,
        ulong Audio,
        ulong Workers,
        ulong Background,
        IReadOnlyList<int> Occupied,
        IReadOnlyList<int> BestOrder,
        int RenderIdeal,
        int RhiIdeal)
    {
        public string Describe
        {
            get
            {
                if (Topo.Hybrid) return "Intel hybrid";
                return Topo.Cpus.Select(c => c.Llc).Distinct().Count() > 1 ? "multi-CCD" : "single-CCD";
            }
        }

        // Cores that overlap pinnedCpus are only picked when too few others are free.
        public static SessionLayout For(Topology topo, IReadOnlyCollection<int> pinnedCpus)
        {
            var cpus = topo.Cpus.Where(c => c.Index < 64).ToList();
            ulong MaskOf(IEnumerable<int> idx) => idx.Aggregate(0UL, (o, i) => o | 1UL << i);

            ulong bg = CoreMap.BackgroundMask(topo);
            // Each group is one physical core's sorted logical-cpu indices, in ascending core id
            // order.
            var groups = cpus.Where(c => (bg >> c.Index & 1) == 0)
                             .GroupBy(c => c.Core)
                             .OrderBy(g => g.Key)
                             .Select(g => g.Select(c => c.Index).OrderBy(i => i).ToList())
                             .ToList();

            // With fewer than four groups there could not be three dedicated cores plus a worker
            // core, so picks[0..2] below are only reached when they exist.
            if ((topo.Cores <= 4 && cpus.Count <= 8) || groups.Count < 4)
            {
                var idx = groups.SelectMany(c => c).ToList();
                var m = MaskOf(idx);
                // FirstOrDefault gives 0 when no group is left.
                int seed = idx.FirstOrDefault();
                return new SessionLayout(topo, true, m, m, m, m, bg,
                    Array.Empty<int>(), idx, seed, seed);
            }

            // Prefer cores clear of pinnedCpus, then fill from the rest.
            var candidates = groups.Where(c => !pinnedCpus.Intersect(c).Any()).ToList();
            var picks = candidates.Take(3).ToList();
            // Contains compares list references, which works because candidates holds the same
            // list objects as groups.
            foreach (var c in groups)
            {
                if (picks.Count >= 3) break;
                if (!picks.Contains(c)) picks.Add(c);
            }

            var occupied = picks.SelectMany(c => c).OrderBy(i => i).ToList();
            var workers = groups.Where(c => !picks.Contains(c)).SelectMany(c => c).ToList();
            // Ideal indices are each core's lowest cpu, since every group is sorted.
            return new SessionLayout(topo, false, MaskOf(picks[0]), MaskOf(picks[1]), MaskOf(picks[2]), MaskOf(workers),
                                bg, occupied, workers, picks[0][0], picks[1][0]);
        }
    }
}
