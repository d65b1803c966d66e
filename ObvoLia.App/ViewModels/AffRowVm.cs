/*
 * Wraps an affinity record as a bindable row. Update takes the record, its live write count and
 * last write time, recomputes the in-place and restart-pending flags and the status text, and then
 * raises every derived property; Busy gates Apply and Revert on top of that.
 */
using System;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

// Interrupt Affinity — mutable row. The live write count and last write time
// are handed in through Update.
public sealed class AffRowVm : VmBase
{
    public AffinityRec Rec { get; private set; }
    public IrqDevice Device => Rec.Device;
    public string Recommendation => Rec.Recommendation;
    public string Note => Rec.Note;

    private int _live;
    private bool _inPlace;
    private bool _restartPending;
    private bool _busy;
    private string _status = "";

    public AffRowVm(AffinityRec rec, int liveWrites, DateTimeOffset? lastWrite)
    {
        Rec = rec;
        Update(rec, liveWrites, lastWrite);
    }

    public void Update(AffinityRec rec, int liveWrites, DateTimeOffset? lastWrite)
    {
        Rec = rec;
        _live = liveWrites;
        _inPlace = AffinityService.IsInPlace(rec);
        // Boot time is now minus the milliseconds since system start, so a write later than that
        // was made this session and needs a restart to take effect.
        var boot = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        _restartPending = _live > 0 && lastWrite is { } w && w > boot;
        // The first match wins, so an actionable row with live writes that is no longer in place
        // reads as DROPPED rather than applied; for example, live 2 and not in place gives
        // DROPPED.
        Status = Actionable && _live > 0 && !_inPlace ? "DROPPED · our pin is gone (a GPU driver install recreates the device) · re-apply"
               : _live > 0 && _restartPending        ? "applied · restart to take effect"
               : _live > 0                            ? "applied · active since restart"
               : Actionable && _inPlace              ? "already in place"
               : "";
        // The derived properties have no setters, so each is raised here after the fields change.
        Raise(nameof(Rec)); Raise(nameof(Device)); Raise(nameof(Recommendation)); Raise(nameof(Note));
        Raise(nameof(CanApply)); Raise(nameof(CanRevert)); Raise(nameof(Dropped)); Raise(nameof(RevertLabel));
    }

    public bool Actionable => AffinityService.PlanActions(Rec).Count > 0;
    public bool Dropped => Actionable && _live > 0 && !_inPlace;
    public bool CanApply => !_busy && Actionable && (!_inPlace || Dropped);
    public bool CanRevert => !_busy && _live > 0;
    public string RevertLabel => $"Revert ({_live})";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) { Raise(nameof(CanApply)); Raise(nameof(CanRevert)); } } }
}
