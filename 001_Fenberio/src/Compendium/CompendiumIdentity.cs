/*
 * Gives a scene or prefab object a fixed category and id pair, and can unlock that entry each time
 * the object is enabled. Repeated enables are harmless, because the unlock service reports no
 * change for an entry that is already unlocked.
 */
using UnityEngine;

namespace Fenberio.Compendium
{
    /// <summary>
    /// 给场景或 Prefab 实例提供稳定的 Compendium 身份并在启用时解锁。
    /// 静态 Prefab 的实例名带有 Unity 生成的 (Clone) 后缀，不能可靠代表 Prefab 身份。
    /// </summary>
    [AddComponentMenu("Fenberio/Compendium/Compendium Identity")]
    [DisallowMultipleComponent]
    public sealed class CompendiumIdentity : MonoBehaviour
    {
        [SerializeField] private CompendiumCategory category;
        [SerializeField] private string entryId;
        [SerializeField] private bool unlockOnEnable = true;

        private void OnEnable()
        {
            if (unlockOnEnable)
                Unlock();
        }

        /// <summary>
        /// Only stores the values. On an object that is already enabled, the new entry unlocks at
        /// the next enable or at an explicit Unlock call.
        /// </summary>
        public void Configure(CompendiumCategory valueCategory, string valueId, bool unlockImmediately = true)
        {
            category = valueCategory;
            entryId = valueId;
            unlockOnEnable = unlockImmediately;
        }

        public void Unlock()
        {
            CompendiumUnlockService.Unlock(category, entryId);
        }
    }
}
