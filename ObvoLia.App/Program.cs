using ObvoLia.App.Services;
using ObvoLia.NetBoost.Boost;


namespace ObvoLia.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The boost helper: "--boost-helper" runs the game-traffic
        // classifier under BoostHost instead of opening the UI.
        if (args.Contains("--boost-helper"))
        {
            // The classifier stays in the app project; BoostHost gets it
            // through the factory.
            MatchSources.Factory = pid => new GameTrafficSource(pid);
            // Blocking on the async host is acceptable here because the helper never starts a WPF
            // dispatcher, so there is no UI context to deadlock; the helper's exit code becomes
            // the process exit code.
            return BoostHost.RunAsync().GetAwaiter().GetResult();
        }

        // Single instance: a second launch signals the first to
        // surface its existing window instead of opening another.
        if (!SingleInstance.TryClaim())
        {
            SingleInstance.SignalFirst();
            return 0; // the first instance is on it
        }

        // Set before the App is constructed, so anything reading it during startup already sees
        // the live state.
        TrafficShaperWatch.Live = true;
        var app = new App(); // WPF's generated App() — loads App.xaml resources
        app.InitializeComponent();
        // The signal can arrive on another thread, so bringing the window forward is marshalled
        // onto the UI dispatcher.
        SingleInstance.Listen(() => app.Dispatcher.BeginInvoke(App.BringToFront));
        return app.Run();
    }
}
