/*
 * Mirrors the drought weather state into a persistent HUD message under a fixed key, setting it
 * while drought is active and clearing it otherwise. OnEnable applies the current state at once so
 * a drought already in progress is shown, and OnDisable clears the message so it does not outlive
 * this component.
 */
using Fenberio.Events;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Feedback/Drought Feedback Source")]
    public sealed class DroughtFeedbackSource : MonoBehaviour
    {
        private const string FeedbackKey = "weather.drought";

        [SerializeField] private string feedbackText = "干旱：储水正在流失";
        [SerializeField] private HudFeedbackTone feedbackTone = HudFeedbackTone.Warning;
        [SerializeField] private int priority = 10;

        private void OnEnable()
        {
            DroughtWeatherController.DroughtStateChanged += HandleDroughtChanged;
            HandleDroughtChanged(DroughtWeatherController.IsDroughtActive);
        }

        private void OnDisable()
        {
            DroughtWeatherController.DroughtStateChanged -= HandleDroughtChanged;
            HudFeedback.ClearPersistent(FeedbackKey);
        }

        private void HandleDroughtChanged(bool active)
        {
            if (active)
            {
                HudFeedback.SetPersistent(FeedbackKey, feedbackText, feedbackTone, priority);
                return;
            }

            HudFeedback.ClearPersistent(FeedbackKey);
        }
    }
}
