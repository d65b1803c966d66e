/*
 * Lists the Competitive preset's consent-requiring changes as ticked or unticked Choices, built
 * from catalog tweaks or from the NVIDIA sentinel. Each tick change relabels the apply button with
 * the current count. Apply collects the ids of the ticked items, and Ask returns them, or null
 * when the user cancels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App
{
    /// <summary>The Competitive preset's review step: it lists changes that need explicit consent, so
    /// each one runs only if the user leaves it ticked.</summary>
    public partial class CompetitiveReviewWindow : Window
    {
        /// <summary>
        /// This sentinel id separates the NVIDIA driver profile from catalog tweak ids in the
        /// consented list.
        /// </summary>
        public const string NvidiaModule = "module:nvidia";

        /// <summary>Something the app has consent to apply but that ships off by default.</summary>
        public sealed class Choice
        {
            public required string Id { get; init; }            // catalog tweak id, or a NvidiaModule
            public required string Name { get; init; }
            public string Desc { get; init; } = "";
            public string Consent { get; init; } = "";
            public bool Selected { get; set; }

            public static Choice From(Tweak t) => new()
            {
                Id = t.Id, Name = t.Name,
                Consent = t.Confirm ?? "",
                Desc = t.Extra != null && t.Extra.TryGetValue("desc", out var de) &&
                       de.ValueKind == JsonValueKind.String ? de.GetString() ?? "" : "",
                Selected = !RealEngineAdapter.ReviewDefaultOff(t),
            };
        }

        /// <summary>The NVIDIA driver profile as a reviewable choice.</summary>
        public static Choice NvidiaChoice() => new()
        {
            Id = NvidiaModule,
            Name = "NVIDIA driver profile",
            Desc = "Applies the ObvoLia competitive profile to your global NVIDIA settings. " +
                   "Your current profile is backed up first.",
            Consent = RealEngineAdapter.NvidiaDisclosure,
            Selected = true,
        };

        private readonly List<Choice> _choices;

        public IReadOnlyCollection<string>? Consented { get; private set; }

        public CompetitiveReviewWindow(IReadOnlyList<Choice> choices, int silentCount)
        {
            InitializeComponent();
            // ToList copies the sequence, but the Choice objects are still the caller's, so their
            // Selected values are shared.
            _choices = choices.ToList();
            Items.ItemsSource = _choices;
            // silentCount is used only in this text.
            Lead.Text = $"Apply Competitive sets {silentCount} card(s) on its own. The {_choices.Count} " +
                        "below replace settings, remove apps or turn off services, so they run only if " +
                        "you leave them ticked. Open What it changes on any of them for the full detail.";
            Refresh();
        }

        private void Refresh()
        {
            var n = _choices.Count(c => c.Selected);
            // For example, with 2 of 5 ticked the label reads "Apply with 2 of 5".
            Go.Content = n == 0 ? "Apply without these" : $"Apply with {n} of {_choices.Count}";
        }

        private void Choice_Changed(object sender, RoutedEventArgs e) => Refresh();

        private void Go_Click(object sender, RoutedEventArgs e)
        {
            // The ids come in display order. An empty list means apply with none of these, which
            // differs from null.
            Consented = _choices.Where(c => c.Selected).Select(c => c.Id).ToList();
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>null when the user backed out of the whole preset.</summary>
        public static IReadOnlyCollection<string>? Ask(IReadOnlyList<Choice> choices, int silentCount)
        {
            var w = new CompetitiveReviewWindow(choices, silentCount)
            {
                Owner = Application.Current.MainWindow,
            };
            // Cancel, or closing the window any other way, gives null. Only Apply yields the
            // consented list.
            return w.ShowDialog() == true ? w.Consented : null;
        }
    }
}
