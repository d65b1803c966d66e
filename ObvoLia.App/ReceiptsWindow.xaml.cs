using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObvoLia.App.Services;

namespace ObvoLia.App;

/// <summary>
/// Proof receipts: the latency and traffic measurements behind the card's
/// proof panel.
/// </summary>
public partial class ReceiptsWindow : Window
{
    public bool OpenMonitor { get; private set; }

    /// <summary>
    /// With no row carrying a Before value, there is nothing to compare yet, so the headline
    /// reports a first saved measurement instead of a result.
    /// </summary>
    public ReceiptsWindow(IReadOnlyList<ProofRow> rows, string label, DateTimeOffset? baselineAt)
    {
        InitializeComponent();
        Rows.ItemsSource = rows;
        Headline.Text = rows.Any(r => r.Before is not null)
            ? Proof.Headline(rows)
            : "First full measurement saved: the next one compares against it";
        // The baseline suffix appears only when a baseline time is given; Show and ShowSession
        // always pass null.
        Sub.Text = label + (baselineAt is { } b ? $" · compared with your baseline from {b:MMM d}" : "");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Monitor_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so Show can read it once ShowDialog returns.
        OpenMonitor = true;
        Close();
    }

    /// Returns true when the caller should switch to the Network monitor.
    public static bool Show(IReadOnlyList<ProofRow> rows, string sub, string? lastLabel = null)
    {
        // Owned by the main window so the modal stays above it; this needs
        // Application.Current.MainWindow to exist.
        var w = new ReceiptsWindow(rows, sub, null) { Owner = Application.Current.MainWindow };
        // Without a label, LAST is the baseline's own earlier reading,
        // so say so.
        w.LastHead.Text = lastLabel is null ? "LAST (BASELINE)" : "LAST CHECK";
        w.ShowDialog();
        return w.OpenMonitor;
    }

    /// <summary>The full Game Session four-pass receipt, so the numbers
    /// can be re-read after the result scrolls away. Read-only.</summary>
    public static void ShowSession(IReadOnlyList<ProofRow> rows, string sub)
    {
        var w = new ReceiptsWindow(rows, sub, null) { Owner = Application.Current.MainWindow };
        AsSession(w, rows);
        w.ShowDialog();
    }

    /// <summary>
    /// Relabels an already built window in place: the columns become normal versus session, and the
    /// baseline header is cleared because the session receipt has no baseline column.
    /// </summary>
    public static void AsSession(ReceiptsWindow w, IReadOnlyList<ProofRow> rows)
    {
        w.Title = "Game Session vs a normal run";
        w.TitleText.Text = "Game Session vs a normal run";
        w.Headline.Text = Proof.SessionHeadline(rows);
        w.BaselineHead.Text = "";
        w.LastHead.Text = "NORMAL";
        w.NowHead.Text = "SESSION";
        w.ChangeHead.Text = "DIFFERENCE";
        w.Foot.Text = "Measured with Cynovel Fortnite open, in four passes: session on, off, off, on. Each round compares on with off, and a result only counts when both rounds agree; otherwise it shows as varied. Small differences inside normal run-to-run noise are steady, never a win. This measures the PC around the game (timer, driver latency, background load), not FPS. In-game FPS and frame pacing are measured in Bench Lab.";
        // No Recovery Shot row, so don't offer a Network monitor link.
        w.MonitorBtn.Visibility = Visibility.Collapsed;
    }
}
