/*
 * Holds two independent types. One is a static stack of open sub-interfaces that Escape closes
 * from the topmost down; the other is a serializable settings block for a timed on-screen
 * announcement. The stack keeps the most recently registered interface at the end. Each query
 * walks back from the end, drops entries that are destroyed or no longer open, and records the
 * frame in which it acted, so other Escape handlers can check WasHandledThisFrame. The stack's
 * static state is cleared at subsystem registration, so it does not carry over between play
 * sessions when domain reload is disabled.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    public static class EscapeSubInterfaceStack
    {
        private static readonly List<IEscapeClosableSubInterface> OpenInterfaces
            = new List<IEscapeClosableSubInterface>(8);

        private static int handledFrame = -1;

        public static bool WasHandledThisFrame => handledFrame == Time.frameCount;

        public static void Register(IEscapeClosableSubInterface subInterface)
        {
            if (IsMissing(subInterface))
                return;

            // Removing before adding moves an already registered interface to the top and keeps
            // the list free of duplicates.
            OpenInterfaces.Remove(subInterface);
            OpenInterfaces.Add(subInterface);
        }

        public static void Unregister(IEscapeClosableSubInterface subInterface)
        {
            // Only checks for a true null, so a destroyed Unity object is still removed by
            // reference.
            if (subInterface == null)
                return;
            OpenInterfaces.Remove(subInterface);
        }

        public static bool TryCloseTopmost()
        {
            for (int i = OpenInterfaces.Count - 1; i >= 0; i--)
            {
                IEscapeClosableSubInterface candidate = OpenInterfaces[i];
                // Entries that are destroyed or closed are pruned as the walk passes them, so
                // stale entries never block Escape.
                if (IsMissing(candidate) || !candidate.IsOpenForEscape)
                {
                    OpenInterfaces.RemoveAt(i);
                    continue;
                }

                // The frame is marked before closing, so handlers that run during CloseFromEscape
                // already see it as handled.
                MarkHandled();
                candidate.CloseFromEscape();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the topmost open interface is considered; if it is not suspendable, the method
        /// returns false and lower entries are not touched.
        /// </summary>
        public static bool TrySuspendTopmostForHybridization(
            out IHybridizationShortcutSuspendable suspended)
        {
            suspended = null;
            for (int i = OpenInterfaces.Count - 1; i >= 0; i--)
            {
                IEscapeClosableSubInterface candidate = OpenInterfaces[i];
                if (IsMissing(candidate) || !candidate.IsOpenForEscape)
                {
                    OpenInterfaces.RemoveAt(i);
                    continue;
                }

                if (candidate is not IHybridizationShortcutSuspendable hybridizationCandidate)
                    return false;

                MarkHandled();
                suspended = hybridizationCandidate;
                hybridizationCandidate.SuspendForHybridizationShortcut();
                // The result is the interface's own state after suspending, and the frame stays
                // marked as handled even when this is false.
                return suspended.IsSuspendedForHybridizationShortcut;
            }
            return false;
        }

        public static void MarkHandled()
        {
            handledFrame = Time.frameCount;
        }

        private static bool IsMissing(IEscapeClosableSubInterface candidate)
        {
            if (candidate == null)
                return true;
            // A destroyed UnityEngine.Object compares equal to null through Unity's overloaded ==,
            // even though the reference is not null.
            return candidate is UnityEngine.Object unityObject
                && unityObject == null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            OpenInterfaces.Clear();
            handledFrame = -1;
        }
    }

    [Serializable]
    public sealed class EventAnnouncementSettings
    {
        [SerializeField, Tooltip("屏幕中央显示的文字。留空时使用触发来源提供的默认名称。")]
        private string text;
        [SerializeField, Tooltip("关闭后，该提示触发时不会显示在屏幕上。")]
        private bool enabled = true;
        [SerializeField, Tooltip("本次提示文字使用的颜色。")]
        private Color textColor = new Color(1f, 0.82f, 0.28f, 1f);
        [SerializeField, Min(0f), Tooltip("提示从透明过渡到完全显示所需的时间。")]
        private float fadeInDuration = 0.15f;
        [SerializeField, Min(0f), Tooltip("提示完全显示后保持可见的时间，不包含淡入和淡出。")]
        private float holdDuration = 1.50f;
        [SerializeField, Min(0f), Tooltip("提示从完全显示渐隐到透明所需的时间。")]
        private float fadeOutDuration = 0.50f;

        public bool Enabled => enabled;
        public Color TextColor => textColor;
        /// <summary>
        /// The getters clamp negative serialized durations to zero.
        /// </summary>
        public float FadeInDuration => Mathf.Max(0f, fadeInDuration);
        public float HoldDuration => Mathf.Max(0f, holdDuration);
        public float FadeOutDuration => Mathf.Max(0f, fadeOutDuration);

        public EventAnnouncementSettings()
        {
        }

        public EventAnnouncementSettings(string announcementText)
        {
            // A null argument is stored as an empty string, which ResolveText treats as unset.
            text = announcementText ?? string.Empty;
        }

        public string ResolveText(string fallback)
        {
            // Blank or whitespace-only text falls back to the source's name; any set text is
            // returned trimmed.
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
            return fallback ?? string.Empty;
        }
    }
}
