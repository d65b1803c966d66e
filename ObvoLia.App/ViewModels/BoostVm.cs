using ObvoLia.App.Services;
using ObvoLia.NetBoost.Boost;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObvoLia.App.ViewModels;

/// <summary>What the Boost page shows, driven by BoostService. Ten pings per direct/boosted
/// side are drawn as bars; the engine runs in the background.
/// </summary>
public sealed class BoostVm : VmBase
{
    public BoostVm()
    {
        // Every action is disabled while a start or test is in flight. TestCmd also needs Boost
        // off, and AnywayCmd also needs an offer from the last result.
        ToggleCmd = new RelayCommand(async _ => await ToggleAsync(), _ => !_starting);
        TestCmd = new RelayCommand(async _ => await TestAsync(), _ => !_starting && !Running);
        // The forced start reuses the last status, so the engine starts from the comparison the
        // offer was made about.
        AnywayCmd = new RelayCommand(async _ => await StartAsync(_last), _ => !_starting && CanAnyway);
        BoostService.StatusChanged += s => OnUi(() => Apply(s));
        BoostService.SessionEnded += ended => OnUi(() => {
            LoadSessions();
            CheckPending();
            // Fire and forget: the upload is not awaited, so a failed upload never holds up the
            // page's refresh.
            _ = BoostService.UploadPendingAsync();   // upload the finished session while the app is still open
        });
        BoostService.SessionsChanged += () => OnUi(() => LoadSessions());
        Entitlement.Changed += () => OnUi(() => Raise(nameof(Locked)));
        // A failing session store leaves the list empty rather than failing construction of the
        // page.
        try { LoadSessions(); } catch { }
        // The shaper watch reads _shaperOn through a delegate, so later changes to the field take
        // effect without rebuilding it.
        _shaperOn = AppSettings.Load().TrafficShaper;
        _shaper = new TrafficShaperWatch { Enabled = () => _shaperOn };
        _shaper.Changed += st => OnUi(() => ShaperStatus = st);
        try { _region = AppSettings.Load().BoostRegion; } catch { }
        if (!BoostRegions.Known(_region)) _region = null;   // an old appsettings file named a region we no longer have
        BoostService.RegionPicked += p => OnUi(() => { _pick = p; RaiseRegion(); });
    }

    /// <summary>The pool they chose, or null for Auto. Saved the moment they pick it.</summary>
    private string? _region;
    private BoostRegions.Pick? _pick;
    public List<RegionChip> RegionChips => Chips(_region);

    /// <summary>Auto plus one chip per known region.</summary>
    public static List<RegionChip> Chips(string? chosen) => [new RegionChip("auto", "Auto", chosen == null),
        .. BoostRegions.All.Select(r => new RegionChip(r.Pool, r.Name, r.Pool == chosen))];

    private ICommand? _selectRegion;
    public ICommand SelectRegionCmd => _selectRegion ??= new RelayCommand(p => {
        string? pool = p as string;
        // Any value that isn't a known pool, including the "auto" chip key, becomes null, which
        // means Auto.
        _region = BoostRegions.Known(pool) ? pool : null;
        // A settings file that can't be read or written keeps the choice for this run only.
        try { var s = AppSettings.Load(); s.BoostRegion = _region; s.Save(); } catch { }
        // A new choice drops Auto's earlier pick, so the text doesn't explain a pick for the old
        // setting.
        _pick = null;
        RaiseRegion();
    });

    /// <summary>The same sentence Auto wrote in the boost log, so the page and the log agree.</summary>
    public const string RegionHelp =
        "Auto uses the region of your last Fortnite match. With no recent match it pings each region and takes the lowest. " +
        "Set a region in Fortnite's settings? Pick the same one here and Boost uses it every time.";

    /// <summary>What the region row says right now. A chosen region is checked first; with
    /// Auto it explains the pick BoostService made, if any.</summary>
    public static string RegionLine(string? chosen, BoostRegions.Pick? pick)
    {
        // A known chosen region takes priority over any pick Auto made.
        if (BoostRegions.Known(chosen)) return BoostRegions.Get(chosen!).Name + ", every time. If Fortnite puts you somewhere else, pick Auto.";
        if (pick == null) return "Auto picks the region your matches are in.";
        string name = BoostRegions.Get(pick.Pool).Name;
        return pick.Why switch
        {
            BoostRegions.Reason.LastMatch => $"Auto picked {name}: your last Fortnite match was there.",
            BoostRegions.Reason.LowestPing => $"Auto picked {name}: it answered lowest{(pick.Ms is { } m ? $" ({m:0} ms)" : "")}.",
            _ => $"Auto picked {name}: no region answered, so Boost used NA-East.",
        };
    }
    public string RegionText => RegionLine(_region, _pick);

    /// <summary>The ping result arrives after the page already drew, so the row follows it here.</summary>
    public void ShowRegionPick(BoostRegions.Pick pick) { _pick = pick; RaiseRegion(); }

    /// <summary>The region in capitals: the chosen one, else Auto's pick, else "AUTO".</summary>
    public string RegionBadge => (BoostRegions.Known(_region)
        ? BoostRegions.Get(_region!).Name : _pick != null ? BoostRegions.Get(_pick.Pool).Name : "Auto").ToUpperInvariant();

    private void RaiseRegion()
    {
        Raise(nameof(RegionChips));
        Raise(nameof(RegionText));
        Raise(nameof(RegionBadge));
        // The preview also depends on the region, so it is refreshed together with the region
        // text.
        Raise(nameof(PreviewTiles));
    }

    // Boost's own speed throttle. Off until a Pro clicks it, and only ever slows the apps in
    // TrafficShaper's list. Remembered, so a Pro doesn't have to re-find it next session.
    private readonly TrafficShaperWatch _shaper;
    private bool _shaperOn;
    public bool ShaperOn
    {
        get => _shaperOn;
        set
        {
            if (value == _shaperOn) return;
            // A refused Pro check still raises the property so a bound toggle snaps back to off.
            // The setting is neither saved nor applied.
            if (value && !Entitlement.RequirePro()) { Raise(nameof(ShaperOn)); return; }
            _shaperOn = value;
            Raise(nameof(ShaperOn));
            try { var s = AppSettings.Load(); s.TrafficShaper = value; s.Save(); } catch { }
            // Poke makes the watcher re-read Enabled at once instead of waiting for its next
            // check.
            _shaper.Poke();
        }
    }
    private string _shaperStatus = "";
    public string ShaperStatus { get => _shaperStatus; private set => Set(ref _shaperStatus, value); }
    /// <summary>The apps it may slow, named on the page: a throttle is never more than a limit.</summary>
    public string ShaperApps => "Capped while you play: " + TrafficShaper.CappedList + ". Discord, OBS, Steam and your game are never touched.";

    /// <summary>How many past sessions the list shows, newest first.</summary>
    public const int SessionsShown = 15;
    public ObservableCollection<SessionRow> Sessions { get; } = new();
    public bool HasSessions => Sessions.Count > 0;
    public string SessionsHeader => $"Your Boost sessions · last {Sessions.Count}";

    /// <summary>Shows the given records, or the saved ones when none are passed, newest first.</summary>
    public void LoadSessions(IEnumerable<SessionRecord>? records = null)
    {
        Sessions.Clear();
        // The store is read oldest first. Reversing before Take keeps the SessionsShown newest,
        // for example the last 15 of 40 records, newest on top.
        foreach (var r in (records ?? SessionStore.Load()).Reverse().Take(SessionsShown)) Sessions.Add(SessionRow.From(r));
        Raise(nameof(HasSessions));
        Raise(nameof(SessionsHeader));
    }

    /// <summary>BoostService reports on the thread running the process; a PropertyChanged
    /// bound to the UI collection must change on the UI thread. Check first so the tests'
    /// direct calls stay synchronous.</summary>
    private static void OnUi(Action a)
    {
        var d = Application.Current?.Dispatcher;
        // When no application is running, as in tests, or the caller is already on the UI thread,
        // this runs inline. Otherwise it is queued on the dispatcher and runs later.
        if (d == null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    // ----- what the page is showing

    private string _phase = "idle";
    public string Phase
    {
        get => _phase;
        // Running, IsOn, ShowNumbers, ButtonLabel, StepText and ShowRoutePreview are all computed
        // from Phase. Each must be raised here or the page goes stale.
        private set { if (Set(ref _phase, value)) { Raise(nameof(Running)); Raise(nameof(ButtonLabel)); Raise(nameof(ShowNumbers)); Raise(nameof(IsOn)); Raise(nameof(StepText)); Raise(nameof(ShowRoutePreview)); } }
    }
    /// <summary>
    /// Measuring phases count as running, so Toggle stops Boost during a measurement too.
    /// </summary>
    public bool Running => Phase is "direct" or "connecting" or "boosted" or "on";
    /// <summary>Boosting is actually running. "Running" is also true while it is only being
    /// measured, which is when the stop hint must not appear.</summary>
    public bool IsOn => Phase == "on";

    /// <summary>The numbers show in every phase but idle.</summary>
    public bool ShowNumbers => Phase != "idle";
    public bool Locked => !Entitlement.IsPro;

    private string _message = IdleHint;
    private string _directText = "·";
    private string _boostedText = "·";
    private string _delta = "";
    public string ButtonLabel => _starting ? "Starting…" : Running ? "Turn off" : "Turn on Boost";
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string DirectText { get => _directText; private set => Set(ref _directText, value); }
    public string BoostedText { get => _boostedText; private set => Set(ref _boostedText, value); }
    public string DeltaText { get => _delta; private set => Set(ref _delta, value); }
    private bool _better, _worse;
    public bool Better { get => _better; private set => Set(ref _better, value); }
    public bool Worse { get => _worse; private set => Set(ref _worse, value); }
    /// <summary>The live number under the Boost switch: the one ping Boost is actually carrying,
    /// not an estimate.</summary>
    private string _live = "";
    public string LiveText { get => _live; private set => Set(ref _live, value); }

    private string _game = "", _target = "";
    /// <summary>Cynovel or Fortnite once the process is seen, otherwise empty.</summary>
    public string GameText { get => _game; private set { if (Set(ref _game, value)) Raise(nameof(Disclosure)); } }
    public string TargetText { get => _target; private set => Set(ref _target, value); }

    public string StepText => Phase switch
    {
        "direct" => $"1 of 3 · measuring your normal route ({BoostEngine.TestSeconds} s)",
        "connecting" => _testing == null ? "2 of 3 · connecting to the relay" : "2 of 3 · connecting to the " + Which(_testing),
        "boosted" => _testing == null ? $"3 of 3 · measuring through Boost ({BoostEngine.TestSeconds} s)" : $"3 of 3 · measuring through each relay · now the {Which(_testing)} · {RoutePlan.MultiRelaySeconds} s",
        _ => "",
    };

    /// <summary>Turns "AWS relay · Dallas" into "AWS relay (Dallas)" for the step line.</summary>
    public static string Which(string testing)
    {
        var p = testing.Split(" · ");
        // "AWS relay · Dallas" becomes "AWS relay (Dallas)". Any other shape, with no separator or
        // more than one, is returned unchanged.
        return p.Length == 2 ? p[0] + " (" + p[1] + ")" : testing;
    }

    private string? _testing;
    public string? Testing { get => _testing; private set { if (Set(ref _testing, value)) Raise(nameof(StepText)); } }
    private bool _hasBlock;
    private string _blockTitle = "", _blockBody = "";

    private string _sessionRegion = "nae";
    /// <summary>What goes through the relay, for the game and the region of this session.</summary>
    public string Disclosure => DisclosureFor(GameText, _sessionRegion);

    /// <summary>Which cloud networks the rule covers, in the area the player is in.</summary>
    public static string DisclosureFor(string game, string pool)
    {
        var r = BoostRegions.Get(pool);
        // Any pool other than nac or naw is described with the east-coast networks.
        var world = r.Pool switch { "nac" => "Dallas and Texas", "naw" => "California and Oregon", _ => "Virginia and Ohio" };
        return game switch
        {
            "Cynovel" => "Only traffic to Cynovel's " + r.Name + " game servers goes through the relay. Everything else stays on your normal connection.",
            "Fortnite" => $"Traffic to the {world} cloud networks Fortnite's {r.Name} servers run on can go through the relays (each only when it measured lower for you). " +
                "Those networks also host many websites and some voice chat servers, so some of that goes through it too. Everything else stays on your normal connection.",
            _ => "Only game-server traffic in " + r.Name + " goes through the relay. Everything else stays on your normal connection.",
        };
    }

    private ICommand? _selectServer;
    public ICommand SelectServerCmd => _selectServer ??= new RelayCommand(p =>
    {
        // A non-string parameter clears the selection back to the first group.
        _group = p as string;
        // The last status is redrawn with the new group, so switching groups needs no new
        // measurement.
        if (_last != null) ApplyRoutes(_last);
    });

    /// <summary>Every measured route to one server group, and the one Boost carries. Chips
    /// come from the routes, so a group only appears once measurements reached it.</summary>
    public sealed record RegionChip(string Key, string Title, bool Selected);
    public sealed record RouteTile(string Badge, string Name, string Where, string Ms, string Path,
                                   string Tag, bool Chosen, bool Testing, bool Muted);
    public sealed record ServerChip(string Key, string Title, string Route, bool Selected);
    public sealed record RouteView(string Title, List<ServerChip> Chips, List<RouteTile> Tiles);

    public static string GroupTitle(string g, string? pool = null) => g switch
    {
        "aws" when BoostRegions.Known(pool) && pool != "nae" => $"Epic's AWS {BoostRegions.Get(pool!).MainPlace} servers",
        "aws" => "Epic's AWS servers",
        "cynovel" => "Cynovel servers",
        "azure" => "Azure servers",
        "gcp" => "Google servers",
        "all" => "the game servers",
        "aws-ohio" => "Epic's AWS Ohio servers",
        "gcp-ohio" => "Google Ohio servers",
        "aws-or" => "Epic's AWS Oregon servers",
        "gcp-la" => "Google Los Angeles servers",
        _ when g.StartsWith("cynovel-") => "Cynovel " + g[8..].Replace('-', '.') + ".x",
        _ => g,
    };
    private static string Badge(string cloud) => cloud switch { "aws" => "AWS", "azure" => "AZ", "gcp" => "GCP", "ovh" => "OVH", _ => "RLY" };
    /// <summary>The flow line names the relay without its " relay" suffix; the badge already
    /// says what it is.</summary>
    private static string Short(string label) => label.EndsWith(" relay") ? label[..^" relay".Length] : label;
    /// <summary>
    /// Single-digit values keep one decimal, so 4.56 shows as "4.6" and 42.4 as "42".
    /// </summary>
    private static string Num(double ms) => ms < 10 ? $"{ms:0.#}" : $"{ms:0}";

    /// <summary>Selection defaults to the first group Boost measured. Before Boost has measured
    /// anything there is nothing to show. Static so it can be tested without a window.</summary>
    public static RouteView Routes(BoostStatus s, string? selected)
    {
        var relays = s.RelayList ?? [];
        var routes = s.Routes ?? [];
        // Idle, or fewer than two relays with no routes, gives an empty view. There is nothing to
        // compare yet, and the page hides the row on empty lists.
        if (s.Phase == "idle" || (relays.Count < 2 && routes.Count == 0))
            return new RouteView("", [], []);   // empty, so the page can hide the row without a converter

        var keys = routes.Select(r => r.Group).Distinct().ToList();
        // Decided means a finished or running session that picked a route. Until then, chips
        // without a pick read "testing" and unmeasured tiles read "UP NEXT" instead of "NOT
        // TESTED".
        bool testing = s.Phase is "connecting" or "boosted", decided = s.Phase is "on" or "done" && routes.Any(r => r.Chosen);
        // A selected group that this status doesn't contain falls back to the first measured
        // group, so an older selection never shows an empty list.
        var group = selected != null && keys.Contains(selected) ? selected : keys.FirstOrDefault();
        // Only the first group is what the engine is measuring live, so live samples are shown on
        // tiles of that group alone.
        bool auto = group == keys.FirstOrDefault();

        var chips = keys.Select(g =>
        {
            var c = routes.FirstOrDefault(r => r.Group == g && r.Chosen);
            return new ServerChip(g, GroupTitle(g, s.Region), c != null ? Short(c.Label) : decided ? "" : "testing", g == group);
        }).ToList();
        var rts = routes.Where(r => r.Group == group).ToList();
        double? chosenMs = rts.FirstOrDefault(r => r.Chosen)?.Ms;

        RouteTile Tile(string badge, string name, string where, string path, RouteResult? r, double? liveMs, bool testing)
        {
            double? ms = r?.Ms ?? liveMs;
            bool measured = r != null || liveMs != null;
            bool chosen = r?.Chosen ?? false;
            // Tag precedence: chosen, then being tested, then measured, then not tested. A
            // measured route is compared with the chosen one only once the result is decided. For
            // example, chosen 30 ms and this one 34 ms gives "+4 ms SLOWER", and anything not
            // above the chosen one reads "SAME".
            string tag = chosen ? (s.Verdict == "test" ? "LOWEST · BOOST'S PICK" : "IN USE · LOWEST")
                : testing ? "TESTING NOW"
                : measured ? (ms is { } m ? (decided && chosenMs is { } d ? m - d is var f && f > 0 ? "+" + Num(f) + " ms SLOWER" : "SAME" : "")
                    : "NO REPLY") : decided ? "NOT TESTED" : "UP NEXT";
            // The Ms text tells three states apart: a number, "·" for measured with no reply, and
            // "…" for not measured yet. Muted means neither measured nor being tested.
            return new RouteTile(badge, name, where, ms is { } v ? Num(v) : measured ? "·" : "…", path, tag, chosen, testing, !measured && !testing);
        }

        var tiles = new List<RouteTile>();
        // The direct median stands in for a missing direct route only in the first group and only
        // before any route to it exists. Other groups' direct tiles wait for their own result.
        double? direct = auto && rts.Count == 0 ? s.Direct?.Median ?? Median(s.DirectSamples) : null;
        tiles.Add(Tile("ISP", "Direct", "your normal route", "You → server", rts.FirstOrDefault(r => r.Relay == "direct"), direct, s.Phase == "direct"));
        foreach (var r in relays)
        {
            // A relay is the one being measured when the engine's Testing label starts with its
            // label. With a single relay and no Testing label, that relay is taken to be the
            // current one.
            bool now = testing && (s.Testing is { } t ? t.StartsWith(r.Label) : relays.Count == 1);
            var result = rts.FirstOrDefault(x => x.Relay == r.Name);
            // A live boosted median fills a relay tile only while that relay is being measured in
            // the boosted phase, in the first group, and has no result yet.
            double? live = result == null && now && auto && s.Phase == "boosted" && s.BoostedSamples.Count > 0 ? Median(s.BoostedSamples) : null;
            // Only the part before " · " of the relay's location is shown on the tile.
            tiles.Add(Tile(Badge(r.Cloud), r.Label, r.Where.Split(" · ")[0], "You → " + Short(r.Label) + " → server", result, live, now));
        }
        return new RouteView("Routes to " + (group == null ? s.TargetLabel : GroupTitle(group, s.Region)), chips, tiles);
    }

    private void ApplyRoutes(BoostStatus s)
    {
        var v = Routes(s, _group);
        RoutesTitle = v.Title;
        ServerChips = v.Chips;
        RouteTiles = v.Tiles;
        // During a test the verdict panel says the same thing much larger and the trigger may
        // go unused, so the wording changes rather than repeating "Boost carries your game now".
        RoutesSubtitle = s.Verdict == "test"
            ? "Every route the test measured to this server. The green one is what Boost would use."
            : "Every route Boost tested to this server. The green one carries your game.";
        // Detail tiles are hidden both in idle and in a route test, where the verdict panel takes
        // their place.
        ShowDetailTiles = ShowNumbers && s.Verdict != "test";
    }

    /// <summary>The details under the verdict: the server, the relay, the game's own match
    /// server, stability, data counters and the live graph.</summary>
    private void ApplyDetails(BoostStatus s)
    {
        ServerText = s.Target ?? "finding a server…";
        ServerWhere = s.TargetWhere ?? s.TargetLabel;
        RelayText = s.RelayIp ?? "·";
        RelayWhere = s.RelayWhere is { } w ? $"{w} · {s.Prefixes} ranges" : "";
        var world = BoostRegions.Get(s.Region);
        RouteText = s.Game == "cynovel"
            ? $"Cynovel game servers · {s.Prefixes} address ranges"
            : $"{world.Name} game networks · {s.Prefixes} address ranges";

        // Cynovel's pool is one Cynovel site, so there is no relay choice to miss.
        if (s.Game == "cynovel")
        {
            MatchText = "Cynovel " + world.Name;
            MatchWhere = world.CynovelLabel + " · on Boost's route";
            MatchOnRoute = true;
            MatchOffRoute = false;
        }

        // One honest card across all three phases, because it is one packet either way.
        if (s.Match is { } m)
        {
            MatchText = m.Ip;
            // A match off the relay but carried directly is the player's own lowest route, so it
            // is not flagged as off route.
            bool onMine = !m.OnRoute && m.Via == "direct";
            MatchWhere = m.OnRoute ? $"{m.Where} · on Boost's route" + (m.Via != null ? $" via the {m.Via}" : "")
                : onMine ? $"{m.Where} · your normal route (it measured lowest for this server)"
                : $"{m.Where} · NOT on Boost's route";
            MatchOnRoute = m.OnRoute;
            MatchOffRoute = !m.OnRoute && !onMine;
        }
        else if (s.Game != "cynovel")
        {
            MatchText = s.Phase == "on" ? "waiting for a match" : "·";
            MatchWhere = "read from the game's own traffic";
            MatchOnRoute = MatchOffRoute = false;
        }
        MatchPing = s.Match != null ? (s.MatchMs is { } ms ? $"{ms:0} ms to this exact server"
            : s.MatchPingable is false ? "this server blocks ping: Boost measures " + s.TargetLabel : "measuring…") : "";
        RelayLeg = s.RelayMs is { } r1 ? $"{r1:0} ms" : "·";
        // The server leg is live minus relay, floored at 0. For example, live 40 and relay 12
        // gives "28 ms".
        ServerLeg = s.RelayMs is { } r && s.LiveMs is { } l ? $"{Math.Max(0, l - r):0} ms" : "·";
        RouteEnd = s.Match?.Ip ?? s.Target ?? "server";
        RouteEndWhere = s.Match?.Where ?? s.TargetWhere ?? "";
        RouteRelayWhere = s.RelayWhere ?? "";
        DirectStability = s.Direct is { } d ? $"jitter {d.Jitter:0.#} ms · loss {d.LossPct:0.#}% · {d.Replies}/{d.Sent}" : "";
        BoostedStability = s.Boosted is { } b ? $"jitter {b.Jitter:0.#} ms · loss {b.LossPct:0.#}% · {b.Replies}/{b.Sent}" : "";
        WifiNote = s.Wifi ? "You're on Wi-Fi: pings swing more on Wi-Fi, so each side is tested for 20 seconds. A cable gives the steadiest numbers." : "";
        ApplyRoutes(s);
        StallText = s.Stalls > 0 ? $"{s.Stalls} short drop{(s.Stalls == 1 ? "" : "s")} recovered by itself" : "";

        DataNow = s.TxBytes == 0 && s.RxBytes == 0 ? "·" : $"↑ {Bytes(s.TxRate)}/s   ↓ {Bytes(s.RxRate)}/s";
        DataTotal = s.TxBytes == 0 && s.RxBytes == 0 ? "·" : $"↑ {Bytes(s.TxBytes)}   ↓ {Bytes(s.RxBytes)}";
        // Loss is unanswered over sent. For example, 50 sent and 47 answered gives "6% lost". The
        // zero check keeps the division away from 0.
        PingsText = s.PingsSent == 0 ? "·" : $"{s.PingsSent} sent · {s.PingsAnswered} answered · {100.0 * (s.PingsSent - s.PingsAnswered) / s.PingsSent:0.#}% lost";

        ShowLive = s.LiveSamples.Count > 0;
        // While Boost carries the game the big number is the latest reading; otherwise the live median.
        LiveBig = s.Phase == "on" ? (s.LiveMs is { } lin ? $"{lin:0}" : "·") : s.Live?.Median is { } lm ? $"{lm:0}" : "·";
        var up = TimeSpan.FromSeconds(s.SecondsOn);
        LiveStats = s.Live is { } lv ? $"jitter {lv.Jitter:0.#} ms · loss {lv.LossPct:0.#}% · on {(int)up.TotalMinutes}:{up.Seconds:00}" : "";
        var g = s.LiveSamples.Where(x => x != null).Select(x => x!.Value).ToList();
        // The graph's top is at least 20 ms and is 1.25 times the highest of the live samples and
        // the direct median. For example, a 40 ms peak gives a top of 50.
        double top = Math.Max(20, Math.Max(g.DefaultIfEmpty(0).Max(), s.Direct?.Median ?? 0) * 1.25);
        // 0 ms maps to y 66 and the top maps to y 6. With a top of 50, 40 ms sits at y 18.
        double Y(double v) => 66 - v / top * 60;
        var pts = new PointCollection();
        for (int i = 0; i < s.LiveSamples.Count; i++)
            if (s.LiveSamples[i] is { } sample) pts.Add(new Point(i * GraphW / 59, Y(sample)));
        // A frozen collection can't change after it is handed to the binding, and WPF can draw it
        // without tracking changes.
        pts.Freeze();
        GraphPoints = pts;
        // With no direct median, the reference line is moved off the graph by using -10.
        DirectY = s.Direct?.Median is { } dm ? Y(dm) : -10;
    }

    /// <summary>One decimal up to megabytes, two for gigabytes.</summary>
    public static string Bytes(double b) => b switch
    {
        < 1024 => $"{b:0} B",
        < 1048576 => $"{b / 1024:0.#} KB",
        < 1073741824 => $"{b / 1048576:0.#} MB",
        _ => $"{b / 1073741824:0.##} GB",
    };
    /// <summary>
    /// With no samples this returns null, so Ms shows "·" rather than a number.
    /// </summary>
    private static double? Median(List<double?> xs) => xs.Count == 0 ? null : LatencyStats.Summarize(xs).Median;
    private static string Ms(double? v) => v.HasValue ? $"{v.Value:0}" : "·";

    public const int Bars = 10;
    public const double GraphW = 600, GraphH = 70;
    public ObservableCollection<PingBar> DirectBars { get; } = new(Enumerable.Repeat(new PingBar(0, false, true), Bars));
    public ObservableCollection<PingBar> BoostedBars { get; } = new(Enumerable.Repeat(new PingBar(0, false, true), Bars));
    private static void Fill(ObservableCollection<PingBar> bars, List<double?> samples, IEnumerable<double?> all)
    {
        // The bar scale is shared by both rows, so direct and boosted bars compare. Its top is at
        // least 20 ms and is 1.15 times the highest sample of either row.
        double top = Math.Max(20, all.Where(x => x != null).Select(x => x!.Value).DefaultIfEmpty(20).Max() * 1.15);
        // Slots beyond the samples are empty. A null sample is a full-height lost bar. Heights are
        // clamped to at least 0.08 so very low pings stay visible.
        for (int i = 0; i < Bars; i++)
            bars[i] = i >= samples.Count ? new PingBar(0, false, true)
                : samples[i] is { } v ? new PingBar(Math.Clamp(v / top, 0.08, 1), false, false)
                : new PingBar(1, true, false);
    }

    // ----- actions

    public ICommand ToggleCmd { get; }
    /// <summary>Runs the route test without turning Boost on.</summary>
    public ICommand TestCmd { get; }
    /// <summary>Turn Boost on even though the relay measured higher this time. Only ever offered
    /// after a real comparison, so it is always a choice about a number we measured.</summary>
    public ICommand AnywayCmd { get; }
    public bool CanAnyway { get => _canAnyway; private set { if (Set(ref _canAnyway, value)) CommandManager.InvalidateRequerySuggested(); } }
    private bool _canAnyway;
    public string UpsellText { get => _upsell; private set { if (Set(ref _upsell, value)) Raise(nameof(HasUpsell)); } }
    public bool HasUpsell => UpsellText.Length > 0;
    private string _upsell = "";

    /// <summary>Names the lowest relay of the first server group when there is one, so the
    /// offer is always about a number we measured.</summary>
    public static string AnywayLine(BoostStatus s)
    {
        var routes = s.Routes;
        // Only the first group's relays with a reply are considered. Direct is excluded because
        // the offer is about using a relay.
        var r = routes is { Count: > 0 } ? routes.Where(x => x.Group == routes[0].Group && x.Relay != "direct" && x.Ms != null).MinBy(x => x.Ms) : null;
        return r == null ? "Your normal route measured lower, but some players find Boost steadier. It goes through our relay."
            : $"Your normal route measured lower, but some players find Boost steadier. It goes through the {r.Label}, {r.Ms:0.#} ms in your test.";
    }
    private string _anyway = "";
    public string AnywayText { get => _anyway; private set => Set(ref _anyway, value); }
    /// <summary>A problem is the only thing the page paints red: "your connection was better"
    /// is a fine answer and isn't one.</summary>
    public bool Problem { get => _problem; private set => Set(ref _problem, value); }
    private bool _problem;

    private BoostStatus? _last;  // what the offer refers to; the Anyway button starts with it attached
    public static bool AutoStart { get; set; } = true;

    bool _starting;

    public void Apply(BoostStatus s)
    {
        // Kept for the Anyway start and for redrawing routes when a server chip is picked.
        _last = s;
        // Once a measurement runs the blocked view leaves the page.
        if (s.Phase is "direct" or "connecting" or "boosted" or "on") ClearBlock();
        // Only no data or a fallback counts as a problem. A finished direct_faster result is not
        // painted red.
        Problem = s.Phase == "done" && s.Verdict is "no_data" or "fell_back";
        // The forced start is offered only when direct won and there is a target to relay to.
        CanAnyway = s.Phase == "done" && s.Verdict == "direct_faster" && s.Target != null;
        AnywayText = AnywayLine(s);
        UpsellText = TestUpsell(s, Entitlement.IsPro);
        Phase = s.Phase;
        Testing = s.Testing;
        // Only known regions replace the session region, so the disclosure never names an unknown
        // pool.
        if (s.Region != _sessionRegion && BoostRegions.Known(s.Region)) { _sessionRegion = s.Region; Raise(nameof(Disclosure)); }
        GameText = s.Game == "cynovel" ? "Cynovel" : s.Game == "fortnite" ? "Fortnite" : "";
        TargetText = s.TargetLabel;

        // Both rows get the combined samples as the scale source. See Fill.
        Fill(DirectBars, s.DirectSamples, s.DirectSamples.Concat(s.BoostedSamples));
        Fill(BoostedBars, s.BoostedSamples, s.DirectSamples.Concat(s.BoostedSamples));
        DirectText = Ms(s.Direct?.Median ?? Median(s.DirectSamples));
        BoostedText = Ms(s.Boosted?.Median ?? Median(s.BoostedSamples));

        // The delta is updated only when both sides have a median. Otherwise the earlier text
        // stays until Reset clears it.
        if (s.Direct?.Median is { } a && s.Boosted?.Median is { } b)
        {
            double diff = a - b;
            DeltaText = diff == 0 ? "same as your normal route"
                : diff > 0 ? Verdict.FasterBy(a, b) + " faster with Boost"
                : Verdict.FasterBy(b, a) + " slower with Boost";
            Better = diff > 0; Worse = diff < 0;
        }
        ApplyDetails(s);

        LiveText = s.Phase == "on" ? $"LIVE {(s.LiveMs is { } m ? $"{m:0} ms" : "no reply")} · {GameText} · " +
            (s.MinutesOn < 1 ? "just started" : $"{s.MinutesOn} min") : "";

        // Outside done and on, the status line is blank, since StepText tells the progress.
        Message = s.Phase == "done" ? (s.Message ?? "")
            : s.Phase == "on" ? (s.Forced
                ? "Boost is on by your choice: your normal route measured lower. It turns off by itself when you close the game."
                : "Boost is on. It turns off by itself when you close the game.")
            : "";
    }

    // ----- the details under the verdict

    public string LiveBig { get => _liveBig; private set => Set(ref _liveBig, value); }
    public string LiveStats { get => _liveStats; private set => Set(ref _liveStats, value); }
    public bool ShowLive { get => _showLive; private set => Set(ref _showLive, value); }
    public PointCollection GraphPoints { get => _graph; private set => Set(ref _graph, value); }
    public double DirectY { get => _directY; private set => Set(ref _directY, value); }
    public string ServerText { get => _server; private set => Set(ref _server, value); }
    public string ServerWhere { get => _serverWhere; private set => Set(ref _serverWhere, value); }
    public string RelayText { get => _relay; private set => Set(ref _relay, value); }
    public string RelayWhere { get => _relayWhere; private set => Set(ref _relayWhere, value); }
    public string RouteText { get => _route; private set => Set(ref _route, value); }
    public string DataNow { get => _dataNow; private set => Set(ref _dataNow, value); }
    public string DataTotal { get => _dataTotal; private set => Set(ref _dataTotal, value); }
    public string PingsText { get => _pings; private set => Set(ref _pings, value); }
    // The game's own traffic as Boost's relay sees it.
    public string MatchText { get => _matchText; private set => Set(ref _matchText, value); }
    public string MatchWhere { get => _matchWhere; private set => Set(ref _matchWhere, value); }
    public bool MatchOnRoute { get => _matchOn; private set => Set(ref _matchOn, value); }
    public bool MatchOffRoute { get => _matchOff; private set => Set(ref _matchOff, value); }
    public string MatchPing { get => _matchPing; private set => Set(ref _matchPing, value); }
    public string RelayLeg { get => _relayLeg; private set => Set(ref _relayLeg, value); }
    public string ServerLeg { get => _serverLeg; private set => Set(ref _serverLeg, value); }
    public string RouteEnd { get => _routeEnd; private set => Set(ref _routeEnd, value); }
    public string RouteEndWhere { get => _routeEndWhere; private set => Set(ref _routeEndWhere, value); }
    public string RouteRelayWhere { get => _routeRelayWhere; private set => Set(ref _routeRelayWhere, value); }
    public string DirectStability { get => _dStab; private set => Set(ref _dStab, value); }
    public string BoostedStability { get => _bStab; private set => Set(ref _bStab, value); }
    public string WifiNote { get => _wifi; private set { if (Set(ref _wifi, value)) Raise(nameof(HasWifiNote)); } }
    public bool HasWifiNote => WifiNote.Length > 0;
    public string StallText { get => _stall; private set => Set(ref _stall, value); }

    // One honest item per route, not two numbers and a string to stitch together: a relay
    // tested with no replies keeps its region and its tile, and shows a dash and why.
    public List<RouteTile> RouteTiles { get => _tiles; private set { if (Set(ref _tiles, value)) { Raise(nameof(HasRouteTiles)); Raise(nameof(ShowRoutePreview)); } } }
    /// <summary>
    /// Route tiles come only from a measured status, so an empty list means the preview shows
    /// instead.
    /// </summary>
    public bool HasRouteTiles => RouteTiles.Count > 0;
    /// <summary>What the page shows before Boost has measured anything: the routes for the chosen
    /// region, or Auto's pick, all marked as not tested yet.</summary>
    public IReadOnlyList<RouteTile> PreviewTiles => PreviewFor(BoostRegions.Known(_region) ? _region! : _pick?.Pool);
    public static IReadOnlyList<RouteTile> PreviewFor(string? pool)
    {
        RouteTile T(string badge, string name, string where, string cloud) => new(badge, name, where, "--", "You → " + cloud + " → server", "NOT TESTED YET", false, false, false);
        var direct = new RouteTile("ISP", "Direct", "your normal route", "--", "You → server", "NOT TESTED YET", false, false, false);
        // Any pool other than nac or naw, including null, gets the east-coast set with its three
        // relays.
        return pool switch
        {
            "nac" => [direct, T("AWS", "AWS relay", "Dallas, Texas", "AWS"), T("GCP", "Google relay", "Dallas, Texas", "Google")],
            "naw" => [direct, T("AWS", "AWS relay", "N. California", "AWS"), T("GCP", "Google relay", "The Dalles, Oregon", "Google")],
            _ => [direct, T("AWS", "AWS relay", "Ashburn, Virginia", "AWS"), T("AZ", "Azure relay", "Virginia", "Azure"), T("GCP", "Google relay", "Ashburn, Virginia", "Google")],
        };
    }
    public bool ShowRoutePreview => Phase == "idle" && !HasRouteTiles;

    public List<ServerChip> ServerChips { get => _chips; private set { if (Set(ref _chips, value)) Raise(nameof(HasServerChips)); } }
    /// <summary>
    /// A single server group needs no chips to choose between.
    /// </summary>
    public bool HasServerChips => ServerChips.Count > 1;
    public string RoutesTitle { get => _routesTitle; private set => Set(ref _routesTitle, value); }
    public string RoutesSubtitle { get => _routesSub; private set => Set(ref _routesSub, value); }
    public bool ShowDetailTiles { get => _showDetail; private set => Set(ref _showDetail, value); }

    /// <summary>
    /// Cleared only by a non-string chip parameter. A stale key is ignored by Routes.
    /// </summary>
    private string? _group;   // null = default to the first group Boost measured
    private List<ServerChip> _chips = new();
    private string _routesTitle = "", _routesSub = "Every route Boost tested to this server. The green one carries your game.";
    private List<RouteTile> _tiles = new();
    private bool _showDetail;
    private string _liveBig = "·", _liveStats = "";
    private bool _showLive;
    private PointCollection _graph = new();
    private double _directY = -10;
    private string _server = "", _serverWhere = "";
    private string _relay = "", _relayWhere = "";
    private string _route = "";
    private string _dataNow = "", _dataTotal = "", _pings = "";
    private string _matchText = "·", _matchWhere = "", _matchPing = "";
    private bool _matchOn, _matchOff;
    private string _relayLeg = "·", _serverLeg = "·";
    private string _routeEnd = "", _routeEndWhere = "", _routeRelayWhere = "";
    private string _dStab = "", _bStab = "", _wifi = "", _stall = "";

    public bool HasBlock { get => _hasBlock; private set => Set(ref _hasBlock, value); }
    public string BlockTitle { get => _blockTitle; private set => Set(ref _blockTitle, value); }
    public string BlockBody { get => _blockBody; private set => Set(ref _blockBody, value); }

    /// <summary>Shows why Boost couldn't start in place of the status line.</summary>
    public void ShowBlock(Blocker b) { BlockTitle = b.Title; BlockBody = b.Body; HasBlock = true; Message = ""; }

    void ClearBlock() { HasBlock = false; BlockTitle = BlockBody = ""; }
    void Reset()
    {
        // New PingBar objects are assigned rather than edited, so the ObservableCollection raises
        // a replace for each slot.
        for (int i = 0; i < Bars; i++) { DirectBars[i] = new PingBar(0, false, true); BoostedBars[i] = new PingBar(0, false, true); }
        DirectText = BoostedText = "·"; DeltaText = LiveText = ""; Better = Worse = false; Message = ""; Problem = false;
    }

    /// <summary>Raises SurveyNeeded when BoostService has a session waiting for its rating.</summary>
    public void CheckPending()
    {
        var p = BoostService.PendingSurvey();
        // Nothing is raised when no session is waiting.
        if (p != null) SurveyNeeded?.Invoke(p);
    }

    /// <summary>How the page invites opening the game before anything ran.</summary>
    public const string IdleHint = "Open Cynovel or Fortnite, then turn Boost on in the lobby. You will see your ping without Boost, then with it.";
    /// <summary>A session worth asking about was found. The main window turns it into a
    /// dialog floating over the Boost page.</summary>
    public event Action<SessionRecord>? SurveyNeeded;

    public async Task StartupAsync()
    {
        // Pick up a Boost that is already running, ask about any session still waiting for its
        // rating, then upload the finished sessions.
        try { await BoostService.AttachAsync(); } catch { }
        CheckPending();
        try { await BoostService.UploadPendingAsync(); } catch { }
    }

    private async Task ToggleAsync()
    {
        if (Running)
        {
            BoostService.Stop();
            Message = "Turning off…";
            return;
        }
        await StartAsync(null);
    }

    private async Task StartAsync(BoostStatus? anyway)
    {
        // Start is ignored while anything is running or measuring. Toggle turns it off instead.
        if (Running) return;
        // Availability is checked before the plan, so closed testing shows a block and not an
        // upgrade offer.
        if (!Entitlement.BoostOpen) { ShowBlock(new Blocker("Net Boost is in closed testing", "It opens to more players soon.")); return; }
        if (!Entitlement.RequirePro()) return;   // offers the upgrade
        _starting = true;
        // _starting feeds ButtonLabel and the commands' CanExecute, so both must be refreshed by
        // hand.
        Raise(nameof(ButtonLabel));               // "Starting…" from the first second
        CommandManager.InvalidateRequerySuggested();
        if (anyway == null) Reset();              // leave the result visible while a forced start refreshes in place
        ClearBlock();
        try
        {
            // A non-null result is the reason Boost didn't start. The page returns to idle and
            // shows it.
            if (await BoostService.StartAsync(anyway) is { } blocked)
            {
                Phase = "idle"; ShowBlock(blocked);
                BoostService.Log("not started: " + blocked.Title + " · " + blocked.Body);
            }
        }
        catch (Exception ex)
        {
            // Any exception is shown as a block with its message and logged in full, so a failed
            // start never leaves the page stuck in Starting.
            Phase = "idle"; ShowBlock(new Blocker("Boost couldn't start", ex.Message));
            BoostService.Log("start threw: " + ex);
        }
        finally { _starting = false; Raise(nameof(ButtonLabel)); CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task TestAsync()
    {
        if (Running) return;
        if (!Entitlement.BoostOpen) { ShowBlock(new Blocker("Net Boost is in closed testing", "It opens to more players soon.")); return; }
        // Only availability is checked here, with no Pro check, so the route test runs on any
        // plan.
        _starting = true;
        Raise(nameof(ButtonLabel));
        CommandManager.InvalidateRequerySuggested();
        // A test always starts from cleared bars and text, unlike a forced start.
        Reset();
        ClearBlock();
        try
        {
            if (await BoostService.TestAsync() is { } blocked)
            {
                Phase = "idle"; ShowBlock(blocked);
                BoostService.Log("route test not started: " + blocked.Title + " · " + blocked.Body);
            }
        }
        catch (Exception ex)
        {
            Phase = "idle"; ShowBlock(new Blocker("The route test couldn't start", ex.Message));
            BoostService.Log("route test threw: " + ex);
        }
        finally { _starting = false; Raise(nameof(ButtonLabel)); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>After a finished route test: a Pro is told to turn Boost on in the lobby; everyone
    /// else is told whether a relay won and how to use it.</summary>
    public static string TestUpsell(BoostStatus s, bool pro)
    {
        // Text appears only after a finished route test. A normal Boost run never shows it.
        if (s.Phase != "done" || s.Verdict != "test") return "";
        // Without Pro, the text depends on whether a relay, not direct, was picked.
        if (!pro) return s.Routes is { } rs && rs.Any(r => r.Chosen && r.Relay != "direct")
            ? "With Pro, Boost uses these routes for you in game: turn it on in the lobby."
            : "Your normal route is the lowest right now. Test again another time: routes change through the day.";
        return "Turn on Boost in your game's lobby and it uses these routes for you.";
    }
}
