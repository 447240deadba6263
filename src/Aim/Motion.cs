/*
 * Runs keyed spring animations and simple WPF effects. Each spring is a per-frame handler on
 * CompositionTarget.Rendering, stored by key in a static dictionary, so that starting a spring on
 * a key first unhooks the one already running there. Pop, Pressable and Rise build their keys from
 * a kind plus the element's identity hash, and Pop and Pressable animate a ScaleTransform obtained
 * through Scalable. When the ReduceMotion setting is on, Spring jumps straight to its end value
 * and DrawTick does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Aim
{
    /// <summary>Springs, fades and the small touches: pops, ticks, presses and rises.</summary>
    internal static class Motion
    {
        /// <summary>
        /// Maps each key to its frame handler while that spring runs; Stop removes the entry, and a
        /// spring that settles calls Stop on itself.
        /// </summary>
        static readonly Dictionary<string, EventHandler> springs = new Dictionary<string, EventHandler>();

        /// <summary>Replaces springs and celebrations with simple fades.</summary>
        public static bool Reduced { get { return Store.Data.ReduceMotion; } }

        public static void Fade(UIElement e, double from, double to, int ms)
        {
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)));
        }

        /// <summary>A damped spring from one value to another, about `response` seconds long:
        /// damping 1 settles without overshoot, lower values bounce. A new spring on the same
        /// key replaces the running one.</summary>
        public static void Spring(string key, double from, double to, double response, double damping, Action<double> set, Action done = null)
        {
            Stop(key);
            if (Reduced)
            {
                set(to);
                if (done != null) done();
                return;
            }
            // With omega = 2π/response, stiffness is omega² and friction is 2·damping·omega, so
            // damping 1 is critical; for response 0.35, omega ≈ 17.95 and stiffness ≈ 322.
            double stiffness = Math.Pow(2 * Math.PI / response, 2), friction = 4 * Math.PI * damping / response;
            // Settling threshold is 0.1% of the distance, with a floor of 0.00001; from 0.7 to 1,
            // rest is 0.0003, and speed must drop below 0.003.
            double x = from, v = 0, rest = Math.Max(Math.Abs(to - from), 0.01) * 0.001, last = 0;
            Stopwatch clock = Stopwatch.StartNew();
            EventHandler frame = null;
            frame = (s, e) =>
            {
                double now = clock.Elapsed.TotalSeconds;
                // Small fixed steps keep stiff springs stable on slow frames.
                for (double left = Math.Min(now - last, 0.05); left > 0; left -= 0.002)
                {
                    // Semi-implicit Euler: velocity is updated first and the new velocity moves
                    // the position. Elapsed time is capped at 0.05 s, so a stalled frame runs at
                    // most 25 steps.
                    double h = Math.Min(left, 0.002);
                    v += (-stiffness * (x - to) - friction * v) * h;
                    x += v * h;
                }
                last = now;
                if (Math.Abs(x - to) > rest || Math.Abs(v) > rest * 10)
                {
                    set(x);
                    return;
                }
                // Stopping comes before done, so a spring that done starts on the same key is not
                // removed.
                Stop(key);
                set(to);
                if (done != null) done();
            };
            springs[key] = frame;
            CompositionTarget.Rendering += frame;
            set(from);
        }

        /// <summary>Ends the spring on this key where it is.</summary>
        public static void Stop(string key)
        {
            EventHandler frame;
            if (!springs.TryGetValue(key, out frame)) return;
            CompositionTarget.Rendering -= frame;
            springs.Remove(key);
        }

        static string Key(string kind, object e)
        {
            return kind + RuntimeHelpers.GetHashCode(e);
        }

        /// <summary>The element's own ScaleTransform, made once.</summary>
        public static ScaleTransform Scalable(FrameworkElement e)
        {
            ScaleTransform scale = e.RenderTransform as ScaleTransform;
            // A frozen transform cannot be changed, so it is replaced, as is any transform of
            // another type.
            if (scale == null || scale.IsFrozen)
            {
                scale = new ScaleTransform(1, 1);
                e.RenderTransform = scale;
            }
            return scale;
        }

        public static void Pop(FrameworkElement e)
        {
            ScaleTransform scale = Scalable(e);
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            Spring(Key("pop", e), 0.7, 1, 0.35, 0.5, v => { scale.ScaleX = v; scale.ScaleY = v; });
        }

        // Draws the stroke in from its start.
        public static void DrawTick(Shape tick)
        {
            if (Reduced) return;
            // Dash lengths are in multiples of stroke thickness, so the dash always spans 16
            // units; thickness 2 gives 8. An offset of one dash hides the stroke, and animating it
            // to 0 reveals it.
            double length = 16 / tick.StrokeThickness;
            tick.StrokeDashArray = new DoubleCollection { length, length };
            tick.StrokeDashOffset = length;
            tick.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(length, 0, TimeSpan.FromMilliseconds(320))
            {
                BeginTime = TimeSpan.FromMilliseconds(80), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        // Shrinks a little while pressed.
        public static void Pressable(Button b)
        {
            ScaleTransform scale = Scalable(b);
            b.RenderTransformOrigin = new Point(0.5, 0.5);
            // Starts from the current scale, so releasing mid-press reverses smoothly.
            Action<double> to = size => Spring(Key("press", b), scale.ScaleX, size, 0.2, 1, v => { scale.ScaleX = v; scale.ScaleY = v; });
            b.PreviewMouseLeftButtonDown += (s, e) => to(0.96);
            // Losing capture covers both a release and a press cancelled elsewhere.
            b.LostMouseCapture += (s, e) => to(1);
        }

        // Fades in while moving up a little.
        public static void Rise(FrameworkElement e)
        {
            TranslateTransform move = new TranslateTransform();
            // Rise sets a fresh TranslateTransform, replacing any transform the element had.
            e.RenderTransform = move;
            Fade(e, 0, 1, 200);
            Spring(Key("rise", e), 10, 0, 0.4, 0.9, v => move.Y = v);
        }
    }
}
