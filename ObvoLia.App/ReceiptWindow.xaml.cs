/*
 * Fills a modal dialog from one BenchDef. It shows the title, a chip that reads BASELINE only when
 * Status is "baseline" and RECEIPT otherwise, the method rows and an optional delta line. It then
 * adds one button for each receipt name, and each button opens that file in Notepad. The static
 * Show sets the main window as owner and blocks until the dialog closes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObvoLia.App.Services;

namespace ObvoLia.App;

/// Shows one measurement receipt: method and measurement cards, the before/after
/// delta, and controls to open the raw capture reports behind it.
public partial class ReceiptWindow : Window
{
    public ReceiptWindow(BenchDef b)
    {
        InitializeComponent();
        TitleText.Text = b.Title;
        ChipText.Text = b.Status == "baseline" ? "BASELINE" : "RECEIPT";
        // Each method entry becomes an anonymous row in which k holds Value and v holds Label, so
        // the XAML bindings must use k and v.
        MethodRows.ItemsSource = b.Method.Select(m => new { k = m.Value, v = m.Label }).ToList();
        // With DeltaLabel "DPC", Was 120 and Now 80, the line reads "DPC: 120 → 80"; with no label
        // it stays blank.
        DeltaText.Text = b.DeltaLabel is null ? "" : $"{b.DeltaLabel}: {b.Was} → {b.Now}";

        if (b.Receipts.Count == 0)
        {
            ReceiptNote.Text = b.Status == "baseline"
                ? "Raw CapFrameX and LatencyMon captures live with the bench machine; they attach here when the State B comparison publishes."
                : "No raw files attached.";
            return;
        }
        ReceiptNote.Text = "Raw reports from the hardware round-trip harness, exactly as written:";
        foreach (var name in b.Receipts)
        {
            var path = BenchDef.ReceiptPath(name);
            var btn = new Button
            {
                Content = name,
                Style = (Style)FindResource("GhostButton"),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = File.Exists(path),
            };
            // Quoting the path keeps a path that contains spaces as a single Notepad argument.
            btn.Click += (_, _) => Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"")
                { UseShellExecute = false });
            ReceiptButtons.Children.Add(btn);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public static void Show(BenchDef b)
    {
        new ReceiptWindow(b) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
