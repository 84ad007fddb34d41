/*
 * Keeps the in-game status HUD current with the day and day or night phase, the encounter rank
 * with its wave name, and a live enemy count. The text labels refresh on enable and on each time,
 * day-configured or encounter event. Those events are subscribed in OnEnable and released in
 * OnDisable, while the enemy count is rewritten every frame from the spawner. An encounter start
 * also posts an info feedback message naming the night.
 */
using Fenberio.Combat;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Status View")]
    public sealed class RunStatusView : MonoBehaviour
    {
        [SerializeField] private TMP_Text dayLabel;
        [SerializeField] private TMP_Text encounterLabel;
        [SerializeField] private TMP_Text enemyLabel;
        /// <summary>
        /// Optional; without it, the enemy count shows 0.
        /// </summary>
        [SerializeField] private CharacterNightEnemySpawner spawner;

        private void OnEnable()
        {
            TimeController.OnTimeChanged += HandleTimeChanged;
            RunDirector.DayConfigured += HandleDayConfigured;
            RunDirector.EncounterStarted += HandleEncounterStarted;
            RunDirector.EncounterCompleted += HandleEncounterCompleted;
            // An immediate refresh makes the labels correct before the first event arrives.
            Refresh();
        }

        private void OnDisable()
        {
            TimeController.OnTimeChanged -= HandleTimeChanged;
            RunDirector.DayConfigured -= HandleDayConfigured;
            RunDirector.EncounterStarted -= HandleEncounterStarted;
            RunDirector.EncounterCompleted -= HandleEncounterCompleted;
        }

        private void Update()
        {
            if (enemyLabel == null)
            {
                return;
            }
            var alive = spawner != null ? spawner.AliveCount : 0;
            enemyLabel.text = $"敌人：{alive}";
        }

        private void HandleTimeChanged(float hour)
        {
            Refresh();
        }

        private void HandleDayConfigured(int day, CampaignDayDefinition definition)
        {
            Refresh();
        }

        private void HandleEncounterStarted(int day, NightWaveDefinition wave)
        {
            Refresh();
            var campaign = RunDirector.Instance != null ? RunDirector.Instance.Campaign : null;
            // A null wave gets a generic night title. With a wave, the campaign's display name is
            // used, or a day-based fallback if there is no campaign. The day is clamped to at
            // least 1.
            HudFeedback.Show(
                wave == null
                    ? $"第 {Mathf.Max(1, day)} 夜"
                    : campaign != null ? campaign.GetNightWaveDisplayName(day) : $"第{Mathf.Max(1, day)}天夜袭",
                HudFeedbackTone.Info,
                -1f);
        }

        private void HandleEncounterCompleted(int day)
        {
            Refresh();
        }

        private void Refresh()
        {
            var time = TimeController.Instance;
            var director = RunDirector.Instance;
            // The day defaults to 1 without a TimeController, and the phase then reads as daytime.
            var day = time != null ? time.DayIndex : 1;
            if (dayLabel != null)
            {
                dayLabel.text = $"第 {day} 天  {(time != null && time.IsNight ? "夜晚" : "白天")}";
            }

            var definition = director != null && director.Campaign != null ? director.Campaign.GetDay(day) : null;
            if (encounterLabel != null)
            {
                // With no day definition, a not-configured text is shown. A definition without a
                // wave, or without a campaign, shows its rank followed by a no-wave text.
                encounterLabel.text = definition != null
                    ? $"{definition.EncounterRank} / " + (definition.Wave != null && director.Campaign != null ? director.Campaign.GetNightWaveDisplayName(day) : "无波次")
                    : "未配置波次";
            }
        }
    }
}
