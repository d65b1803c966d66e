using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

/// <summary>A feed line. When Key is not null, the entry is upserted by key and
/// updated in place.</summary>
public sealed class OvLine : VmBase
{
    private string _text, _tone;
    public OvLine(string text, string tone, string? key = null) { _text = text; _tone = tone; Key = key; }
    public string? Key { get; }
    public string Text { get => _text; set => Set(ref _text, value); }
    public string Tone { get => _tone; set => Set(ref _tone, value); }
}

/// <summary>
/// Full-screen progress overlay with a three-stage rail and a capped feed of
/// step lines. Begin resets it for each operation. Push and Upsert add lines.
/// EndAsync shows the result for a short hold and then closes the overlay.
/// </summary>
public sealed class OverlayVm : VmBase
{
    private readonly Stopwatch _shown = new();
    public static readonly TimeSpan MinInProgress = TimeSpan.FromMilliseconds(1100);
    public static readonly TimeSpan HoldComplete = TimeSpan.FromMilliseconds(900);
    /// <summary>Default cap on the number of feed lines.</summary>
    public const int MaxLines = 7;

    private bool _open, _useLogo, _reverting, _failed, _custom, _complete, _closing;
    private string _section, _doneSummary, _status = "IN PROGRESS", _summary = "", _context = "";
    private string[] _rail = ["01 · CAPTURE", "02 · APPLY", "03 · VERIFY"];
    private double _progress;
    private int _stage, _maxLines = MaxLines;
    private string _title = "APPLYING";
    private string? _metric;

    public bool IsOpen { get => _open; private set => Set(ref _open, value); }
    public string Title { get => _title; private set => Set(ref _title, value); }
    /// <summary>Header section. IconKey falls back to "system" when no section is set.</summary>
    public string? Section
    {
        get => _section;
        set { if (Set(ref _section, value)) Raise(nameof(IconKey)); }
    }
    public string IconKey => Section ?? "system";
    public bool UseLogo { get => _useLogo; set { if (Set(ref _useLogo, value)) Raise(nameof(UseGear)); } }
    public bool UseGear => !_useLogo;
    public double Progress
    {
        get => _progress;
        set { if (Set(ref _progress, Math.Clamp(value, 0, 1))) Raise(nameof(Percent)); }
    }
    /// <summary>Whole-number percentage label for Progress.</summary>
    public string Percent => $"{Math.Round(_progress * 100):0}%";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Summary { get => _summary; set => Set(ref _summary, value); }
    public string Context { get => _context; private set => Set(ref _context, value); }
    /// <summary>Optional value readout. HasMetric tells whether one is set.</summary>
    public string? Metric { get => _metric; set { if (Set(ref _metric, value)) Raise(nameof(HasMetric)); } }
    public bool HasMetric => _metric is not null;

    /// <summary>Rail position. Earlier stages are complete and this one is
    /// active. The position only moves forward.</summary>
    public int Stage
    {
        get => _stage;
        // Values at or below the current stage are ignored, so a late "act" line can't pull the
        // rail back from VERIFY to APPLY. Begin writes _stage directly because it is the only
        // place that moves it back to 0.
        private set { if (value > _stage && Set(ref _stage, value)) RaiseRail(); }
    }
    /// <summary>Caller-driven rail position. A compound op can enter its rail at
    /// the first stage it actually reaches.</summary>
    public void Advance(int stage) => Stage = stage;
    public bool Complete { get => _complete; private set { if (Set(ref _complete, value)) RaiseRail(); } }
    /// <summary>One-shot dismissing pulse before the overlay closes.</summary>
    public bool Closing { get => _closing; private set => Set(ref _closing, value); }
    public string RailLabel0 => _rail[0];
    public string RailLabel1 => _rail[1];
    public string RailLabel2 => _rail[2];
    public string Rail0 => RailState(0);
    public string Rail1 => RailState(1);
    public string Rail2 => RailState(2);
    /// <summary>
    /// Complete overrides the stage and marks all three as complete. Without it, stage 2 stays
    /// "active" at the end.
    /// </summary>
    private string RailState(int i) => _complete || i < _stage ? "complete" : i == _stage ? "active" : "";
    private void RaiseRail() { Raise(nameof(Rail0)); Raise(nameof(Rail1)); Raise(nameof(Rail2)); }

    /// <summary>Open the overlay with a fresh feed, 0% and the first stage.
    /// Titles containing REVERT use the restore wording. Other ops stay
    /// APPLYING. rail replaces the rail labels, context replaces the subtitle
    /// and doneSummary replaces the end caption.</summary>
    public void Begin(string title, string? section, string[]? rail = null,
        string? context = null, string? doneSummary = null, int maxLines = MaxLines)
    {
        Title = title;
        Section = section;
        // The check is ordinal and case-sensitive, so only the uppercase word switches to the
        // restore wording.
        _reverting = title.Contains("REVERT");
        // A custom rail turns off the tone-driven stage moves in Track, so the caller drives the
        // stage through Advance.
        _custom = rail is not null;
        _rail = rail ?? ["01 · CAPTURE", "02 · APPLY", "03 · VERIFY"];
        Raise(nameof(RailLabel0)); Raise(nameof(RailLabel1)); Raise(nameof(RailLabel2));
        Context = context ?? (_reverting
            ? "Restoring captured state. Consuming each owned write."
            : "Capture prior state. Apply the change. Verify the result.");
        _doneSummary = doneSummary;
        _maxLines = maxLines;
        _failed = false;
        // _stage is written directly because the Stage setter only moves forward. RaiseRail below
        // then reports the reset.
        _stage = 0;
        Complete = false;
        Closing = false;
        RaiseRail();
        Status = "IN PROGRESS";
        Summary = _custom ? "Starting" : "Capturing prior state";
        Progress = 0;
        Metric = null;
        Lines.Clear();
        // The stopwatch starts here, so EndAsync measures the minimum display time from Begin
        // rather than from the last line.
        _shown.Restart();
        IsOpen = true;
    }

    public ObservableCollection<OvLine> Lines { get; } = new();

    public void Push(string text, string? tone = null)
    {
        // Blank or whitespace-only text is dropped before it can take a feed slot or change the
        // stage.
        text = text.Trim();
        if (text.Length == 0) return;
        tone ??= ToneOf(text);
        Lines.Add(new(text, tone));
        Trim();
        Track(tone);
    }

    /// <summary>Keyed line. It is replaced in place when emitted again.</summary>
    public void Upsert(string key, string text, string tone = "act")
    {
        var hit = Lines.FirstOrDefault(l => l.Key == key);
        // Trim runs only when a line is added. An in-place update keeps the count, so the keyed
        // line never pushes out another.
        if (hit is null) { Lines.Add(new(text, tone, key)); Trim(); }
        else { hit.Text = text; hit.Tone = tone; }
        Track(tone);
    }

    /// <summary>
    /// The oldest lines go first. With the default cap of 7, an 8th Push removes index 0.
    /// </summary>
    private void Trim() { while (Lines.Count > _maxLines) Lines.RemoveAt(0); }

    private void Track(string tone)
    {
        // A failure is sticky until the next Begin. Later "ok" lines don't clear it and don't move
        // the stage.
        if (tone == "fail") { _failed = true; return; }
        if (_custom) return;
        if (tone == "act") { Stage = 1; Summary = _reverting ? "Restoring journaled values" : "Writing journaled changes"; }
        else if (tone == "ok") { Stage = 2; Summary = "Verifying result"; }
    }

    /// <summary>Close the overlay. Progress sits at 96% until the minimum
    /// display time has passed. Then it shows 100% with COMPLETE (or the
    /// failure status), holds briefly and plays the closing pulse.</summary>
    public async Task EndAsync(bool? failed = null)
    {
        // An explicit argument overrides the flag collected from feed tones. Passing null keeps
        // it.
        if (failed is { } f) _failed = f;
        Progress = 0.96;
        // For example, if the op finished 400 ms after Begin, it waits another 700 ms at 96%. If
        // the time has already passed, it goes straight to 100%.
        var wait = MinInProgress - _shown.Elapsed;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        Progress = 1;
        Stage = 2;
        // Complete stays false on failure, so the rail keeps its last active stage instead of
        // marking everything complete.
        Complete = !_failed;
        Status = _failed ? "FINISHED · SEE FEED" : "COMPLETE";
        string caption;
        if (!_failed)
            caption = _doneSummary ?? (_reverting
                ? "Prior state restored"
                : "Changes verified");
        else
            caption = "Finished with issues: details in the feed";
        Summary = caption;
        await Task.Delay(HoldComplete);
        Closing = true;
        // This short delay gives the closing pulse time to play before IsOpen hides the overlay.
        // Closing is then reset for the next Begin.
        await Task.Delay(230);
        IsOpen = false;
        Closing = false;
    }

    /// <summary>Line tone mapping. FAILED/BLOCKED/skip map to fail (red).
    /// ✓/↩/restored/verified map to ok (green). →/applying map to act (cyan).
    /// Any other line gets the neutral tone ('').</summary>
    public static string ToneOf(string line)
    {
        var s = line.TrimStart();
        // The fail checks run first, so a line such as "✓ … FAILED" is shown as fail rather than
        // ok.
        if (s.Contains("FAILED") || s.Contains("BLOCKED") || s.StartsWith("skip")) return "fail";
        if (s.StartsWith('✓') || s.StartsWith('↩') || s.StartsWith("restored") || s.Contains("verified")) return "ok";
        if (s.StartsWith('→') || s.StartsWith("applying")) return "act";
        return "";
    }

    /// <summary>Arrow copy shown while an action applies, with the action's own
    /// value or payload.</summary>
    public static string Describe(ActionSpec a) => a.Type switch
    {
        "reg" => $"→ {a.Hive}\\{a.Path} : {a.Name} = {Val(a)}",
        "regdelete" => $"→ delete {a.Hive}\\{a.Path} : {a.Name}",
        "cmd" => $"→ {Path.GetFileName(a.Exe)} {Short(a.Args)}",
        "ini" => "→ GameUserSettings.ini · 22 managed keys, frame cap from this panel",
        "powerplan" => "→ power plan: " + (a.PlanName ?? "Ultimate Performance"),
        "nagle" => "→ TCP: TcpAckFrequency=1, TCPNoDelay=1 on active interfaces",
        "pnppower" => "→ USB / HID devices: allow-sleep off",
        "timersvc" => "→ timer resolution service",
        "fixpriorities" => "→ interrupt priority overrides: cleared per device",
        _ => "→ " + a.Type,
    };

    /// <summary>Revert copy (↩) for a journal entry.</summary>
    public static string Describe(JournalEntry w) => w.Action switch
    {
        "reg" or "regdelete" when w.Pre is not null =>
            $"↩ {w.Pre.Hive}\\{w.Pre.Path} : {w.Pre.Name} " +
            (w.Pre.Existed ? "= " + (w.Pre.Value?.GetRawText() ?? "prior") : "(deleted value, was absent)"),
        "cmd" => $"↩ {Path.GetFileName(w.Exe)} {Short(w.Args)} · explicit revert",
        "ini" => $"↩ {Path.GetFileName(w.File)} [{w.Section}] {w.Name} · as found",
        "powerplan" => "↩ power plan · prior scheme re-activated",
        _ => "↩ " + w.Action + " · as found",
    };

    private static string Val(ActionSpec a) =>
        a.Value is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : a.Value?.GetRawText() ?? "";

    /// <summary>
    /// Arguments longer than 90 characters are cut to the first 90 and followed by an ellipsis, so
    /// long command lines stay on one feed line.
    /// </summary>
    private static string Short(string? s) => s is null ? "" : s.Length <= 90 ? s : s[..90] + "…";
}
