/*
 * Holds a static on/off flag for automatic watering that lasts for the current play session only,
 * and notifies Changed subscribers whenever the value actually changes.
 */
using System;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Session-only switch for automatic watering.
    /// </summary>
    public static class AutomaticWateringMode
    {
        private static bool isAutomatic;

        public static bool IsAutomatic => isAutomatic;

        public static event Action<bool> Changed;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the flag and any handlers
        /// left from a previous play session are cleared even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForNewSession()
        {
            // Reset at the start of every play session.
            isAutomatic = false;
            Changed = null;
        }

        public static void SetAutomatic(bool value)
        {
            if (isAutomatic == value)
            {
                return;
            }

            isAutomatic = value;
            Changed?.Invoke(isAutomatic);
        }

        public static void Toggle()
        {
            SetAutomatic(!isAutomatic);
        }
    }
}
