/*
 * Shows a modal survey rating a finished Boost session. The summary line and the two latency
 * figures come from the SessionRecord. A rating must be picked before Send is enabled, and the
 * window refuses to close until an answer is sent or CloseForSnapshot is called. A static flag
 * allows only one survey at a time, and after each one closes, any newer pending survey is asked
 * next.
 */
using System;
using System.Windows;
using ObvoLia.App.Services;
using ObvoLia.NetBoost.Boost;

namespace ObvoLia.App
{
    public partial class BoostSurveyWindow : Window
    {
        private readonly SessionRecord _r;
        private string? _rating;
        private bool _done;
        private static bool _open;

        public BoostSurveyWindow(SessionRecord r)
        {
            InitializeComponent();
            _r = r;
            // The duration is whole minutes, with a floor of one. For example, 45 s gives 0, which
            // becomes 1, and 150 s gives 2.
            var min = Math.Max(1, (r.EndedAt - r.StartedAt) / 60);
            // Any game value other than "cynovel" is shown as Fortnite.
            var game = r.Game == "cynovel" ? "Cynovel" : "Fortnite";
            var end = DateTimeOffset.FromUnixTimeSeconds(r.EndedAt).ToLocalTime().ToString("MMM d, h:mm tt");
            Summary.Text = $"{game} with Boost · {min} min · ended {end}. Measured at the start of the session:";
            // Values are rounded to whole numbers, and a missing value is shown as "·".
            DirectRun.Text = r.DirectMs is double direct ? $"{direct:0}" : "·";
            BoostedRun.Text = r.BoostedMs is double boosted ? $"{boosted:0}" : "·";
            // Closing without an answer is refused, unless the app is shutting down.
            Closing += (_, e) => { if (!_done && !Dispatcher.HasShutdownStarted) e.Cancel = true; };
        }

        private void Choice_Click(object sender, RoutedEventArgs e)
        {
            // The buttons act as a single choice: only the clicked one stays checked.
            foreach (var b in new[] { BetterBtn, SameBtn, WorseBtn }) b.IsChecked = b == sender;
            // The rating string comes from the clicked button's Tag.
            _rating = (string)((System.Windows.FrameworkElement)sender).Tag;
            Send.IsEnabled = true;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_rating == null) return;
            Send.IsEnabled = false;
            // A failed submission is swallowed, and the window still closes as answered.
            try { await BoostService.SubmitSurveyAsync(_r, _rating, Note.Text); } catch { }
            _done = true;
            Close();
        }

        /// <summary>Closes the window even without an answer.</summary>
        public void CloseForSnapshot() { _done = true; Close(); }

        /// <summary>Asks, then chains into any newer pending survey.</summary>
        public static void Ask(SessionRecord r)
        {
            if (_open) return;            // only one survey at a time
            // The flag is cleared in finally, so an exception from ShowDialog does not block later
            // surveys.
            _open = true;
            try
            {
                var main = System.Windows.Application.Current?.MainWindow;
                var w = new BoostSurveyWindow(r);
                // The owner is set only when the main window is visible.
                if (main != null && main.IsVisible) w.Owner = main;
                w.ShowDialog();
            }
            finally { _open = false; }
            var next = BoostService.PendingSurvey();
            // Comparing Id avoids asking the same record again. The recursion continues until no
            // different survey is pending.
            if (next != null && next.Id != r.Id) Ask(next);
        }
    }
}
