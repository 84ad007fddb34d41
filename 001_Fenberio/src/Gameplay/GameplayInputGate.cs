/*
 * Holds the global conditions that let gameplay input through: a ready flag toggled between
 * character selection and gameplay, a counter of nested modal blocks and a counter of hover
 * suppressions. AllowsGameplayInput also needs a running time scale and an unpaused
 * TimeController. The IgnoringTimePause variant checks only the flag and the modal count. Push and
 * Pop calls are meant to be paired; the counters are clamped so they never go below zero.
 */
using System;
using UnityEngine;

namespace Fenberio.Gameplay
{
    public static class GameplayInputGate
    {
        private static bool gameplayReady = true;
        private static int modalBlockCount;
        private static int hoverSuppressionCount;

        public static event Action<bool> GameplayReadyChanged;
        public static event Action<bool> ModalBlockChanged;

        public static bool IsGameplayReady => gameplayReady;
        public static bool HasModalBlock => modalBlockCount > 0;
        public static bool SuppressHoverDetails => hoverSuppressionCount > 0;

        /// <summary>
        /// A time scale at or under 0.0001 counts as frozen time.
        /// </summary>
        public static bool AllowsGameplayInput =>
            gameplayReady &&
            modalBlockCount == 0 &&
            Time.timeScale > 0.0001f &&
            (TimeController.Instance == null || !TimeController.Instance.IsPaused);

        public static bool AllowsGameplayInputIgnoringTimePause =>
            gameplayReady && modalBlockCount == 0;

        public static void PushModalBlock()
        {
            int previous = modalBlockCount;
            modalBlockCount++;
            // Only the step from zero to one open block raises the event, so nested modals notify
            // once.
            if (previous == 0) ModalBlockChanged?.Invoke(true);
        }

        public static void PopModalBlock()
        {
            int previous = modalBlockCount;
            modalBlockCount = Mathf.Max(0, modalBlockCount - 1);
            // Fires only when the last block is removed; an extra Pop at zero is clamped and
            // raises nothing.
            if (previous == 1 && modalBlockCount == 0) ModalBlockChanged?.Invoke(false);
        }

        public static void PushHoverSuppression() => hoverSuppressionCount++;
        public static void PopHoverSuppression() => hoverSuppressionCount = Mathf.Max(0, hoverSuppressionCount - 1);

        public static void EnterCharacterSelection() => SetGameplayReady(false);
        public static void EnterGameplay() => SetGameplayReady(true);

        private static void SetGameplayReady(bool value)
        {
            // Setting the same value again is ignored, so listeners see only real transitions.
            if (gameplayReady == value) return;
            gameplayReady = value;
            GameplayReadyChanged?.Invoke(gameplayReady);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            gameplayReady = true;
            modalBlockCount = 0;
            hoverSuppressionCount = 0;
            GameplayReadyChanged = null;
            ModalBlockChanged = null;
        }
    }
}
