// Stand-in for DOTween's static entry points and tween manager (DG.Tweening.DOTween, DOVirtual).
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        internal static Ease defaultEaseType = Ease.OutQuad;
        internal static float defaultEaseOvershootOrAmplitude = 1.70158f;
        internal static float defaultEasePeriod;
        internal static bool defaultAutoKill = true;
        internal static bool useSafeMode = true;
        internal static float timeScale = 1f;
        internal static float unscaledTimeScale = 1f;

        private static readonly List<Tween> tweens = new List<Tween>();
        private static readonly List<Tween> updateBuffer = new List<Tween>();

        public static Sequence Sequence()
        {
            var sequence = new Sequence();
            Register(sequence);
            return sequence;
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => Create(getter, setter, (start, p) => start + (endValue - start) * p, duration);

        internal static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => Create(getter, setter, (start, p) => TweenLerp.Vector2(start, endValue, p), duration);

        internal static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
            => Create(getter, setter, (start, p) => TweenLerp.Vector3(start, endValue, p), duration);

        internal static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => Create(getter, setter, (start, p) => TweenLerp.Color(start, endValue, p), duration);

        internal static Tweener To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration)
            => Create(getter, setter, (start, p) => TweenLerp.Quaternion(start, endValue, p), duration);

        /// <summary>Shakes the value around its start by punch, swinging back with a decreasing amplitude,
        /// and ends where it started.</summary>
        public static Tweener Punch(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 direction, float duration, int vibrato = 10, float elasticity = 1f)
        {
            int swings = Math.Max(2, (int)(vibrato * duration));
            float back = Math.Clamp(elasticity, 0f, 1f);
            Tweener tweener = Create(getter, setter, (start, p) =>
            {
                float offset = PunchOffset(p, swings, back);
                return new Vector3(start.x + direction.x * offset, start.y + direction.y * offset, start.z + direction.z * offset);
            }, duration);
            tweener.easeType = Ease.OutQuad;
            return tweener;
        }

        internal static float PunchOffset(float p, int swings, float elasticity)
        {
            if (p <= 0f || p >= 1f) return 0f;
            float phase = p * swings;
            int swing = (int)phase;
            float amplitude = 1f - (float)swing / swings;
            float sign = (swing & 1) == 0 ? 1f : -elasticity;
            return MathF.Sin((phase - swing) * MathF.PI) * amplitude * sign;
        }

        internal static Tweener Create<T>(DOGetter<T> getter, DOSetter<T> setter, Func<T, float, T> evaluate, float duration)
        {
            var tweener = new ValueTweener<T>(getter, setter, evaluate, duration);
            Register(tweener);
            return tweener;
        }

        private static void Register(Tween tween)
        {
            DOTweenClock.EnsureHooked();
            tweens.Add(tween);
        }

        /// <summary>Kills the live tweens whose target or id is targetOrId; returns how many.</summary>
        internal static int Kill(object targetOrId, bool complete = false)
        {
            int count = 0;
            foreach (Tween tween in Matching(targetOrId))
            {
                tween.Kill(complete);
                count++;
            }

            return count;
        }

        public static int KillAll(bool complete = false)
        {
            int count = 0;
            foreach (Tween tween in Matching(null))
            {
                tween.Kill(complete);
                count++;
            }

            tweens.RemoveAll(t => !t.active);
            return count;
        }

        private static List<Tween> Matching(object targetOrId)
        {
            var found = new List<Tween>();
            for (int i = 0; i < tweens.Count; i++)
            {
                Tween tween = tweens[i];
                if (!tween.active || tween.parent != null) continue;
                if (targetOrId == null || Equals(tween.target, targetOrId))
                {
                    found.Add(tween);
                }
            }

            return found;
        }

        /// <summary>Advances every playing tween by one frame: deltaTime for the scaled clock,
        /// unscaledDeltaTime for tweens set to SetUpdate(true). The stand-in's player loop calls it
        /// after LateUpdate; tests and tools may call it by hand.</summary>
        internal static void ManualUpdate(float deltaTime, float unscaledDeltaTime)
        {
            updateBuffer.Clear();
            updateBuffer.AddRange(tweens);
            for (int i = 0; i < updateBuffer.Count; i++)
            {
                Tween tween = updateBuffer[i];
                if (!tween.active || tween.parent != null) continue;
                float delta = tween.isIndependentUpdate ? unscaledDeltaTime * unscaledTimeScale : deltaTime;
                Step(tween, delta * timeScale * tween.timeScale);
            }

            updateBuffer.Clear();
            tweens.RemoveAll(t => !t.active || t.parent != null);
        }

        private static void Step(Tween tween, float delta)
        {
            if (tween.IsTargetGone())
            {
                KillQuietly(tween);
                return;
            }

            if (!CheckLink(tween) || !tween.isPlaying || !tween.active) return;

            if (tween.elapsedDelay < tween.delay)
            {
                tween.elapsedDelay += delta;
                if (tween.elapsedDelay < tween.delay) return;
                delta = tween.elapsedDelay - tween.delay;
                tween.elapsedDelay = tween.delay;
            }

            tween.EnsureStarted();
            if (!tween.active || !tween.isPlaying) return;
            tween.Render(tween.position + delta, true);
            if (tween.active && tween.isComplete)
            {
                tween.isPlaying = false;
                if (tween.autoKill) tween.DoKill();
            }
        }

        /// <summary>Applies SetLink: false when the tween was killed by its GameObject's state.</summary>
        private static bool CheckLink(Tween tween)
        {
            if (ReferenceEquals(tween.linkTarget, null)) return true;
            if (tween.linkTarget == null)
            {
                KillQuietly(tween);
                return false;
            }

            // KillOnDestroy is the check above; KillOnDisable also ends the tween once its object is inactive.
            if (tween.linkBehaviour == LinkBehaviour.KillOnDisable && !tween.linkTarget.activeInHierarchy)
            {
                tween.Kill();
                return false;
            }

            return tween.active;
        }

        internal static void KillQuietly(Tween tween)
        {
            if (tween.parent != null)
            {
                Tween root = tween.parent;
                while (root.parent != null) root = root.parent;
                root.DoKill();
                return;
            }

            tween.DoKill();
        }

        internal static void Invoke(TweenCallback callback, Tween tween)
        {
            if (callback == null) return;
            if (!useSafeMode)
            {
                callback();
                return;
            }

            try
            {
                callback();
            }
            catch (Exception exception)
            {
                DOTweenLog.Exception(exception);
            }
        }

        /// <summary>A getter or setter threw: a destroyed target ends the tween quietly, anything else is
        /// logged as well (DOTween's safe mode).</summary>
        internal static void OnTweenFault(Tween tween, Exception exception)
        {
            if (!useSafeMode) throw exception;
            if (!tween.IsTargetGone()) DOTweenLog.Warning("DOTween: a tween's target threw and the tween was killed: " + exception.Message);
            KillQuietly(tween);
        }

        internal static void Warn(string message) => DOTweenLog.Warning(message);
    }

    /// <summary>Virtual tweens: values and delays with no target.</summary>
    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, x =>
            {
                value = x;
                onVirtualUpdate?.Invoke(x);
            }, to, duration);
        }

        /// <summary>Calls callback after delay seconds (on the unscaled clock unless ignoreTimeScale is false).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Sequence sequence = DOTween.Sequence();
            sequence.AppendInterval(delay);
            sequence.OnStepComplete(callback);
            sequence.SetUpdate(UpdateType.Normal, ignoreTimeScale);
            return sequence;
        }

    }

    /// <summary>Unclamped interpolation on the struct fields (eases such as OutBack go past 1).</summary>
    internal static class TweenLerp
    {
        internal static Vector2 Vector2(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);

        internal static Vector3 Vector3(Vector3 a, Vector3 b, float t)
            => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

        internal static Color Color(Color a, Color b, float t)
            => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        /// <summary>Spherical interpolation along the shorter arc.</summary>
        internal static Quaternion Quaternion(Quaternion a, Quaternion b, float t)
        {
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            float sign = 1f;
            if (dot < 0f)
            {
                dot = -dot;
                sign = -1f;
            }

            float wa, wb;
            if (dot > 0.9995f)
            {
                wa = 1f - t;
                wb = t * sign;
            }
            else
            {
                float angle = MathF.Acos(Math.Min(1f, dot));
                float sin = MathF.Sin(angle);
                wa = MathF.Sin((1f - t) * angle) / sin;
                wb = MathF.Sin(t * angle) / sin * sign;
            }

            float x = a.x * wa + b.x * wb, y = a.y * wa + b.y * wb, z = a.z * wa + b.z * wb, w = a.w * wa + b.w * wb;
            float length = MathF.Sqrt(x * x + y * y + z * z + w * w);
            if (length > 1e-6f)
            {
                x /= length; y /= length; z /= length; w /= length;
            }

            return new Quaternion(x, y, z, w);
        }
    }
}
