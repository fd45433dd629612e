using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Boo.Controls;

/// <summary>
/// The thin layer that makes the interface feel contiguous instead of cutting: fading and slightly rising when things
/// appear. WPF animations are composite and end applied (FillBehavior.HoldEnd), so each Enter only animates the stark
/// start-to-rest on first paint — zero steady-state cost.
/// </summary>
public static class Motion
{
    static readonly IEasingFunction EaseOut = Freeze(new QuinticEase { EasingMode = EasingMode.EaseOut });
    static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }   // freeze once so they're shared safely

    /// <summary>Fades <paramref name="el"/> in and (unless motion is off) lifts it ~<paramref name="fromY"/> dp on arrival.</summary>
    public static void Enter(UIElement el, double fromY = 8, int ms = 220)
    {
        // Opacity fades in even when motion is reduced, and it finishes sooner than the lift: at
        // the default 220 ms it takes 176 ms.
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms * 0.8)) { EasingFunction = EaseOut });
        if (GhostView.ReduceMotion) return;

        var t = new TranslateTransform();          // its base Y stays 0, so it settles into the frame
        // This replaces whatever RenderTransform the element already had.
        el.RenderTransform = t;
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut });
    }
}

/// <summary>
/// A <see cref="Border"/> that paints its background and its border as filled rounded-rectangle geometries instead of the
/// default border rendering: the ring is the outer rounded rectangle minus the inner one.
/// </summary>
public sealed class SmoothBorder : Border
{
    protected override void OnRender(DrawingContext dc)
    {
        var s = RenderSize; if (s.Width <= 0 || s.Height <= 0) return;
        double t = BorderThickness.Left;                                    // only a uniform thickness is drawn
        // The corner radius is capped at half the shorter side, so a 40×20 box asked for radius 16
        // gets 10.
        double r = Math.Min(CornerRadius.TopLeft, Math.Min(s.Width, s.Height) / 2);
        var outer = new RectangleGeometry(new Rect(s), r, r);

        if (Background is { } bg) dc.DrawGeometry(bg, null, outer);          // fill…

        if (BorderBrush is { } fg && t > 0 && s.Width > 2 * t && s.Height > 2 * t)   // …then the smooth ring
        {
            // The inner corners shrink by the thickness so the ring keeps an even width, clamped
            // at 0 for thick borders.
            double ir = Math.Max(0, r - t);
            var inner = new RectangleGeometry(new Rect(t, t, s.Width - 2 * t, s.Height - 2 * t), ir, ir);
            dc.DrawGeometry(fg, null, new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner));
        }
    }
}
