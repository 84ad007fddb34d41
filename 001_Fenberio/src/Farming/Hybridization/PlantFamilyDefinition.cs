/*
 * Asset that names a plant family by a stable id, with a display name and an optional icon.
 */
namespace Fenberio.Farming.Hybridization
{
    using UnityEngine;

    [CreateAssetMenu(
        fileName = "PlantFamily",
        menuName = "Fenberio/Farming/Hybridization/Plant Family")]
    public sealed class PlantFamilyDefinition : ScriptableObject
    {
        [SerializeField]
        [Tooltip("杂交概率矩阵引用的稳定唯一标识。")]
        private string familyId = "family";

        [SerializeField]
        [Tooltip("配置工具和杂交界面显示的种群名称。")]
        private string displayName = "植物种群";

        [SerializeField]
        [Tooltip("可选，用于配置工具和结果详情。")]
        private Sprite icon;

        public string FamilyId => familyId;
        /// <summary>
        /// A blank display name falls back to the id.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? familyId : displayName;
        public Sprite Icon => icon;
    }
}
