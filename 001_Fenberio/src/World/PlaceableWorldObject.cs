/*
 * Holds the settings of an object the player can place: kind, grid snapping, cell occupancy, hold
 * time, label and rotation. Its properties clamp bad values or fall back to defaults. In play mode
 * OnEnable gives decoration sprites an occlusion-reveal occluder and adds a LandGridCell when the
 * object occupies a cell. OnValidate keeps the serialized values consistent while they are edited
 * in the inspector.
 */
using Fenberio.Farming;
using Fenberio.Rendering;
using UnityEngine;

namespace Fenberio.World
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Placeable World Object")]
    public sealed class PlaceableWorldObject : MonoBehaviour
    {
        [SerializeField, Tooltip("装饰物只负责表现；障碍物通常还会挂 CharacterObstacle 参与寻路阻挡。")]
        private PlaceableWorldObjectKind kind;

        [SerializeField, Tooltip("开启后预览和实际放置都会吸附到 LandGrid 格子中心；关闭后可在角色前方自由摆放。")]
        private bool snapToGrid = true;

        [SerializeField, Tooltip("开启后会添加 LandGridCell，并阻止同一格继续放置其他占格物件。自由摆放的装饰通常关闭。")]
        private bool occupiesGridCell = true;

        [SerializeField, Tooltip("玩家放置后用于层级、日志和调试显示的名称；留空时使用 Prefab 名称。")]
        private string displayName;

        [SerializeField, Min(0f), Tooltip("长按交互键多久后完成放置。小于全局读条显示阈值时仍会交互，但不显示读条。")]
        private float holdDuration = 0.65f;

        [SerializeField, Tooltip("放置读条中显示的行为名称。")]
        private string actionLabel = "放置物件";

        [SerializeField, Tooltip("每次按旋转键时增加的角度。")]
        private float rotationStepDegrees = 90f;

        [SerializeField, Tooltip("首次选择该物件时预览使用的平面旋转角度。")]
        private float defaultRotationDegrees = 0f;

        public PlaceableWorldObjectKind Kind => kind;
        /// <summary>
        /// Returns the trimmed configured name, or the GameObject name when the field is blank.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName.Trim();
                }

                return name;
            }
        }
        public bool SnapToGrid => snapToGrid;
        public bool OccupiesGridCell => occupiesGridCell;
        public float HoldDuration => Mathf.Max(0f, holdDuration);
        public string ActionLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(actionLabel))
                {
                    return actionLabel.Trim();
                }

                // A blank label falls back by kind, and any kind other than Obstacle gets the
                // decoration label.
                return kind != PlaceableWorldObjectKind.Obstacle ? "放置装饰" : "放置障碍";
            }
        }

        /// <summary>
        /// Wraps into the range [0, 360), so -90 becomes 270 and 450 becomes 90.
        /// </summary>
        public float DefaultRotationDegrees => Mathf.Repeat(defaultRotationDegrees, 360f);

        public float RotationStepDegrees
        {
            get
            {
                // Steps smaller than 0.01 degrees are replaced with 90; negative steps are kept,
                // so rotation can turn the other way.
                return Mathf.Abs(rotationStepDegrees) < 0.01f ? 90f : rotationStepDegrees;
            }
        }

        /// <summary>
        /// Both steps run only in play mode, so editing the object in the editor never adds
        /// components.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying && kind == PlaceableWorldObjectKind.Decoration)
            {
                RegisterDecorationRenderers();
            }

            // Checks for an existing cell first, so re-enabling the object does not add a second
            // one.
            if (Application.isPlaying && occupiesGridCell && GetComponent<LandGridCell>() == null)
            {
                gameObject.AddComponent<LandGridCell>();
            }
        }

        private void RegisterDecorationRenderers()
        {
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = renderers[index];
                // Only renderers whose shared material exposes the _FenberioOcclusionReveal
                // property get an occluder; all others are skipped.
                if (sourceRenderer == null ||
                    sourceRenderer.sharedMaterial == null ||
                    !sourceRenderer.sharedMaterial.HasProperty("_FenberioOcclusionReveal"))
                {
                    continue;
                }

                SpriteOcclusionRevealOccluder occluder = sourceRenderer.GetComponent<SpriteOcclusionRevealOccluder>();
                if (occluder == null)
                {
                    occluder = sourceRenderer.gameObject.AddComponent<SpriteOcclusionRevealOccluder>();
                }

                // An existing occluder is reused and configured again on every enable.
                occluder.Configure(sourceRenderer, 0.02f, true);
            }
        }

        private void OnValidate()
        {
            displayName = displayName?.Trim();
            actionLabel = actionLabel?.Trim();
            holdDuration = Mathf.Max(0f, holdDuration);
            if (Mathf.Abs(rotationStepDegrees) < 0.01f)
            {
                rotationStepDegrees = 90f;
            }

            // Free placement cannot occupy a grid cell, so turning snapping off also clears
            // occupiesGridCell.
            if (!snapToGrid)
            {
                occupiesGridCell = false;
            }
        }
    }
}
