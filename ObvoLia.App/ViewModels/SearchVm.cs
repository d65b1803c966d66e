/*
 * Backs the search palette over a stored list of hits. SetIndex and every change to Query rerun
 * Rank, keep the top MaxResults in Results and move the selection back to the first result. Move
 * wraps the selection around the list, and Activate closes the palette before raising Activated
 * with the chosen or selected hit.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>Ctrl+K search: ranked palette of tweaks + navigation actions.</summary>
public sealed class SearchVm : VmBase
{
    public const int MaxResults = 9;
    private bool _open;
    private int _selected;
    private IReadOnlyList<SearchHit> _index = Array.Empty<SearchHit>();
    private string _query = "";
    public ObservableCollection<SearchHit> Results { get; } = new();

    public SearchVm() { CloseCmd = new RelayCommand(_ => Close()); }
    public ICommand CloseCmd { get; }
    public event Action<SearchHit>? Activated;

    public void SetIndex(IReadOnlyList<SearchHit> index) { _index = index; Refresh(); }

    public bool IsOpen { get => _open; private set => Set(ref _open, value); }
    public string Query { get => _query; set { if (Set(ref _query, value ?? "")) Refresh(); } }
    public bool NoResults => Results.Count == 0 && Query.Trim().Length > 0;
    public string Hint => Query.Trim().Length == 0
        ? "Try: nagle, hdcp, power plan, startup, revert, ping"
        : "";

    /// <summary>
    /// The clamp keeps Selected inside the results, and an empty list pins it to 0.
    /// </summary>
    public int Selected { get => _selected; set => Set(ref _selected, Math.Clamp(value, 0, Math.Max(0, Results.Count - 1))); }

    public void Open() { Query = ""; IsOpen = true; }
    public void Close() => IsOpen = false;

    public void Move(int delta)
    {
        if (Results.Count == 0) return;
        // Adding Results.Count before the modulo keeps a negative step in range: with 5 results,
        // moving -1 from 0 gives (0 - 1 + 5) % 5 = 4.
        Selected = (Selected + delta + Results.Count) % Results.Count;
    }

    public void Activate(SearchHit? hit = null)
    {
        // Without an explicit hit the selected result is used; an empty list yields null and
        // nothing happens.
        hit ??= Results.ElementAtOrDefault(Selected);
        if (hit == null) return;
        Close();
        Activated?.Invoke(hit);
    }

    private void Refresh()
    {
        Results.Clear();
        foreach (var h in Rank(_index, Query).Take(MaxResults)) Results.Add(h);
        // The field is reset directly, bypassing the clamp, and the change is then raised.
        _selected = 0;
        Raise(nameof(Selected));
        Raise(nameof(NoResults));
        Raise(nameof(Hint));
    }

    /// <summary>Rank by title prefix, then word hits. Empty query: sections and actions only.</summary>
    public static IEnumerable<SearchHit> Rank(IEnumerable<SearchHit> index, string query)
    {
        var q = query.Trim().ToLowerInvariant();
        // An empty or blank query lists only sections and actions, with actions first.
        if (q.Length == 0)
            return index.Where(h => h.Kind is "Section" or "Action")
                        .OrderBy(h => h.Kind == "Action" ? 0 : 1);
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return index.Select(h =>
        {
            var t = h.Title.ToLowerInvariant();
            var blob = $"{t} {h.Subtitle.ToLowerInvariant()} {h.Keywords.ToLowerInvariant()}";
            // Every query word must appear in the title, subtitle or keywords, or the hit is
            // dropped with a score of -1.
            if (!words.All(blob.Contains)) return (Hit: h, Score: -1);
            int score = 0;
            // Example: for "power plan" against the title "power plan · balanced", the prefix
            // gives 100 and each word starts a title part for 25, so the score is 150. A word
            // found only in the subtitle or keywords adds 3.
            if (t.StartsWith(q)) score += 100; else if (t.Contains(q)) score += 70;
            foreach (var w in words)
                score += t.Split(' ', '·', '(', ')', '/', '-').Any(part => part.StartsWith(w)) ? 25
                       : t.Contains(w) ? 12 : 3;
            return (Hit: h, Score: score);
        }).Where(x => x.Score >= 0)
          .OrderByDescending(x => x.Score)
          .ThenBy(x => KindOrder.GetValueOrDefault(x.Hit.Kind, 9))
          .ThenBy(x => x.Hit.Title)
          .Select(x => x.Hit);
    }

    /// <summary>At equal relevance a tweak outranks a same-named panel or action.</summary>
    private static readonly Dictionary<string, int> KindOrder = new()
    {
        ["Tweak"] = 0, ["Panel"] = 1, ["Action"] = 2, ["Section"] = 3, ["Tool"] = 4, ["Repair"] = 5,
    };
}
