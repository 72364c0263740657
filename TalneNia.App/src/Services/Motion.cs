using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalneNia.App.Services
{
    /// <summary>Small motion helpers for the shell. Every caller **respects the system "reduce
    /// animations" setting** (`SystemParameters.ClientAreaAnimation`): with it off, no animation
    /// runs.</summary>
    public static class Motion
    {
        /// <summary>
        /// ClientAreaAnimation off means the user asked for reduced motion.
        /// </summary>
        private static bool Reduced => !SystemParameters.ClientAreaAnimation;

        /// <summary>Fade in from <paramref name="fromY"/> px below. The transform is removed
        /// when the animation finishes, so hit-testing is untouched afterwards.</summary>
        public static void FadeIn(UIElement e, double fromY = 14, int ms = 300)
        {
            // The reduced path still forces full opacity, so the element is never left invisible.
            if (Reduced) { e.Opacity = 1; return; }
            var t = new TranslateTransform(0, fromY);
            e.RenderTransform = t;
            e.Opacity = 0;
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)));
            // The slide runs 40 ms longer than the fade (340 vs 300 by default), so the element is
            // fully opaque before it settles.
            var slide = new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(ms + 40))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            slide.Completed += (_, _) => e.RenderTransform = null;
            t.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        /// <summary>Spring a panel open from its corner (the pill grows out of its button).</summary>
        public static void Pop(UIElement e, bool fromRight)
        {
            // With reduced motion the element keeps its current opacity and transform.
            if (Reduced) return;
            // The origin is the bottom corner on the chosen side, so the scale grows out of that
            // corner.
            e.RenderTransformOrigin = new Point(fromRight ? 1 : 0, 1);
            var t = new ScaleTransform(0.92, 0.92);
            e.RenderTransform = t;
            e.Opacity = 0;
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            // The 180 ms fade ends before the 260 ms grow. BackEase with amplitude 0.6 overshoots
            // slightly past 1 before settling.
            var grow = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 },
            };
            grow.Completed += (_, _) => e.RenderTransform = null;
            t.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        /// <summary>A slow repeating pulse (resize-grip hint).</summary>
        public static void Pulse(UIElement e, double to = 1.12, int ms = 700)
        {
            if (Reduced) return;
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            var t = new ScaleTransform(1, 1);
            e.RenderTransform = t;
            // Scales up to 1.12 over 700 ms and back over 700 ms, a 1.4 s cycle that repeats
            // forever.
            var anim = new DoubleAnimation(1, to, TimeSpan.FromMilliseconds(ms))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase(),
            };
            t.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }
}
