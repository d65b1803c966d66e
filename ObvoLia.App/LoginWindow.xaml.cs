using System;
using System.Threading;
using System.Windows;
using ObvoLia.App.Services;
using ObvoLia.Core.Cloud;

namespace ObvoLia.App
{
    public partial class LoginWindow : Window
    {
        private CancellationTokenSource? _login;
        private bool _offerBuy;            // signed in, Pro not bought yet

        public LoginWindow(string? why)
        {
            InitializeComponent();
            if (why != null) Why.Text = why;
            Footer.Text = Entitlement.Real
                ? "Your browser opens Discord to confirm it is you. ObvoLia only sees your Discord name and id."
                : "Preview build: Discord sign-in is simulated until accounts launch. Nothing is sent anywhere.";
            // Closing while the browser login is pending cancels it so LoginAsync can return.
            Closed += (_, _) => _login?.Cancel();
            if (Entitlement.Real)
            {
                var acc = Account.Current;
                if (acc != null && !Account.IsPro) ShowSignedIn(acc.Name, acc.Reason);
            }
        }

        /// <summary>Shows the signed-in, "buy Pro" state for the given name without a real Discord
        /// login.</summary>
        public void PreviewPlans(string name) => ShowSignedIn(name, null);

        /// <summary>The signed-in state: name badge, "buy Pro to continue", plan buttons. Free stays
        /// available.</summary>
        private void ShowSignedIn(string? name, string? reason)
        {
            SignedInText.Text = string.IsNullOrWhiteSpace(name) ? "Signed in with Discord" : "Signed in as " + name;
            SignedInBadge.Visibility = Visibility.Visible;
            Secondary.Content = "Continue with the free version";
            if (reason == "device_limit")
            {
                // This branch leaves the plan buttons hidden and _offerBuy false, so Primary still
                // starts a fresh login.
                Why.Text = "Pro is already active on 2 other PCs. Sign out on one of them (profile menu, top right) to use it here.";
                return;
            }
            Why.Text = "This Discord account doesn't have Pro yet. Pick a plan: checkout opens in your browser.";
            Plans.Visibility = Visibility.Visible;
            Primary.Visibility = Visibility.Collapsed;   // the plan buttons ARE the action now
            _offerBuy = true;
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // Preview builds grant Pro locally with no network call.
            if (!Entitlement.Real) { Entitlement.IsPro = true; DialogResult = true; return; }
            if (_offerBuy)   // already signed in: "I've paid, re-check"
            {
                Primary.IsEnabled = false;
                PrimaryText.Text = "Checking Pro…";
                await Account.RefreshAsync();
                Primary.IsEnabled = true;
                // The window may have closed during the await; setting DialogResult then would
                // throw.
                if (!IsLoaded) return;
                if (Account.IsPro) { DialogResult = true; return; }
                Why.Text = "Pro is not active yet. If you just paid, give it a few seconds and check again.";
                PrimaryText.Text = "I've paid · check Pro";
                return;
            }
            Primary.IsEnabled = false;
            PrimaryText.Text = "Waiting for Discord…";
            Why.Text = "Finish logging in with Discord in your browser.";
            _login = new CancellationTokenSource();
            var err = await Account.LoginAsync(_login.Token);
            Primary.IsEnabled = true;
            PrimaryText.Text = "Log in with Discord";
            if (!IsLoaded) return;            // window closed while login was pending
            if (err != null) { Why.Text = err; return; }
            if (Account.IsPro) { DialogResult = true; return; }
            // Signed in but no Pro: do NOT silently enter Free; offer to buy instead.
            var acc = Account.Current;
            ShowSignedIn(acc?.Name, acc?.Reason);
        }

        /// <summary>Open checkout for the chosen plan in the browser, then surface the "I've paid,
        /// check" path.</summary>
        private void Yearly_Click(object sender, RoutedEventArgs e) => Checkout("yearly");
        private void Monthly_Click(object sender, RoutedEventArgs e) => Checkout("monthly");
        private void Lifetime_Click(object sender, RoutedEventArgs e) => Checkout("lifetime");
        private void Checkout(string plan)
        {
            // Only opens the browser; Pro is confirmed later through the refresh path on Primary.
            Account.Open(Account.BuyUrlFor(plan));
            Why.Text = "Finish checkout in your browser, then come back and press the button below.";
            Primary.Visibility = Visibility.Visible;
            PrimaryText.Text = "I've paid · check Pro";
        }

        /// <summary>
        /// False means Free; Ask returns false here even if Pro is already set.
        /// </summary>
        private void Free_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>True when the user ends up signed in with Pro.</summary>
        public static bool Ask(string? why = null)
        {
            var w = new LoginWindow(why) { Owner = Application.Current.MainWindow };
            // Both must hold: a true dialog result without Pro still returns false.
            return (w.ShowDialog() == true) && Entitlement.IsPro;
        }
    }
}
