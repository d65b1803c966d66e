using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObvoLia.App.Services
{
    /// <summary>
    /// Named logical-core masks. Bits 0..63 are logical-cpu indices.
    /// </summary>
    public sealed class CoreMap
    {
        /// <summary>
        /// Round-robin cursor for Ideal("auto"); shared by every call on this instance, so
        /// successive "auto" requests land on successive best-order cpus.
        /// </summary>
        int _next;

        public Topology Topo { get; }

        /// <summary>Full-width mask of every listed logical cpu (bits 0..63 only).</summary>
        public ulong All { get; }

        /// <summary>The background die's mask; 0 when no cpu is listed.</summary>
        public ulong Background { get; }

        /// <summary>Best-cores-first order, restricted to the listed cpus.</summary>
        public IReadOnlyList<int> BestOrder { get; }

        /// <summary>
        /// The best-order cpus; else every cpu off the background die; else all cpus.
        /// </summary>
        public ulong AutoMask { get; }

        public CoreMap(Topology topo, IReadOnlyList<int> bestOrder)
        {
            Topo = topo;
            // Cpus at index 64 or above are dropped because a ulong has no bit for them; 1UL << 64
            // would wrap to bit 0.
            All = topo.Cpus.Where(cpu => cpu.Index < 64).Aggregate(0UL, (m, cpu) => m | 1UL << cpu.Index);
            Background = BackgroundMask(topo);
            // Order is kept and duplicates are not removed, so a repeated index gets a repeated
            // turn in Ideal("auto").
            BestOrder = bestOrder.Where(i => i < 64 && (All & 1UL << i) != 0).ToList();
            AutoMask = BestOrder.Aggregate(0UL, (m, i) => m | 1UL << i);
            if (AutoMask == 0)
            {
                // With no usable best order, prefer the non-background cpus; if the background die
                // covers every cpu, fall back to All so AutoMask is never 0 while any cpu is
                // listed.
                AutoMask = (All & ~Background) != 0 ? All & ~Background : All;
            }
        }

        public static CoreMap From(Topology topo, SessionConfig cfg)
        {
            return new CoreMap(topo, cfg.CpuList("bestcoresorder"));
        }

        public static ulong BackgroundMask(Topology topo)
        {
            var cpus = topo.Cpus.Where(cpu => cpu.Index < 64).ToList();
            if (cpus.Count == 0) return 0;

            IEnumerable<LogicalCpu> die;
            if (topo.Hybrid)
            {
                // On hybrid parts every cpu with a lower efficiency class than PClass counts as
                // background.
                die = cpus.Where(cpu => cpu.Efficiency < topo.PClass);
            }
            else if (cpus.Select(c => c.Llc).Distinct().Count() > 1)
            {
                // With several last-level caches, the cpus sharing the highest Llc id form the
                // background die.
                int last = cpus.Max(cpu => cpu.Llc);
                die = cpus.Where(cpu => cpu.Llc == last);
            }
            else
            {
                // Single cache domain: only the highest-numbered physical core is set aside, e.g.
                // both SMT siblings of core 7.
                int core = cpus.Max(cpu => cpu.Core);
                die = cpus.Where(cpu => cpu.Core == core);
            }
            return die.Aggregate(0UL, (m, cpu) => m | 1UL << cpu.Index);
        }

        /// <summary>auto, ecores or 0x-hex, limited to the listed cpus. null for anything else or an empty result.</summary>
        public ulong? Mask(string token)
        {
            if (token == null) return null;
            string t = token.Trim();
            ulong m;
            if (t.Equals("auto", StringComparison.OrdinalIgnoreCase)) m = AutoMask;
            else if (t.Equals("ecores", StringComparison.OrdinalIgnoreCase)) m = Background;
            else if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                     ulong.TryParse(t.Substring(2), NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out var h)) m = h;
            else return null;
            // Bits for unlisted cpus are cleared, so "0xFF" on a 4-cpu map yields 0xF.
            m &= All;
            return m != 0 ? m : (ulong?)null;
        }

        /// <summary>An ideal_processor index; "auto" cycles through the best-order cpus.</summary>
        public int? Ideal(string token)
        {
            if (token == null) return null;
            string t = token.Trim();
            if (t.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return BestOrder.Count == 0 ? (int?)null : BestOrder[_next++ % BestOrder.Count];
            // Parsed with the current culture; numbers outside 0..63 or not listed are rejected.
            if (!int.TryParse(t, out int i) || i < 0 || i >= 64 || (All & 1UL << i) == 0)
                return null;
            return i;
        }

        public static string Hex(ulong mask) => "0x" + mask.ToString("X", CultureInfo.InvariantCulture);

        public static IEnumerable<int> Bits(ulong mask)
        {
            for (int i = 0; i < 64; ++i)
                if ((mask >> i & 1) == 1) yield return i;
        }
    }
}
