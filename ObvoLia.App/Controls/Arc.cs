/*
 * Draws a circular progress ring whose filled part glides toward Fraction instead of jumping.
 * Setting Fraction starts a 0.9-second eased animation on the private Shown property. Shown is
 * marked AffectsRender, so each animated change redraws, and OnRender draws from Shown rather than
 * Fraction. Colors are looked up as resources by key, with built-in fallbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObvoLia.App.Controls;

public sealed class Arc : FrameworkElement
{
    /// <summary>
    /// Changing Fraction never redraws directly: its callback hands the new value to Glide, which
    /// animates Shown.
    /// </summary>
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata((double)0, (d, e) => ((Arc)d).Glide((double)e.NewValue)));

    /// <summary>
    /// Private animation target that holds the value actually drawn; it is not clamped here, and
    /// OnRender clamps it to 0..1.
    /// </summary>
    static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register("Shown", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(string), typeof(Arc),
            new FrameworkPropertyMetadata("mint", FrameworkPropertyMetadataOptions.AffectsRender));
    public string Tone { get => (string)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }

    public static readonly DependencyProperty ShowTrackProperty =
        DependencyProperty.Register(nameof(ShowTrack), typeof(bool), typeof(Arc),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public bool ShowTrack { get => (bool)GetValue(ShowTrackProperty); set => SetValue(ShowTrackProperty, value); }

    void Glide(double to)
    {
        // With no From value, the animation starts at Shown's current animated value, so a new
        // Fraction set mid-glide continues smoothly.
        BeginAnimation(ShownProperty, new DoubleAnimation(to, TimeSpan.FromSeconds(0.9))
        {
            EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut },
        });
    }

    /// <summary>
    /// Falls back when the key is missing or when the resource is not a Color, such as a brush.
    /// </summary>
    Color Tok(string k, Color fallback) =>
        TryFindResource(k) is Color c ? c : fallback;

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w < 10 || h < 10) return;
        var c = new Point(w / 2, h / 2);
        // Insets the radius by half the stroke, plus one pixel, so the stroke stays inside the
        // bounds; for example, 100x80 with Thickness 10 gives r = 40 - 5 - 1 = 34.
        var r = Math.Min(w, h) / 2 - Thickness / 2 - 1;
        if (ShowTrack)
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Tok("TrackColor", Color.FromRgb(52, 32, 44))), Thickness),
                c, r, r);

        var f = Math.Clamp((double)GetValue(ShownProperty), 0, 1);
        // A near-empty value draws nothing beyond the optional track.
        if (f <= 0.001) return;
        var pen = new Pen(Tone == "red"
            ? new LinearGradientBrush(Tok("RedColor", Colors.IndianRed), Tok("RedDeepColor", Colors.DarkRed), 45)
            : new LinearGradientBrush(Tok("MintColor", Color.FromRgb(72, 223, 160)), Tok("MintDeepColor", Color.FromRgb(22, 129, 86)), 45),
            Thickness)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        // Near-full draws a whole ellipse, because an ArcTo whose start and end points coincide
        // would draw nothing.
        if (f >= 0.999)
        {
            dc.DrawEllipse(null, pen, c, r, r);
            return;
        }

        var p0 = new Point(c.X, c.Y - r);
        var deg = f * 360.0;
        // Shifts by 90 degrees so the arc starts at 12 o'clock; for example, f = 0.25 gives deg
        // 90, a = 0 and p1 = (c.X + r, c.Y), a clockwise quarter ending at 3 o'clock.
        var a = (deg - 90) * Math.PI / 180;
        var p1 = new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(p0, false, false);
            // Sets the large-arc flag past 180 degrees; otherwise ArcTo would take the shorter way
            // to p1.
            ctx.ArcTo(p1, new Size(r, r), 0, deg > 180, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
