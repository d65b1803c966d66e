using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App;

/// <summary>
/// The risk window: the claimed gain and the cost come from the manifest's
/// own risk fields, never papered over.
/// </summary>
public partial class RiskConsentWindow : Window
{
    // The checkbox list of protected groups.
    private readonly List<GroupChoice> _groups;

    /// <summary>The user's decisions, or null when they backed out.</summary>
    public RiskConsent? Consent { get; private set; }

    public RiskConsentWindow(Tweak t)
    {
        InitializeComponent();
        TweakName.Text = t.Name;
        // Claimed gain and cost come only from string fields in Extra; anything else reads as "not
        // stated".
        ClaimedRun.Text = Extra(t, "claimed") ?? "not stated";
        CostRun.Text = Extra(t, "cost") ?? "not stated";

        var groups = RealEngineAdapter.ProtectedGroups(t);
        _groups = groups.Select(g => new GroupChoice { Group = g }).ToList();
        // The group panel stays hidden when the tweak protects nothing, and then the consent
        // carries an empty set.
        if (_groups.Count > 0)
        {
            GroupsList.ItemsSource = _groups;
            GroupsPanel.Visibility = Visibility.Visible;
        }
    }

    private static string? Extra(Tweak t, string key) =>
        t.Extra is not null && t.Extra.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Go is enabled only while the acknowledgement box is ticked.
    /// </summary>
    private void Ack_Changed(object sender, RoutedEventArgs e) => Go.IsEnabled = Ack.IsChecked == true;

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here, so consent never comes through without the acknowledgement, even if
        // Go were enabled some other way.
        if (Ack.IsChecked != true)
            return;
        // Only keys of ticked groups are kept; ToHashSet drops duplicate keys.
        Consent = new RiskConsent(_groups.Where(g => g.Selected).Select(g => g.Group.Key).ToHashSet());
        DialogResult = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Returns the consent, or null when the user backed out.</summary>
    public static RiskConsent? Ask(Tweak t)
    {
        var w = new RiskConsentWindow(t) { Owner = Application.Current.MainWindow };
        // Consent is read only after OK, so Back or closing the window both give null.
        return w.ShowDialog() == true ? w.Consent : null;
    }

    // One protected group as a checkbox row.
    public sealed class GroupChoice
    {
        public required ProtectedGroup Group { get; init; }
        public string Label => Group.Label;
        public string Why => Group.Why;
        public bool Selected { get; set; }
    }
}
