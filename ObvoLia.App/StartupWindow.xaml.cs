using System.Windows;

namespace ObvoLia.App;

/// <summary>
/// First run / after-update introduction: what ObvoLia does, what its
/// overlay means, what it never does, and the three startup setups.
/// </summary>
public partial class StartupWindow : Window
{
    /// <summary>
    /// Static content only; the text lives in the XAML.
    /// </summary>
    public StartupWindow() => InitializeComponent();

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shown modally, so the caller waits until the user dismisses it.
    /// </summary>
    public static void Open() =>
        new StartupWindow { Owner = Application.Current.MainWindow }.ShowDialog();
}
