/*
 * Loads AppSettings once when the dialog is built and sets the icon radios and the startup
 * checkbox from it. The change handlers are attached only afterwards. An icon choice updates the
 * overlay at once and saves immediately. The startup toggle runs on a worker thread. Preview and
 * Tour close the dialog before they act.
 */
using System.Windows;
using System.Windows.Controls;
using ObvoLia.App.Services;
using ObvoLia.App.ViewModels;

namespace ObvoLia.App;

/// <summary>
/// Settings: where the overlay icon choice lives. The radio flips
/// OverlayVm.UseLogo immediately.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly OverlayVm _ov;
    private readonly TourVm? _tour;

    public SettingsWindow(OverlayVm ov, TourVm? tour = null)
    {
        InitializeComponent();
        _ov = ov;
        _tour = tour;
        (_settings.OverlayIcon == "logo" ? Logo : Gear).IsChecked = true;
        Gear.Checked += (_, _) => Choose("gear");
        Logo.Checked += (_, _) => Choose("logo");
        StartWithWindows.IsChecked = StartupTask.Wanted(_settings);
        StartWithWindows.Checked += (_, _) => SetStartup(true);
        StartWithWindows.Unchecked += (_, _) => SetStartup(false);
    }

    private async void SetStartup(bool on)
    {
        // The checkbox stays disabled while StartupTask.Set runs, so a second click cannot start
        // an overlapping call.
        StartWithWindows.IsEnabled = false;
        var err = await Task.Run(() => StartupTask.Set(on));
        _settings.StartWithWindows = on;
        StartWithWindows.IsEnabled = true;
        // A non-null string returned by Set is an error message and is shown; null hides the note.
        StartupNote.Text = err ?? "";
        StartupNote.Visibility = err is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Choose(string icon)
    {
        _settings.OverlayIcon = icon;
        _ov.UseLogo = icon == "logo";
        try { _settings.Save(); } catch { /* the choice still holds this session */ }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    // Preview the progress overlay with sample lines only; nothing is applied.
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        Close();
        // If an overlay is already open, the preview does nothing and leaves it undisturbed.
        if (_ov.IsOpen)
            return;
        _ov.Begin("PREVIEW", "network", maxLines: 7);
        _ov.Push("→ sample · TcpAckFrequency = 1", "act");
        _ov.Progress = 0.35;
        await Task.Delay(500);
        _ov.Push("→ sample · TCPNoDelay = 1", "act");
        _ov.Progress = 0.70;
        await Task.Delay(500);
        _ov.Push("✓ preview only · nothing was applied", "ok");
        await _ov.EndAsync();
    }

    private void Tour_Click(object sender, RoutedEventArgs e)
    {
        Close();
        // Without a TourVm, this button only closes the dialog.
        _tour?.Start();
    }

    public static void Open(OverlayVm ov, TourVm? tour = null) =>
        new SettingsWindow(ov, tour) { Owner = Application.Current.MainWindow }.ShowDialog();
}
