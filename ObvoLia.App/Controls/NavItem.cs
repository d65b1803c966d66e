using System.Windows;
using System.Windows.Controls;

namespace ObvoLia.App.Controls;

// The rail's own button control: vector icon glyph beside the label,
// trailing count/state badge, optional per-item glow.
public sealed class NavItem : Button
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(System.Windows.Media.Geometry), typeof(NavItem));
    /// <summary>
    /// Rendered by the control's template as the vector glyph beside the label.
    /// </summary>
    public System.Windows.Media.Geometry Icon { get => (System.Windows.Media.Geometry)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(string), typeof(NavItem));
    /// <summary>
    /// Trailing count or state text; null leaves the badge without text.
    /// </summary>
    public string Badge { get => (string)GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }

    public static readonly DependencyProperty GlowProperty =
        DependencyProperty.Register(nameof(Glow), typeof(bool), typeof(NavItem));
    public bool Glow { get => (bool)GetValue(GlowProperty); set => SetValue(GlowProperty, value); }

    // Empty: the page's default tone.
    public static readonly DependencyProperty BadgeKindProperty =
        DependencyProperty.Register(nameof(BadgeKind), typeof(string), typeof(NavItem), new PropertyMetadata(""));
    public string BadgeKind { get => (string)GetValue(BadgeKindProperty); set => SetValue(BadgeKindProperty, value); }

    // The current page's entry: the rail's own "you are here".
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(NavItem));
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
}
