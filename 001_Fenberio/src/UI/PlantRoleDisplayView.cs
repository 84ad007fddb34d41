/*
 * Shows a plant role as an icon plus a text label, and can build that UI row at runtime. Ensure
 * finds or creates a "PlantRole" child row holding an icon image and a text element, and wires
 * them into a new view. Show then fills the label and picks a sprite: first from the hybridization
 * settings, then from the serialized per-role sprites, and last from procedurally drawn icons
 * cached in static fields shared by every instance. Outside play mode, OnEnable and OnValidate
 * call Show with the serialized preview role so the layout can be checked while editing.
 */
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Plant Role portrait and label.  The editor preview uses the serialized
    /// role so the prefab can be checked while editing.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Role Display")]
    public sealed class PlantRoleDisplayView : MonoBehaviour
    {
        /// <summary>
        /// Width and height in pixels of generated icon textures, and also their pixels-per-unit,
        /// so a generated sprite is one world unit across.
        /// </summary>
        private const int IconSize = 32;

        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text label;
        [SerializeField, HideInInspector] private Sprite attackIcon;
        [SerializeField, HideInInspector] private Sprite defenseIcon;
        [SerializeField, HideInInspector] private Sprite supportIcon;

        [SerializeField]
        [Tooltip("仅用于非运行时的布局预览；运行时会由实际植物定位覆盖。")]
        private PlantRole editorPreviewRole;

        /// <summary>
        /// Fallback sprites created lazily, one per role, and shared by all instances; they are
        /// marked DontSave so they are not written into scenes or assets.
        /// </summary>
        private static Sprite generatedAttackIcon;
        private static Sprite generatedDefenseIcon;
        private static Sprite generatedSupportIcon;

        public Image Icon { get { return icon; } }
        public TMP_Text Label { get { return label; } }

        private void OnEnable()
        {
            RefreshEditorPreview();
        }

        private void OnValidate()
        {
            RefreshEditorPreview();
        }

        /// <summary>
        /// Activates the object and then sets the label and icon; settings may be null, in which
        /// case only serialized or generated icons are used. If no icon Image is assigned, only the
        /// label changes.
        /// </summary>
        public void Show(PlantRole role, PlantHybridizationSettings settings = null)
        {
            gameObject.SetActive(true);
            if (label != null)
            {
                label.text = "植物定位  " + PlantRoleResolver.GetDisplayName(role);
            }

            if (icon == null)
            {
                return;
            }

            icon.sprite = ResolveIcon(role, settings);
            // A white tint shows the sprite's own colours unchanged, and turning raycastTarget off
            // keeps the icon from blocking clicks.
            icon.color = Color.white;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void RefreshEditorPreview()
        {
            // In play mode the actual plant drives Show, so the preview role must not overwrite
            // it.
            if (Application.isPlaying)
            {
                return;
            }

            Show(editorPreviewRole);
        }

        /// <summary>Finds or creates the display under the given parent.</summary>
        public static PlantRoleDisplayView Ensure(RectTransform parent, TMP_Text styleSource, float preferredHeight)
        {
            // A null parent yields null. An existing child named "PlantRole" is reused only if it
            // carries this component; otherwise a new row is created, even if a child with that
            // name already exists.
            if (parent == null) return null;

            var existingTransform = parent.Find("PlantRole");
            var existing = existingTransform != null
                ? existingTransform.GetComponent<PlantRoleDisplayView>()
                : null;
            if (existing != null) return existing;

            var root = new GameObject("PlantRole", typeof(RectTransform),
                typeof(HorizontalLayoutGroup), typeof(LayoutElement), typeof(PlantRoleDisplayView));
            var rect = root.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Top-stretched anchors with a top-left pivot make the row span the parent's width at
            // its top with height preferredHeight, and SetAsFirstSibling puts it first so a parent
            // layout group places it above other children.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(0f, preferredHeight);
            rect.SetAsFirstSibling();

            var row = root.GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(2, 2, 1, 1);
            row.spacing = 6f;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;

            var rootLayout = root.GetComponent<LayoutElement>();
            rootLayout.minHeight = preferredHeight;
            rootLayout.preferredHeight = preferredHeight;

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
            iconObject.transform.SetParent(rect, false);
            var iconImage = iconObject.GetComponent<Image>();
            var iconLayout = iconObject.GetComponent<LayoutElement>();
            // The icon is square, 4 less than the row height but never below 18: preferredHeight
            // 28 gives 24, preferredHeight 16 gives 18.
            float iconSize = Mathf.Max(18f, preferredHeight - 4f);
            iconLayout.minWidth = iconLayout.preferredWidth = iconSize;
            iconLayout.minHeight = iconLayout.preferredHeight = iconSize;

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(LayoutElement));
            textObject.transform.SetParent(rect, false);
            var text = textObject.GetComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.CaplineLeft;
            // The label copies font, material, size, style and colour from styleSource so it
            // matches nearby text; without one it falls back to an 18-point dark colour.
            if (styleSource != null)
            {
                text.font = styleSource.font;
                text.fontSharedMaterial = styleSource.fontSharedMaterial;
                text.fontSize = styleSource.fontSize;
                text.fontStyle = styleSource.fontStyle;
                text.color = styleSource.color;
            }
            else
            {
                text.fontSize = 18f;
                text.color = new Color(0.20f, 0.18f, 0.14f);
            }
            // The text takes whatever width remains after the fixed-size icon.
            textObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            var result = root.GetComponent<PlantRoleDisplayView>();
            result.icon = iconImage;
            result.label = text;
            return result;
        }

        /// <summary>
        /// Lookup order is settings icon, then the serialized sprite for the role, then a generated
        /// sprite. Every role other than Attack and Defense takes the support branch.
        /// </summary>
        private Sprite ResolveIcon(PlantRole role, PlantHybridizationSettings settings)
        {
            var configured = settings != null ? settings.GetPlantRoleIcon(role) : null;
            if (configured != null) return configured;

            switch (role)
            {
                case PlantRole.Attack:
                    // The null-coalescing assignment builds each generated sprite on first use and
                    // returns the cached one afterwards.
                    return attackIcon != null ? attackIcon : (generatedAttackIcon ?? (generatedAttackIcon = CreateIcon(role)));
                case PlantRole.Defense:
                    return defenseIcon != null ? defenseIcon : (generatedDefenseIcon ?? (generatedDefenseIcon = CreateIcon(role)));
                default:
                    return supportIcon != null ? supportIcon : (generatedSupportIcon ?? (generatedSupportIcon = CreateIcon(role)));
            }
        }

        /// <summary>
        /// Draws a role-coloured shape on a transparent texture: two crossed thick lines with short
        /// strokes for Attack, a shield outline filled row by row for Defense, and a plus sign for
        /// every other role.
        /// </summary>
        private static Sprite CreateIcon(PlantRole role)
        {
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false)
            {
                name = string.Format("PlantRole_{0}_Runtime", role),
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };

            var background = new Color32(0, 0, 0, 0);
            var pixels = new Color32[IconSize * IconSize];

            Color32 color;
            if (role == PlantRole.Attack)
                color = new Color32(196, 78, 55, 255);
            else if (role == PlantRole.Defense)
                color = new Color32(60, 123, 188, 255);
            else
                color = new Color32(74, 155, 89, 255);

            if (role == PlantRole.Attack)
            {
                DrawLine(pixels, 7, 7, 24, 24, 3, color);
                DrawLine(pixels, 24, 7, 7, 24, 3, color);
                DrawLine(pixels, 5, 9, 10, 4, 2, color);
                DrawLine(pixels, 22, 4, 27, 9, 2, color);
            }
            else if (role == PlantRole.Defense)
            {
                for (int y = 6; y <= 24; y++)
                {
                    // Rows 6 to 15 span x 7 to 24; below row 15 each side narrows by one pixel
                    // every two rows, so y 24 gives inset 4 and spans x 11 to 20.
                    int inset = y <= 15 ? 0 : (y - 15) / 2;
                    FillRect(pixels, 7 + inset, y, IconSize - 8 - inset, y, color);
                }
            }
            else
            {
                // Two overlapping bars form the plus: the vertical one covers x 13 to 18 and y 5
                // to 26, the horizontal one x 5 to 26 and y 13 to 18.
                FillRect(pixels, 13, 5, IconSize - 14, IconSize - 6, color);
                FillRect(pixels, 5, 13, IconSize - 6, IconSize - 14, color);
            }

            texture.SetPixels32(pixels);
            // No mipmaps are updated, and the second argument makes the texture no longer
            // readable, so its pixels cannot be changed afterwards.
            texture.Apply(false, true);

            // Pivot is the centre and pixels-per-unit equals IconSize.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize),
                Vector2.one * 0.5f, IconSize);
            sprite.name = string.Format("PlantRole_{0}", role);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>
        /// Bresenham line stepping that stamps a square brush at each point; the brush spans
        /// thickness/2 on each side, so thickness 2 and 3 both paint 3 by 3 pixels.
        /// </summary>
        private static void DrawLine(Color32[] pixels, int x0, int y0, int x1, int y1, int thickness, Color32 color)
        {
            int dx = Mathf.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            // The error term tracks the distance from the ideal line; each step moves in x, in y
            // or in both, and the loop ends exactly at (x1, y1).
            int error = dx + dy;

            while (true)
            {
                FillRect(pixels, x0 - thickness / 2, y0 - thickness / 2, x0 + thickness / 2, y0 + thickness / 2, color);
                if (x0 == x1 && y0 == y1) break;
                int doubled = 2 * error;
                if (doubled >= dy)
                {
                    error += dy;
                    x0 += sx;
                }
                if (doubled <= dx)
                {
                    error += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Bounds are inclusive, and pixels outside the icon are skipped, so shapes near the edge
        /// are clipped instead of indexing past the array. Pixels are row-major and SetPixels32
        /// treats the first row as the bottom of the texture.
        /// </summary>
        private static void FillRect(Color32[] pixels, int minX, int minY, int maxX, int maxY, Color32 color)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (x < 0 || y < 0 || x >= IconSize || y >= IconSize) continue;
                    pixels[y * IconSize + x] = color;
                }
            }
        }
    }
}
