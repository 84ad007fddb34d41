/*
 * Shows or hides a target marker under a character, and keeps it hidden whenever this component is
 * inactive or the character's health reports death. A target selector calls SetVisible to change
 * it. Awake, OnEnable and OnDisable all reset the marker to hidden. The marker and the health are
 * found on the same GameObject when they are not assigned.
 */
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 自动攻击 UI 显示器。
    /// 显示器不参与伤害判定，只由玩家自动攻击目标选择器控制可见状态。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Combat/Auto Attack Target Indicator")]
    public sealed class AutoAttackTargetIndicator : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] [Tooltip("怪物脚下的自动攻击目标 Mesh 根节点；Prefab 中默认隐藏。")]
        private GameObject visualRoot;
        /// <summary>
        /// Optional. When it is null, SetVisible treats the character as alive, and no death
        /// subscription is made.
        /// </summary>
        [SerializeField] private CharacterHealth health;

        public GameObject VisualRoot => visualRoot;
        public bool IsVisible => visualRoot != null && visualRoot.activeSelf;

        private void Awake()
        {
            ResolveReferences();
            SetVisible(false);
        }

        private void OnEnable()
        {
            // Resolved again here because Awake may have run before the references existed, and
            // the Died subscription below needs the health component.
            ResolveReferences();
            if (health != null)
            {
                // This subscription is paired with the removal in OnDisable, so re-enabling the
                // component never adds a second handler.
                health.Died += HandleDied;
            }
            SetVisible(false);
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.Died -= HandleDied;
            }
            SetVisible(false);
        }

        public void SetVisible(bool visible)
        {
            // A request to show is dropped unless the component is active and the character is
            // alive. For example, SetVisible(true) while disabled, or after death, gives false.
            bool targetState = visible && isActiveAndEnabled && (health == null || health.IsAlive);
            // SetActive is called only when the state actually differs, so repeated calls with the
            // same value do nothing.
            if (visualRoot != null && visualRoot.activeSelf != targetState)
            {
                visualRoot.SetActive(targetState);
            }
        }

        private void HandleDied(CharacterHealth _, CharacterAttack __)
        {
            SetVisible(false);
        }

        private void OnValidate()
        {
            ResolveReferences();
            // 怪物 Prefab 初始必须关闭自动攻击目标圈。
            if (!Application.isPlaying && visualRoot != null && visualRoot.activeSelf)
            {
                // This only runs outside play mode, so it never hides a marker that a selector
                // showed at runtime.
                visualRoot.SetActive(false);
            }
        }

        private void ResolveReferences()
        {
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }

            if (visualRoot == null)
            {
                // Looks for a direct child under two spellings, and the first one found is used.
                Transform existing = transform.Find("Selectionring");
                if (existing == null)
                {
                    existing = transform.Find("SelectionRing");
                }

                if (existing != null)
                {
                    visualRoot = existing.gameObject;
                }
            }
        }
    }
}
