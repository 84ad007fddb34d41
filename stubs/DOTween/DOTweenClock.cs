// Stand-in for DOTween's update component: drives every tween from the stand-in's player loop.
using System;
using UnityEngine;

namespace DG.Tweening
{
    internal static class DOTweenClock
    {
        private static bool hooked;

        /// <summary>Subscribes once to PlayerLoop.AfterLateUpdate: each frame advances the tweens by
        /// Time.deltaTime (scaled) and Time.unscaledDeltaTime (SetUpdate(true)).</summary>
        internal static void EnsureHooked()
        {
            if (hooked) return;
            hooked = true;
            PlayerLoop.AfterLateUpdate += OnFrame;
        }

        private static void OnFrame() => DOTween.ManualUpdate(Time.deltaTime, Time.unscaledDeltaTime);
    }

    internal static class DOTweenLog
    {
        internal static void Warning(string message) => Debug.LogWarning(message);

        internal static void Exception(Exception exception) => Debug.LogException(exception);
    }
}
