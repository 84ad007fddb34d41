/*
 * Stores the player's choice between automatic and left-click attacking in PlayerPrefs and
 * announces each real change through ModeChanged.
 */
using System;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 玩家攻击输入方式。
    /// </summary>
    public static class PlayerAttackPreferences
    {
        public const string PlayerPrefsKey = "Fenberio.Combat.PlayerAttackMode";

        public static event Action<PlayerAttackMode> ModeChanged;

        public static PlayerAttackMode Mode
        {
            // Any stored value other than LeftClick, including a missing key, reads as Automatic.
            get =>
                PlayerPrefs.GetInt(
                    PlayerPrefsKey,
                    (int)PlayerAttackMode.Automatic) == (int)PlayerAttackMode.LeftClick
                    ? PlayerAttackMode.LeftClick
                    : PlayerAttackMode.Automatic;
            set
            {
                var normalized = value == PlayerAttackMode.LeftClick
                    ? PlayerAttackMode.LeftClick
                    : PlayerAttackMode.Automatic;
                // Writing the current mode does nothing: nothing is saved and no event fires.
                if (Mode == normalized)
                {
                    return;
                }

                PlayerPrefs.SetInt(PlayerPrefsKey, (int)normalized);
                // Written to disk at once instead of waiting for application quit.
                PlayerPrefs.Save();
                ModeChanged?.Invoke(normalized);
            }
        }

        public static bool UsesAutomaticAttack => Mode == PlayerAttackMode.Automatic;

        public static bool UsesLeftClickAttack => Mode == PlayerAttackMode.LeftClick;

        /// <summary>
        /// Clears handlers at startup so static subscribers from an earlier play session, which
        /// survive when domain reload is off, are not called.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            ModeChanged = null;
        }
    }
}
