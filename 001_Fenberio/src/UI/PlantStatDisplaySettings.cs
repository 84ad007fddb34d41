/*
 * Holds how plant stats are shown: as text or as icons, which sprites and colours to use, and icon
 * sizing. LoadDefault fetches the shared asset from Resources, and the Configure methods fill only
 * empty sprite slots, so icons already assigned on the asset are kept. Size and count are clamped
 * both in OnValidate and again in the getters.
 */
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// 植物状态显示设置。开启图标模式时，详情显示为一个图标和一个数字；
    /// 储水图标未单独配置时回退使用成长图标。
    /// </summary>
    [CreateAssetMenu(fileName = "PlantStatDisplaySettings", menuName = "Fenberio/UI/Plant Stat Display Settings")]
    public sealed class PlantStatDisplaySettings : ScriptableObject
    {
        /// <summary>
        /// FormerlySerializedAs keeps data stored under the field name displayMode when assets are
        /// loaded into useIcons.
        /// </summary>
        [Header("Display")]
        [SerializeField, UnityEngine.Serialization.FormerlySerializedAs("displayMode")]
        [Tooltip("关闭：分别显示生命和成长文本。开启：显示单个图标与对应数值。")]
        private bool useIcons;

        [Header("Icons")]
        [SerializeField] [Tooltip("生命值图标；详情中显示为单个图标加数字。")] private Sprite healthIcon;
        [SerializeField] [Tooltip("成长值图标；详情中显示为单个图标加数字。")] private Sprite growthIcon;
        [SerializeField] [Tooltip("储水图标；未单独配置时会回退使用成长图标。")] private Sprite waterIcon;
        [SerializeField, Min(4f)] private float iconSize = 16f;
        [SerializeField] private float iconSpacing = 2f;
        [SerializeField, HideInInspector, Min(1f)] private int maximumIconCount = 32;
        [SerializeField] private Color healthIconColor = Color.white;
        [SerializeField] private Color growthIconColor = Color.white;
        [SerializeField] private Color waterIconColor = new Color(0.35f, 0.72f, 1f, 1f);
        [SerializeField, HideInInspector] private Color inactiveIconColor = new Color(0.32f, 0.32f, 0.32f, 1f);

        public bool UseIcons
        {
            get { return useIcons; }
        }

        public PlantStatDisplayMode DisplayMode
        {
            get { return useIcons ? PlantStatDisplayMode.Icons : PlantStatDisplayMode.Text; }
        }
        public Sprite HealthIcon
        {
            get { return healthIcon; }
        }
        public Sprite GrowthIcon
        {
            get { return growthIcon; }
        }
        public Sprite WaterIcon
        {
            // Water falls back to the growth icon, and is still null if neither is set.
            get { return waterIcon != null ? waterIcon : growthIcon; }
        }
        public float IconSize
        {
            // Clamped again here because OnValidate runs only in the editor; a stored value of 2
            // reads as 4.
            get { return Mathf.Max(4f, iconSize); }
        }
        public float IconSpacing
        {
            get { return iconSpacing; }
        }
        public int MaximumIconCount
        {
            get { return Mathf.Max(1, maximumIconCount); }
        }
        public Color HealthIconColor
        {
            get { return healthIconColor; }
        }
        public Color GrowthIconColor
        {
            get { return growthIconColor; }
        }
        public Color WaterIconColor
        {
            get { return waterIconColor; }
        }
        public Color InactiveIconColor
        {
            get { return inactiveIconColor; }
        }

        public static PlantStatDisplaySettings LoadDefault()
        {
            // Resources.Load returns null when no asset exists at this path under a Resources
            // folder, so callers must handle null.
            return Resources.Load<PlantStatDisplaySettings>("UI/PlantStatDisplaySettings");
        }

        /// <summary>
        /// Only empty slots are filled; passing null leaves a slot unchanged.
        /// </summary>
        public void ConfigureDefaults(Sprite health, Sprite growth)
        {
            if (healthIcon == null) healthIcon = health;
            if (growthIcon == null) growthIcon = growth;
        }

        public void ConfigureWaterIcon(Sprite water)
        {
            if (waterIcon == null) waterIcon = water;
        }

        /// <summary>
        /// Any mode other than Icons turns icon display off.
        /// </summary>
        public void SetDisplayMode(PlantStatDisplayMode mode)
        {
            useIcons = mode == PlantStatDisplayMode.Icons;
        }

        private void OnValidate()
        {
            iconSize = Mathf.Max(4f, iconSize);
            maximumIconCount = Mathf.Max(1, maximumIconCount);
        }
    }
}
