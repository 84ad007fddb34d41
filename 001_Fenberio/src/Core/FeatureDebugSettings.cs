/*
 * Holds debug toggles for a component, set in the Unity inspector, and uses them to decide whether
 * to log to the console and whether to draw gizmos. A separate attribute marks a class as archived
 * and keeps the name of its replacement as a string.
 */
using System;
using UnityEngine;

namespace Fenberio.Core
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ArchivedFeatureAttribute : Attribute
    {
        public ArchivedFeatureAttribute(string replacement) { Replacement = replacement; }
        public string Replacement { get; }
    }

    [Serializable]
    public sealed class FeatureDebugSettings
    {
        [SerializeField] private bool logEvents = false;
        [SerializeField] private bool drawGizmos = true;
        [SerializeField] private bool drawOnlyWhenSelected = true;

        public bool LogEvents => logEvents;
        public bool DrawGizmos => drawGizmos;
        public bool DrawOnlyWhenSelected => drawOnlyWhenSelected;

        public void Log(UnityEngine.Object context, string source, string message)
        {
            if (!logEvents) return;
            Debug.Log($"[{source}] {message}", context);
        }

        public bool ShouldDraw(bool selected)
        {
            // Gizmos must be enabled. When selection-only drawing is on, the object must also be
            // selected. With the default flags, an unselected object returns false.
            return drawGizmos && (!drawOnlyWhenSelected || selected);
        }
    }
}
