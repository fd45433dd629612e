/*
 * Shows a ghost face whose visible features and animations follow the Mood dependency property.
 * Changing Mood, loading, or a change in visibility all lead to ApplyMood. ApplyMood picks the
 * face shapes, clears every running animation through StopAll, sets a fixed pose, then starts the
 * animations for that mood. A shared DispatcherTimer drives random blinks: each tick blinks once
 * and schedules the next. Unloading or hiding sets _running to false and stops everything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Boo.Controls;

public partial class GhostView : UserControl
{
    /// <summary>
    /// The change callback reruns ApplyMood on every change, so switching moods rebuilds the face
    /// and the animations at once.
    /// </summary>
    public static readonly DependencyProperty MoodProperty =
        DependencyProperty.Register(nameof(Mood), typeof(GhostMood), typeof(GhostView),
            new PropertyMetadata(GhostMood.Idle, (d, e) => ((GhostView)d).ApplyMood((GhostMood)e.OldValue)));
    /// <summary>
    /// IsStatic has no change callback, so a new value only takes effect at the next ApplyMood (a
    /// mood change, load or visibility change).
    /// </summary>
    public static readonly DependencyProperty IsStaticProperty =
        DependencyProperty.Register(nameof(IsStatic), typeof(bool), typeof(GhostView), new PropertyMetadata(false));

    public GhostMood Mood { get => (GhostMood)GetValue(MoodProperty); set => SetValue(MoodProperty, value); }
    public bool IsStatic { get => (bool)GetValue(IsStaticProperty); set => SetValue(IsStaticProperty, value); }

    /// <summary>
    /// Read fresh on each call: it is true when Windows client-area animation is off or high
    /// contrast is on.
    /// </summary>
    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;

    /// <summary>
    /// The easings are frozen so that these shared static instances can be reused by every
    /// animation without change tracking.
    /// </summary>
    private static readonly IEasingFunction EaseOut = Freeze(new QuinticEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction EaseInOut = Freeze(new SineEase { EasingMode = EasingMode.EaseInOut });
    private static readonly Random Rng = new();
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    /// <summary>
    /// Background priority lets blink ticks wait behind higher-priority dispatcher work.
    /// </summary>
    private readonly DispatcherTimer _blinkTimer = new(DispatcherPriority.Background);
    /// <summary>
    /// True only while the control is loaded and visible; it gates both starting animations and
    /// BlinkOnce.
    /// </summary>
    private bool _running;

    public GhostView()
    {
        InitializeComponent();
        // Each tick blinks and then draws a fresh random interval, so blinks never fall into a
        // fixed rhythm.
        _blinkTimer.Tick += (_, _) => { BlinkOnce(); ScheduleBlink(); };
        Loaded += (_, _) => { _running = true; ApplyMood(Mood); };
        Unloaded += (_, _) => { _running = false; StopAll(); };
        // Recomputed from both IsVisible and IsLoaded, so a loaded but hidden ghost stops
        // animating and resumes when shown again.
        IsVisibleChanged += (_, _) => { _running = IsVisible && IsLoaded; if (_running) ApplyMood(Mood); else StopAll(); };
    }

    /// <summary>
    /// Sleeping and Excited use their own eye shapes, so they neither show these eyes nor blink.
    /// </summary>
    private bool HasOpenEyes(GhostMood m) => m is GhostMood.Idle or GhostMood.Listening or GhostMood.Thinking or GhostMood.Empty;

    private void ApplyMood(GhostMood previous)
    {
        var m = Mood;
        // face
        OpenEyes.Visibility = HasOpenEyes(m) ? Visibility.Visible : Visibility.Hidden;
        SleepEyes.Visibility = m == GhostMood.Sleeping ? Visibility.Visible : Visibility.Hidden;
        HappyEyes.Visibility = m == GhostMood.Excited ? Visibility.Visible : Visibility.Hidden;
        Smile.Visibility = (m == GhostMood.Listening || m == GhostMood.Empty) ? Visibility.Visible : Visibility.Hidden;
        OMouth.Visibility = m == GhostMood.Thinking ? Visibility.Visible : Visibility.Hidden;
        OpenMouth.Visibility = m == GhostMood.Excited ? Visibility.Visible : Visibility.Hidden;
        Z1.Visibility = Z2.Visibility = m == GhostMood.Sleeping ? Visibility.Visible : Visibility.Hidden;
        Silhouette.Opacity = m == GhostMood.Sleeping ? 0.82 : 1.0;

        // StopAll writes base values only for Bob, Squash, ShadowScale, Blink and Z opacity, so
        // the Look, cheek and Sway values set after it are kept.
        StopAll();
        // Empty shifts the gaze 1.8 right and 1.2 down, since positive Y points down in WPF.
        Look.X = m == GhostMood.Empty ? 1.8 : 0;
        Look.Y = m == GhostMood.Empty ? 1.2 : 0;
        CheekL.Opacity = CheekR.Opacity = m == GhostMood.Excited ? 0.75 : 0;
        Sway.Angle = m == GhostMood.Sleeping ? -6 : 0;

        // The static pose above still applies when animation is skipped, so a reduced-motion ghost
        // still shows the right face and tilt.
        if (!_running || ReduceMotion || IsStatic) return;
        // Excited plays its jump once, and Sleeping gets no blink timer.
        switch (m)
        {
            case GhostMood.Idle:
            case GhostMood.Listening:
                ScheduleBlink(); break;
            case GhostMood.Empty:
                Float(3.0, 2.6); ScheduleBlink(); break;
            case GhostMood.Thinking:
                Float(2.0, 2.2); SwayLoop(); LookAround(); ScheduleBlink(); break;
            case GhostMood.Sleeping:
                Breathe(); Snore(); break;
            case GhostMood.Excited:
                Jump(); break;
        }
    }

    private void StopAll()
    {
        _blinkTimer.Stop();
        // Lists every transform property the animations touch; a property animated elsewhere but
        // missing here would keep running after a mood change.
        var props = new (Animatable A, DependencyProperty P)[]
        {
            (Bob, TranslateTransform.YProperty), (Sway, RotateTransform.AngleProperty),
            (Squash, ScaleTransform.ScaleXProperty), (Squash, ScaleTransform.ScaleYProperty),
            (ShadowScale, ScaleTransform.ScaleXProperty), (ShadowScale, ScaleTransform.ScaleYProperty),
            (Look, TranslateTransform.XProperty), (Look, TranslateTransform.YProperty),
            (Blink, ScaleTransform.ScaleYProperty),
            (Z1Move, TranslateTransform.YProperty), (Z2Move, TranslateTransform.YProperty),
        };
        // Passing null removes the animation, so the property falls back to its base value.
        foreach (var (A, P) in props) A.BeginAnimation(P, null);
        Z1.BeginAnimation(UIElement.OpacityProperty, null);
        Z2.BeginAnimation(UIElement.OpacityProperty, null);
        // Restores neutral base values: zero offset, unit scale, and full opacity for the Z
        // letters, which stay hidden outside Sleeping.
        Bob.Y = 0; Squash.ScaleX = Squash.ScaleY = 1; ShadowScale.ScaleX = ShadowScale.ScaleY = 1; Blink.ScaleY = 1; Z1.Opacity = Z2.Opacity = 1;
    }

    // --- reusable loop factory (frozen easings) ---
    private static AnimationTimeline Loop(double from, double to, double seconds, IEasingFunction ease)
    {
        // AutoReverse doubles the cycle: Float(3.0, 2.6) moves 0 to -3 px in 2.6 s and back in
        // another 2.6 s, forever.
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
        Timeline.SetDesiredFrameRate(a, 30);
        return a;
    }

    private void Float(double px, double seconds)
    {
        // The shadow narrows to 0.82 as the ghost rises; both loops share the same duration and
        // easing, so they stay in phase.
        Bob.BeginAnimation(TranslateTransform.YProperty, Loop(0, -px, seconds, EaseInOut));
        ShadowScale.BeginAnimation(ScaleTransform.ScaleXProperty, Loop(1, 0.82, seconds, EaseInOut));
    }

    private void SwayLoop()
    {
        // Tilts to -4° at 1.2 s, to +4° at 3.6 s and back to 0 at 4.8 s, then repeats.
        var k = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        k.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)), EaseInOut));
        k.KeyFrames.Add(new EasingDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6)), EaseInOut));
        k.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.8)), EaseInOut));
        Timeline.SetDesiredFrameRate(k, 30);
        Sway.BeginAnimation(RotateTransform.AngleProperty, k);
    }

    private void LookAround()
    {
        var x = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var y = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        // Adds matching X and Y keyframes at the same time, so the eyes move along one path.
        void K(double t, double vx, double vy)
        {
            x.KeyFrames.Add(new EasingDoubleKeyFrame(vx, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t)), EaseOut));
            y.KeyFrames.Add(new EasingDoubleKeyFrame(vy, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t)), EaseOut));
        }
        // The eyes glance left 2.4 and hold, cross to the right and hold, look up-right, return to
        // centre at 4.5 s, then rest until the 5.2 s cycle repeats.
        K(0.00, 0, 0); K(0.35, -2.4, 0); K(1.40, -2.4, 0);
        K(1.75, 2.4, 0); K(2.80, 2.4, 0); K(3.15, 0.6, -2.2); K(4.20, 0.6, -2.2);
        K(4.50, 0, 0); K(5.20, 0, 0);
        Look.BeginAnimation(TranslateTransform.XProperty, x);
        Look.BeginAnimation(TranslateTransform.YProperty, y);
    }

    private void Breathe()
    {
        // Height shrinks 2.5% while width grows 1.5% over the same 2.4 s, which reads as
        // breathing.
        Squash.BeginAnimation(ScaleTransform.ScaleYProperty, Loop(1.0, 0.975, 2.4, EaseInOut));
        Squash.BeginAnimation(ScaleTransform.ScaleXProperty, Loop(1.0, 1.015, 2.4, EaseInOut));
    }

    /// <summary>
    /// The second Z starts 0.8 s later, so the two letters rise staggered.
    /// </summary>
    private void Snore() { AnimateSleepZ(Z1, Z1Move, 0.0); AnimateSleepZ(Z2, Z2Move, 0.8); }

    private void Jump()
    {
        // a is the peak of the jump, b the landing and c the point where it settles.
        var a = TimeSpan.FromMilliseconds(170); var b = TimeSpan.FromMilliseconds(380); var c = TimeSpan.FromMilliseconds(560);
        // There is no repeat, so each track plays once and holds its last value, which matches the
        // neutral pose.
        var by = new DoubleAnimationUsingKeyFrames();
        by.KeyFrames.Add(new EasingDoubleKeyFrame(-11, KeyTime.FromTimeSpan(a), EaseOut));
        by.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(b), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        Bob.BeginAnimation(TranslateTransform.YProperty, by);
        // Stretches to 1.06 while rising, returns to 1.0 at 340 ms, squashes to 0.90 at 420 ms and
        // settles by 560 ms.
        var sy = new DoubleAnimationUsingKeyFrames();
        sy.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(a), EaseOut));
        sy.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(b - TimeSpan.FromMilliseconds(40))));
        sy.KeyFrames.Add(new EasingDoubleKeyFrame(0.90, KeyTime.FromTimeSpan(b + TimeSpan.FromMilliseconds(40)), EaseOut));
        sy.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(c), EaseOut));
        Squash.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
        // Width mirrors the height: narrower while stretched, wider while squashed.
        var sx = new DoubleAnimationUsingKeyFrames();
        sx.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(a), EaseOut));
        sx.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(b - TimeSpan.FromMilliseconds(40))));
        sx.KeyFrames.Add(new EasingDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(b + TimeSpan.FromMilliseconds(40)), EaseOut));
        sx.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(c), EaseOut));
        Squash.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
        // The shadow shrinks to 0.6 at the peak, overshoots to 1.1 at landing and then settles.
        var ss = new DoubleAnimationUsingKeyFrames();
        ss.KeyFrames.Add(new EasingDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(a), EaseOut));
        ss.KeyFrames.Add(new EasingDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(b)));
        ss.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(c), EaseOut));
        ShadowScale.BeginAnimation(ScaleTransform.ScaleXProperty, ss);
    }

    internal static void AnimateSleepZ(UIElement el, TranslateTransform t, double delay)
    {
        // rising Z: float up and fade, looped
        var o = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(delay) };
        // The letter fades in by 0.6 s and out by 2.4 s, while y drifts from 2 to -4 over the same
        // 2.4 s, so the rise and the fade share one cycle; the delay applies only before the first
        // cycle.
        o.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        o.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6))));
        o.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.4))));
        var y = new DoubleAnimation(2, -4, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = o.BeginTime };
        Timeline.SetDesiredFrameRate(o, 30); Timeline.SetDesiredFrameRate(y, 30);
        el.BeginAnimation(UIElement.OpacityProperty, o);
        t.BeginAnimation(TranslateTransform.YProperty, y);
    }

    // --- blink ---
    private void ScheduleBlink() { _blinkTimer.Interval = TimeSpan.FromMilliseconds(Rng.Next(3200, 6500)); _blinkTimer.Start(); }

    private void BlinkOnce()
    {
        // Stopping here means only the Tick handler's ScheduleBlink restarts the timer.
        _blinkTimer.Stop();
        if (!_running || !HasOpenEyes(Mood)) return;
        var k = new DoubleAnimationUsingKeyFrames();
        // The eyes pinch to 0.08 height at 70 ms and reopen by 170 ms.
        k.KeyFrames.Add(new EasingDoubleKeyFrame(0.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70)), EaseOut));
        k.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(170)), EaseOut));
        Blink.BeginAnimation(ScaleTransform.ScaleYProperty, k);
        // Parsed as (Mood is Idle or Listening) && roll; Next(3) returns 0, 1 or 2, so a bob
        // follows about one blink in three.
        if (Mood is GhostMood.Idle or GhostMood.Listening && Rng.Next(3) == 0)
        {
            // Idle and Listening start no Float, so this single 3 px bob (2.4 s with its reverse)
            // does not override a running loop.
            var bob = new DoubleAnimation(0, -3, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, EasingFunction = EaseInOut };
            Timeline.SetDesiredFrameRate(bob, 30);
            Bob.BeginAnimation(TranslateTransform.YProperty, bob);
        }
    }
}
