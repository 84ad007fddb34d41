// Stand-in for DOTween's Tween, Tweener and Sequence (DG.Tweening): the timeline every tween and sequence runs on.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>A tween or sequence. Positions are seconds since the start of the first loop (the delay
    /// is counted apart). Tweens play on their own; the clock advances them once per frame.</summary>
    public abstract class Tween
    {
        /// <summary>
        /// This is internal in the stub, so game code can't set it. DOTween exposes timeScale as a
        /// public field on every tween.
        /// </summary>
        internal float timeScale = 1f;
        internal object target;
        internal TweenCallback onStepComplete, onComplete, onKill;

        public bool active { get; internal set; } = true;

        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType;
        internal float easeOvershootOrAmplitude = 1.70158f;
        internal float easePeriod;
        internal bool isIndependentUpdate;
        internal bool autoKill = true;

        internal bool isPlaying = true;
        internal bool isComplete;
        internal bool startupDone;
        internal float elapsedDelay;
        internal float position;
        internal int completedLoops;
        internal Sequence parent;

        internal GameObject linkTarget;
        internal LinkBehaviour linkBehaviour;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * Math.Max(1, loops);

        internal abstract void Startup();

        /// <summary>Sets what the tween shows at loopTime within loop loopIndex.</summary>
        internal abstract void ApplyLoopTime(float loopTime, int loopIndex, bool backwards, bool internalCallbacks);

        /// <summary>Brings the tween back to the start of a loop (a sequence rewinds its children).</summary>
        internal virtual void RewindContent() { ApplyLoopTime(0f, 0, false, false); }

        /// <summary>Eased progress: the ease equation.</summary>
        internal float EaseAt(float progress)
        {
            return EaseMath.Evaluate(easeType, progress, easeOvershootOrAmplitude, easePeriod);
        }

        private bool IsBackwardLoop(int loopIndex) => loopType == LoopType.Yoyo && (loopIndex & 1) == 1;

        internal void EnsureStarted()
        {
            if (!startupDone)
            {
                startupDone = true;
                Startup();
            }
        }

        /// <summary>Moves the tween to target (seconds within its loops), firing the callbacks it passes.</summary>
        internal void Render(float target, bool internalCallbacks)
        {
            if (!active) return;
            EnsureStarted();
            if (!active) return;

            bool zeroLength = duration <= 0f;
            bool infinite = loops < 0 && !zeroLength;
            int totalLoops = Math.Max(1, loops);
            float full = zeroLength ? 0f : FullDuration;
            if (target < 0f) target = 0f;
            if (!infinite && target > full) target = full;
            bool reachedEnd = !infinite && target >= full;
            int loopsDone = reachedEnd ? totalLoops : (int)(target / duration);

            if (loopsDone < completedLoops || (target < position && loopsDone == completedLoops && !reachedEnd))
            {
                // Going back (Goto, Rewind): restart the loop it lands in.
                completedLoops = loopsDone;
                isComplete = false;
                RewindContent();
            }

            int guard = 0;
            while (completedLoops < loopsDone && active)
            {
                ApplyLoopTime(zeroLength ? 0f : duration, completedLoops, IsBackwardLoop(completedLoops), internalCallbacks);
                completedLoops++;
                if (reachedEnd && completedLoops == loopsDone) break;
                DOTween.Invoke(onStepComplete, this);
                if (loopType != LoopType.Yoyo && active) RewindContent();
                if (++guard > 100000) break;
            }

            if (!active) return;
            if (!reachedEnd)
                ApplyLoopTime(target - completedLoops * duration, completedLoops, IsBackwardLoop(completedLoops), internalCallbacks);
            position = target;
            if (!active) return;
            if (reachedEnd && !isComplete && active)
            {
                isComplete = true;
                DOTween.Invoke(onStepComplete, this);
                if (active) DOTween.Invoke(onComplete, this);
            }
            else if (!reachedEnd)
            {
                isComplete = false;
            }
        }

        /// <summary>Puts a nested tween back at its start (the parent loops or rewinds).</summary>
        internal void RewindNested()
        {
            if (!startupDone) return;
            completedLoops = 0;
            position = 0f;
            isComplete = false;
            RewindContent();
        }

        internal void DoKill()
        {
            if (!active) return;
            active = false;
            isPlaying = false;
            DOTween.Invoke(onKill, this);
            KillChildren();
        }

        internal virtual void KillChildren() { }

        internal bool IsTargetGone()
        {
            return target is UnityEngine.Object unityTarget && unityTarget == null;
        }
    }

    /// <summary>A tween that drives one value from its start to an end value.</summary>
    public abstract class Tweener : Tween
    {
        protected Tweener()
        {
            easeType = DOTween.defaultEaseType;
            autoKill = DOTween.defaultAutoKill;
            easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            easePeriod = DOTween.defaultEasePeriod;
        }
    }

    /// <summary>Tweener over a value of type T read and written through a getter and a setter.</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly Core.DOGetter<T> getter;
        private readonly Core.DOSetter<T> setter;
        private readonly Func<T, float, T> evaluate;
        private T startValue;

        /// <summary>evaluate(start, progress) gives the value at an eased progress (1 = end of the first
        /// loop; Incremental loops go past 1).</summary>
        public ValueTweener(Core.DOGetter<T> getter, Core.DOSetter<T> setter, Func<T, float, T> evaluate, float duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.evaluate = evaluate;
            this.duration = duration < 0f ? 0f : duration;
        }

        internal override void Startup()
        {
            if (IsTargetGone()) { DOTween.KillQuietly(this); return; }
            try
            {
                startValue = getter();
            }
            catch (Exception exception)
            {
                DOTween.OnTweenFault(this, exception);
            }
        }

        internal override void ApplyLoopTime(float loopTime, int loopIndex, bool backwards, bool internalCallbacks)
        {
            if (!active) return;
            if (IsTargetGone()) { if (parent == null) DOTween.KillQuietly(this); return; }
            float progress = duration > 0f ? loopTime / duration : 1f;
            if (progress > 1f) progress = 1f;
            if (backwards) progress = 1f - progress;
            float eased = EaseAt(progress);
            if (loopType == LoopType.Incremental) eased += loopIndex;
            try
            {
                setter(evaluate(startValue, eased));
            }
            catch (Exception exception)
            {
                DOTween.OnTweenFault(this, exception);
            }
        }
    }

    /// <summary>A timeline of tweens, intervals and callbacks.</summary>
    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            internal float start;
            internal Tween tween;
            internal TweenCallback callback;
            internal bool fired;
        }

        private readonly List<Item> items = new List<Item>();
        private float lastTweenInsertTime;

        internal Sequence()
        {
            easeType = Ease.Linear;
            autoKill = DOTween.defaultAutoKill;
        }

        private bool CanEdit(string what)
        {
            if (!active || startupDone || parent != null)
            {
                DOTween.Warn("Sequence." + what + ": a sequence can't be changed once it has started, been nested or killed");
                return false;
            }

            return true;
        }

        private void AddItem(Item item)
        {
            int index = items.Count;
            while (index > 0 && items[index - 1].start > item.start) index--;
            items.Insert(index, item);
        }

        internal void InsertTween(float atPosition, Tween tween)
        {
            if (tween == null || !CanEdit("Insert")) return;
            if (!tween.active || tween.parent != null || tween.startupDone)
            {
                DOTween.Warn("Sequence: a tween that is killed, nested or started can't be added");
                return;
            }

            tween.parent = this;
            if (tween.loops < 0) tween.loops = 1;
            float start = atPosition + tween.delay;
            tween.delay = 0f;
            tween.isPlaying = true;
            AddItem(new Item { start = start, tween = tween });
            lastTweenInsertTime = atPosition;
            float end = start + tween.FullDuration;
            if (end > duration) duration = end;
        }

        internal void AppendTween(Tween tween) => InsertTween(duration, tween);

        internal void JoinTween(Tween tween) => InsertTween(lastTweenInsertTime, tween);

        internal void AppendGap(float interval)
        {
            if (!CanEdit("AppendInterval")) return;
            lastTweenInsertTime = duration;
            duration += Math.Max(0f, interval);
        }

        internal void InsertCallbackAt(float atPosition, TweenCallback callback)
        {
            if (callback == null || !CanEdit("InsertCallback")) return;
            AddItem(new Item { start = Math.Max(0f, atPosition), callback = callback });
            lastTweenInsertTime = Math.Max(0f, atPosition);
            if (atPosition > duration) duration = atPosition;
        }

        internal override void Startup() { }

        internal override void ApplyLoopTime(float loopTime, int loopIndex, bool backwards, bool internalCallbacks)
        {
            float t = loopTime;
            if (duration > 0f && easeType != Ease.Linear)
                t = EaseAt(Math.Clamp(loopTime / duration, 0f, 1f)) * duration;
            if (backwards) t = duration - t;

            if (!backwards)
            {
                for (int i = 0; i < items.Count && active; i++) Advance(items[i], t, internalCallbacks);
            }
            else
            {
                for (int i = items.Count - 1; i >= 0 && active; i--) Advance(items[i], t, false);
            }
        }

        private void Advance(Item item, float t, bool internalCallbacks)
        {
            if (item.tween == null)
            {
                if (!item.fired && t >= item.start)
                {
                    item.fired = true;
                    if (internalCallbacks) DOTween.Invoke(item.callback, this);
                }
                else if (item.fired && t < item.start)
                {
                    item.fired = false;
                }

                return;
            }

            Tween child = item.tween;
            if (!child.active) return;
            if (t < item.start && !child.startupDone) return;
            float childTime = t - item.start;
            float childFull = child.duration <= 0f ? 0f : child.FullDuration;
            if (childTime < 0f) childTime = 0f;
            if (childTime > childFull) childTime = childFull;
            if (child.startupDone && childTime == child.position && (child.isComplete || childTime < childFull)) return;
            child.Render(childTime, internalCallbacks);
        }

        internal override void RewindContent()
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                Item item = items[i];
                if (item.tween != null) item.tween.RewindNested();
                else item.fired = false;
            }
        }

        internal override void KillChildren()
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].tween != null) items[i].tween.DoKill();
            }
        }
    }
}
