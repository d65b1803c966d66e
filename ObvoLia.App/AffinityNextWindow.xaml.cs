using System.Windows;

namespace ObvoLia.App
{
    /// <summary>Asks before priority moves off Discord itself onto Discord's real friends process, and
    /// says that Windows may ask for elevation.</summary>
    public partial class AffinityNextWindow : Window
    {
        /// <summary>
        /// Stays false when the dialog is closed by Later, Escape or the title bar, so only
        /// Continue counts as consent.
        /// </summary>
        public bool Go { get; private set; }
        public AffinityNextWindow() => InitializeComponent();

        private void Go_Click(object sender, RoutedEventArgs e) { Go = true; Close(); }
        private void Later_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>True when the user agreed to move priority to Discord's real friends process.</summary>
        public static bool Ask()
        {
            var w = new AffinityNextWindow { Owner = System.Windows.Application.Current.MainWindow };
            w.ShowDialog();
            return w.Go;
        }
    }
}
