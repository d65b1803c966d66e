/*
 * WPF binding converters that turn view-model values into display values: a bool inverter, a
 * placeholder visibility chosen by tab key, an evidence tag mapped to a brush or a short label,
 * and a two-value text match mapped to "on" or "off". The brush converter resolves colours through
 * Tokens, which looks them up among the running application's resources. Each converter works on
 * one value at a time and keeps no state beyond a fixed key set.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Theme;

/// <summary>Negates a bool; anything else becomes false.</summary>
public sealed class InvertBoolConverter : IValueConverter
{
    /// <summary>
    /// Any non-bool input, null included, yields false, so ConvertBack can use the same expression
    /// as Convert.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => v is bool b && !b;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => v is bool b && !b;
}
/// <summary>Shows a placeholder on tabs outside the live set and collapses it on live tabs.</summary>
public sealed class PlaceholderVisConverter : IValueConverter
{
    /// <summary>
    /// The comparer ignores case, so a tab key of "Home" also counts as live.
    /// </summary>
    static readonly HashSet<string> Live = new(StringComparer.OrdinalIgnoreCase) { "home", "tweaks", "monitor", "journal", "repairs", "fortnite", "cynovel", "toolbox", "affinity", "netbench", "netboost", "bench" };
    /// <summary>
    /// A null value becomes the empty string, which is not in the set, so it shows the placeholder.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => Live.Contains(v?.ToString() ?? "") ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
/// <summary>Evidence tag (Mown/Mext/D/A/RV) → brush from the tokens.</summary>
public sealed class EvidenceBrushConverter : IValueConverter
{
    /// <summary>
    /// The match is case-sensitive, and "C" has no case of its own, so it falls through to Dim like
    /// any unknown tag.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => (v?.ToString()) switch
    {
        "Mown" or "Mext" => Tokens.Brush("Mint"),
        "D" => Tokens.Brush("Cyan"),
        "A" => Tokens.Brush("Dim"),
        "RV" => Tokens.Brush("Warn"),
        _ => Tokens.Brush("Dim"),
    };
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
/// <summary>Evidence tag → display label.</summary>
public sealed class EvidenceLabelConverter : IValueConverter
{
    /// <summary>
    /// Unknown tags pass through unchanged, and null becomes the empty string.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => (v?.ToString()) switch
    {
        "Mown" => "M-OWN",
        "Mext" => "M-EXT",
        "D" => "DOC",
        "C" => "CONS",
        "A" => "ANEC",
        "RV" => "RV",
        var s => s ?? "",
    };
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
/// <summary>
/// Returns Gray when there is no current Application, the key is missing, or the resource is not a
/// Brush.
/// </summary>
internal static class Tokens { public static Brush Brush(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray; }

/// <summary>"on" only when exactly two values are given and their text matches; otherwise "off".</summary>
public sealed class EqMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// The text of each value is compared, so 1 and "1" give "on", and two nulls also give "on"
    /// because Equals(null, null) is true.
    /// </summary>
    public object Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
        => v.Length != 2 || !Equals(v[0]?.ToString(), v[1]?.ToString()) ? "off" : "on";
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
