/*
 * Drives a plant's two-slot stat readout in Unity UI: a health slot and a secondary slot that is
 * reused for growth, stored water or remaining gather count. Each slot has a text label and an
 * icon root. The public Show methods choose text or compact icon form for each slot, then hide one
 * form and fill the other. The choice depends on the resolved settings' display mode, the
 * available sprites and whether the icon root has direct Icon and Value children.
 * EnsureAuthoredCompactLayouts builds those children when they are missing, and ShowCompact calls
 * it first so that icon form can be forced. Clear and ShowPlaceholder reset both slots without
 * showing values.
 */
using TMP = TMPro.TMP_Text;

namespace Fenberio.UI
{
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.AddComponentMenu("Fenberio/UI/Plant Stat Display")]
    public sealed class PlantStatDisplayView : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Starting value of maximumIconsPerRow on a newly added component.
        /// </summary>
        public const int StandardMaximumIconsPerRow = 20;

        /// <summary>
        /// Child names looked up under each icon root; Transform.Find with a plain name searches
        /// only direct children, so deeper objects with these names are not found.
        /// </summary>
        private const string CompactIconName = "Icon";
        /// <summary>
        /// Optional child: it is shown with a value and hidden for placeholders, but
        /// EnsureCompactMetricLayout never creates it.
        /// </summary>
        private const string CompactMultiplierName = "X";
        private const string CompactValueName = "Value";

        /// <summary>
        /// When this is left empty, ResolveSettings falls back to
        /// PlantStatDisplaySettings.LoadDefault on every call.
        /// </summary>
        [UnityEngine.SerializeField]
        private PlantStatDisplaySettings settings;

        [UnityEngine.SerializeField]
        private TMP healthText;

        [UnityEngine.SerializeField]
        private TMP growthText;

        [UnityEngine.SerializeField]
        private UnityEngine.RectTransform healthIconsRoot;

        [UnityEngine.SerializeField]
        private UnityEngine.RectTransform growthIconsRoot;

        /// <summary>
        /// Kept at 1 or more by the Min attribute in the inspector, by ConfigureMaximumIconsPerRow,
        /// and again when read through MaximumIconsPerRow.
        /// </summary>
        [UnityEngine.SerializeField]
        [UnityEngine.Min(1)]
        [UnityEngine.HideInInspector]
        private int maximumIconsPerRow = StandardMaximumIconsPerRow;

        public PlantStatDisplaySettings Settings => settings;

        public TMP HealthText => healthText;

        public TMP GrowthText => growthText;

        public UnityEngine.RectTransform HealthIconsRoot => healthIconsRoot;

        public UnityEngine.RectTransform GrowthIconsRoot => growthIconsRoot;

        /// <summary>
        /// The Value child of the health icon root, or null when the root, that child or its text
        /// component is missing.
        /// </summary>
        public TMP HealthValueText => FindDirect<TMP>(healthIconsRoot, CompactValueName);

        public TMP GrowthValueText => FindDirect<TMP>(growthIconsRoot, CompactValueName);

        /// <summary>
        /// Points at whichever form of the slot is currently shown; see ResolveVisibleMetricTarget
        /// for the order.
        /// </summary>
        public UnityEngine.RectTransform TutorialHealthFocusTarget => ResolveVisibleMetricTarget(healthIconsRoot, healthText);

        public UnityEngine.RectTransform TutorialGrowthFocusTarget => ResolveVisibleMetricTarget(growthIconsRoot, growthText);

        /// <summary>
        /// Clamped again on read, so a serialized value below 1 still reports 1.
        /// </summary>
        public int MaximumIconsPerRow => UnityEngine.Mathf.Max(1, maximumIconsPerRow);

        /// <summary>
        /// Replaces all five references at once, nulls included; every display method skips a null
        /// label or root without error.
        /// </summary>
        public void ConfigureReferences(
            PlantStatDisplaySettings displaySettings,
            TMP health,
            TMP growth,
            UnityEngine.RectTransform healthIconRoot,
            UnityEngine.RectTransform growthIconRoot)
        {
            settings = displaySettings;
            healthText = health;
            growthText = growth;
            healthIconsRoot = healthIconRoot;
            growthIconsRoot = growthIconRoot;
        }

        public void ConfigureMaximumIconsPerRow(int value)
        {
            maximumIconsPerRow = UnityEngine.Mathf.Max(1, value);
        }

        /// <summary>
        /// Priority order: an icon root active in the hierarchy, then an active label, then the
        /// icon root even when hidden, then the label's rect. Returns null only when both are
        /// missing.
        /// </summary>
        private static UnityEngine.RectTransform ResolveVisibleMetricTarget(
            UnityEngine.RectTransform iconsRoot,
            TMP text)
        {
            if (iconsRoot != null && iconsRoot.gameObject.activeInHierarchy)
            {
                return iconsRoot;
            }

            if (text != null && text.gameObject.activeInHierarchy)
            {
                return text.rectTransform;
            }

            if (iconsRoot != null)
            {
                return iconsRoot;
            }

            return text == null ? null : text.rectTransform;
        }

        /// <summary>
        /// Builds missing Icon and Value children under both roots, using the resolved sprites and
        /// colors and "1" as the preview value. The non-short-circuit | makes the growth side run
        /// even when the health side already reported a change. The result is true if either side
        /// altered anything.
        /// </summary>
        public bool EnsureAuthoredCompactLayouts()
        {
            var resolved = ResolveSettings();
            return EnsureCompactMetricLayout(
                healthIconsRoot,
                healthText,
                resolved == null ? null : resolved.HealthIcon,
                resolved == null ? UnityEngine.Color.white : resolved.HealthIconColor,
                resolved,
                "1",
                out _,
                out _) | EnsureCompactMetricLayout(
                growthIconsRoot,
                growthText,
                resolved == null ? null : resolved.GrowthIcon,
                resolved == null ? UnityEngine.Color.white : resolved.GrowthIconColor,
                resolved,
                "1",
                out _,
                out _);
        }

        /// <summary>
        /// Behaves exactly like EnsureAuthoredCompactLayouts.
        /// </summary>
        public bool EnsureAuthoredGridLayouts()
        {
            return EnsureAuthoredCompactLayouts();
        }

        /// <summary>
        /// Health and growth with no maximum values; the display mode decides text or icons.
        /// </summary>
        public void Show(float health, float growth)
        {
            Show(health, true, growth, false, 0f, false, 0f);
        }

        /// <summary>
        /// Builds the compact layouts first, then forces icon form whatever the DisplayMode is.
        /// Health still falls back to text when settings are null or HealthIcon is null, and growth
        /// falls back to text when GrowthIcon is null.
        /// </summary>
        public void ShowCompact(float health, float growth)
        {
            var resolved = ResolveSettings();
            EnsureAuthoredCompactLayouts();
            ShowMetrics(
                health,
                false,
                0f,
                true,
                growth,
                false,
                0f,
                "成长",
                resolved == null ? null : resolved.GrowthIcon,
                resolved == null ? UnityEngine.Color.white : resolved.GrowthIconColor,
                resolved,
                true);
        }

        /// <summary>
        /// Health only; the secondary slot is hidden in both forms.
        /// </summary>
        public void ShowHealth(float health)
        {
            Show(health, false, 0f, false, 0f, false, 0f);
        }

        /// <summary>
        /// Reuses the secondary slot for stored water, which always shows its maximum, while health
        /// shows its maximum too. With null settings the water sprite is null, so water stays in
        /// text form and the fixed color is never drawn.
        /// </summary>
        public void ShowResources(
            float health,
            float healthMaximum,
            bool showWater,
            float water,
            float waterMaximum)
        {
            var resolved = ResolveSettings();
            ShowMetrics(health, true, healthMaximum, showWater, water, true, waterMaximum, "储水",
                resolved == null ? null : resolved.WaterIcon,
                resolved == null ? new UnityEngine.Color(0.35f, 0.72f, 1f) : resolved.WaterIconColor,
                resolved);
        }

        /// <summary>
        /// Blanks the health slot in both forms and shows water with its maximum in the secondary
        /// slot. Icon form needs Icons mode, a WaterIcon sprite and authored Icon and Value
        /// children under growthIconsRoot; otherwise the text label is used.
        /// </summary>
        public void ShowWater(float water, float waterMaximum)
        {
            var resolved = ResolveSettings();
            var useIcon = UsesCompactIcons(resolved);
            var sprite = resolved == null ? null : resolved.WaterIcon;
            var useCompactWater = useIcon && sprite != null && HasAuthoredCompactMetric(growthIconsRoot);
            SetTextMetric(healthText, false, string.Empty, 0f, false, 0f);
            HideCompactMetric(healthIconsRoot);
            SetTextMetric(growthText, !useCompactWater, "储水", water, true, waterMaximum);
            SetCompactMetric(growthIconsRoot, useCompactWater, water, true, waterMaximum, sprite,
                resolved == null ? new UnityEngine.Color(0.35f, 0.72f, 1f) : resolved.WaterIconColor);
        }

        /// <summary>
        /// Works like ShowWater but draws a caller-supplied sprite in white; a null gatherIcon
        /// forces text form.
        /// </summary>
        public void ShowGatherCount(float remainingCount, float maximumCount, UnityEngine.Sprite gatherIcon)
        {
            var resolved = ResolveSettings();
            var useIcon = UsesCompactIcons(resolved) && gatherIcon != null && HasAuthoredCompactMetric(growthIconsRoot);
            SetTextMetric(healthText, false, string.Empty, 0f, false, 0f);
            HideCompactMetric(healthIconsRoot);
            SetTextMetric(growthText, !useIcon, "剩余可采集", remainingCount, true, maximumCount);
            SetCompactMetric(growthIconsRoot, useIcon, remainingCount, true, maximumCount, gatherIcon,
                UnityEngine.Color.white);
        }

        public void Show(
            float health,
            bool showGrowth,
            float growth,
            bool showHealthMaximum,
            float healthMaximum,
            bool showGrowthMaximum,
            float growthMaximum)
        {
            var resolved = ResolveSettings();
            ShowMetrics(
                health,
                showHealthMaximum,
                healthMaximum,
                showGrowth,
                growth,
                showGrowthMaximum,
                growthMaximum,
                "成长",
                resolved == null ? null : resolved.GrowthIcon,
                resolved == null ? UnityEngine.Color.white : resolved.GrowthIconColor,
                resolved);
        }

        /// <summary>
        /// Decides text or icon form for each slot, then writes both forms of both slots, so at
        /// most one form of each slot stays active. Example: in Icons mode, with HealthIcon set and
        /// Icon and Value under healthIconsRoot, useCompactHealth is true, so healthText is hidden
        /// and the icon root shows the value. With showSecondary false, both secondary forms are
        /// hidden.
        /// </summary>
        private void ShowMetrics(
            float health,
            bool showHealthMaximum,
            float healthMaximum,
            bool showSecondary,
            float secondary,
            bool showSecondaryMaximum,
            float secondaryMaximum,
            string secondaryName,
            UnityEngine.Sprite secondaryIcon,
            UnityEngine.Color secondaryColor,
            PlantStatDisplaySettings resolved,
            bool forceCompactIcons = false)
        {
            // forceCompactIcons lets ShowCompact bypass DisplayMode; the sprite and
            // authored-children checks still apply.
            var useIcons = forceCompactIcons || UsesCompactIcons(resolved);
            var useCompactHealth = useIcons && resolved != null && resolved.HealthIcon != null && HasAuthoredCompactMetric(healthIconsRoot);
            var useCompactSecondary = showSecondary && useIcons && secondaryIcon != null && HasAuthoredCompactMetric(growthIconsRoot);
            SetTextMetric(healthText, !useCompactHealth, "生命", health, showHealthMaximum, healthMaximum);
            SetTextMetric(growthText, showSecondary && !useCompactSecondary, secondaryName, secondary,
                showSecondaryMaximum, secondaryMaximum);
            SetCompactMetric(
                healthIconsRoot,
                useCompactHealth,
                health,
                showHealthMaximum,
                healthMaximum,
                resolved == null ? null : resolved.HealthIcon,
                resolved == null ? UnityEngine.Color.white : resolved.HealthIconColor);
            SetCompactMetric(
                growthIconsRoot,
                useCompactSecondary,
                secondary,
                showSecondaryMaximum,
                secondaryMaximum,
                secondaryIcon,
                secondaryColor);
        }

        /// <summary>
        /// Deactivates both labels and both icon roots entirely.
        /// </summary>
        public void Clear()
        {
            SetTextMetric(healthText, false, string.Empty, 0f, false, 0f);
            SetTextMetric(growthText, false, string.Empty, 0f, false, 0f);
            HideCompactMetric(healthIconsRoot);
            HideCompactMetric(growthIconsRoot);
        }

        /// <summary>
        /// Hides both labels but keeps each icon root active with its icon, multiplier and value
        /// hidden; a root that lacks Icon or Value children is hidden instead.
        /// </summary>
        public void ShowPlaceholder()
        {
            SetTextMetric(healthText, false, string.Empty, 0f, false, 0f);
            SetTextMetric(growthText, false, string.Empty, 0f, false, 0f);
            ShowCompactPlaceholder(healthIconsRoot);
            ShowCompactPlaceholder(growthIconsRoot);
        }

        private PlantStatDisplaySettings ResolveSettings()
        {
            // The result is not stored in the field, so LoadDefault runs again on each call while
            // settings is empty; every caller copes with a null result.
            return settings == null ? PlantStatDisplaySettings.LoadDefault() : settings;
        }

        private static bool UsesCompactIcons(PlantStatDisplaySettings resolved)
        {
            // Null settings mean text form.
            return resolved != null && resolved.DisplayMode == PlantStatDisplayMode.Icons;
        }

        /// <summary>
        /// Visible text is the name, a space and the formatted value, plus "/maximum" when asked;
        /// for example, value 7 with maximum 10 ends in "7/10".
        /// </summary>
        private static void SetTextMetric(
            TMP label,
            bool visible,
            string metricName,
            float value,
            bool showMaximum,
            float maximum)
        {
            if (label == null)
            {
                return;
            }

            // Hidden labels are also emptied, so reactivating one elsewhere shows no old value.
            label.gameObject.SetActive(visible);
            if (!visible)
            {
                label.text = string.Empty;
                return;
            }

            label.text = showMaximum
                ? metricName + " " + Format(value) + "/" + Format(maximum)
                : metricName + " " + Format(value);
        }

        /// <summary>
        /// Activates the root before checking its children, then deactivates it again if Icon or
        /// Value is missing, so an unauthored root never stays visible. Unlike
        /// EnsureCompactMetricLayout, it never creates children and leaves layout and raycasting
        /// untouched.
        /// </summary>
        private static void SetCompactMetric(
            UnityEngine.RectTransform root,
            bool visible,
            float value,
            bool showMaximum,
            float maximum,
            UnityEngine.Sprite sprite,
            UnityEngine.Color color)
        {
            if (root == null)
            {
                return;
            }

            root.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            if (!TryResolveAuthoredCompactMetric(root, out var icon, out var valueLabel))
            {
                root.gameObject.SetActive(false);
                return;
            }

            // Icon and value are reactivated here because ShowCompactPlaceholder deactivates them.
            if (icon != null)
            {
                icon.gameObject.SetActive(true);
                icon.sprite = sprite;
                icon.color = color;
                icon.preserveAspect = true;
                icon.type = UnityEngine.UI.Image.Type.Simple;
                icon.fillAmount = 1f;
            }

            // Restores the multiplier that ShowCompactPlaceholder may have hidden.
            SetCompactMultiplierVisible(root, true);

            if (valueLabel != null)
            {
                valueLabel.gameObject.SetActive(true);
                valueLabel.text = showMaximum
                    ? Format(value) + "/" + Format(maximum)
                    : Format(value);
            }
        }

        private static void ShowCompactPlaceholder(UnityEngine.RectTransform root)
        {
            if (root == null)
            {
                return;
            }

            if (!TryResolveAuthoredCompactMetric(root, out var icon, out var valueLabel))
            {
                root.gameObject.SetActive(false);
                return;
            }

            root.gameObject.SetActive(true);
            if (icon != null)
            {
                icon.gameObject.SetActive(false);
            }

            SetCompactMultiplierVisible(root, false);

            if (valueLabel != null)
            {
                valueLabel.text = string.Empty;
                valueLabel.gameObject.SetActive(false);
            }
        }

        private static void HideCompactMetric(UnityEngine.RectTransform root)
        {
            if (root == null)
            {
                return;
            }

            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// A missing multiplier child is simply ignored.
        /// </summary>
        private static void SetCompactMultiplierVisible(UnityEngine.RectTransform root, bool visible)
        {
            var multiplier = root == null ? null : root.Find(CompactMultiplierName);
            if (multiplier != null)
            {
                multiplier.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Creates a missing Icon (Image) or Value (TextMeshProUGUI) child on the root's layer,
        /// normalizes both, and returns true when anything was created or altered. Default sizes
        /// and layout values go only to children created here, so existing children keep their
        /// layout. Sprite, color and the fixed image and text flags are still enforced on them.
        /// Both out values are null when root is null.
        /// </summary>
        private static bool EnsureCompactMetricLayout(
            UnityEngine.RectTransform root,
            TMP textTemplate,
            UnityEngine.Sprite sprite,
            UnityEngine.Color color,
            PlantStatDisplaySettings resolved,
            string previewValue,
            out UnityEngine.UI.Image icon,
            out TMP valueLabel)
        {
            icon = null;
            valueLabel = null;
            if (root == null)
            {
                return false;
            }

            var changed = false;
            icon = FindDirect<UnityEngine.UI.Image>(root, CompactIconName);
            var createdIcon = icon == null;
            if (icon == null)
            {
                var iconObject = new UnityEngine.GameObject(
                    CompactIconName,
                    typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.CanvasRenderer),
                    typeof(UnityEngine.UI.Image),
                    typeof(UnityEngine.UI.LayoutElement));
                iconObject.layer = root.gameObject.layer;
                // With worldPositionStays false, the new child keeps its own local values instead
                // of compensating for the root's transform.
                iconObject.transform.SetParent(root, false);
                icon = iconObject.GetComponent<UnityEngine.UI.Image>();
                changed = true;
            }

            valueLabel = FindDirect<TMP>(root, CompactValueName);
            var createdValue = valueLabel == null;
            if (valueLabel == null)
            {
                var valueObject = new UnityEngine.GameObject(
                    CompactValueName,
                    typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.CanvasRenderer),
                    typeof(TMPro.TextMeshProUGUI),
                    typeof(UnityEngine.UI.LayoutElement));
                valueObject.layer = root.gameObject.layer;
                valueObject.transform.SetParent(root, false);
                valueLabel = valueObject.GetComponent<TMPro.TextMeshProUGUI>();
                // The slot's text label acts as the style template for a new value label.
                CopyTextStyle(textTemplate, valueLabel);
                changed = true;
            }

            // Only newly created children are reordered. Example: with existing X at index 0, a
            // new icon added at index 1 moves to 0, and a new value added at index 2 is already
            // last.
            if (createdIcon && icon.transform.GetSiblingIndex() != 0)
            {
                icon.transform.SetSiblingIndex(0);
                changed = true;
            }

            if (createdValue && valueLabel.transform.GetSiblingIndex() != root.childCount - 1)
            {
                valueLabel.transform.SetAsLastSibling();
                changed = true;
            }

            // 16 is the fallback size when no settings resolve.
            var iconSize = resolved == null ? 16f : resolved.IconSize;
            changed |= ConfigureIcon(icon, sprite, color, iconSize, createdIcon);
            changed |= ConfigureValueLabel(valueLabel, iconSize, previewValue, createdValue);
            return changed;
        }

        /// <summary>
        /// Writes only properties that differ, so the return value reports real changes. Sprite,
        /// color, Simple type, preserved aspect and disabled raycasting are enforced on every call.
        /// Size and LayoutElement values apply only when applyDefaultLayout is true; for example,
        /// iconSize 16 gives a 16x16 sizeDelta, min and preferred 16, and flexible 0.
        /// </summary>
        private static bool ConfigureIcon(
            UnityEngine.UI.Image icon,
            UnityEngine.Sprite sprite,
            UnityEngine.Color color,
            float iconSize,
            bool applyDefaultLayout)
        {
            var changed = false;
            if (icon.sprite != sprite)
            {
                icon.sprite = sprite;
                changed = true;
            }

            if (icon.color != color)
            {
                icon.color = color;
                changed = true;
            }

            if (!icon.preserveAspect)
            {
                icon.preserveAspect = true;
                changed = true;
            }

            if (icon.type != UnityEngine.UI.Image.Type.Simple)
            {
                icon.type = UnityEngine.UI.Image.Type.Simple;
                changed = true;
            }

            if (icon.raycastTarget)
            {
                icon.raycastTarget = false;
                changed = true;
            }

            if (!applyDefaultLayout)
            {
                return changed;
            }

            var rect = icon.rectTransform;
            var size = new UnityEngine.Vector2(iconSize, iconSize);
            if (rect.sizeDelta != size)
            {
                rect.sizeDelta = size;
                changed = true;
            }

            var layout = icon.GetComponent<UnityEngine.UI.LayoutElement>();
            if (layout == null)
            {
                layout = icon.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
                changed = true;
            }

            changed |= SetLayoutValue(layout.minWidth, iconSize, value => layout.minWidth = value);
            changed |= SetLayoutValue(layout.minHeight, iconSize, value => layout.minHeight = value);
            changed |= SetLayoutValue(layout.preferredWidth, iconSize, value => layout.preferredWidth = value);
            changed |= SetLayoutValue(layout.preferredHeight, iconSize, value => layout.preferredHeight = value);
            changed |= SetLayoutValue(layout.flexibleWidth, 0f, value => layout.flexibleWidth = value);
            changed |= SetLayoutValue(layout.flexibleHeight, 0f, value => layout.flexibleHeight = value);
            return changed;
        }

        /// <summary>
        /// Disables raycasting and wrapping, sets overflow mode and fills an empty label with the
        /// preview value. New labels get a height equal to the icon size, and a width that can
        /// stretch (min 0, flexible 1) beside the fixed-size icon.
        /// </summary>
        private static bool ConfigureValueLabel(
            TMP valueLabel,
            float iconSize,
            string previewValue,
            bool applyDefaultLayout)
        {
            var changed = false;
            if (valueLabel.raycastTarget)
            {
                valueLabel.raycastTarget = false;
                changed = true;
            }

            if (valueLabel.enableWordWrapping)
            {
                valueLabel.enableWordWrapping = false;
                changed = true;
            }

            if (valueLabel.overflowMode != TMPro.TextOverflowModes.Overflow)
            {
                valueLabel.overflowMode = TMPro.TextOverflowModes.Overflow;
                changed = true;
            }

            // Only empty labels get the preview, so authored text is kept; CopyTextStyle has just
            // emptied new labels, so they always show it.
            if (string.IsNullOrEmpty(valueLabel.text) && !string.IsNullOrEmpty(previewValue))
            {
                valueLabel.text = previewValue;
                changed = true;
            }

            if (!applyDefaultLayout)
            {
                return changed;
            }

            var layout = valueLabel.GetComponent<UnityEngine.UI.LayoutElement>();
            if (layout == null)
            {
                layout = valueLabel.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
                changed = true;
            }

            changed |= SetLayoutValue(layout.minWidth, 0f, value => layout.minWidth = value);
            changed |= SetLayoutValue(layout.minHeight, iconSize, value => layout.minHeight = value);
            changed |= SetLayoutValue(layout.preferredHeight, iconSize, value => layout.preferredHeight = value);
            changed |= SetLayoutValue(layout.flexibleWidth, 1f, value => layout.flexibleWidth = value);
            changed |= SetLayoutValue(layout.flexibleHeight, 0f, value => layout.flexibleHeight = value);
            return changed;
        }

        /// <summary>
        /// Mathf.Approximately keeps float noise from counting as a change; the setter runs only
        /// when the values differ, and true reports that it ran.
        /// </summary>
        private static bool SetLayoutValue(float current, float value, System.Action<float> apply)
        {
            if (UnityEngine.Mathf.Approximately(current, value))
            {
                return false;
            }

            apply(value);
            return true;
        }

        /// <summary>
        /// Copies font, material, size, style and color from the template when one exists;
        /// otherwise it assigns TMP's default font asset only if the target has no font. Alignment,
        /// wrapping, overflow, raycasting and an empty text are set in every case.
        /// </summary>
        private static void CopyTextStyle(TMP source, TMP target)
        {
            if (target == null)
            {
                return;
            }

            if (source != null)
            {
                target.font = source.font;
                target.fontSharedMaterial = source.fontSharedMaterial;
                target.fontSize = source.fontSize;
                target.fontStyle = source.fontStyle;
                target.color = source.color;
            }
            else if (target.font == null)
            {
                target.font = TMPro.TMP_Settings.defaultFontAsset;
            }

            target.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            target.enableWordWrapping = false;
            target.overflowMode = TMPro.TextOverflowModes.Overflow;
            target.raycastTarget = false;
            target.text = string.Empty;
        }

        /// <summary>
        /// A null root, a missing child or a missing component all give null.
        /// </summary>
        private static T FindDirect<T>(UnityEngine.RectTransform root, string childName)
            where T : UnityEngine.Component
        {
            var child = root == null ? null : root.Find(childName);
            return child == null ? null : child.GetComponent<T>();
        }

        private static bool HasAuthoredCompactMetric(UnityEngine.RectTransform root)
        {
            return TryResolveAuthoredCompactMetric(root, out _, out _);
        }

        /// <summary>
        /// A slot counts as authored only when both the Icon Image and the Value text exist as
        /// direct children; the multiplier is not required.
        /// </summary>
        private static bool TryResolveAuthoredCompactMetric(
            UnityEngine.RectTransform root,
            out UnityEngine.UI.Image icon,
            out TMP valueLabel)
        {
            icon = FindDirect<UnityEngine.UI.Image>(root, CompactIconName);
            valueLabel = FindDirect<TMP>(root, CompactValueName);
            return icon != null && valueLabel != null;
        }

        /// <summary>
        /// Whole numbers print without decimals and other values keep at most one decimal: 3.0
        /// gives "3", 2.46 gives "2.5" and 2.04 gives "2". Both branches format with the current
        /// culture.
        /// </summary>
        private static string Format(float value)
        {
            return UnityEngine.Mathf.Approximately(value, UnityEngine.Mathf.Round(value))
                ? UnityEngine.Mathf.RoundToInt(value).ToString()
                : value.ToString("0.#");
        }
    }
}
