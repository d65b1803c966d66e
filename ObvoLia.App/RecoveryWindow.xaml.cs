using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using ObvoLia.Core.Models;

namespace ObvoLia.App;

/// <summary>
/// The recovery affordance: never a silent blocker. Go opens the official
/// source; the dialog says what happened and where to get the software back.
/// </summary>
public partial class RecoveryWindow : Window
{
    private readonly string? _url;

    public RecoveryWindow(Tweak t)
    {
        InitializeComponent();
        TweakName.Text = t.Name;
        var rec = Recovery(t);
        // When Extra has no usable recovery object, fallback text and a default action are still
        // shown.
        Body.Text = rec?.Text ?? "This removed software with your consent. Reinstall it from its official source.";
        Go.Content = rec?.Action ?? "Start recovery";
        _url = rec?.Url;
    }

    /// <summary>{"recovery":{"text":...,"url":...,"action":...}} from
    /// Extra. Anything that is not an object gives no recovery.</summary>
    public static (string Text, string? Url, string Action)? Recovery(Tweak t)
    {
        // Only a JSON object counts; a string, array or null under "recovery" gives null.
        if (t.Extra is null || !t.Extra.TryGetValue("recovery", out var r)
            || r.ValueKind != JsonValueKind.Object)
            return null;
        // A missing text becomes empty, a missing url stays null so Go just closes, and the action
        // falls back to "Start recovery".
        return (As(r, "text") ?? "", As(r, "url"), As(r, "action") ?? "Start recovery");
    }

    /// <summary>
    /// Non-string values are treated as absent rather than converted.
    /// </summary>
    private static string? As(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        if (_url is not null)
        {
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
            catch
            {
                // The browser never opened: the dialog stays open and shows the link.
                Body.Text += "\n\nOpen this address in your browser: " + _url;
                return;
            }
        }
        // Go counts as accepted once the link opened, or when there is none.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public static bool Ask(Tweak t)
    {
        var w = new RecoveryWindow(t) { Owner = Application.Current.MainWindow };
        return w.ShowDialog() == true;
    }
}
