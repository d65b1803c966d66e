using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.App;

public class SessionConfigTests
{
    [Fact]
    public void Generated_config_reads_back_with_its_rules_and_header()
    {
        // A made-up 8-core, 16-thread single-CCD CPU with an Affinity Lab pin on CPU 2.
        var topo = new Topology(Enumerable.Range(0, 16).Select(i => new LogicalCpu(i, i / 2, 0, 0)).ToList());
        SessionConfig cfg = SessionGenerator.Generate(topo, [2], new DateTime(2025, 1, 2, 3, 4, 5));
        string dir = Path.Combine(Path.GetTempPath(), $"gs-{Guid.NewGuid():N}");
        try
        {
            SessionGenerator.Save(cfg, dir);
            SessionConfig back = SessionGenerator.LoadCurrent(dir)!;

            Assert.Equal(cfg.Header, back.Header);
            Assert.Equal(cfg.RulesFor(SessionGenerator.GameExe), back.RulesFor(SessionGenerator.GameExe), RuleText.Instance);
            Assert.Equal(cfg.RulesFor("discord.exe"), back.RulesFor("discord.exe"), RuleText.Instance);
            Assert.Equal(cfg.GlobalRules, back.GlobalRules, RuleText.Instance);
            Assert.Equal(cfg.Herds.Single().Exes, back.Herds.Single().Exes);
            // A save after a toggle still carries the generated comments.
            back.SetFlag("SafeMode", true);
            Assert.StartsWith("// ObvoLia Game Session config · generated 2025-01-02 03:04:05", back.Write());
        }
        finally { Directory.Delete(dir, true); }
    }

    // Rules hold their names in a list, so they are compared by the line they write.
    private sealed class RuleText : IEqualityComparer<ThreadRule>
    {
        public static readonly RuleText Instance = new();
        public bool Equals(ThreadRule? a, ThreadRule? b) => a?.ToString() == b?.ToString();
        public int GetHashCode(ThreadRule r) => r.ToString().GetHashCode();
    }
}
