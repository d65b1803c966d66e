/*
 * Shows a BaselineVm in a modal dialog. The capture starts on load when the view model allows it,
 * and closing is blocked while it runs. Afterwards the window reports whether a baseline exists
 * and whether the user asked to apply.
 */
using System.ComponentModel;
using System.Windows;
using ObvoLia.App.Services;
using ObvoLia.App.ViewModels;

namespace ObvoLia.App
{
    public partial class BaselineWindow : Window
    {
        private readonly BaselineVm _vm;

        public BaselineWindow(BaselineVm vm)
        {
            InitializeComponent();
            DataContext = _vm = vm;
        }

        /// <summary>Starts the capture automatically when one can be started.</summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing starts automatically when CanStart is false, so the user only sees the view
            // model's current state.
            if (_vm.CanStart) _vm.RunCmd.Execute(null);
        }

        /// <summary>The close is refused while a capture is running.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_vm.Running) e.Cancel = true;
            base.OnClosing(e);
        }

        private void Continue_Click(object sender, RoutedEventArgs e) => Close();

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Ask reads this flag once the dialog has closed.
            _vm.ApplyChosen = true;
            Close();
        }

        public static (bool haveCapture, bool applyWanted) Ask(
            System.Func<BaselineVm.MachineState> machine, bool offerApply = false)
        {
            var vm = new BaselineVm(machine, offerApply);
            new BaselineWindow(vm) { Owner = Application.Current.MainWindow }.ShowDialog();
            // This checks the stored baseline rather than the view model, so a capture from an
            // earlier run also counts. Apply is reported only when a baseline exists: clicking
            // Apply with no capture gives (false, false).
            var have = Baseline.Exists();
            return (have, have && vm.ApplyChosen);
        }
    }
}
