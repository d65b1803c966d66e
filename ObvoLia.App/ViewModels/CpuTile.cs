/*
 * Holds one CPU's display state: fixed index, label and core kind at construction, with load text
 * and share bar updated through SetLoad.
 */
namespace ObvoLia.App.ViewModels;

/// <summary>One CPU tile: its load and its share of the system.</summary>
public sealed class CpuTile : VmBase
{
    private double _share;
    public int Index { get; }
    public string Label { get; }
    public bool IsECore { get; }
    /// <summary>
    /// Any non-empty label counts as assigned.
    /// </summary>
    public bool Assigned => Label.Length > 0;
    public string Caption => $"{Index}";

    private string _load = "";
    public CpuTile(int index, string label, bool isECore) { Index = index; Label = label; IsECore = isECore; }
    public string Load { get => _load; private set => Set(ref _load, value); }
    public double ShareBar { get => _share; private set => Set(ref _share, value); }
    /// <summary>
    /// Share 0.5 gives a bar of 15; anything below about 0.067 stays at the minimum of 2. Load
    /// 12.34 shows as "12.3%".
    /// </summary>
    public void SetLoad(double pct, double share) { Load = $"{pct:0.0}%"; ShareBar = Math.Max(2, share * 30); }
}
