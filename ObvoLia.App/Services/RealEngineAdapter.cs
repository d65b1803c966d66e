/*
 * Connects the UI to the tweak engine, turning engine outcomes and exceptions into UiResult
 * messages and card states. Each public async method runs on a pool thread and checks its
 * preconditions before any write: a running game, consent, a downloaded recipe and a writable
 * journal. Every write goes into the one shared Journal under an owner key, either a tweak id or a
 * prefixed key such as "session:", "affinity:" or "repair:". Reverts read the live writes back by
 * that key, hand each one to the executor registered for its Action, then mark it reverted. Scans
 * share one batched PowerShell run, reused for three seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ObvoLia.App.ViewModels;
using ObvoLia.Core;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// The App side of <see cref="ICatalogEngine"/>: engine exceptions become
/// the outcome strings the UI shows, and consent/confirmation route
/// through one WPF prompt.
/// </summary>
public sealed class RealEngineAdapter : ICatalogEngine
{
    /// <summary>
    /// The one journal that every apply writes to and every revert reads back. It is opened in the
    /// constructor only after Paths.EnsureAll has created the directories.
    /// </summary>
    private readonly Journal _journal;
    /// <summary>
    /// Maps an action type string (an ActionSpec's Type or a journal entry's Action) to the
    /// executor that applies and reverts it. It is filled once in the constructor; looking up a
    /// type that no executor declared throws KeyNotFoundException at the indexer.
    /// </summary>
    private readonly Dictionary<string, IActionExecutor> _executors = new();
    /// <summary>
    /// Every confirmation raised here goes through this prompt, including the ones handed to
    /// Engine.Apply and Engine.Fix, so a test can swap in its own IUserPrompt.
    /// </summary>
    private readonly IUserPrompt _prompt;
    /// <summary>Degree of parallelism for the detect scans.</summary>
    public const int ScanParallelism = 8;

    /// <summary>One powershell batch SHARED by the overlapping scans of a
    /// catalog inside a 3-second window: without it each pass re-runs the
    /// same probes for nothing.
    /// </summary>
    private readonly object _batchGate = new();
    /// <summary>
    /// The cached batch task and its start time (UTC). Both are read and written only under
    /// _batchGate. The task's result maps each PowerShell expression to its raw output.
    /// </summary>
    private Task<IReadOnlyDictionary<string, string>>? _batch;
    private DateTime _batchAt;

    /// <summary>Prefix of the per-probe progress ticks <see cref="ParallelScan"/>
    /// reports, one per tweak as it finishes. They carry a position
    /// (done/total) so a long scan advances its own progress strip instead of
    /// holding it still until the whole batch returns.</summary>
    public const string ScanTick = "scan-tick:";

    // The NIP is opaque, so Apply confirms through a WPF dialog listing the
    // settings and showing the honest tradeoff: quality -> High Performance
    // is the documented cost of turning texture filtering off.
    public const string NvidiaDisclosure = "Replaces your global NVIDIA settings (the Base Profile, used by every game) with the ObvoLia competitive profile.\n\nWhat you will notice:\n  • Ray tracing is turned OFF in every game (DirectX and Vulkan).\n  • Resizable BAR is forced ON for every game.\n  • Textures are sharper-for-speed: texture filtering off, quality set to High Performance.\n  • G-SYNC and V-Sync are forced OFF everywhere (never turned on).\n  • Maximum performance power mode, 1 pre-rendered frame, low-latency command buffers.\n\nYour current Base Profile is backed up first and journaled. Revert puts it back exactly, free, any time. A clean driver install also resets it, so apply this after the Clean driver install step.";

    /// <summary>Journal-key prefix for every SESSION change (Benchmark Mode).
    /// Owned by one app session, not the user.</summary>
    public const string SessionPrefix = "session:";
    /// <summary>
    /// Per-user compatibility layer key: each value is named by an executable's full path and holds
    /// a space-separated flag string.
    /// </summary>
    public const string FsoLayers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    public const string FsoFlag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    /// <summary>
    /// The process name in the form GetProcessesByName expects, without the .exe extension.
    /// </summary>
    public const string FortniteProcess = "FortniteClient-Win64-Shipping";

    /// <summary>
    /// A null prompt falls back to the WPF message box. The directories must exist before the
    /// Journal opens its file, which is why EnsureAll runs first.
    /// </summary>
    public RealEngineAdapter(IUserPrompt? prompt = null)
    {
        _prompt = prompt ?? new WpfPrompt();
        Paths.EnsureAll();
        _journal = new Journal(Paths.Journal);
        foreach (IActionExecutor e in new IActionExecutor[]
        {
            new RegistryExecutor(), new CmdExecutor(), new PowerPlanExecutor(),
            new NagleExecutor(), new PnpPowerExecutor(),
            new TimerServiceExecutor(), new IniExecutor(), new FixPrioritiesExecutor(),
            new NvpiExecutor(),
        })
        {
            // Each executor declares the action types it handles. If two executors claimed the
            // same type, the one later in the array would win, because the indexer overwrites.
            foreach (string t in e.Types) _executors[t] = e;
        }
    }

    /// <summary>
    /// Whether the journal can take a write RIGHT NOW. Checked up front
    /// because a failure that turns up mid-sweep leaves the machine set on
    /// something the programme has no record of. Opens the journal
    /// READ-WRITE, the same way the writes themselves do.
    /// </summary>
    public static bool JournalWritable()
    {
        try
        {
            Paths.EnsureAll();
            // FileMode.Append creates the file when it is absent and never truncates it, so this
            // probe leaves existing entries intact. FileShare.ReadWrite lets it open while another
            // handle holds the journal.
            using var s = new FileStream(Paths.Journal,
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Null means go ahead. Callers hand any non-null result straight back as their early return,
    /// before anything is written.
    /// </summary>
    private static UiResult? JournalGuard() => JournalWritable()
        ? null
        : new UiResult { Message = "journal not writable (" + Paths.Journal +
            "): run ObvoLia as administrator · nothing written" };

    /// <summary>
    /// The catalog with each tweak's path-token actions resolved to this
    /// machine's real paths (PathTokens). A tweak that cannot be resolved is
    /// left out and lands in the tuple's second item: n/a, no write.
    /// </summary>
    private static (Catalog Catalog, HashSet<string> Missing) ResolveCatalog(Catalog catalog)
    {
        // Tweaks are resolved in catalog order, so the resolved list keeps the original order
        // minus the unresolvable ones. Repairs and Extra pass through unchanged.
        HashSet<string> missing = new();
        List<Tweak> resolved = new();
        foreach (Tweak t in catalog.Tweaks)
        {
            Tweak? r = PathTokens.ResolveTweak(t);
            if (r is null) { missing.Add(t.Id); continue; }
            resolved.Add(r);
        }
        // A fresh Catalog, so the caller's catalog is never mutated by resolution.
        Catalog c = new()
        {
            SchemaVersion = catalog.SchemaVersion, Product = catalog.Product,
            CatalogVersion = catalog.CatalogVersion, Tweaks = resolved,
            Repairs = catalog.Repairs, Extra = catalog.Extra,
        };
        return (c, missing);
    }

    /// <summary>
    /// Scans the resolved tweaks in parallel, adds an n/a row for each unresolvable one, maps every
    /// row to a card state and builds the summary. The whole body runs on a pool thread.
    /// </summary>
    public Task<UiScan> ScanAsync(Catalog catalog, IProgress<string>? progress = null) => Task.Run(() =>
    {
        (Catalog Catalog, HashSet<string> Missing) resolved = ResolveCatalog(catalog);
        HashSet<string> missing = resolved.Missing;
        // Ticks count only resolved tweaks. For example, 40 tweaks with 3 unresolvable report 1/37
        // through 37/37, and the n/a rows added afterwards report no tick.
        List<TweakState> rows = ParallelScan(resolved.Catalog.Tweaks, (done, total) =>
        {
            progress?.Report($"{ScanTick}{done}/{total}");
        }, SharedBatch(catalog)).ToList();
        foreach (string id in missing)
        {
            // First always finds a match here, because every id in missing was taken from
            // catalog.Tweaks by ResolveCatalog.
            Tweak dead = catalog.Tweaks.First(x => x.Id == id);
            rows.Add(new TweakState { Id = id, Name = dead.Name, Tier = dead.Tier, State = "n/a" });
            progress?.Report($"detect: {id} · n/a (needs hardware or a game this machine does not have)");
        }
        HashSet<string> written;
        // Ids with at least one live journal write. A legacy-format journal gives an empty set, so
        // no removal counts as owned, and UiState turns an applied removal into NotApplicable.
        try { written = _journal.GetLiveWrites().Select(w => w.TweakId).ToHashSet(); }
        catch (LegacyJournalException) { written = new(); }
        UiScan scan = new() { MachineName = Environment.MachineName };
        foreach (TweakState r in rows)
        {
            Tweak? tweak = catalog.Tweaks.FirstOrDefault(t => t.Id == r.Id);
            // "stock", and any state other than applied or n/a, maps to NotApplied.
            UiTweakState ui = r.State switch
            {
                "applied" => UiTweakState.Applied,
                "n/a" => UiTweakState.NotApplicable,
                _ => UiTweakState.NotApplied,
            };
            // A row whose id is not in the catalog keeps its plain mapping, without the blocked or
            // removal overrides.
            if (tweak is not null) ui = UiState(ui, tweak, written.Contains(tweak.Id));
            scan.States[r.Id] = ui;
            // The "nothing to remove" suffix appears only where UiState demoted an applied engine
            // state, that is, an applied removal with no owned write.
            progress?.Report($"detect: {r.Id} · {r.State}{(ui == UiTweakState.NotApplicable && r.State == "applied" ? " · n/a (nothing to remove)" : "")}");
        }
        // Counts Applied after the overrides, so demoted removals are left out. The tweak total is
        // the whole catalog, including the n/a ones.
        int applied = scan.States.Count(kv => kv.Value == UiTweakState.Applied);
        scan.Summary = $"{catalog.Tweaks.Count} tweaks scanned · {applied} applied · {catalog.Repairs.Count} repair checks";
        return scan;
    });

    /// <summary>
    /// Journal a High Risk tweak's APPROVED groups before it writes, as a
    /// note with Action "riskAck", then apply only the actions the consent
    /// covers (<see cref="Effective"/>).
    /// </summary>
    public Task<UiResult> ApplyAsync(Catalog catalog, Tweak tweak, RiskConsent? consent = null) => Task.Run(() =>
    {
        // Refusals are checked before any journal write, in this order: blocked by Windows, game
        // running, missing consent, unresolvable paths, missing recipe, unwritable journal. The
        // revert recipe and the consent note are journaled only after all of them pass.
        if (UcpdGuard.IsBlocked(tweak))
            return new UiResult { Blocked = true,
                Message = $"blocked by Windows: {tweak.Id} · {UcpdGuard.Reason} · nothing written" };
        if (GameGuardBlocks(tweak))
            return new UiResult { Message = tweak.Id + ": Fortnite is running. Close it first: patching a live config invites corruption. Nothing written." };
        // Consent is demanded only when Extra["riskAck"] is JSON true. Any consent object passes
        // this check, even one with no groups; Effective then drops the tasks of every unapproved
        // group.
        if (RequiresRiskAck(tweak) && consent is null)
            return new UiResult { Message = tweak.Id + ": High Risk needs your explicit consent first. Nothing written." };
        // A tweak's path-token actions resolve to this machine's real paths
        // (PathTokens); one the machine cannot satisfy is not applicable here.
        Tweak? resolved = PathTokens.ResolveTweak(tweak);
        if (resolved is null)
            return new UiResult { Message = tweak.Id + ": not applicable on this machine (needs an NVIDIA GPU or an installed game). Nothing written." };
        // Checked against the tweak as passed in, before resolution, and it returns before the
        // journal check.
        if (ProRecipe.Missing(catalog, tweak)) return RecipeMissing(tweak.Id);
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        // Journaled before the engine writes, so RevertTweak can fall back on it through
        // JournaledRevertRecipe. It records the Revert of the tweak as passed in, before path
        // resolution and before Effective filters it.
        RecordRevertRecipe(tweak);
        if (consent is not null)
        {
            // A note with nothing on disk: it records which groups the
            // consent covered.
            _journal.Append(new JournalEntry
            {
                Kind = "note", TweakId = tweak.Id, Action = "riskAck",
                Extra = new() { ["groups"] = JsonSerializer.SerializeToElement(
                    consent.Groups.OrderBy(g => g).ToArray()) },
            });
        }
        // Effective filters the resolved tweak, so task-name matching sees the arguments as they
        // will actually run on this machine.
        Tweak target = Effective(resolved, consent);
        List<string> log = new();
        // A one-tweak catalog with no repairs, so the engine's "manual" run can touch only this
        // tweak. log.Add collects the engine's narration for the failure message.
        Engine engine = new(new Catalog
        {
            SchemaVersion = catalog.SchemaVersion, Product = catalog.Product,
            CatalogVersion = catalog.CatalogVersion,
            Tweaks = new() { target },
            Repairs = new(),
        }, _journal, log.Add);
        // Only access-denied is turned into a Blocked result here. Any other exception escapes and
        // faults the returned Task.
        try { engine.Apply("manual", Array.Empty<string>(), _prompt); }
        catch (UnauthorizedAccessException ex)
        {
            LogBlocked(tweak.Id, ex);
            return new UiResult { Blocked = true,
                Message = "blocked on this machine: " + tweak.Id + " · access denied even elevated · " + ex.Message };
        }
        // Verification re-runs every detect probe of the resolved tweak directly, without the
        // shared batch. All stops at the first miss, and a tweak with no probes verifies as true.
        bool ok = resolved.Detect.All(Detector.Test);
        // The last two engine log lines, joined with " | ", explain a failed verify; a shorter log
        // shows fewer.
        string tail = string.Join(" | ", log.TakeLast(2));
        return new UiResult { Success = ok,
            Message = ok ? "applied + verified: " + tweak.Id
                         : "VERIFY FAILED: " + tweak.Id + " · " + tail,
            RestartRequired = ok && tweak.Reboot };
    });

    /// <summary>
    /// Apply every Basic and Competitive tweak that is not already applied,
    /// one at a time through the engine. Ticked Review tweaks get the same
    /// treatment. High Risk is never included: each of its tweaks sits
    /// behind its own warning card. A tweak that throws is skipped and
    /// reported, never aborts the sweep.
    /// </summary>
    public Task<UiResult> ApplyCompetitiveAsync(Catalog catalog,
        IReadOnlyCollection<string>? consented = null, IProgress<string>? progress = null,
        string? section = null) => Task.Run(() =>
    {
        // A public catalog without a loaded Pro recipe refuses the whole sweep up front, before
        // the journal check and before any tweak is looked at.
        if (ProRecipe.IsPublic(catalog) && !ProRecipe.Loaded) return RecipeMissing("Apply Competitive");
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        // Ids the user ticked on Review cards. Only those Review tweaks join the sweep; a null
        // collection means none.
        HashSet<string> consentedIds = consented?.ToHashSet() ?? new HashSet<string>();
        // Scope tweaks come first, then the ticked Review tweaks, each group in catalog order. A
        // non-null section keeps only tweaks whose UI section, as mapped by TweakVm.UiSection,
        // equals it.
        List<Tweak> todo = CompetitiveScope(catalog)
            .Concat(CompetitiveReview(catalog).Where(t => consentedIds.Contains(t.Id)))
            .Where(t => section is null || TweakVm.UiSection(t.Section) == section)
            .ToList();
        // Looked up once for the whole sweep, so a game installed while the sweep runs is not
        // seen.
        bool fortnitePresent = IniExecutor.FindIniPath() is not null;
        int ok = 0, skipped = 0, notApplicable = 0, ucpdBlocked = 0;
        List<string> bad = new(), blocked = new();
        bool reboot = false;
        foreach (Tweak original in todo)
        {
            // t starts as the original, so the catch blocks can still name the tweak if resolution
            // itself throws.
            Tweak t = original;
            try
            {
                Tweak? resolved;
                // Short-circuit order: the game-presence check, then path resolution (which
                // assigns resolved), then SweepApplicable on the resolved tweak. A failure at any
                // step counts the tweak as not applicable and writes nothing.
                if (!(original.RequiresFortnite && !fortnitePresent)
                    && (resolved = PathTokens.ResolveTweak(original)) is not null
                    && SweepApplicable(resolved))
                    t = resolved;
                else
                {
                    notApplicable++;
                    progress?.Report($"  n/a {original.Id}: not on this PC · skipped");
                    continue;
                }
                // Uses the resolved tweak's ini actions. A running game counts the tweak under not
                // applicable rather than failed.
                if (GameGuardBlocks(t))
                {
                    notApplicable++;
                    progress?.Report($"  SKIPPED {t.Id}: Fortnite is running · apply it from its card after closing the game");
                    continue;
                }
                // An already-applied tweak is counted as skipped and nothing is written. This
                // check comes before the recipe and Windows-block checks, so an applied tweak
                // never reaches them.
                if (t.Detect.All(Detector.Test)) { skipped++; continue; }
                // A recipe gap counts toward the failed list in the summary, unlike a Windows
                // block, which has its own counter.
                if (ProRecipe.Missing(catalog, t)) { bad.Add(t.Id + " (no recipe yet)"); progress?.Report($"  SKIPPED {t.Id}: not in the downloaded Pro recipe yet"); continue; }
                if (UcpdGuard.IsBlocked(t))
                {
                    ucpdBlocked++; blocked.Add(t.Id);
                    progress?.Report($"  BLOCKED {t.Id}: {UcpdGuard.Reason} · skipped");
                    continue;
                }
                progress?.Report($"applying {t.Id} ...");
                // Journals the resolved tweak's revert recipe before the engine writes anything
                // for it.
                RecordRevertRecipe(t);
                // Built in three steps, but the engine sees the same thing as in ApplyAsync: this
                // one tweak and no repairs.
                Catalog single = new()
                {
                    SchemaVersion = catalog.SchemaVersion, Product = catalog.Product,
                    CatalogVersion = catalog.CatalogVersion,
                };
                single.Tweaks = new() { t };
                single.Repairs = new();
                IUserPrompt prompt = _prompt;
                // A Review tweak carries Confirm text. The ticked card already counts as consent,
                // so a reviewConsent note records it, and ReviewedPrompt answers yes to that exact
                // confirm without a second dialog.
                if (t.Confirm is not null)
                {
                    _journal.Append(new JournalEntry { Kind = "note", TweakId = t.Id, Action = "reviewConsent" });
                    prompt = new ReviewedPrompt(t, _prompt);
                }
                // Engine narration goes to the progress feed indented two spaces, under the
                // "applying" line.
                new Engine(single, _journal, s => progress?.Report("  " + s))
                    .Apply("manual", Array.Empty<string>(), prompt);
                // A verify mismatch lands in the failed list; it is not an exception and does not
                // stop the sweep.
                if (t.Detect.All(Detector.Test))
                {
                    ok++;
                }
                else { bad.Add(t.Id + " (verify)"); progress?.Report($"  VERIFY FAILED {t.Id}"); }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied even elevated. One blocked write must not
                // abort the sweep: skip it, keep the writes the prior tweaks
                // committed journaled, report accurately.
                ucpdBlocked++;
                // Uses t, which is the resolved tweak if resolution already ran and the original
                // otherwise.
                blocked.Add(t.Id);
                progress?.Report($"  BLOCKED {t.Id}: access denied even elevated · skipped, sweep continues");
                // Appends the exception to the crash log; a failure to write the log is swallowed.
                LogBlocked(t.Id, ex);
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the summary; the full exception text goes
                // to the crash log below.
                bad.Add($"{t.Id} ({ex.GetType().Name})");
                progress?.Report($"  FAILED {t.Id}: {ex.GetType().Name}: {ex.Message} · skipped, sweep continues");
                // The inner empty catch keeps a logging failure from breaking the sweep.
                try { File.AppendAllText(@"C:\ProgramData\ObvoLia\crash.log",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] sweep {t.Id}: {ex}\n"); } catch { }
            }
        }
        // Reboot reflects what the sweep actually left applied, not what
        // the scope would require if everything were stock. A tweak whose
        // check throws was already reported by the loop and counts as not applied.
        reboot = todo.Any(t =>
        {
            // Each rebooting tweak in the sweep is re-resolved and re-detected live. Tweaks
            // applied by this sweep and ones already on before it both ask for a restart; skipped,
            // failed and unresolvable ones do not.
            if (!t.Reboot) return false;
            try
            {
                // An unresolvable tweak gives null here and so returns false.
                Tweak? live = PathTokens.ResolveTweak(t);
                return live is not null && live.Detect.All(Detector.Test);
            }
            catch { return false; }
        });

        // The summary names the blocked and failed tweaks; each one's row
        // carries why.
        string summary = $"Apply Competitive: {ok} newly applied · {skipped} already on · {notApplicable} not applicable here · {ucpdBlocked} blocked by Windows · {bad.Count} failed";
        // Blocked ids in sweep order; each one also went to the crash log.
        if (blocked.Count > 0) summary += " · blocked [" + string.Join(", ", blocked) + "]";
        // Failed entries carry their reason in parentheses: "verify", "no recipe yet", or the
        // exception type.
        if (bad.Count > 0) summary += " · failed [" + string.Join(", ", bad) + "]";
        // Success means nothing failed; blocked and not-applicable tweaks do not make it false.
        // For example, 10 applied, 2 blocked and 0 failed gives Success true.
        return new UiResult { Success = bad.Count == 0,
            Message = summary,
            RestartRequired = reboot };
    });

    public Task<UiResult> RevertAsync(Catalog catalog, Tweak tweak) => Task.Run(() => RevertTweak(tweak));

    /// <summary>
    /// Restore exactly what a tweak's journaled writes recorded. Shared by the
    /// one-tweak Revert and the bulk Revert-all path so both behave the same.
    /// </summary>
    private UiResult RevertTweak(Tweak tweak)
    {
        // Refuses before reading the journal when the tweak patches an ini and the game is
        // running.
        if (GameGuardBlocks(tweak))
            return new UiResult { Message = tweak.Id + ": Fortnite is running. Close it, then Revert: the game rewrites its config on exit. Nothing changed." };
        // This tweak's live writes in journal order, command entries included.
        List<JournalEntry> liveForTweak = _journal.GetLiveWrites().Where(w => w.TweakId == tweak.Id).ToList();
        if (liveForTweak.Count == 0)
            return new UiResult { Success = false, Message = "nothing live in the journal for " + tweak.Id + " (applied outside this install?)" };
        // The catalog's revert recipe, falling back to the one journaled at
        // apply time for runtime-resolved path-token tweaks.
        List<ActionSpec>? reverts = tweak.Revert ?? JournaledRevertRecipe(tweak.Id);
        // An explicit-mode tweak with no recipe anywhere but with journaled commands is refused
        // before anything is reverted. Reverting it would mark those commands reverted without
        // running any undo. Without commands it falls through, and its other writes revert
        // normally.
        if (reverts is null && tweak.RevertMode == "explicit")
        {
            if (liveForTweak.Any(w => w.Action == "cmd"))
                return new UiResult { Message = tweak.Id + ": its undo commands are not on this PC (an older build applied it, before undo commands were journaled). Nothing changed; post in #support and we will send the undo steps." };
        }
        // A silent context: narration is dropped, and any confirm an executor asks is answered no.
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        bool ranRevert = false;
        // Writes are reverted in journal order. The undo commands run once, just before the first
        // cmd entry's own Revert, and only the ones RevertsFor matches to what was written.
        foreach (JournalEntry w in liveForTweak)
        {
            // The undo commands run once, at the first journaled command.
            if (w.Action == "cmd" && !ranRevert)
            {
                ranRevert = true;
                if (reverts is not null)
                {
                    foreach (ActionSpec r in RevertsFor(reverts, liveForTweak)) CmdExecutor.Run(r.Exe, r.Args);
                }
            }
            // Each entry is marked reverted right after its own revert. A throw midway leaves the
            // earlier entries marked and the rest still live, for a later retry.
            _executors[w.Action].Revert(w, ctx);
            _journal.MarkReverted(w);
        }
        // Reports success whenever the loop completes. The count covers every live write, command
        // entries included.
        return new UiResult { Success = true,
            Message = $"restored: {tweak.Id} · {liveForTweak.Count} write(s) consumed via revertOf",
            RestartRequired = tweak.Reboot };
    }

    /// <summary>
    /// Bulk Revert-all plan: the owners with live writes, one entry each
    /// keyed by TweakId, in the order they first appear in the live writes.
    /// Pure function (no IO) so the ordering/dedup invariants are testable.
    /// </summary>
    public static IReadOnlyList<RevertGroup> PlanRevertAll(
        IReadOnlyList<JournalEntry> live, Catalog catalog)
    {
        List<RevertGroup> groups = new();
        // Distinct keeps first-seen order, so owners appear in the order of their first live
        // write, and a null TweakId groups under the empty key. For example, writes keyed a, b, a,
        // c give groups a (2), b (1), c (1).
        foreach (string key in live.Select(w => w.TweakId ?? "").Distinct())
        {
            List<JournalEntry> mine = live.Where(w => (w.TweakId ?? "") == key).ToList();
            Tweak? tweak = catalog.Tweaks.FirstOrDefault(x => x.Id == key);
            // A catalog tweak becomes a Tweak or Removal card, labelled with its name and counting
            // all its writes.
            if (tweak is not null)
                groups.Add(new(key, IsRemoval(tweak) ? RevertKind.Removal : RevertKind.Tweak,
                    tweak.Name, mine.Count));
            else
            {
                // An owner outside the catalog (pack, session, affinity, repair or tool keys) is
                // Replay when any write can be undone, counting only those writes. Otherwise it is
                // OneWay with its full count, labelled by its key. For example, three command
                // writes with no inverse give OneWay, 3.
                int replayable = mine.Count(Replayable);
                groups.Add(new(key,
                    replayable > 0 ? RevertKind.Replay : RevertKind.OneWay,
                    key, replayable > 0 ? replayable : mine.Count));
            }
        }
        return groups;
    }

    /// <summary>
    /// Revert every live write the programme journaled, in one click.
    /// Per-owner safeties are exactly the single paths': tweaks ride
    /// RevertTweak, removals and one-way commands are skipped and named,
    /// and pack writes ride the same inverse replay the pack paths use.
    /// One owner failing logs and moves on: the rest still revert.
    /// </summary>
    public Task<UiResult> RevertAllAsync(Catalog catalog, IProgress<string>? progress = null) => Task.Run(() =>
    {
        IReadOnlyList<JournalEntry> liveAll;
        // A legacy journal stops the bulk path before any revert; the message points to reverting
        // each card instead.
        try { liveAll = _journal.GetLiveWrites(); }
        catch (LegacyJournalException) { return new UiResult { Message = "journal is a legacy format: revert cards one at a time" }; }
        IReadOnlyList<RevertGroup> groups = PlanRevertAll(liveAll, catalog);
        if (groups.Count == 0)
            return new UiResult { Success = true, Message = "Nothing live in the journal to revert." };
        // liveAll.Count includes writes that the later per-owner paths may skip or leave live.
        progress?.Report($"journal replay · newest first · {liveAll.Count} live writes · {groups.Count} owners");
        int done = 0;
        bool reboot = false;
        List<string> skipped = new(), failed = new();
        foreach (RevertGroup g in groups)
        {
            try
            {
                // Each owner is handled inside its own try, so one failure never stops the loop.
                switch (g.Kind)
                {
                    case RevertKind.Removal:
                    {
                        // Removals are named and left for the recovery guide; none of their writes
                        // are touched.
                        skipped.Add(g.Label + " (reinstall to recover: open its card)");
                        progress?.Report("skip: " + g.Label + " · removal, recovery guide on its card");
                        break;
                    }
                    case RevertKind.OneWay:
                    {
                        // OneWay owners stay live in the journal and are only named in the
                        // summary.
                        skipped.Add(g.Label + " (one-way command, no prior state)");
                        progress?.Report("skip: " + g.Label + " · one-way, nothing to restore");
                        break;
                    }
                    case RevertKind.Tweak:
                    {
                        // First always finds a match: PlanRevertAll gives the Tweak kind only to
                        // keys found in this same catalog.
                        UiResult r = RevertTweak(catalog.Tweaks.First(x => x.Id == g.Key));
                        progress?.Report(r.Success ? "↩ " + r.Message : "skip: " + r.Message);
                        // A RevertTweak refusal (game running, nothing live, missing undo
                        // commands) counts as skipped, not failed, and does not set reboot.
                        if (r.Success) { done++; reboot |= r.RestartRequired; }
                        else skipped.Add(g.Label);
                        break;
                    }
                    default:
                    {
                        // Re-read from the journal and filtered to this owner's replayable writes.
                        // Commands without an inverse stay live.
                        List<JournalEntry> mine = _journal.GetLiveWrites()
                            .Where(w => (w.TweakId ?? "") == g.Key && Replayable(w)).ToList();
                        ExecContext ctx = new()
                        {
                            Journal = _journal,
                            Narrate = _ => { },
                            Confirm = (_, _) => false,
                        };
                        foreach (JournalEntry w in mine) ReplayOne(w, ctx);
                        progress?.Report($"↩ restored: {g.Key} · {mine.Count} write(s) consumed via revertOf");
                        done++;
                        // Replay owners keyed with these prefixes, or with the usb_idle_pack key,
                        // ask for a restart; other replay owners do not.
                        reboot |= g.Key.StartsWith("affinity:", StringComparison.Ordinal)
                               || g.Key.StartsWith("nic:", StringComparison.Ordinal)
                               || g.Key.StartsWith("repair:", StringComparison.Ordinal)
                               || g.Key == "usb_idle_pack";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception names the owner as failed and moves on. Writes reverted before the
                // throw stay marked, and the rest can still be reverted from the card.
                failed.Add(g.Label);
                LogBlocked("revert-all:" + g.Key, ex);
                progress?.Report($"FAILED: {g.Label} · {ex.GetType().Name}: {ex.Message} · skipped, still revertable on its card");
            }
        }
        string summary = $"Revert all: {done} restored";
        if (skipped.Count > 0) summary += $" · {skipped.Count} skipped [{string.Join(", ", skipped)}]";
        if (failed.Count > 0) summary += " · failed [" + string.Join(", ", failed) + "]";
        // Success means no owner threw; skipped owners do not count against it.
        return new UiResult { Success = failed.Count == 0, Message = summary,
            RestartRequired = reboot };
    });

    /// <summary>
    /// Repair scan against LIVE state through one shared powershell batch. A
    /// repair whose owning tweak has live writes reports clear: that state is
    /// the tweak's doing.
    /// </summary>
    public Task<IReadOnlyList<UiRepair>> ScanRepairsAsync(Catalog catalog) => Task.Run<IReadOnlyList<UiRepair>>(() =>
    {
        // SharedBatch holds both tweak and repair PowerShell expressions, so a tweak scan started
        // within the last three seconds feeds these probes too.
        IReadOnlyList<RepairState> states = ParallelScanRepairs(catalog.Repairs, SharedBatch(catalog));
        IReadOnlyList<JournalEntry> live;
        try { live = _journal.GetLiveWrites(); }
        catch (LegacyJournalException) { live = Array.Empty<JournalEntry>(); }
        return catalog.Repairs.Select(r =>
        {
            // A repair with no matching state row reads as not found.
            bool found = states.FirstOrDefault(s => s.Id == r.Id)?.Status == "FOUND";
            // A found state is cleared when any owner named in Extra["ownedBy"] has any live
            // write, whatever that write is.
            if (found && RepairOwners(r).Any(o => live.Any(w => w.TweakId == o)))
                found = false;
            // Per-device detail lines are gathered only for a found repair that has a prioverride
            // probe; otherwise the list is empty.
            IReadOnlyList<string> details = found && r.DetectBad.Any(d => d.Type == "prioverride")
                ? FixPrioritiesExecutor.FindOverrides().Select(o => $"{o.DeviceDesc} · DevicePriority={o.Value}").ToList()
                : Array.Empty<string>();
            // Counts only non-command writes under the repair key, the same set RevertRepairAsync
            // restores.
            int restorable = live.Count(w => w.TweakId == RepairKey(r) && w.Action != "cmd");
            return new UiRepair { Def = r, Found = found, Details = details, RestorableWrites = restorable };
        }).ToList();
    });

    /// <summary>
    /// Callers within three seconds of the last batch start share the same task, even while it is
    /// still running; later callers start a fresh batch. The window runs from the start, so a batch
    /// that takes longer than three seconds is not reused afterwards.
    /// </summary>
    private Task<IReadOnlyDictionary<string, string>> SharedBatch(Catalog catalog)
    {
        lock (_batchGate)
        {
            if (_batch is not null && DateTime.UtcNow - _batchAt < TimeSpan.FromSeconds(3))
                return _batch;
            // Every "ps" expression from tweak detects and repair bad-state probes, with null ones
            // as empty strings; duplicates are passed through as they are.
            List<string> exprs = catalog.Tweaks.SelectMany(t => t.Detect)
                .Concat(catalog.Repairs.SelectMany(r => r.DetectBad))
                .Where(d => d.Type == "ps")
                .Select(d => d.Expr ?? "")
                .ToList();
            // The timestamp and task are set under the lock before returning, so a concurrent
            // caller inside the window gets this same task.
            _batchAt = DateTime.UtcNow;
            return _batch = Task.Run<IReadOnlyDictionary<string, string>>(() => PsBatch.Run(exprs));
        }
    }

    /// <summary>A detect probe that never throws: a failing probe logs and reads as not matched.</summary>
    private static bool SafeTest(ActionSpec d)
    {
        // Any exception from a probe, of any type, becomes false after logging, so one broken
        // probe cannot abort a parallel scan.
        try { return Detector.Test(d); }
        catch (Exception ex)
        {
            try { File.AppendAllText(@"C:\ProgramData\ObvoLia\crash.log",
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] detect {d.Type}: {ex.GetType().Name}: {ex.Message}\n"); }
            catch { }
            return false;
        }
    }

    /// <summary>Detect test that answers powershell probes from one batch and
    /// everything else through <see cref="SafeTest"/>.</summary>
    private static Func<ActionSpec, bool> Tester(IEnumerable<ActionSpec> all,
        Task<IReadOnlyDictionary<string, string>>? shared = null)
    {
        // Without a shared task, a private batch is started over just these probes' PowerShell
        // expressions.
        Task<IReadOnlyDictionary<string, string>> batch = shared ?? Task.Run<IReadOnlyDictionary<string, string>>(() =>
            PsBatch.Run(all.Where(d => d.Type == "ps").Select(d => d.Expr ?? "")));
        // A ps probe is answered from the batch only when its expression has an output entry;
        // otherwise, and for every other probe type, it runs alone through SafeTest. batch.Result
        // blocks the scanning thread until the batch finishes.
        return d => d.Type == "ps" && d.Expr is not null && batch.Result.TryGetValue(d.Expr, out string? output)
            ? PsBatch.Matches(d, output)
            : SafeTest(d);
    }

    /// <summary>
    /// Runs each tweak's probes on up to ScanParallelism threads. AsOrdered keeps the results in
    /// input order even though they complete out of order.
    /// </summary>
    public static IReadOnlyList<TweakState> ParallelScan(IReadOnlyList<Tweak> tweaks,
        Action<int, int>? tick = null, Task<IReadOnlyDictionary<string, string>>? shared = null)
    {
        // Checked once per scan rather than per tweak.
        bool fortnitePresent = IniExecutor.FindIniPath() is not null;
        Func<ActionSpec, bool> test = Tester(tweaks.SelectMany(t => t.Detect), shared);
        int done = 0;
        // Ticked reports and then passes its state through. Interlocked.Increment gives each
        // completion a distinct count from 1 to tweaks.Count, though the ticks may reach the
        // callback out of order.
        string Ticked(string state)
        {
            tick?.Invoke(Interlocked.Increment(ref done), tweaks.Count);
            return state;
        }
        return tweaks.AsParallel().AsOrdered().WithDegreeOfParallelism(ScanParallelism)
            .Select(t => new TweakState
            {
                Id = t.Id, Name = t.Name, Tier = t.Tier, Reboot = t.Reboot,
                State = Ticked(t.RequiresFortnite && !fortnitePresent ? "n/a"
                    : t.Detect.All(test) ? "applied" : "stock"),
            })
            .ToList();
    }

    /// <summary>
    /// FOUND means every bad-state probe matched. A repair with no probes reads FOUND, since All
    /// over nothing is true.
    /// </summary>
    public static IReadOnlyList<RepairState> ParallelScanRepairs(IReadOnlyList<RepairDef> repairs,
        Task<IReadOnlyDictionary<string, string>>? shared = null)
    {
        Func<ActionSpec, bool> test = Tester(repairs.SelectMany(r => r.DetectBad), shared);
        return repairs.AsParallel().AsOrdered().WithDegreeOfParallelism(ScanParallelism)
            .Select(r => new RepairState
            {
                Id = r.Id, Name = r.Name,
                Status = r.DetectBad.All(test) ? "FOUND" : "clear",
            })
            .ToList();
    }

    /// <summary>The tweak ids listed in a repair's Extra["ownedBy"].</summary>
    public static IReadOnlyList<string> RepairOwners(RepairDef r)
    {
        // No Extra, no ownedBy key, or a non-array value each give an empty list.
        if (r.Extra is null || !r.Extra.TryGetValue("ownedBy", out JsonElement owners)
            || owners.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // Empty and null strings in the array are dropped.
        return owners.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
    }

    /// <summary>Apply a pack of actions under one journal key, each journaled with its prior value.</summary>
    public Task<UiResult> ApplyPackAsync(string journalKey, string title, string detail,
        IReadOnlyList<ActionSpec> actions, bool reboot, bool ask = true) => Task.Run(() =>
    {
        // The journal check comes first, then an empty pack returns success without asking or
        // writing anything.
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        if (actions.Count == 0)
            return new UiResult { Success = true, Message = title + ": nothing to change on this machine" };
        // Passing ask as false skips the dialog, for callers that already hold consent.
        if (ask && !_prompt.Confirm(title, detail + "\n\nJournaled with prior values: Revert restores them exactly."))
            return new UiResult { Message = title + ": cancelled · nothing written" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        try
        {
            // Every action is journaled under the one key by its executor. An access-denied throw
            // stops the loop, leaving the earlier actions written and journaled for
            // RevertPackAsync.
            foreach (ActionSpec a in actions) _executors[a.Type].Apply(journalKey, a, ctx);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogBlocked(journalKey, ex);
            return new UiResult { Blocked = true, Message = title + ": blocked on this machine · access denied" };
        }
        // The message counts the actions passed in; nothing is read back to verify them.
        return new UiResult { Success = true, RestartRequired = reboot,
            Message = $"{title}: {actions.Count} value(s) written · journaled" };
    });

    public bool ConfirmNvidiaProfile() =>
        _prompt.Confirm("NVIDIA driver profile · ObvoLia.nip", NvidiaDisclosure);

    public Task<UiResult> ApplyNvidiaProfileAsync(bool consented = false, IProgress<string>? progress = null) => Task.Run(() =>
    {
        // Refusals run in order: no GPU, missing tool, missing recipe bytes, unwritable journal.
        // The dialog comes last, and is skipped when consented is already true.
        if (!NvidiaProfile.HasNvidiaGpu())
            return new UiResult { Message = "NVIDIA driver profile: no NVIDIA GPU on this PC. Nothing written." };
        if (!NvidiaProfile.ToolPresent)
            return new UiResult { Message = "NVIDIA driver profile: the bundled Profile Inspector is missing (reinstall ObvoLia). Nothing written." };
        byte[]? nip = ProRecipe.NvidiaBaseNip;
        if (nip is null) return RecipeMissing("NVIDIA driver profile");
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        if (!consented && !_prompt.Confirm("NVIDIA driver profile · ObvoLia.nip", NvidiaDisclosure))
            return new UiResult { Message = "NVIDIA driver profile: skipped · nothing written" };
        // Apply journals the change and returns the path of the backup file, whose name appears in
        // the success message.
        string backup = NvidiaProfile.Apply(_journal, nip, progress);
        progress?.Report("verify · reading the Base Profile back from the driver");
        // Verification exports the Base Profile again and checks it against the settings taken
        // from the same profile bytes.
        bool ok = NvidiaProfile.InPlace(NvidiaProfile.ExportBase(), NvidiaProfile.OursFrom(nip));
        return new UiResult { Success = ok,
            Message = ok ? "applied + verified: NVIDIA driver profile · backup " + Path.GetFileName(backup)
                         : "VERIFY FAILED: NVIDIA driver profile · journaled, Revert available" };
    });

    /// <summary>
    /// Replays every live write whose key starts with the profile's journal key, and asks for no
    /// restart.
    /// </summary>
    public Task<UiResult> RevertNvidiaProfileAsync() =>
        RevertPrefixAsync(NvidiaProfile.JournalKey, "NVIDIA driver profile", false);

    public Task<UiResult> ApplyCynovelAsync() => Task.Run(() =>
    {
        // The config must exist and the game must be closed before the journal check runs.
        string? ini = CynovelConfig.FindIniPath();
        if (ini is null)
            return new UiResult { Message = "Cynovel: config not found (run Cynovel once so it creates its settings). Nothing written." };
        if (CynovelConfig.GameRunning())
            return new UiResult { Message = "Cynovel: the game is running. Close it first: patching a live config invites corruption. Nothing written." };
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        (int keys, string backup) = CynovelConfig.Apply(_journal, ini);
        // Verification reads the config file back after writing it.
        bool ok = CynovelConfig.IsApplied(ini);
        return new UiResult { Success = ok,
            Message = ok ? $"applied + verified: Cynovel config · {keys} key(s) · backup {Path.GetFileName(backup)}"
                         : "VERIFY FAILED: Cynovel config · writes journaled, Revert available" };
    });

    public Task<UiResult> RevertCynovelAsync()
    {
        // The game check runs on the caller's thread, before the replay task starts.
        if (CynovelConfig.GameRunning())
            return Task.FromResult(new UiResult { Message = "Cynovel: the game is running. Close it, then Revert: it rewrites its config on exit. Nothing changed." });
        return RevertPrefixAsync(CynovelConfig.JournalKey, "Cynovel config", false);
    }

    /// <summary>
    /// Session change: turn fullscreen optimizations off for one executable.
    /// Returns the prior layer string ("" when there was none), or null when
    /// nothing was written.
    /// </summary>
    public string? SessionDisableFso(string exePath)
    {
        // Reads the current layer string. If the flag is already one of its space-separated tokens
        // (case-insensitive), null comes back and nothing is written, so a repeated call does
        // nothing.
        if (!JournalWritable()) return null;
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(FsoLayers);
        string? prior = key?.GetValue(exePath) as string;
        if (prior is not null && prior.Split(' ').Contains(FsoFlag, StringComparer.OrdinalIgnoreCase))
            return null;
        // No prior value, or only whitespace, gives "~ " plus the flag. A prior "HIGHDPIAWARE"
        // becomes "~ HIGHDPIAWARE " plus the flag. A prior starting with "~" keeps it and only
        // gets the flag appended.
        string value = string.IsNullOrWhiteSpace(prior)
            ? "~ " + FsoFlag
            : (prior.StartsWith('~') ? prior : "~ " + prior).TrimEnd() + " " + FsoFlag;
        ActionSpec spec = new()
        {
            Type = "reg", Hive = "HKCU", Path = FsoLayers, Name = exePath,
            ValueType = "String", Value = JsonSerializer.SerializeToElement(value),
        };
        // Journaled under "session:fso", so RevertSession's default prefix finds and restores it.
        _executors["reg"].Apply("session:fso", spec, new ExecContext
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        });
        // An empty string, not null, tells the caller that a write happened where no prior value
        // existed.
        return prior ?? "";
    }

    /// <summary>
    /// Session change: disable processor idle on the active power scheme.
    /// Returns the prior value, or null when nothing was written.
    /// </summary>
    public int? SessionDisableIdle()
    {
        // Null, with nothing written, when the journal is not writable, there is no active scheme,
        // the current value cannot be read, or it already equals 1.
        if (!JournalWritable()) return null;
        if (SessionNative.ActiveScheme() is not Guid scheme) return null;
        if (SessionNative.IdleDisableValue(scheme) is not uint prior || prior == 1) return null;
        // Five space-separated parts with /setacvalueindex first, exactly the form PowercfgInverse
        // recognises, so a replay swaps the last part for the journaled prior.
        string args = $"/setacvalueindex {scheme} {SessionNative.SubProcessor} {SessionNative.IdleDisable} 1";
        // Pre stores the prior as a JSON number, which PowercfgInverse reads back with
        // TryGetInt32.
        JournalEntry entry = new()
        {
            Kind = "write", TweakId = "session:idle", Action = "cmd",
            Exe = "powercfg.exe", Args = args,
            Pre = new RegPre { Existed = true, Value = JsonSerializer.SerializeToElement((int)prior) },
        };
        // The action throws on a non-zero exit so the write reports as failed. /setactive
        // re-applies the scheme, because powercfg value changes to a scheme take effect once it is
        // set active.
        _journal.WriteThrough(entry, () =>
        {
            (int code, string output) = CmdExecutor.Run("powercfg.exe", args);
            if (code != 0) throw new InvalidOperationException($"powercfg exit {code}: {output.Trim()}");
            CmdExecutor.Run("powercfg.exe", $"/setactive {scheme}");
        });
        // The uint prior returned as an int, the same number that was journaled.
        return (int)prior;
    }

    /// <summary>Start the upload shaper; already-live shaping counts as started.</summary>
    public bool ShaperStart()
    {
        if (!JournalWritable()) return false;
        // Any live write under the shaper's key means shaping is already on; true is returned
        // without adding a second policy.
        if (LiveWritesWithPrefix(TrafficShaper.JournalKey) > 0) return true;
        JournalEntry entry = new()
        {
            Kind = "write", TweakId = TrafficShaper.JournalKey, Action = "cmd",
            Exe = "powershell.exe", Args = TrafficShaper.ApplyArgs(),
        };
        _journal.WriteThrough(entry, () =>
        {
            (int code, string output) = CmdExecutor.Run("powershell.exe", entry.Args);
            // On failure the removal command runs before the throw, so a partly created policy is
            // not left behind.
            if (code != 0)
            {
                CmdExecutor.Run("powershell.exe", TrafficShaper.RemoveArgs());
                throw new InvalidOperationException($"New-NetQosPolicy exit {code}: {output.Trim()}");
            }
        });
        return true;
    }

    /// <summary>Replay every live write under <paramref name="prefix"/>; returns how many were restored.</summary>
    public int RevertSession(string prefix = SessionPrefix)
    {
        try
        {
            // Matches keys by ordinal prefix. A legacy journal restores nothing and returns 0.
            List<JournalEntry> live = _journal.GetLiveWrites()
                .Where(w => (w.TweakId ?? "").StartsWith(prefix, StringComparison.Ordinal)).ToList();
            ExecContext ctx = new()
            {
                Journal = _journal,
                Narrate = _ => { },
                Confirm = (_, _) => false,
            };
            // Count calls ReplayOne on every write and counts the successes. For example, two
            // registry writes and one command with no inverse return 2, and the command stays
            // live.
            return live.Count(w => ReplayOne(w, ctx));
        }
        catch (LegacyJournalException) { return 0; }
    }

    public Task<UiResult> RevertPrefixAsync(string prefix, string title, bool reboot) => Task.Run(() =>
    {
        // Ordinal prefix match, so a prefix such as "affinity:" takes in every device's key.
        List<JournalEntry> live = _journal.GetLiveWrites()
            .Where(w => (w.TweakId ?? "").StartsWith(prefix, StringComparison.Ordinal)).ToList();
        if (live.Count == 0)
            return new UiResult { Message = title + ": nothing live in the journal" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        // The restored count can be below the live count when some commands have no inverse;
        // Success is still true.
        int restored = live.Count(w => ReplayOne(w, ctx));
        return new UiResult { Success = true, RestartRequired = reboot,
            Message = $"restored: {title} · {restored} write(s) consumed via revertOf" };
    });

    public int LiveWritesWithPrefix(string prefix)
    {
        try
        {
            // Used to tell whether an owner such as the shaper has live writes; a legacy journal
            // reads as none.
            return _journal.GetLiveWrites()
                .Count(w => (w.TweakId ?? "").StartsWith(prefix, StringComparison.Ordinal));
        }
        catch (LegacyJournalException) { return 0; }
    }

    /// <summary>
    /// The arguments that undo a journaled command: the powercfg prior value,
    /// the shaper removal, or a schtasks /Change with /Enable and /Disable
    /// swapped. Null when the command has no inverse.
    /// </summary>
    public static string? InverseArgs(JournalEntry w)
    {
        // Tried in order: a powercfg command with a numeric prior, then the shaper command, then a
        // schtasks /Change whose final switch is swapped. For example, '/Change /TN "\X" /Disable'
        // becomes '/Change /TN "\X" /Enable'.
        if (w.Action == "cmd" && PowercfgInverse(w) is string power) return power;
        if (TrafficShaper.IsShaperCmd(w)) return TrafficShaper.RemoveArgs();
        // Any other command has no inverse, including schtasks without /Change or with the switch
        // not at the very end.
        if (w.Action != "cmd" || !string.Equals(Path.GetFileName(w.Exe), "schtasks.exe", StringComparison.OrdinalIgnoreCase))
            return null;
        string args = w.Args ?? "";
        if (!args.Contains("/Change", StringComparison.OrdinalIgnoreCase)) return null;
        if (args.EndsWith(" /Disable", StringComparison.OrdinalIgnoreCase))
            return args.Substring(0, args.Length - " /Disable".Length) + " /Enable";
        if (args.EndsWith(" /Enable", StringComparison.OrdinalIgnoreCase))
            return args.Substring(0, args.Length - " /Enable".Length) + " /Disable";
        return null;
    }

    public static string? PowercfgInverse(JournalEntry w)
    {
        if (!string.Equals(Path.GetFileName(w.Exe), "powercfg.exe", StringComparison.OrdinalIgnoreCase))
            return null;
        // Splits on spaces and drops empty parts; expects exactly /setacvalueindex, scheme,
        // subgroup, setting and value.
        string[] parts = (w.Args ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5 || !parts[0].Equals("/setacvalueindex", StringComparison.OrdinalIgnoreCase))
            return null;
        // Without a numeric Int32 prior there is nothing to restore, so null is returned.
        if (w.Pre?.Value is not JsonElement prior || prior.ValueKind != JsonValueKind.Number
            || !prior.TryGetInt32(out int value))
            return null;
        // Keeps the scheme, subgroup and setting and puts the prior in place of the value: with a
        // journaled prior of 0, "/setacvalueindex S G I 1" becomes "/setacvalueindex S G I 0".
        return $"{parts[0]} {parts[1]} {parts[2]} {parts[3]} {value}";
    }

    /// <summary>
    /// Non-command writes always replay through their executor; command writes replay only when an
    /// inverse exists.
    /// </summary>
    public static bool Replayable(JournalEntry w) => w.Action != "cmd" || InverseArgs(w) is not null;

    private bool ReplayOne(JournalEntry w, ExecContext ctx)
    {
        // A command replays by running the same executable with its inverse arguments, and its
        // exit code is not checked. For powercfg, part 1 of the inverse is the scheme, which
        // /setactive applies again.
        if (w.Action == "cmd")
        {
            string? inverse = InverseArgs(w);
            if (inverse is null) return false;
            CmdExecutor.Run(w.Exe, inverse);
            if (PowercfgInverse(w) is not null)
                CmdExecutor.Run(w.Exe, "/setactive " + inverse.Split(' ')[1]);
        }
        else
        {
            _executors[w.Action].Revert(w, ctx);
        }
        // Marked reverted once replayed, command or not; a command with no inverse returned false
        // above and stays live.
        _journal.MarkReverted(w);
        return true;
    }

    public Task<UiResult> RevertPackAsync(string journalKey, string title, bool reboot) => Task.Run(() =>
    {
        // Exact key match, unlike RevertPrefixAsync's prefix match.
        List<JournalEntry> live = _journal.GetLiveWrites().Where(w => w.TweakId == journalKey).ToList();
        if (live.Count == 0)
            return new UiResult { Message = title + ": nothing live in the journal" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        int restored = live.Count(w => ReplayOne(w, ctx));
        return new UiResult { Success = true, RestartRequired = reboot,
            Message = $"restored: {title} · {restored} write(s) consumed via revertOf" };
    });

    /// <summary>
    /// Single quotes in the adapter name are doubled, which is how a PowerShell single-quoted
    /// string escapes them. Returns false when the user answers No, and otherwise true only for
    /// exit code 0.
    /// </summary>
    public Task<bool> RestartNicAsync(NicAdapter a) => Task.Run(() =>
        _prompt.Confirm("Restart " + a.Name + " now?",
            "Network settings take effect when the adapter restarts. Your connection drops for a few seconds.\n\nChoose No to apply them at the next reboot instead.")
        && CmdExecutor.Run("powershell.exe",
            "-NoProfile -Command \"Restart-NetAdapter -Name '" + a.Name.Replace("'", "''") + "' -Confirm:$false\"").Item1 == 0);

    public int LiveWrites(string journalKey)
    {
        // Exact key count; a legacy journal reads as none.
        try { return _journal.GetLiveWrites().Count(w => w.TweakId == journalKey); }
        catch (LegacyJournalException) { return 0; }
    }

    public Task<UiResult> ApplyWin32Async(Win32Preset p) => Task.Run(() =>
    {
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        // Null means the value is not set. An equal value returns success without prompting or
        // writing.
        int? now = Win32Priority.Read();
        if (now == p.Value)
            return new UiResult { Success = true, Message = "Win32 priority already " + p.Hex };
        // The dialog shows the current and target values decoded side by side.
        string nowText = now is int current ? Win32Priority.Decode(current) : "not set";
        if (!_prompt.Confirm("Foreground priority · " + p.Hex + " " + p.Label,
                $"{p.Note}\n\nNow: {nowText}\nAfter: {Win32Priority.Decode(p.Value)}\n\nJournaled: Revert restores the exact prior value."))
            return new UiResult { Message = "Win32 priority: cancelled · nothing written" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        // Written as a DWORD under HKLM through the registry executor, under the priority's own
        // journal key.
        _executors["reg"].Apply(Win32Priority.JournalKey, new ActionSpec
        {
            Type = "reg", Hive = "HKLM",
            Path = Win32Priority.Path,
            Name = Win32Priority.Name, ValueType = "DWord",
            Value = JsonSerializer.SerializeToElement(p.Value),
        }, ctx);
        // Verification reads the value back and compares it with the preset.
        bool ok = Win32Priority.Read() == p.Value;
        return new UiResult { Success = ok,
            Message = ok ? $"Win32 priority set: {p.Hex} {p.Label} · journaled"
                         : "VERIFY FAILED: Win32 priority " + p.Hex };
    });

    public static string AffinityJournalKey(IrqDevice d) => "affinity:" + d.InstanceId;

    /// <summary>
    /// One readable line per planned action for the confirm dialog. Order matters: a regdelete
    /// reads as a delete whatever its name. The mask is a JSON array of byte numbers, turned into a
    /// ulong with BitConverter in machine byte order, little-endian on x86 and x64, then shown
    /// through MaskText.
    /// </summary>
    private static string Describe(ActionSpec a) => a switch
    {
        { Type: "regdelete" } => "delete " + a.Name + " (forced leftover)",
        { Name: "DevicePolicy" } => "DevicePolicy = 4 (specified processors)",
        { Name: "AssignmentSetOverride", Value: JsonElement mask } =>
            "AssignmentSetOverride = " + AffinityService.MaskText(
                BitConverter.ToUInt64(mask.EnumerateArray().Select(b => (byte)b.GetInt32()).ToArray())),
        _ => $"{a.Name} = {a.Value}",
    };

    /// <summary>
    /// Lists every device with its recommendation in one dialog, so a batch of applies can pass
    /// consented as true.
    /// </summary>
    public bool ConfirmAffinityPlan(IReadOnlyList<AffinityRec> recs) =>
        _prompt.Confirm("Affinity Lab · apply recommended",
            "Sets each device below to its recommended cores:\n\n"
            + string.Join("\n", recs.Select(r => "  • " + r.Device.Name + ": " + r.Recommendation))
            + "\n\nTakes effect after one restart. Every change is journaled: Revert restores the exact prior values, free. If a GPU driver update ever drops a pin, Affinity Lab tells you and one click puts it back.");

    public Task<UiResult> ApplyAffinityAsync(AffinityRec rec, bool consented = false) => Task.Run(() =>
    {
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        // An empty plan returns before any prompt or write.
        IReadOnlyList<ActionSpec> plan = AffinityService.PlanActions(rec);
        if (plan.Count == 0)
            return new UiResult { Message = rec.Device.Name + ": nothing to apply" };
        string detail = rec.Recommendation + " · " + rec.Note + "\n\n"
            + string.Join("\n", plan.Select(a => "  " + Describe(a)))
            + "\n\nTakes effect after a restart. Journaled: Revert restores the exact prior values. A GPU driver install can silently drop a pin; Affinity Lab flags it when that happens.";
        if (!consented && !_prompt.Confirm("Affinity · " + rec.Device.Name, detail))
            return new UiResult { Message = rec.Device.Name + ": skipped · nothing written" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        try
        {
            // Every action shares the device's affinity key, so RevertAffinityAsync and
            // LiveAffinityWrites find them by InstanceId.
            foreach (ActionSpec a in plan) _executors[a.Type].Apply(AffinityJournalKey(rec.Device), a, ctx);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogBlocked(AffinityJournalKey(rec.Device), ex);
            return new UiResult { Blocked = true, Message = rec.Device.Name + ": blocked on this machine · access denied" };
        }
        // Verification reads the devices again and checks the recommendation against the fresh
        // device record; a device no longer listed fails.
        IrqDevice? now = AffinityService.ReadDevices().FirstOrDefault(x => x.InstanceId == rec.Device.InstanceId);
        bool ok = now is not null && AffinityService.IsInPlace(rec with { Device = now });
        // A restart is requested only after a verified apply.
        return new UiResult { Success = ok, RestartRequired = ok,
            Message = ok ? $"applied + verified: {rec.Device.Name} · {rec.Recommendation} · restart to take effect"
                         : "VERIFY FAILED: " + rec.Device.Name + " · writes journaled, Revert available" };
    });

    public Task<UiResult> RevertAffinityAsync(IrqDevice d) => Task.Run(() =>
    {
        List<JournalEntry> live = _journal.GetLiveWrites().Where(w => w.TweakId == AffinityJournalKey(d)).ToList();
        if (live.Count == 0)
            return new UiResult { Message = d.Name + ": nothing live in the journal" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        // Every live write is reverted through its executor, commands included, with no
        // inverse-command step; a restart is always requested.
        foreach (JournalEntry w in live)
        {
            _executors[w.Action].Revert(w, ctx);
            _journal.MarkReverted(w);
        }
        return new UiResult { Success = true, RestartRequired = true,
            Message = $"restored: {d.Name} · {live.Count} write(s) consumed via revertOf · restart to take effect" };
    });

    public int LiveAffinityWrites(IrqDevice d)
    {
        try { return _journal.GetLiveWrites().Count(w => w.TweakId == AffinityJournalKey(d)); }
        catch (LegacyJournalException) { return 0; }
    }

    /// <summary>
    /// Run a maintenance tool: commands run and are journaled with their exit
    /// code, registry actions are journaled with prior values. A service key
    /// absent from this machine is skipped.
    /// </summary>
    public Task<UiResult> RunToolAsync(ToolDef tool, IProgress<string>? progress = null) => Task.Run(() =>
    {
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        // A tool that is pending or has no actions is refused. The pending text in the message is
        // empty when only the action list is empty.
        if (tool.Pending is not null || tool.Actions.Count == 0)
            return new UiResult { Message = tool.Id + ": pending · " + tool.Pending };
        string undo = tool.Restorable
            ? "Journaled with prior values: Revert restores them."
            : "One-way: journaled, but a reset has no prior state to restore.";
        if (!_prompt.Confirm(tool.Name, (tool.Confirm ?? tool.Desc) + "\n\n" + undo))
            return new UiResult { Message = tool.Id + ": cancelled · nothing run" };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = s => progress?.Report("  " + s),
            Confirm = (_, _) => false,
        };
        List<string> warnings = new();
        foreach (ActionSpec a in tool.Actions)
        {
            // For a service registry action, the service's Start value is read first. When it is
            // reported as not existing, the action is skipped so no value is created for an absent
            // service; a null pre does not skip it.
            if (a.Type == "reg" && a.Path.StartsWith(@"SYSTEM\CurrentControlSet\Services\", StringComparison.OrdinalIgnoreCase))
            {
                RegPre? pre = RegistryExecutor.ReadPre("HKLM", a.Path, "Start");
                if (pre is not null && !pre.Existed)
                {
                    progress?.Report("  skipped " + a.Path.Split('\\').Last() + ": not present on this machine");
                    continue;
                }
            }
            // Commands run directly rather than through an executor, and are journaled after they
            // run with their exit code, so even a failed command leaves a record.
            if (a.Type == "cmd")
            {
                progress?.Report("  → " + a.Exe + " " + a.Args);
                (int code, string output) = CmdExecutor.Run(a.Exe, a.Args);
                _journal.Append(new JournalEntry
                {
                    Kind = "write", TweakId = tool.JournalKey, Action = "cmd",
                    Exe = a.Exe, Args = a.Args, Code = code,
                });
                // Shows the last meaningful line of output next to the exit code, when there is
                // one.
                string? last = LastLine(output);
                progress?.Report($"    exit {code}{(last is not null ? " · " + last : "")}");
                // A non-zero exit is a warning, not an abort: later actions still run.
                if (code != 0) warnings.Add($"{a.Exe} exit {code}");
            }
            else
            {
                progress?.Report($"  → {a.Type} {a.Hive}\\{a.Path} : {a.Name}");
                // Other action types go through their executor under the tool's journal key.
                _executors[a.Type].Apply(tool.JournalKey, a, ctx);
            }
        }
        // Success only when every command exited 0.
        return new UiResult { Success = warnings.Count == 0,
            Message = warnings.Count == 0 ? tool.Name + ": done"
                : $"{tool.Name}: finished with {warnings.Count} warning(s) · {string.Join(", ", warnings)}",
            RestartRequired = tool.Reboot };
    });

    public Task<UiResult> RevertToolAsync(ToolDef tool) => Task.Run(() =>
    {
        // Only non-command writes are restorable; the tool's command entries stay live in the
        // journal.
        List<JournalEntry> live = _journal.GetLiveWrites()
            .Where(w => w.TweakId == tool.JournalKey && w.Action != "cmd").ToList();
        if (live.Count == 0)
            return new UiResult { Message = "nothing restorable in the journal for " + tool.Id };
        ExecContext ctx = new()
        {
            Journal = _journal,
            Narrate = _ => { },
            Confirm = (_, _) => false,
        };
        foreach (JournalEntry w in live)
        {
            _executors[w.Action].Revert(w, ctx);
            _journal.MarkReverted(w);
        }
        return new UiResult { Success = true,
            Message = $"restored: {tool.Name} · {live.Count} write(s) consumed via revertOf",
            RestartRequired = tool.Reboot };
    });

    public int RestorableToolWrites(ToolDef tool)
    {
        // Matches RevertToolAsync's filter, so the card's count equals what Revert would restore.
        try { return _journal.GetLiveWrites().Count(w => w.TweakId == tool.JournalKey && w.Action != "cmd"); }
        catch (LegacyJournalException) { return 0; }
    }

    /// <summary>The last meaningful line of a command's output, cut to 140 characters.</summary>
    public static string? LastLine(string output)
    {
        // Strips NUL characters, splits on newlines, trims, and keeps lines longer than three
        // characters with no "%" or "=". For example, "Progress 50%\nThe operation completed
        // successfully." gives the second line.
        string? line = output.Replace("\0", "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 3 && !l.Contains('%') && !l.Contains('='))
            .LastOrDefault();
        if (line is null) return null;
        // A line over 140 characters keeps its first 140 plus an ellipsis.
        return line.Length <= 140 ? line : line.Substring(0, 140) + "…";
    }

    /// <summary>
    /// The shared refusal for any path that needs recipe content that has not arrived yet.
    /// </summary>
    private static UiResult RecipeMissing(string what) => new UiResult
    {
        Message = what + ": the Pro recipe has not downloaded to this PC yet. Check your connection, then log in with Discord. Nothing written.",
    };

    /// <summary>Journal a tweak's revert recipe at apply time, so Revert can
    /// find it even when the catalog no longer carries it.</summary>
    private void RecordRevertRecipe(Tweak t)
    {
        // A null or empty recipe journals nothing.
        if (t.Revert is not { Count: > 0 }) return;
        // Serialized with the catalog loader's options, so JournaledRevertRecipe can read it back
        // with the same options.
        _journal.Append(new JournalEntry
        {
            Kind = "note", TweakId = t.Id, Action = "revertRecipe",
            Extra = new() { ["revert"] = JsonSerializer.SerializeToElement(t.Revert, CatalogLoader.Options) },
        });
    }

    public List<ActionSpec>? JournaledRevertRecipe(string tweakId)
    {
        try
        {
            // The latest note wins when a tweak was applied more than once. Any read or parse
            // failure gives null, the same as no journaled recipe.
            JournalEntry? note = _journal.ReadAll()
                .LastOrDefault(e => e.Kind == "note" && e.Action == "revertRecipe" && e.TweakId == tweakId);
            return note?.Extra is not null && note.Extra.TryGetValue("revert", out JsonElement recipe)
                ? JsonSerializer.Deserialize<List<ActionSpec>>(recipe, CatalogLoader.Options)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only JSON true counts; a string "true", false, or a missing key does not.
    /// </summary>
    public static bool RequiresRiskAck(Tweak t) =>
        t.Extra is not null
        && t.Extra.TryGetValue("riskAck", out JsonElement r)
        && r.ValueKind == JsonValueKind.True;

    public static IReadOnlyList<ProtectedGroup> ProtectedGroups(Tweak t)
    {
        if (t.Extra is null || !t.Extra.TryGetValue("protectedGroups", out JsonElement groups)
            || groups.ValueKind != JsonValueKind.Array)
            return Array.Empty<ProtectedGroup>();
        // Each group needs key, label, why and tasks properties; GetProperty throws when one is
        // absent.
        return groups.EnumerateArray().Select(g => new ProtectedGroup(
            g.GetProperty("key").GetString(),
            g.GetProperty("label").GetString(),
            g.GetProperty("why").GetString(),
            g.GetProperty("tasks").EnumerateArray().Select(x => x.GetString()).ToList())).ToList();
    }

    private static string? TaskName(string? args)
    {
        // Takes the double-quoted name after "/TN", matching case-sensitively. For example,
        // '/Change /TN "\Folder\Task" /Disable' gives "\Folder\Task"; arguments without that form
        // give null.
        Match m = Regex.Match(args ?? "", "/TN \"([^\"]+)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// The tweak as the consent allows it: the scheduled tasks of every
    /// protected group the user did not approve are dropped from both its
    /// apply and its revert actions.
    /// </summary>
    public static Tweak Effective(Tweak t, RiskConsent? consent)
    {
        IReadOnlyList<ProtectedGroup> groups = ProtectedGroups(t);
        // A tweak with no protected groups comes back as the same instance, unfiltered.
        if (groups.Count == 0) return t;
        // Unapproved groups contribute their task names, compared case-insensitively; a null
        // consent excludes every group.
        HashSet<string> excluded = groups
            .Where(g => consent is null || !consent.Groups.Contains(g.Key))
            .SelectMany(g => g.Tasks)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Actions that name no scheduled task are always kept.
        bool Keep(ActionSpec a)
        {
            string? name = TaskName(a.Args);
            return name is null || !excluded.Contains(name);
        }
        // A copy, not a mutation: the fields listed are carried over, and only Apply and Revert
        // are filtered.
        return new Tweak
        {
            Id = t.Id, Name = t.Name, Section = t.Section, Tier = t.Tier,
            Evidence = t.Evidence, Risk = t.Risk, Reboot = t.Reboot,
            Confirm = t.Confirm, LaptopConfirm = t.LaptopConfirm,
            RequiresFortnite = t.RequiresFortnite, Notes = t.Notes,
            Detect = t.Detect,
            Apply = t.Apply.Where(Keep).ToList(),
            RevertMode = t.RevertMode,
            Revert = t.Revert?.Where(Keep).ToList(),
            Extra = t.Extra,
        };
    }

    /// <summary>
    /// Treats a tweak with no Revert list as an empty one.
    /// </summary>
    public static IEnumerable<ActionSpec> RevertsFor(Tweak t, IEnumerable<JournalEntry> liveWrites) =>
        RevertsFor(t.Revert ?? new List<ActionSpec>(), liveWrites);

    /// <summary>
    /// The revert actions that match what was actually written: when every
    /// revert names a scheduled task, only the tasks the live writes touched.
    /// </summary>
    public static IEnumerable<ActionSpec> RevertsFor(List<ActionSpec> reverts, IEnumerable<JournalEntry> liveWrites)
    {
        // Filtering happens only when every revert names a task. An empty recipe, or one mixing
        // task and non-task commands, comes back whole. For example, reverts for tasks A and B,
        // with only A in the live writes, keep just A's revert.
        if (reverts.Count == 0 || reverts.Any(r => TaskName(r.Args) is null)) return reverts;
        HashSet<string?> written = liveWrites.Select(w => TaskName(w.Args))
            .Where(n => n is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return reverts.Where(r => written.Contains(TaskName(r.Args)));
    }

    public static bool FortniteRunning()
    {
        // Each Process handle is disposed straight away, since only the count is used.
        System.Diagnostics.Process[] running = System.Diagnostics.Process.GetProcessesByName(FortniteProcess);
        foreach (System.Diagnostics.Process p in running) p.Dispose();
        return running.Length != 0;
    }

    /// <summary>An ini-patching tweak must not touch a live game config.</summary>
    public static bool GameGuardBlocks(Tweak t) =>
        t.Apply.Any(a => a.Type == "ini") && FortniteRunning();

    /// <summary>Journal key for a repair's fix writes.</summary>
    public static string RepairKey(RepairDef r) => "repair:" + r.Id;

    /// <summary>Restore a fixed repair from its journaled writes. Journaled
    /// commands never re-run: there is no honest undo for them.</summary>
    public Task<UiResult> RevertRepairAsync(Catalog catalog, RepairDef repair) => Task.Run(() =>
    {
        // Command writes are left out and stay live.
        List<JournalEntry> live = _journal.GetLiveWrites()
            .Where(w => w.TweakId == RepairKey(repair) && w.Action != "cmd").ToList();
        if (live.Count == 0)
            return new UiResult { Message = "nothing restorable in the journal for " + repair.Id };
        // The same silent context as the other revert paths: no narration, and every confirm
        // answers no.
        ExecContext ctx = new() { Journal = _journal, Narrate = _ => { }, Confirm = (_, _) => false };
        foreach (JournalEntry w in live)
        {
            _executors[w.Action].Revert(w, ctx);
            _journal.MarkReverted(w);
        }
        // A restart is requested when the fix includes a fixpriorities action.
        return new UiResult { Success = true, Message = $"restored: {repair.Id} · {live.Count} write(s) consumed via revertOf",
            RestartRequired = repair.Fix.Any(a => a.Type == "fixpriorities") };
    });

    public Task<UiResult> FixRepairAsync(Catalog catalog, RepairDef repair) => Task.Run(() =>
    {
        // Refusals come first, the missing recipe and then the unwritable journal, before any
        // prompt.
        if (ProRecipe.Missing(catalog, repair)) return RecipeMissing(repair.Id);
        UiResult? journalGuard = JournalGuard();
        if (journalGuard is not null) return journalGuard;
        bool priorityFix = repair.Fix.Any(a => a.Type == "fixpriorities");
        // A priority fix skips this generic confirm; the prompt is still passed to Engine.Fix.
        if (!priorityFix && !_prompt.Confirm(repair.Name, repair.Explanation + "\n\n" + RepairUndoNote(repair)))
            return new UiResult { Message = "skipped: " + repair.Id + " · nothing written" };
        List<string> log = new();
        Catalog single = new()
        {
            SchemaVersion = catalog.SchemaVersion, Product = catalog.Product,
            CatalogVersion = catalog.CatalogVersion,
            Tweaks = new(), Repairs = new() { repair },
        };
        // An access-denied write ends the fix with a blocked outcome; the
        // detect below reports the truth otherwise.
        try { new Engine(single, _journal, log.Add).Fix(_prompt); }
        catch (UnauthorizedAccessException ex)
        {
            LogBlocked(RepairKey(repair), ex);
            return new UiResult { Blocked = true,
                Message = "blocked on this machine: " + repair.Id + " · access denied even elevated" };
        }
        // Repaired means the bad-state probes no longer all match. The probes run directly, not
        // from the batch.
        bool ok = !repair.DetectBad.All(Detector.Test);
        return new UiResult { Success = ok,
            Message = ok ? "repaired + verified: " + repair.Id
                : (priorityFix ? repair.Id + ": some devices skipped, overrides remain"
                       : "REPAIR NOT VERIFIED: " + repair.Id + " · " + string.Join(" | ", log.TakeLast(2))),
            RestartRequired = ok && priorityFix };
    });

    public static string RepairUndoNote(RepairDef r)
    {
        // A full journal only when every fix action is reg, regdelete or fixpriorities; any other
        // type gets the no-prior-value note. An empty fix list counts as full, since All over
        // nothing is true.
        bool fullJournal = r.Fix.All(
            a => a.Type is "reg" or "regdelete" or "fixpriorities");
        return fullJournal
            ? "Journaled with the prior value: Revert restores it byte-for-byte."
            : "Restores the Windows default. Journaled, but this one has no prior value to restore.";
    }

    /// <summary>
    /// A removal: its Extra["removal"] marker routes Revert-all to the
    /// recovery guide on its card instead of a journal replay.
    /// </summary>
    public static bool IsRemoval(Tweak t) =>
        t.Extra is not null
        && t.Extra.TryGetValue("removal", out JsonElement r)
        && r.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The card state a tweak reports to the view: the engine's state, with
    /// two overrides so the card never offers a button that can do nothing.
    /// A removal that is applied but has no live write of its own reports
    /// NotApplicable instead of painting a Revert button that can only fail.
    /// A Windows-protected registry value that is not applied reports Blocked.
    /// </summary>
    public static UiTweakState UiState(UiTweakState engineState, Tweak t, bool ownedWrite)
    {
        // NotApplied becomes Blocked when Windows guards the value, and an applied removal without
        // an owned write becomes NotApplicable; all other states pass through. For example, a
        // removal done before this install, with no journal write, shows NotApplicable.
        if (engineState == UiTweakState.NotApplied)
            return UcpdGuard.IsBlocked(t) ? UiTweakState.Blocked : engineState;
        if (engineState == UiTweakState.Applied && IsRemoval(t) && !ownedWrite)
            return UiTweakState.NotApplicable;
        return engineState;
    }

    /// <summary>
    /// Basic or competitive tier, outside the highrisk section, and not needing risk consent.
    /// </summary>
    private static bool InCompetitiveTiers(Tweak t) => t.Tier is "basic" or "competitive"
        && t.Section != "highrisk" && !RequiresRiskAck(t);

    /// <summary>The Competitive programme, section for section.</summary>
    public static List<Tweak> CompetitiveScope(Catalog catalog) =>
        catalog.Tweaks.Where(t => InCompetitiveTiers(t) && t.Confirm is null).ToList();

    /// <summary>The Review-tier slice surfaced on its own, item by item.</summary>
    public static List<Tweak> CompetitiveReview(Catalog catalog) =>
        catalog.Tweaks.Where(t => InCompetitiveTiers(t) && t.Confirm is not null).ToList();

    /// <summary>
    /// True for exactly one id.
    /// </summary>
    public static bool ReviewDefaultOff(Tweak t) => t.Id == "xbox_remove";

    /// <summary>
    /// Whether the sweep FIRES this tweak at all. cs_enabled_off is only
    /// swept where the value it sets already exists on this machine.
    /// </summary>
    public static bool SweepApplicable(Tweak t) =>
        t.Id is not "cs_enabled_off" || ValueExists(t.Apply[0]);

    /// <summary>
    /// A catalog action whose VALUE exists on this machine (presence, not its
    /// contents). Never throws.
    /// </summary>
    private static bool ValueExists(ActionSpec a)
    {
        try
        {
            // Opens the path under HKLM. Any exception, such as a null or bad path, reads as
            // absent.
            using var key = Registry.LocalMachine.OpenSubKey(a.Path);
            return key?.GetValue(a.Name) is not null;
        }
        catch { return false; }
    }

    private static void LogBlocked(string id, Exception ex)
    {
        // Logging never throws, so a blocked write is still reported to the UI when the log cannot
        // be written.
        try { File.AppendAllText(@"C:\ProgramData\ObvoLia\crash.log",
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] blocked {id}: {ex.GetType().Name}: {ex.Message}\n"); }
        catch { }
    }

    /// <summary>
    /// Shown through the application dispatcher, so Confirm can be called from the pool threads the
    /// async methods run on; the calling thread waits for the answer.
    /// </summary>
    private sealed class WpfPrompt : IUserPrompt
    {
        /// <summary>Present the disclosure copy and collect consent.</summary>
        public bool Confirm(string title, string detail)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(
                    detail,
                    title + " · consent required",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes);
        }
    }

    /// <summary>
    /// A Review tweak the user already ticked: its own confirm passes without
    /// asking again; every other prompt goes to the inner prompt.
    /// </summary>
    private sealed class ReviewedPrompt : IUserPrompt
    {
        /// <summary>
        /// The ticked tweak whose own confirm is answered yes.
        /// </summary>
        private readonly Tweak _tweak;
        private readonly IUserPrompt _inner;
        public ReviewedPrompt(Tweak t, IUserPrompt inner) { _tweak = t; _inner = inner; }
        /// <summary>
        /// Passes without asking only when the title equals the tweak name and the detail equals
        /// its Confirm text exactly; any other prompt, even from the same tweak, goes to the inner
        /// prompt.
        /// </summary>
        public bool Confirm(string title, string detail) =>
            (title == _tweak.Name && detail == _tweak.Confirm) || _inner.Confirm(title, detail);
    }

    /// <summary>One Revert-all card's classification: what can revert it.</summary>
    public enum RevertKind
    {
        /// <summary>A catalog tweak: bulk runs its per-tweak journal revert.</summary>
        Tweak,
        /// <summary>A removal (Extra["removal"]): guide-only.</summary>
        Removal,
        /// <summary>Pack/session/affinity writes: bulk runs the inverse replay.</summary>
        Replay,
        /// <summary>Journaled but not undoable (a one-way command): skipped, named.</summary>
        OneWay,
    }

    /// <summary>
    /// One Revert-all card: its owner key, its classification, its label and
    /// how many live writes it names. One journal owner is one card.
    /// </summary>
    public sealed record RevertGroup(string Key, RevertKind Kind, string Label, int Writes);
}
