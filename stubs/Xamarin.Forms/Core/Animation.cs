// Stand-in for Xamarin.Forms: animations (Animation, AnimationExtensions, ViewExtensions, Easing). There is no renderer:
// every animation runs straight to its final value and completes at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface IAnimatable
    {
        void BatchBegin();
        void BatchCommit();
    }

    public partial class VisualElement : IAnimatable { }

    public class Easing
    {
        readonly Func<double, double> func;
        public Easing(Func<double, double> easingFunc) { func = easingFunc ?? throw new ArgumentNullException(nameof(easingFunc)); }
        public double Ease(double v) => func(v);
        public static implicit operator Easing(Func<double, double> func) => new Easing(func);

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing BounceOut = new Easing(p =>
        {
            if (p < 1 / 2.75f) return 7.5625f * p * p;
            if (p < 2 / 2.75f) { p -= 1.5f / 2.75f; return 7.5625f * p * p + .75f; }
            if (p < 2.5f / 2.75f) { p -= 2.25f / 2.75f; return 7.5625f * p * p + .9375f; }
            p -= 2.625f / 2.75f; return 7.5625f * p * p + .984375f;
        });
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
    }

    public class Animation : IEnumerable
    {
        readonly List<(double begin, double finish, Animation animation)> children = new List<(double, double, Animation)>();
        readonly Action<double> step;
        readonly double start, end;
        readonly Easing easing;
        public Action Finished { get; set; }

        public Animation() { start = 0; end = 1; easing = Easing.Linear; }
        public Animation(Action<double> callback, double start = 0.0f, double end = 1.0f, Easing easing = null, Action finished = null)
        {
            step = callback; this.start = start; this.end = end; this.easing = easing ?? Easing.Linear; Finished = finished;
        }

        public void Add(double beginAt, double finishAt, Animation animation)
        {
            if (beginAt < 0 || beginAt > 1) throw new ArgumentOutOfRangeException(nameof(beginAt));
            if (finishAt < 0 || finishAt > 1) throw new ArgumentOutOfRangeException(nameof(finishAt));
            if (finishAt <= beginAt) throw new ArgumentException("finishAt must be greater than beginAt");
            children.Add((beginAt, finishAt, animation));
        }

        public Animation Insert(double beginAt, double finishAt, Animation animation) { Add(beginAt, finishAt, animation); return this; }

        public IEnumerator GetEnumerator() => children.Select(c => c.animation).GetEnumerator();

        internal void RunToEnd()
        {
            step?.Invoke(end);
            foreach (var c in children) c.animation.RunToEnd();
            Finished?.Invoke();
        }

        public void Commit(IAnimatable owner, string name, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => owner.Animate(name, this, rate, length, easing, finished, repeat);
    }

    public static class AnimationExtensions
    {
        /// <summary>
        /// The repeat callback is never called in this stub, so nothing runs twice; Xamarin.Forms
        /// runs the animation again each time repeat returns true.
        /// </summary>
        public static void Animate(this IAnimatable self, string name, Animation animation, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
        {
            animation.RunToEnd();
            finished?.Invoke(1.0, false);
        }

        public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
        {
            callback?.Invoke(end);
            finished?.Invoke(end, false);
        }

        public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => self.Animate(name, callback, 0, 1, rate, length, easing, finished, repeat);

        /// <summary>
        /// The transform gets only 1.0 here and the easing is ignored; Xamarin.Forms passes each
        /// eased step of the animation through the transform.
        /// </summary>
        public static void Animate<T>(this IAnimatable self, string name, Func<double, T> transform, Action<T> callback, uint rate = 16, uint length = 250, Easing easing = null, Action<T, bool> finished = null, Func<bool> repeat = null)
        {
            var v = transform(1.0);
            callback?.Invoke(v);
            finished?.Invoke(v, false);
        }

    }

    public static class ViewExtensions
    {
        static readonly Task<bool> Done = Task.FromResult(false);

        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) { view.Opacity = opacity; return Done; }
        public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null) { view.Rotation += drotation; return Done; }
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.Scale = scale; return Done; }
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null) { view.TranslationX = x; view.TranslationY = y; return Done; }
    }
}
