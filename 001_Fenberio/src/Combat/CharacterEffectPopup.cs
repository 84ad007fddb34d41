/*
 * Spawns floating text popups from a prefab above a character and stacks each new popup higher by
 * a fixed spacing for every popup still alive. The Show overloads funnel into ShowAt at the
 * anchor, or this transform, plus the offset. Each spawned popup is tracked until its Completed
 * event fires or it is destroyed, and the live count drives both stacking and the GM debug
 * readout.
 */
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Effect Popup")]
    public sealed class CharacterEffectPopup : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("Popup")]
        [SerializeField]
        private WorldEffectPopup popupPrefab;

        [SerializeField]
        private Vector3 worldOffset = new Vector3(0f, 1f, 0f);

        [SerializeField]
        private Transform anchor;

        /// <summary>
        /// For example, with 0.18 and two popups alive, the next one spawns 0.36 units above the
        /// base position.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float stackedSpacing = 0.18f;

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Popups spawned by this component and not yet completed; destroyed entries are pruned
        /// before each count is used.
        /// </summary>
        private readonly List<WorldEffectPopup> activePopups = new List<WorldEffectPopup>();

        public WorldEffectPopup PopupPrefab
        {
            get { return popupPrefab; }
        }

        public Vector3 WorldPosition
        {
            // Falls back to this transform when no anchor is set, then adds worldOffset, which
            // defaults to 1 unit up.
            get { return (anchor != null ? anchor.position : transform.position) + worldOffset; }
        }

        public int GMDebugPriority
        {
            get { return 115; }
        }

        public string GMDebugTitle
        {
            get { return name + " Effect Popup"; }
        }

        private void OnValidate()
        {
            stackedSpacing = Mathf.Max(0f, stackedSpacing);
        }

        /// <summary> 用角色的默认锚点展示白色弹窗。 </summary>
        public bool Show(string message)
        {
            return Show(message, Color.white);
        }

        /// <summary> 用角色的默认锚点展示指定颜色弹窗。 </summary>
        public bool Show(string message, Color color)
        {
            return ShowAt(message, color, WorldPosition);
        }

        /// <summary>
        /// 在指定世界位置展示本组件拥有的弹窗 Prefab。
        /// </summary>
        public bool ShowAt(
            string message,
            Color color,
            Vector3 worldPosition,
            float localRotation = 0f)
        {
            // Popups are spawned only in play mode and only for a message that is not blank.
            if (!Application.isPlaying
                || popupPrefab == null
                || string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            RemoveMissingPopups();
            // Pruning first ensures destroyed popups do not push the new popup higher.
            Vector3 position = worldPosition + Vector3.up * (stackedSpacing * activePopups.Count);
            WorldEffectPopup popup = Instantiate(popupPrefab, position, Quaternion.identity);
            popup.Completed += HandlePopupCompleted;
            activePopups.Add(popup);
            // The message is trimmed for both display and the debug log, and the color and
            // rotation are passed through.
            popup.Play(message.Trim(), color, localRotation);
            debug.Log(this, nameof(CharacterEffectPopup), "Popup: " + message.Trim());
            return true;
        }

        /// <summary> 运行时替换默认弹窗资源与锚点。 </summary>
        public void Configure(WorldEffectPopup prefab, Transform popupAnchor = null)
        {
            // A null anchor makes later popups fall back to this object's own transform.
            popupPrefab = prefab;
            anchor = popupAnchor;
        }

        private void HandlePopupCompleted(WorldEffectPopup popup)
        {
            if (popup != null)
            {
                // Unsubscribes so the finished popup no longer calls back; Remove is a no-op if
                // the popup was already pruned.
                popup.Completed -= HandlePopupCompleted;
            }

            activePopups.Remove(popup);
        }

        private void RemoveMissingPopups()
        {
            for (int index = activePopups.Count - 1; index >= 0; index--)
            {
                // Destroyed Unity objects compare equal to null, so this drops popups destroyed
                // without raising Completed.
                if (activePopups[index] == null)
                {
                    activePopups.RemoveAt(index);
                }
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the spawn point and a line to it from this object when the object is selected
            // in the editor.
            Gizmos.color = new Color(0.95f, 0.65f, 0.15f, 0.9f);
            Gizmos.DrawWireSphere(WorldPosition, 0.08f);
            Gizmos.DrawLine(transform.position, WorldPosition);
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            // Pruning first makes the active count reflect only popups that still exist.
            RemoveMissingPopups();
            builder.AppendLine("[Effect Popup]");
            builder.Append("Prefab: ").AppendLine(popupPrefab != null ? popupPrefab.name : "none");
            builder.Append("Active: ").AppendLine(activePopups.Count.ToString());
        }
    }
}
