/*
 * Draws the brand mark from geometries in Brand.xaml and animates it according to State. The
 * constructor builds a fixed tree: two halves with their own translate transforms, a flash copy of
 * the whole mark, and two dashed flow lines on a canvas clipped to the outline, all inside a group
 * that can shake. Every State change, visibility change or Replay call goes through Apply. Apply
 * clears all animations and offsets with Reset, sets up the dashed lines with ShowLine, and starts
 * the state's keyframe animations built by Frames and At. Dash lengths are given as percentages of
 * FlowLength. A boolean-negating value converter sits alongside.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TelvaLor.Ui
{
    /// <summary>
    /// The brand mark: two halves, a flowing line and an accent flash. Geometry
    /// and colours live in Brand.xaml.
    ///
    /// Every state is a signal: a sweeping line is work in progress, the flash is
    /// a finish, red is a block, faded and split halves are offline.
    /// </summary>
    public sealed class TorvavoMark : Viewbox
    {
        private const double FlowLength = 545.08;
        private const double LineWidth = 12;
        private const double StreamWidth = 9;

        /// <summary>
        /// The callback runs only when the value actually changes, so assigning the current state
        /// again neither resets _oncePlayed nor restarts anything; Replay does that.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            "State", typeof(TorvavoMarkState), typeof(TorvavoMark),
            new PropertyMetadata(TorvavoMarkState.Static, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) {
                ((TorvavoMark)d).Apply(stateChanged: true); }));

        /// <summary>Fill of the two halves. Null uses the brand's ink.</summary>
        public static readonly DependencyProperty InkProperty = DependencyProperty.Register(
            "Ink", typeof(Brush), typeof(TorvavoMark),
            new PropertyMetadata((Brush)null, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) {
                ((TorvavoMark)d).SyncInk(); }));

        public TorvavoMarkState State
        {
            get { return (TorvavoMarkState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        public Brush Ink
        {
            get { return (Brush)GetValue(InkProperty); }
            set { SetValue(InkProperty, value); }
        }

        /// <summary>
        /// The dictionary is loaded once and shared by every mark.
        /// </summary>
        private static readonly ResourceDictionary Brand = LoadBrand();

        private static ResourceDictionary LoadBrand()
        {
            ResourceDictionary dict = (ResourceDictionary)Application.LoadComponent(
                new Uri("/TelvaLorUI;component/Brand.xaml", UriKind.Relative));
            // Freezing the brushes and geometries lets all instances share them read-only and use
            // them off the creating thread.
            foreach (object value in dict.Values)
            {
                Freezable frozen = value as Freezable;
                if (frozen != null && frozen.CanFreeze) frozen.Freeze();
            }
            return dict;
        }

        private readonly Canvas _group;
        private readonly Path _top, _bottom, _flash, _line, _lineWarn;
        private readonly TranslateTransform _topMove = new TranslateTransform();
        private readonly TranslateTransform _bottomMove = new TranslateTransform();
        private readonly TranslateTransform _shake = new TranslateTransform();
        /// <summary>
        /// Set once a one-time state has started while visible, and cleared only on a state change,
        /// so Intro, Done and Blocked do not replay on every visibility toggle.
        /// </summary>
        private bool _oncePlayed;

        private static readonly KeySpline Glide = Frozen(new KeySpline(0.6, 0, 0.4, 1));
        private static readonly KeySpline EaseOut = Frozen(new KeySpline(0, 0, 0.58, 1));

        /// <summary>
        /// WPF dash arrays and offsets are multiples of StrokeThickness, so a percentage of
        /// FlowLength is scaled to an absolute length and divided by the thickness. Example:
        /// Dash(10, 12) = 10 × 545.08 / 100 / 12 ≈ 4.54, a dash about 54.5 long on a 12-wide
        /// stroke.
        /// </summary>
        private static double Dash(double units, double thickness) { return units * FlowLength / 100 / thickness; }

        public TorvavoMark()
        {
            // Forced left-to-right so a right-to-left parent does not mirror the mark.
            FlowDirection = FlowDirection.LeftToRight;
            Stretch = Stretch.Uniform;

            Brush accent = (Brush)Brand["TorvavoAccent"];
            _top = new Path { Data = (Geometry)Brand["TorvavoMarkTop"], RenderTransform = _topMove };
            _bottom = new Path { Data = (Geometry)Brand["TorvavoMarkBottom"], RenderTransform = _bottomMove };
            _flash = new Path { Data = (Geometry)Brand["TorvavoMark"], Fill = accent, Opacity = 0 };
            _line = NewLine(accent);
            _lineWarn = NewLine((Brush)Brand["TorvavoWarn"]);

            // One canvas the lines are clipped to, so the flowing line stays
            // inside the mark's outline.
            Canvas inner = new Canvas
            {
                Width = 256, Height = 256,
                Clip = (Geometry)Brand["TorvavoMarkOutline"],
            };
            inner.Children.Add(_line);
            inner.Children.Add(_lineWarn);

            // The transparent background makes the whole 256×256 square hit-testable, not just the
            // painted shapes.
            _group = new Canvas { Width = 256, Height = 256, Background = Brushes.Transparent };
            _group.RenderTransform = _shake;
            _group.Children.Add(_top);
            _group.Children.Add(_bottom);
            _group.Children.Add(_flash);
            _group.Children.Add(inner);
            Child = _group;
            SyncInk();

            // Showing or hiding re-applies the state without counting as a change, so looping
            // states stop while hidden and restart when shown.
            IsVisibleChanged += delegate { Apply(false); };
            Apply(false);
        }

        private static Path NewLine(Brush stroke)
        {
            return new Path
            {
                Data = (Geometry)Brand["TorvavoMarkFlow"],
                Stroke = stroke,
                StrokeThickness = LineWidth,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeDashCap = PenLineCap.Round,
                Visibility = Visibility.Collapsed,
            };
        }

        private void SyncInk()
        {
            Brush orb = Ink ?? (Brush)Brand["TorvavoInk"];
            _top.Fill = orb;
            _bottom.Fill = orb;
        }

        /// <summary>Restart a one-time animation (e.g. play the finish again).</summary>
        public void Replay() { Apply(true); }

        private void Apply(bool stateChanged)
        {
            if (stateChanged) _oncePlayed = false;
            Reset();

            TorvavoMarkState state = State;
            bool once = state == TorvavoMarkState.Intro || state == TorvavoMarkState.Done || state == TorvavoMarkState.Blocked;
            // Animation also needs the system's client-area animation setting; with it off, every
            // state shows its static form.
            bool animate = IsVisible && SystemParameters.ClientAreaAnimation && !(once && _oncePlayed);
            // _oncePlayed is set only while visible, so a one-time state set on a hidden mark
            // still plays the first time the mark is shown.
            if (once && IsVisible) _oncePlayed = true;

            switch (state)
            {
                case TorvavoMarkState.Intro:
                    if (animate) Intro();
                    break;

                case TorvavoMarkState.Listening:
                    if (animate) Listening();
                    break;

                case TorvavoMarkState.Thinking:
                    // Static Thinking parks the dash at -45 units; animated, it starts at 10,
                    // where the Thinking loop begins.
                    ShowLine(_line, LineWidth, 10, 110, animate ? 10 : -45);
                    if (animate) Thinking();
                    break;

                case TorvavoMarkState.Streaming:
                    // Dash 4 plus gap 8 make a 12-unit period, and Streaming shifts the offset by
                    // exactly -12 per cycle, so the loop shows no jump.
                    ShowLine(_line, StreamWidth, 4, 8, 0);
                    if (animate) Streaming();
                    break;

                case TorvavoMarkState.Done:
                    // Done without animation draws no line and no flash, only the plain halves.
                    if (animate) { ShowLine(_line, LineWidth, 10, 110, 10); Done(); }
                    break;

                case TorvavoMarkState.Blocked:
                    // The accent line hands over to the warning line.
                    ShowLine(_lineWarn, LineWidth, 10, 110, -45);
                    if (animate) { ShowLine(_line, LineWidth, 10, 110, 10); Blocked(); }
                    else _lineWarn.Opacity = 0;
                    break;

                case TorvavoMarkState.Offline:
                    // Offline fades the halves to 45% and pulls them 7 and 6 units apart in
                    // opposite directions.
                    _top.Opacity = _bottom.Opacity = 0.45;
                    _topMove.X = -7; _topMove.Y = -6;
                    _bottomMove.X = 7; _bottomMove.Y = 6;
                    break;
            }
        }

        private void Reset()
        {
            foreach (TranslateTransform t in new[] { _topMove, _bottomMove, _shake })
            {
                // Passing null removes the animation, so the local value set just below takes
                // effect; while an animation holds a property, the local value is hidden.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.BeginAnimation(TranslateTransform.YProperty, null);
                t.X = t.Y = 0;
            }
            foreach (Path p in new[] { _top, _bottom, _flash, _line, _lineWarn })
            {
                p.BeginAnimation(OpacityProperty, null);
                p.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
            }
            _top.Opacity = _bottom.Opacity = 1;
            _flash.Opacity = 0;
            _line.Opacity = _lineWarn.Opacity = 1;
            _line.Visibility = _lineWarn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Dash, gap and offset are percentages of FlowLength converted for the given thickness;
        /// the line stays visible until Reset collapses it on the next Apply.
        /// </summary>
        private static void ShowLine(Path line, double thickness, double dash, double gap, double offset)
        {
            line.StrokeThickness = thickness;
            line.StrokeDashArray = new DoubleCollection { Dash(dash, thickness), Dash(gap, thickness) };
            line.StrokeDashOffset = Dash(offset, thickness);
            line.Visibility = Visibility.Visible;
        }

        private static KeySpline Frozen(KeySpline spline) { spline.Freeze(); return spline; }

        private static DoubleAnimationUsingKeyFrames Frames(double seconds, bool forever, params DoubleKeyFrame[] frames)
        {
            DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(seconds),
            };
            if (forever) a.RepeatBehavior = RepeatBehavior.Forever;
            foreach (DoubleKeyFrame f in frames) a.KeyFrames.Add(f);
            return a;
        }

        private static DoubleKeyFrame At(double percent, double value)
        {
            // KeyTime.FromPercent expects a 0 to 1 fraction, so the percent is divided by 100.
            return new LinearDoubleKeyFrame(value, KeyTime.FromPercent(percent / 100.0));
        }

        private static DoubleKeyFrame At(double percent, double value, KeySpline spline)
        {
            return new SplineDoubleKeyFrame(value, KeyTime.FromPercent(percent / 100.0), spline);
        }

        /// <summary>The line glides along the mark, over and over.</summary>
        private void Thinking()
        {
            // Each 1.7 s cycle moves the offset from 10 to -100 units along the Glide curve, then
            // jumps back and repeats.
            _line.BeginAnimation(Shape.StrokeDashOffsetProperty, Frames(1.7, true,
                At(0, Dash(10, LineWidth)),
                At(100, Dash(-100, LineWidth), Glide)));
        }

        private void Streaming()
        {
            _line.BeginAnimation(Shape.StrokeDashOffsetProperty, Frames(0.55, true,
                At(0, 0),
                At(100, Dash(-12, StreamWidth))));
        }

        private void Done()
        {
            // The line makes one Thinking-style glide in the first half, 1.3 s, and then holds.
            // The flash rises between 48% and 60% (about 1.25 s to 1.56 s), holds to about 1.92 s
            // and is gone by 2.34 s, so it lights only after the glide has ended.
            _line.BeginAnimation(Shape.StrokeDashOffsetProperty, Frames(2.6, false,
                At(0, Dash(10, LineWidth)),
                At(50, Dash(-100, LineWidth), Glide),
                At(100, Dash(-100, LineWidth))));
            // The flash (the whole mark in accent) is the finish.
            _flash.BeginAnimation(OpacityProperty, Frames(2.6, false,
                At(0, 0), At(48, 0), At(60, 1), At(74, 1), At(90, 0), At(100, 0)));
        }

        /// <summary>The line sweeps in and stops; the warning line takes over from it
        /// while the mark shakes.</summary>
        private void Blocked()
        {
            // One sweep timeline drives both lines, so the warning line appears exactly where the
            // accent line stopped.
            DoubleAnimationUsingKeyFrames sweep = Frames(3.2, false,
                At(0, Dash(10, LineWidth)),
                At(24, Dash(-45, LineWidth), EaseOut),
                At(100, Dash(-45, LineWidth)));
            _line.BeginAnimation(Shape.StrokeDashOffsetProperty, sweep);
            _lineWarn.BeginAnimation(Shape.StrokeDashOffsetProperty, sweep);

            // Between 24% and 30% of 3.2 s, about 0.77 s to 0.96 s, the accent line fades out,
            // right after its sweep stops at 24%.
            _line.BeginAnimation(OpacityProperty, Frames(3.2, false,
                At(0, 1), At(24, 1), At(30, 0), At(100, 0)));
            // The warning line fades in as the accent line fades out, and fades again after 88%,
            // about 2.82 s. The shake below starts at 25%, 0.8 s, and is at rest by 45%, 1.44 s.
            _lineWarn.BeginAnimation(OpacityProperty, Frames(3.2, false,
                At(0, 0), At(24, 0), At(30, 1), At(88, 1), At(100, 0)));

            // One quick wag that decays to rest.
            _shake.BeginAnimation(TranslateTransform.XProperty, Frames(3.2, false,
                At(0, 0), At(25, 0), At(29, -5), At(33, 5), At(37, -3), At(41, 2), At(45, 0), At(100, 0)));
        }

        private void Intro()
        {
            BackEase settle = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
            // Staggered: a glide and settle, the lower half trailing by a beat. The
            // wait is part of the keyframe chain, not a begin time, so replaying the
            // intro after it has finished still waits.
            void Slide(Path half, TranslateTransform move, double fromX, double fromY, double delay)
            {
                // The delay becomes a leading hold inside the timeline. Example for the lower
                // half: delay 0.08 gives 0.83 s in total and wait = 0.08 / 0.83 × 100 ≈ 9.6%, so
                // it holds its start offset for 0.08 s and then slides for 0.75 s; for the top
                // half the wait is 0.
                double wait = delay / (delay + 0.75) * 100.0;
                DoubleAnimationUsingKeyFrames In(double from, double to, IEasingFunction ease)
                {
                    // FromPercent(1) is the end of the timeline, so the eased slide fills
                    // everything after the hold.
                    return Frames(delay + 0.75, false,
                        At(0, from), At(wait, from),
                        new EasingDoubleKeyFrame(to, KeyTime.FromPercent(1), ease));
                }
                move.BeginAnimation(TranslateTransform.XProperty, In(fromX, 0, settle));
                move.BeginAnimation(TranslateTransform.YProperty, In(fromY, 0, settle));
                // The halves fade in linearly while moving; BackEase with amplitude 0.5 lets them
                // overshoot slightly before settling at 0.
                half.BeginAnimation(OpacityProperty, In(0, 1, null));
            }
            Slide(_top, _topMove, -46, -30, 0.00);
            Slide(_bottom, _bottomMove, 46, 30, 0.08);
        }

        /// <summary>Waiting for input: the two halves draw in-and-out like breathing.</summary>
        private void Listening()
        {
            DoubleAnimation Breathe(double to)
            {
                // Each axis goes from 0 to the given offset in 1.3 s and back, a 2.6 s breath; the
                // halves move along opposite diagonals, up to 4 units each.
                DoubleAnimation a = new DoubleAnimation(0, to, TimeSpan.FromSeconds(1.3));
                a.AutoReverse = true;
                a.RepeatBehavior = RepeatBehavior.Forever;
                a.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
                return a;
            }
            _topMove.BeginAnimation(TranslateTransform.XProperty, Breathe(-4));
            _topMove.BeginAnimation(TranslateTransform.YProperty, Breathe(-4));
            _bottomMove.BeginAnimation(TranslateTransform.XProperty, Breathe(4));
            _bottomMove.BeginAnimation(TranslateTransform.YProperty, Breathe(4));
        }
    }

    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not true, including null or a non-bool, converts to true.
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack applies the same negation.
            return !(value is bool && (bool)value);
        }
    }
}
