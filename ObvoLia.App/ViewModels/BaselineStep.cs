/*
 * Holds one step's fixed title, its editable detail and a state string, and maps that state to a
 * glyph.
 */
namespace ObvoLia.App.ViewModels;

// One step line of the guided baseline flow.
public sealed class BaselineStep : VmBase
{
    public string Title { get; }
    private string _detail;
    private string _state = "pending";

    public BaselineStep(string title, string detail) { Title = title; _detail = detail; }
    public string Detail { get => _detail; set => Set(ref _detail, value); }
    /// <summary>
    /// Glyph depends on State, so it is raised only when Set reports a change; "pending" and
    /// unknown states show ○.
    /// </summary>
    public string State { get => _state; set { if (Set(ref _state, value)) Raise(nameof(Glyph)); } }
    public string Glyph => State switch { "running" => "◌", "done" => "✓", "skipped" => "·", "failed" => "✕", _ => "○" };
}
