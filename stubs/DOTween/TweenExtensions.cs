// Stand-in for DOTween's settings and control extensions (TweenSettingsExtensions, TweenExtensions).
using System;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        private static bool Editable(Tween t) => t != null && t.active;

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (Editable(t)) t.target = target;
            return t;
        }

        /// <summary>Ties the tween to a GameObject: killed when it is destroyed, and per behaviour when it is
        /// disabled or enabled.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        {
            if (!Editable(t) || t.parent != null || ReferenceEquals(gameObject, null)) return t;
            t.linkTarget = gameObject;
            t.linkBehaviour = behaviour;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (!Editable(t) || t.parent != null || t.startupDone) return t;
            t.loops = loops < 0 ? -1 : (loops == 0 ? 1 : loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (!Editable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            t.easePeriod = DOTween.defaultEasePeriod;
            return t;
        }

        /// <summary>overshoot: the Back overshoot or the Elastic amplitude.</summary>
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (!Editable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = overshoot;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween
        {
            if (!Editable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = amplitude;
            t.easePeriod = period;
            return t;
        }

        /// <summary>true: the tween runs on the unscaled clock (ignores Time.timeScale).</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (Editable(t)) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        /// <summary>
        /// updateType is ignored in this stub. DOTween uses it to run the tween in Update,
        /// LateUpdate or FixedUpdate, or only on manual updates.
        /// </summary>
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween
        {
            if (!Editable(t)) return t;
            t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (!Editable(t) || t.parent != null) return t;
            t.delay = Math.Max(0f, delay);
            return t;
        }
        /// <summary>
        /// This is internal in the stub, so game code can't call it. In DOTween, OnStepComplete is
        /// a public setting like OnComplete.
        /// </summary>
        internal static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { if (Editable(t)) t.onStepComplete = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (Editable(t)) t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (Editable(t)) t.onKill = action; return t; }

        public static Sequence Append(this Sequence s, Tween t) { s?.AppendTween(t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s?.JoinTween(t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s?.InsertTween(atPosition, t); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s?.AppendGap(interval); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s?.InsertCallbackAt(s.duration, callback); return s; }
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { s?.InsertCallbackAt(atPosition, callback); return s; }
    }

    public static class TweenExtensions
    {
        /// <summary>Kills the tween (after completing it when complete is true). Nested tweens are
        /// controlled through their sequence.</summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.parent != null) return;
            if (complete && t.loops >= 0) t.Complete();
            t.DoKill();
        }

        public static void Complete(this Tween t) => Complete(t, false);

        /// <summary>Jumps to the end, firing OnComplete; a sequence's own callbacks fire only
        /// withCallbacks (as DOTween does).</summary>
        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null || !t.active || t.parent != null || t.loops < 0 || t.isComplete) return;
            t.elapsedDelay = t.delay;
            t.Render(t.FullDuration, withCallbacks);
            if (!t.active) return;
            t.isPlaying = false;
            if (t.isComplete && t.autoKill) t.DoKill();
        }

        public static bool IsActive(this Tween t) => t != null && t.active;

        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying;
    }
}
