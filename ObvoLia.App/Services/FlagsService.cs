/*
 * Scans OS and game state into a list of FootgunFlag records without changing anything. Scan runs
 * each check in turn: refresh rate per display, mixed refresh rates, the game's vsync setting, the
 * power plan name and wired versus Wi-Fi networking. Each check adds zero or one flag, except the
 * per-display check, which can add one per display. A flag carries either a Fix delegate that acts
 * directly or a NavigateTo key that sends the user to another tab. The file and adapter checks
 * swallow exceptions, so a failure there only drops that flag.
 */
using ObvoLia.Core.Executors;

namespace ObvoLia.App.Services;

/// <summary>
/// The Flags tab: read-only footgun scanner. Every verdict comes from reading OS state; fixes route into the owning
/// module or run a single one-click action.
/// </summary>
public static class FlagsService
{
    public static List<FootgunFlag> Scan(string powerPlan)
    {
        var flags = new List<FootgunFlag>();
        var modes = DisplayService.Enumerate();
        // A display at 60 Hz whose panel allows 144 Hz gets a CRITICAL flag, and its Fix calls
        // SetMaxRefresh with that display.
        foreach (var d in modes) if (d.MaxHz > d.CurrentHz)
        {
            flags.Add(new FootgunFlag
            {
                Id = "hz:" + d.Device, Severity = "CRITICAL",
                Title = $"{(d.Primary ? "Main display" : "Display")} running {d.CurrentHz} Hz · panel supports {d.MaxHz} Hz at {d.Width}x{d.Height}",
                Detail = "This single setting outweighs the entire tweak catalog: the refresh floor buries every millisecond anything else saves. One click sets the native maximum.",
                FixLabel = $"Set {d.MaxHz} Hz now",
                Fix = () => DisplayService.SetMaxRefresh(d),
            });
        }
        // Needs at least two displays whose current rates differ; rates of 144 and 60 give the
        // title text "144/60 Hz". This flag has no fix.
        if (modes.Count > 1 && modes.Select(d => d.CurrentHz).Distinct().Count() > 1) flags.Add(new FootgunFlag
        {
            Id = "mixedhz", Severity = "ADVISORY",
            Title = $"Mixed refresh rates across {modes.Count} displays ({string.Join("/", modes.Select(d => d.CurrentHz))} Hz)",
            Detail = "A slower secondary monitor can drag frame pacing through desktop composition. Known trade; worth knowing it exists.",
        });

        try
        {
            var ini = IniExecutor.FindIniPath();
            // This is a case-insensitive substring match anywhere in the file, not a parsed
            // setting.
            if (ini != null && File.Exists(ini) && File.ReadAllText(ini).Contains("bUseVSync=True", StringComparison.OrdinalIgnoreCase))
                flags.Add(new FootgunFlag
                {
                    Id = "fnvsync", Severity = "ADVISORY",
                    Title = "Fortnite vsync is enabled in GameUserSettings.ini",
                    Detail = "Adds a frame or more of latency for tear-free output. The Fortnite module turns it off with the rest of the managed config, backup first, journaled.",
                    FixLabel = "Fix via Fortnite module", NavigateTo = "fnvsync",
                });
        }
        catch { }

        // The plan is judged only by its name containing "saver".
        if (powerPlan.Contains("saver", StringComparison.OrdinalIgnoreCase))
            flags.Add(new FootgunFlag { Id = "powersaver", Severity = "CRITICAL",
                Title = "Active power plan: " + powerPlan,
                Detail = "Power saver throttles clocks under load. The catalog's power plan card replaces this properly." });

        try
        {
            var noEth = NoEthernetFlag(NicTuning.Adapters());
            if (noEth != null) flags.Add(noEth);
        }
        catch { }
        return flags;
    }

    /// <summary>Public so the premise is unit-testable without a radio: fires when a Wi-Fi adapter is up and no wired
    /// adapter is up.</summary>
    public static FootgunFlag? NoEthernetFlag(IEnumerable<NicAdapter> adapters)
    {
        // The list is materialized because it is enumerated up to three times below.
        var all = adapters.ToList();
        // Evidence gate: a wired link that is up, or no Wi-Fi link that is up, means there is nothing to flag.
        if (all.Any(a => !a.Wifi && a.Up) || !all.Any(a => a.Wifi && a.Up)) return null;
        // The Ethernet-port sentence appears only when a wired adapter exists but is down.
        return new FootgunFlag
        {
            Id = "noethernet", Severity = "ADVISORY",
            Title = "Playing over Wi-Fi: no wired connection detected",
            Detail = "Wi-Fi shares airtime with every device around you, so ping jumps whenever something else talks. A cable is the biggest network upgrade there is: steadier ping, no interference, no background-scan spikes. "
                + (all.Any(a => !a.Wifi) ? "This PC has an Ethernet port. " : "")
                + "Can't run a cable? The Network tab tunes your Wi-Fi adapter for the steadiest connection it can give.",
            FixLabel = "Tune Wi-Fi adapter", NavigateTo = "network",
        };
    }
}
