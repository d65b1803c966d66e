/*
 * Runs one Boost session from start to finish. It first pings each group's candidate servers
 * directly to pick a target, then samples them once a second for a fixed window. Next it brings up
 * one tunnel and tests each relay in turn through it, and hands all the summaries to RoutePlan to
 * choose relays and a verdict. If the verdict is to switch on, RunOnAsync pings the target, relay
 * and match server every second, renews the lease and watches for a silent tunnel. Each outcome
 * reaches Finish, which tears the tunnel down and publishes the final status. One BoostStatus
 * instance is mutated throughout and republished through the callback, and the traffic fields keep
 * totals across relay swaps.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using ObvoLia.NetBoost.Tunnel;

namespace ObvoLia.NetBoost.Boost;

/// Measures the game's servers directly, builds a WireGuard tunnel to the best relay,
/// measures the game's servers again, and decides whether Boost is worth switching on.
/// Knows nothing about the UI or the window manager.
public sealed class BoostEngine
{
    /// <summary>
    /// TestSeconds is the number of one-second samples in a window, and HandshakeSeconds times four
    /// is the number of 250 ms handshake polls. SettleMs is the pause after the first relay's
    /// handshake, and NextRelaySettleMs is the pause after later ones; it is also the period of the
    /// switched-on loop.
    /// </summary>
    public const int TestSeconds = 20, HandshakeSeconds = 10, WatchdogSeconds = 20, StallSeconds = 3, SettleMs = 2000, NextRelaySettleMs = 1000;

    /// <summary>
    /// The start request. Its fields feed the status, the session record, the keys and the lease
    /// calls.
    /// </summary>
    private readonly BoostStart _s;
    private readonly Action<BoostStatus> _publish;
    /// <summary>
    /// The single status object handed to _publish every time, so listeners always receive the same
    /// mutated instance.
    /// </summary>
    private readonly BoostStatus _status;
    /// <summary>
    /// Left at default until the first traffic reading, so no rate is computed from that first
    /// reading.
    /// </summary>
    private DateTime _lastTraffic;
    /// <summary>
    /// Running byte totals summed over every peer the tunnel has had, built from per-peer deltas in
    /// ReadTraffic.
    /// </summary>
    private long _txTotal;
    private long _rxTotal;
    /// <summary>
    /// The last raw counters of each peer, keyed by the peer's public key in base64.
    /// </summary>
    private readonly Dictionary<string, (ulong Tx, ulong Rx)> _peerLast = new();

    /// <summary>
    /// Fills the status that exists before any test runs. RelaysOf must return at least one relay,
    /// or the indexing below throws.
    /// </summary>
    public BoostEngine(BoostStart s, Action<BoostStatus> publish)
    {
        _s = s;
        _publish = publish;
        _status = new BoostStatus
        {
            Game = s.Game,
            Region = BoostRegions.Get(s.Region).Pool,
            TargetLabel = s.TargetLabel,
            SessionId = s.SessionId,
            StartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Prefixes = s.Allowed.Length,
            Wifi = s.Wifi,
            TestSeconds = TestSeconds,
        };
        // The first relay is shown as the relay until testing or switch-on replaces it.
        var carrier = RoutePlan.RelaysOf(s)[0];
        _status.RelayIp = carrier.Ip;
        _status.RelayWhere = RelayWhere(carrier);
        _status.Relays = RoutePlan.RelaysOf(s).Count;
        _status.RelayList = RoutePlan.RelaysOf(s).Select(r => new RelayInfo { Name = r.Name, Cloud = r.Cloud, Label = r.Label, Where = RelayWhere(r) }).ToList();
    }

    public BoostStatus Status => _status;

    /// <summary>
    /// Returns the session record for every outcome. A forced start skips measuring, an early stop
    /// gives "off", and exceptions are turned into a verdict rather than rethrown.
    /// </summary>
    public async Task<SessionRecord> RunAsync(CancellationToken stop)
    {
        var rec = new SessionRecord
        {
            Id = _s.SessionId, Pool = BoostRegions.Get(_s.Region).Pool, Game = _s.Game, List = _s.List,
            StartedAt = _status.StartedAt, AppVersion = _s.AppVersion, Wifi = _s.Wifi, TestSeconds = TestSeconds,
        };
        BoostTunnel? tunnel = null;

        try
        {
            var relays = RoutePlan.RelaysOf(_s);
            var groups = RoutePlan.GroupsOf(_s);
            if (_s.Force && _s.ForceTarget != null)
                return await RunForcedAsync(rec, _s.ForceTarget, relays, groups, stop);

            // The lead group's servers are what the overlay shows; other groups' servers
            // are measured too and their answers decide their own keys on their own.
            var lead = groups[0];
            // Addresses RoutePlan marks in this set are passed to Probe.For with its flag set,
            // both when picking targets and when sampling.
            var udp = RoutePlan.UdpAddresses(relays);
            // Chooses the lead group's server with the lowest median over three probes. It returns
            // null when none answers, which ends the run as no_data.
            var target = await PickTargetAsync(lead.Targets, stop, udp);
            rec.Target = target;
            _status.Target = target;
            _status.TargetWhere = target == null ? null : Where(target, _s.Game, _s.Region);
            if (target == null)
            {
                rec.Error = "no game server answered ping";
                return Finish(rec, null, "no_data", "None of the game's servers answered a ping right now.");
            }
            // Other groups get an entry only when they have candidate names and one of them
            // answers; a group with no entry is never sampled.
            var targets = new Dictionary<string, string> { [lead.Name] = target };
            foreach (var g in groups.Skip(1))
            {
                var names = RoutePlan.TargetsFor(g, relays);
                if (names is { Length: > 0 } && await PickTargetAsync(names, stop, udp) is { } t)
                    targets[g.Name] = t;
            }

            Say("direct");
            // The lead group samples straight into the status's own DirectSamples list, so the
            // overlay sees them arrive. Other groups get fresh lists.
            var directSamples = targets.Keys.ToDictionary(k => k, k => k == lead.Name ? _status.DirectSamples : []);
            await SampleMany(targets, directSamples, TestSeconds, stop, udp);
            var direct = directSamples.ToDictionary(kv => kv.Key, kv => LatencyStats.Summarize(kv.Value));
            var leadDirect = direct[lead.Name];
            _status.Direct = leadDirect;
            rec.DirectMs = leadDirect.Median;
            rec.DirectJitter = leadDirect.Jitter;
            rec.DirectLoss = leadDirect.LossPct;
            if (stop.IsCancellationRequested)
                return Finish(rec, null, "off", "Turned off before the test finished.");
            // A non-lead group whose direct window got zero replies is dropped from both maps, so
            // it is not probed through any relay. The lead always stays, so direct[lead.Name]
            // remains valid.
            foreach (var g in groups.Skip(1))
                if (direct.TryGetValue(g.Name, out var t) && t.Replies == 0)
                {
                    direct.Remove(g.Name);
                    targets.Remove(g.Name);
                }
            var via = new Dictionary<(string Key, string Relay), LatencySummary>();
            var viaSamples = new Dictionary<(string Key, string Relay), List<double?>>();

            // The address field is in prefix form; only the part before the slash is used as the
            // tunnel address.
            var priv = X25519.FromBase64(_s.PrivateKey);
            var addr = IPAddress.Parse(_s.Address.Split('/')[0]);
            // A single relay gets the full TestSeconds window. With several relays, each gets
            // RoutePlan.MultiRelaySeconds, which keeps the whole test shorter.
            var seconds = relays.Count == 1 ? TestSeconds : RoutePlan.MultiRelaySeconds;
            var answered = 0;
            var noHandshake = new List<string>();
            // Relays are tested one after another over the same tunnel. Each iteration replaces
            // the peer, so only one relay carries test traffic at a time.
            for (var i = 0; i < relays.Count && !stop.IsCancellationRequested; i++)
            {
                var r = relays[i];
                _status.Testing = relays.Count > 1 ? $"{r.Label} · {i + 1} of {relays.Count}" : null;
                _status.RelayIp = r.Ip;
                _status.RelayWhere = RelayWhere(r);
                Say("connecting");
                // The peer's allowed prefixes cover only the targets still being tested, as
                // RoutePlan.TestPrefixes derives them for this relay.
                var v = RoutePlan.PeerOf(r, RoutePlan.TestPrefixes(targets.Values, r));
                // The first relay brings the tunnel up, and later relays replace its peer. When
                // the new peer is the same relay as the last, an empty peer set is applied first,
                // so the swap becomes a removal and then an add.
                if (tunnel == null)
                    tunnel = BoostTunnel.Up(new TunnelConfig(priv, addr, [v], 1420));
                else
                {
                    if (RoutePlan.SameRelayAsLast(tunnel.Config.Peers, v))
                        tunnel.Apply([]);
                    tunnel.Apply([v]);
                }
                // A relay that does not handshake is skipped without samples, so no via entries
                // exist for it.
                if (!await HandshakeAsync(tunnel, r, stop))
                {
                    // A handshake cut short by turning Boost off is not the relay's failure.
                    if (!stop.IsCancellationRequested) noHandshake.Add(r.Name);
                    continue;
                }
                // The first relay to answer waits 2000 ms and later ones wait 1000 ms. The
                // ContinueWith swallows the cancellation a stop would raise from the delay.
                await Task.Delay(answered++ == 0 ? SettleMs : NextRelaySettleMs, stop).ContinueWith(_ => { });
                Say("boosted");
                // Each key's target is rewritten by RoutePlan.ProbeVia for this relay, so the
                // probes travel through it.
                var asOne = targets.ToDictionary(kv => kv.Key, kv => RoutePlan.ProbeVia(kv.Value, r));
                var into = targets.Keys.ToDictionary(k => k, _ => new List<double?>());
                // Points the live boosted display at the lead's list for the relay under test, so
                // it is reset for each relay.
                _status.BoostedSamples = into[lead.Name];
                await SampleMany(asOne, into, seconds, stop, udp, tunnel);
                foreach (var (key, t) in into)
                {
                    viaSamples[(key, r.Name)] = t;
                    via[(key, r.Name)] = LatencyStats.Summarize(t);
                }
                // With several relays, partial route results are published after each one. Passing
                // null means no winner has been chosen yet.
                if (relays.Count > 1)
                    _status.Routes = RoutePlan.Results(groups, relays, direct, via, null);
            }
            _status.Testing = null;
            // Turned off before any relay answered: that is an off, checked below, not a fall-back.
            if (answered == 0 && !stop.IsCancellationRequested)
            {
                rec.Error = relays.Count == 1
                    ? $"no handshake with the relay within {HandshakeSeconds} s"
                    : $"no handshake within {HandshakeSeconds} s from any relay ({string.Join(", ", noHandshake)})";
                return Finish(rec, tunnel, "fell_back",
                    "The Boost relay did not answer, so you stay on your direct route. Your firewall may be blocking UDP port 51820.");
            }

            // Some relays failed but at least one answered. The failures are recorded in the error
            // while the run carries on.
            if (noHandshake.Count > 0) rec.Error = "no handshake: " + string.Join(", ", noHandshake);
            if (stop.IsCancellationRequested)
                return Finish(rec, tunnel, "off", "Turned off during the test.");
            // win maps each group name to its chosen relay, or to null. If the lead has no winner,
            // BestVia still picks a relay whose samples are shown. If that is also null, the
            // samples of the last relay tested remain.
            var win = RoutePlan.Choose(groups, relays, direct, via);
            var best = win[lead.Name] ?? RoutePlan.BestVia(lead.Name, relays, via);
            if (best != null) _status.BoostedSamples = viaSamples[(lead.Name, best.Name)];
            var leadBoosted = LatencyStats.Summarize(_status.BoostedSamples);
            _status.Boosted = leadBoosted;
            rec.BoostedMs = leadBoosted.Median;
            rec.BoostedJitter = leadBoosted.Jitter;
            rec.BoostedLoss = leadBoosted.LossPct;
            rec.Routes = _status.Routes = RoutePlan.Results(groups, relays, direct, via, win);

            // Measure-only runs stop here, before anything is switched on.
            if (_s.TestOnly)
                return Finish(rec, tunnel, "test", RoutePlan.TestSummary(groups, win, direct, via));

            // Only the verdicts direct_faster and no_data stop here; any other verdict goes on to
            // switch Boost on.
            var (verdict, why) = RoutePlan.Overall(groups, relays, win, direct, via);
            if (verdict == "direct_faster")
                return Finish(rec, tunnel, "direct_faster", "Direct is faster for you right now: " + why + ".");
            if (verdict == "no_data")
                return Finish(rec, tunnel, "no_data", "Could not measure through Boost: " + why + ".");

            // ApplyFinalAsync may null out groups whose relay fails its handshake, so win can
            // change before RunOnAsync receives it.
            var carrier = await ApplyFinalAsync(tunnel, groups, relays, win, stop);
            Say("on", why);
            return await RunOnAsync(rec, tunnel, target, carrier, groups, win, stop);
        }
        catch (Exception e)
        {
            // The switch-on handshakes give up once Boost is turned off: that is an off too.
            if (stop.IsCancellationRequested) return Finish(rec, tunnel, "off", "Turned off before Boost came on.");
            // A failure before the lead's boosted median was recorded ends as no_data. A failure
            // after it ends as fell_back.
            rec.Error = ErrorLine(e);
            return Finish(rec, tunnel,
                rec.BoostedMs == null ? "no_data" : "fell_back",
                "Boost could not start: " + e.Message);
        }
    }

    /// The switch-on tunnel: every relay handshakes once with its group's own route table,
    /// and a route that will not open is dropped rather than cancelling the switch-on.
    private async Task<RelayInfo> ApplyFinalAsync(BoostTunnel tunnel, List<RouteGroup> groups,
        List<RelayInfo> relays, Dictionary<string, RelayInfo?> win, CancellationToken stop)
    {
        // All final peers are applied at once. Then each distinct winning relay handshakes in
        // turn. A failing relay removes every group that chose it, and the peer set is rebuilt
        // without them.
        tunnel.Apply(RoutePlan.FinalPeers(groups, relays, win));
        foreach (var r in win.Values.OfType<RelayInfo>().DistinctBy(r => r.Name).ToList())
            if (!await HandshakeAsync(tunnel, r, stop))
            {
                foreach (var g in win.Where(kv => kv.Value?.Name == r.Name).Select(kv => kv.Key).ToList())
                    win[g] = null;
                tunnel.Apply(RoutePlan.FinalPeers(groups, relays, win));
            }
        _status.Prefixes = tunnel.Config.Peers.Sum(p => p.AllowedIps.Count);
        // The lead group's relay is preferred as the carrier, otherwise the first remaining one.
        // If every relay dropped out, this throws and the catch in RunAsync reports it.
        var carrier = win[groups[0].Name] ?? win.Values.OfType<RelayInfo>().FirstOrDefault()
            ?? throw new InvalidOperationException("no relay answered when Boost turned on");
        _status.Relay = carrier.Label;
        _status.RelayIp = carrier.Ip;
        _status.RelayWhere = RelayWhere(carrier);
        return carrier;
    }

    /// <summary>
    /// Switches Boost on at once with a given target and skips every measurement. Samples passed in
    /// from an earlier test are shown instead, and only when at least one was sent.
    /// </summary>
    private async Task<SessionRecord> RunForcedAsync(SessionRecord rec, string target, List<RelayInfo> relays, List<RouteGroup> groups, CancellationToken stop)
    {
        BoostTunnel? tunnel = null;
        try
        {
            rec.Forced = true;
            _status.Forced = true;
            rec.Target = target;
            _status.Target = target;
            _status.TargetWhere = Where(target, _s.Game, _s.Region);
            _status.DirectSamples = _s.PriorDirect?.ToList() ?? [];
            _status.BoostedSamples = _s.PriorBoosted?.ToList() ?? [];
            var direct = LatencyStats.Summarize(_status.DirectSamples);
            var boosted = LatencyStats.Summarize(_status.BoostedSamples);
            if (direct.Sent > 0)
            {
                _status.Direct = direct;
                rec.DirectMs = direct.Median;
                rec.DirectJitter = direct.Jitter;
                rec.DirectLoss = direct.LossPct;
            }
            if (boosted.Sent > 0)
            {
                _status.Boosted = boosted;
                rec.BoostedMs = boosted.Median;
                rec.BoostedJitter = boosted.Jitter;
                rec.BoostedLoss = boosted.LossPct;
            }

            // The requested relay is used if its name matches, otherwise the first relay. Every
            // group is routed through that one relay.
            var relay = relays.FirstOrDefault(r => r.Name == _s.ForceRelay) ?? relays[0];
            var win = groups.ToDictionary(g => g.Name, _ => relay);
            _status.Relay = relay.Label;
            _status.RelayIp = relay.Ip;
            _status.RelayWhere = RelayWhere(relay);
            Say("connecting");
            tunnel = BoostTunnel.Up(new TunnelConfig(X25519.FromBase64(_s.PrivateKey), IPAddress.Parse(_s.Address.Split('/')[0]),
                RoutePlan.FinalPeers(groups, relays, win), 1420));
            _status.Prefixes = tunnel.Config.Peers.Sum(p => p.AllowedIps.Count);
            // Cancellation during the handshake ends as "off"; a timeout ends as fell_back.
            if (!await HandshakeAsync(tunnel, relay, stop))
                return stop.IsCancellationRequested
                    ? Finish(rec, tunnel, "off", "Turned off before Boost came on.")
                    : Finish(rec, tunnel, "fell_back", "The Boost relay did not answer, so you stay on your direct route.");
            await Task.Delay(SettleMs, stop).ContinueWith(_ => { });
            Say("on", "on by your choice");
            return await RunOnAsync(rec, tunnel, target, relay, groups, win, stop);
        }
        catch (Exception e)
        {
            rec.Error = ErrorLine(e);
            return Finish(rec, tunnel, "fell_back", "Boost could not start: " + e.Message);
        }
    }

    /// Boost is switched on: the game server, the relay and the match server are pinged
    /// once a second until the game closes, Boost is turned off, the tunnel goes silent
    /// or the relay lease is lost.
    private async Task<SessionRecord> RunOnAsync(SessionRecord rec, BoostTunnel tunnel, string target, RelayInfo carrier,
        List<RouteGroup> groups, Dictionary<string, RelayInfo?> win, CancellationToken stop)
    {
        // Holds three pingers for the loop: the target, the relay at its inner tunnel address, and
        // the match server once one is seen.
        var live = new LiveBuckets();
        using var pingTarget = new Ping();
        using var pingRelay = new Ping();
        var relay = IPAddress.Parse(carrier.Inner);
        rec.Relay = carrier.Name;
        var targetIp = IPAddress.Parse(target);
        var watchdog = new TunnelWatch();
        var relayLeg = new List<double>();
        var matchLeg = new List<double>();
        using var pingMatch = new Ping();
        IPAddress? matchAddr = null;
        var matchTries = 0;
        var renew = Stopwatch.StartNew();
        var started = Stopwatch.StartNew();
        var verdict = "kept";
        var message = "Game closed: Boost turned off.";
        // The watcher is given every allowed prefix of the tunnel, the session start time, and the
        // via routing from RoutePlan.MatchVia. The multi-relay flag is true when there is more
        // than one peer or more than one relay.
        var watch = new MatchWatch(
            tunnel.Config.Peers.SelectMany(p => p.AllowedIps).Select(p => p.ToString()).ToList(),
            DateTimeOffset.FromUnixTimeSeconds(rec.StartedAt),
            _s.Game == "fortnite" ? null : "",
            RoutePlan.MatchVia(groups, win, tunnel.Config.Peers.Count > 1 || _status.Relays > 1));
        // The match source is null when there is no game process id or no source factory, or when
        // creating it throws. In that case the watcher is only asked to Check.
        using var matchSource = SafeSource(_s.GamePid);
        var loops = 0;
        while (true)
        {
            // The delay starts before the pings, which time out at 900 ms, so each loop takes
            // about one second whatever the pings return.
            var tick = Task.Delay(NextRelaySettleMs);
            // Runs on loops 0, 3, 6 and so on, which is about every three seconds. A non-null
            // result is a newly seen match: the match fields reset, and if the match is the target
            // itself, the target ping stands in for the match ping.
            if (loops++ % 3 == 0 && (matchSource?.Current is var f && f != null ? watch.Observe(f.Value.Ip) : watch.Check()) is { } seen)
            {
                _status.Match = seen;
                rec.Matches = watch.Seen.ToList();
                matchAddr = seen.Ip == target ? null : IPAddress.Parse(seen.Ip);
                matchTries = 0;
                _status.MatchPingable = seen.Ip == target ? true : null;
                _status.MatchMs = null;
            }
            // The three pings run at the same time. A match ping is sent only while the match
            // address is not known to be unpingable.
            var pending = OnePing(pingTarget, targetIp);
            var relayPending = OnePing(pingRelay, relay);
            var matchPending = matchAddr != null && _status.MatchPingable != false ? OnePing(pingMatch, matchAddr) : Task.FromResult<double?>(null);
            var ms = await pending;
            var relayMs = await relayPending;
            var matched = await matchPending;
            _status.RelayMs = relayMs;
            if (relayMs is { } rl) relayLeg.Add(rl);
            // MatchPingable is null while unknown, true once any reply arrives, and false after
            // five misses with no reply. Once true, later misses leave it true. Once false,
            // pinging stops until the next match resets it.
            if (matchAddr == null && _status.Match?.Ip == target)
            {
                _status.MatchMs = ms;
                if (ms is { } mm) matchLeg.Add(mm);
            }
            else if (matchAddr != null && _status.MatchPingable != false)
            {
                if (matched is { } mt)
                {
                    _status.MatchPingable = true;
                    _status.MatchMs = mt;
                    matchLeg.Add(mt);
                }
                else if (++matchTries >= 5 && _status.MatchPingable == null)
                    _status.MatchPingable = false;
            }
            live.Add(ms);
            _status.LiveMs = ms;
            _status.MinutesOn = (int)started.Elapsed.TotalMinutes;
            _status.SecondsOn = (int)started.Elapsed.TotalSeconds;
            _status.PingsSent++;
            if (ms != null) _status.PingsAnswered++;
            // Keeps a rolling window of the last 60 samples, about one minute, for the live
            // summary.
            _status.LiveSamples.Add(ms);
            if (_status.LiveSamples.Count > 60) _status.LiveSamples.RemoveAt(0);
            _status.Live = LatencyStats.Summarize(_status.LiveSamples);
            ReadTraffic(tunnel);
            // The watchdog is given the received byte total and whether the target or the relay
            // answered this tick. Its result decides a fall-back.
            var stalled = watchdog.Tick(_status.RxBytes, relayMs != null || ms != null);
            _status.Stalls = watchdog.Stalls;
            // Publishing happens before the exit checks, so the final tick is visible.
            // Cancellation is checked before the game-alive check, so a stop ends as "off".
            _publish(_status);
            if (stop.IsCancellationRequested) { verdict = "off"; message = "Boost turned off."; break; }
            if (!GameAlive(_s.GamePid)) break;
            if (stalled)
            {
                verdict = "fell_back";
                message = "The Boost relay stopped answering, so you are back on your direct route.";
                var lastHandshake = SafeStats(tunnel)?.LastHandshakeUtc;
                rec.Error = $"tunnel silent {WatchdogSeconds} s (no data, no ping) after {(int)started.Elapsed.TotalMinutes} min · last handshake {(lastHandshake is { } hs ? $"{(DateTime.UtcNow - hs).TotalSeconds:0} s ago" : "none")} · rx {_status.RxBytes} B";
                break;
            }
            // The lease is renewed every RenewSeconds when an API base is set. A 403 turns Boost
            // off and a 404 falls back. Any other code, including the 0 that PostAsync returns on
            // failure, keeps the loop going.
            if (_s.Api != null && renew.Elapsed.TotalSeconds >= _s.RenewSeconds)
            {
                renew.Restart();
                var code = await PostAsync("/boost/renew");
                if (code == 403) { verdict = "off"; message = "Boost turned off: this account no longer has Pro."; break; }
                if (code == 404) { verdict = "fell_back"; message = "The relay no longer has this PC: Boost turned off."; rec.Error = $"lease gone (renew 404) after {(int)started.Elapsed.TotalMinutes} min"; break; }
            }
            // A stop only ends the wait. The next iteration still runs one more round of pings and
            // a publish before the stop check breaks the loop.
            try { await tick.WaitAsync(stop); } catch (OperationCanceledException) { }
        }
        rec.Live = live.Finish().ToList();
        rec.Stalls = _status.Stalls;
        // These are the medians of the relay and match pings that were answered, or null if none
        // were.
        rec.RelayMs = relayLeg.Count > 0 ? LatencyStats.Summarize(relayLeg.Select(x => (double?)x).ToList()).Median : null;
        rec.MatchMs = matchLeg.Count > 0 ? LatencyStats.Summarize(matchLeg.Select(x => (double?)x).ToList()).Median : null;
        return Finish(rec, tunnel, verdict, message);
    }

    /// <summary>
    /// The one exit for every outcome. It disposes the tunnel and records the verdict, end time and
    /// byte totals, then publishes the final phase.
    /// </summary>
    private SessionRecord Finish(SessionRecord rec, BoostTunnel? tunnel, string verdict, string message)
    {
        // Errors from disposing are swallowed, so the verdict is still recorded.
        try { tunnel?.Dispose(); } catch { }
        // Not awaited, so Finish returns without waiting for the reply. It is sent only when a
        // tunnel had been created.
        if (tunnel != null && _s.Api != null) PostAsync("/boost/off");
        rec.Verdict = verdict;
        rec.EndedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        rec.TxBytes = _status.TxBytes;
        rec.RxBytes = _status.RxBytes;
        _status.Phase = "done";
        _status.Verdict = verdict;
        _status.Message = message;
        _status.LiveMs = null;
        _status.Testing = null;
        _publish(_status);
        return rec;
    }

    /// <summary>
    /// Sets the phase and replaces any earlier message, even with null, then publishes.
    /// </summary>
    private void Say(string phase, string? message = null)
    {
        _status.Phase = phase;
        _status.Message = message;
        _publish(_status);
    }

    // ---- targets ---------------------------------------------------------

    private static async Task<string?> PickTargetAsync(IEnumerable<string> targets, CancellationToken stop, IReadOnlySet<string>? udp = null)
    {
        string? best = null;
        var bestMs = double.MaxValue;
        foreach (var t in targets)
        {
            if (!IPAddress.TryParse(t, out _)) continue;
            using var p = Probe.For(t, udp?.Contains(t) == true);
            var got = new List<double?>();
            for (var i = 0; i < 3 && !stop.IsCancellationRequested; i++) got.Add(await p.SendAsync(900));
            if (LatencyStats.Summarize(got).Median is { } m && m < bestMs) { best = t; bestMs = m; }
        }
        return best;
    }

    /// <summary>
    /// Every key in probes must also be a key in into, since each result is appended to into[key].
    /// Passing the tunnel makes each tick also update the traffic counters.
    /// </summary>
    private async Task SampleMany(IReadOnlyDictionary<string, string> probes, IReadOnlyDictionary<string, List<double?>> into,
        int seconds, CancellationToken stop, IReadOnlySet<string> udp, BoostTunnel? tunnel = null)
    {
        // One long-lived pinger per target, not a fresh one every second.
        var pings = probes.ToDictionary(kv => kv.Key, kv => Probe.For(kv.Value, udp.Contains(kv.Value)));
        try
        {
            // Each second, every probe is sent at once and all replies, or timeouts, are awaited
            // before the results are appended. Each list therefore gains exactly one entry per
            // completed second.
            for (var i = 0; i < seconds && !stop.IsCancellationRequested; i++)
            {
                var tick = Task.Delay(1000);
                var sent = pings.ToDictionary(kv => kv.Key, kv => kv.Value.SendAsync(900));
                await Task.WhenAll(sent.Values);
                foreach (var (key, t) in sent) into[key].Add(t.Result);
                if (tunnel != null) ReadTraffic(tunnel);
                _publish(_status);
                try { await tick.WaitAsync(stop); } catch (OperationCanceledException) { }
            }
        }
        finally
        {
            // Probes are disposed even when sampling throws or is stopped.
            foreach (var p in pings.Values) p.Dispose();
        }
    }

    // ---- helpers ---------------------------------------------------------

    private static WireGuardConfig.PeerStats? SafeStats(BoostTunnel t) { try { return t.Stats(); } catch { return null; } }
    /// <summary>
    /// Returns null when there is no game process id, no factory is set, or the factory throws.
    /// </summary>
    private static IMatchSource? SafeSource(int pid) { try { return pid > 0 ? MatchSources.Factory?.Invoke(pid) : null; } catch { return null; } }

    /// <summary>
    /// Prefers the short text of a tunnel exception, otherwise the type name and the message. The
    /// result is cut to 300 characters.
    /// </summary>
    public static string ErrorLine(Exception ex)
    {
        var s = ex is BoostTunnelException te ? te.Short : $"{ex.GetType().Name} · {ex.Message}";
        return s.Length > 300 ? s[..300] : s;
    }

    /// Adds up per-peer byte counter deltas so a peer whose counters restart cannot go negative.
    private void ReadTraffic(BoostTunnel tunnel)
    {
        // Example: a peer last read as 1000 bytes sent and now 1500 adds 500. If its counter
        // restarted and now reads 200, the whole 200 is added. Exceptions are swallowed, so a
        // failed read changes nothing that was already summed.
        try
        {
            var peers = tunnel.PeerStates();
            foreach (var p in peers)
            {
                var key = Convert.ToBase64String(p.PublicKey);
                var (pTx, pRx) = _peerLast.TryGetValue(key, out var old) ? old : (0UL, 0UL);
                _txTotal += (long)(p.Stats.TxBytes >= pTx ? p.Stats.TxBytes - pTx : p.Stats.TxBytes);
                _rxTotal += (long)(p.Stats.RxBytes >= pRx ? p.Stats.RxBytes - pRx : p.Stats.RxBytes);
                _peerLast[key] = (p.Stats.TxBytes, p.Stats.RxBytes);
            }
            // A peer that left (relay swap) must not pin a stale delta forever.
            foreach (var k in _peerLast.Keys.Where(k => !peers.Any(p => Convert.ToBase64String(p.PublicKey) == k)).ToList())
                _peerLast.Remove(k);
            // The first reading leaves dt at 0, and readings under 0.2 s apart are skipped, so no
            // rate is computed from a tiny interval. The rates use the totals before TxBytes and
            // RxBytes are updated below.
            var now = DateTime.UtcNow;
            var dt = _lastTraffic == default ? 0 : (now - _lastTraffic).TotalSeconds;
            if (dt > 0.2)
            {
                _status.TxRate = Math.Max(0, (_txTotal - _status.TxBytes) / dt);
                _status.RxRate = Math.Max(0, (_rxTotal - _status.RxBytes) / dt);
            }
            _status.TxBytes = _txTotal;
            _status.RxBytes = _rxTotal;
            _lastTraffic = now;
        }
        catch { }
    }

    /// Which network a server address is on, as shown to the user.
    public static string Where(string ip, string game, string? region = null)
    {
        if (CloudRanges.Shared.Lookup(ip) is { } hit)
            return $"{hit.Place} · {hit.ProviderName} {hit.Region}";
        if (game == "cynovel")
        {
            return BoostRegions.Get(region).CynovelWhere;
        }
        return "unknown network";
    }

    /// <summary>
    /// A relay's own description wins; it falls back to a range lookup on the relay's IP address
    /// only when that description is empty.
    /// </summary>
    private static string RelayWhere(RelayInfo r) => r.Where.Length > 0 ? r.Where : Where(r.Ip, null);

    /// <summary>
    /// Polls every 250 ms, up to HandshakeSeconds times 4 polls, which is about ten seconds. A ping
    /// to the relay's inner address goes out every fourth poll, once a second, and is not awaited.
    /// The delay ignores the token, so a stop is noticed within 250 ms.
    /// </summary>
    private static async Task<bool> HandshakeAsync(BoostTunnel tunnel, RelayInfo r, CancellationToken stop)
    {
        using var p = new Ping();
        var inner = IPAddress.Parse(r.Inner);
        var key = X25519.FromBase64(r.PublicKey);
        for (var i = 0; i < HandshakeSeconds * 4 && !stop.IsCancellationRequested; i++)
        {
            if (tunnel.Stats(key) is { LastHandshakeUtc: not null }) return true;
            if (i % 4 == 0) _ = OnePing(p, inner); // something must ride inside for the handshake to run
            await Task.Delay(250);
        }
        // One last check catches a handshake that landed during the final delay or just before a
        // stop.
        return tunnel.Stats(key) is { LastHandshakeUtc: not null };
    }

    /// <summary>
    /// Any non-success status or exception becomes null, so callers count it as a miss.
    /// </summary>
    private static async Task<double?> OnePing(Ping p, IPAddress ip)
    {
        try
        {
            var reply = await p.SendPingAsync(ip, 900);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch { return null; }
    }

    public static bool GameAlive(int pid)
    {
        if (pid <= 0) return true; // launched by hand: nobody to watch
        // A process that cannot be found or read counts as not alive, which ends the switched-on
        // loop.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    public static TunnelConfig TunnelConfigFrom(BoostStart s)
    {
        // A single-peer config built from the start request's own relay fields. The relay's inner
        // address is added as a /32 alongside the requested prefixes.
        var allowed = s.Allowed.Select(Prefix.Parse).ToList();
        allowed.Add(Prefix.Parse(BoostTargets.RelayInner + "/32"));  // the relay itself, never the internet behind it
        return new TunnelConfig(
            X25519.FromBase64(s.PrivateKey),
            IPAddress.Parse(s.Address.Split('/')[0]),
            X25519.FromBase64(s.RelayPublicKey),
            RoutePlan.EndpointOf(s.Endpoint),
            allowed, 25, 1420
        );
    }

    /// <summary>
    /// One shared client for the lease calls, so each call gives up after ten seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Posts a JSON body holding the session and device values. It returns the HTTP status code, or
    /// 0 when the request or its building fails, including a timeout.
    /// </summary>
    private async Task<int> PostAsync(string path)
    {
        try
        {
            using var ms = new MemoryStream();
            using (var w = new System.Text.Json.Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("session", _s.Session);
                w.WriteString("device", _s.Device);
                w.WriteEndObject();
            }
            using var content = new ByteArrayContent(ms.ToArray());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var resp = await Http.PostAsync(_s.Api + path, content);
            return (int)resp.StatusCode;
        }
        catch { return 0; }
    }
}
