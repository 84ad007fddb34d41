/*
 * Fills a plant compendium detail panel from either a plant definition or a hybrid combination: a
 * "#id" label, three part-term rows (root, body, head) with a role line, and detail icons placed
 * inside those rows. When the layout is missing, the component builds it on demand: a term root,
 * one row per part cloned from a term prefab, per-row term collections and a part icon group whose
 * images are re-homed into the rows. EnsureTermViews has to succeed before any term or icon work
 * happens. EnsureTermRowPartIconLayout is also public and reports whether it altered the
 * hierarchy, so it can run outside play mode.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Compendium Detail View")]
    public sealed class PlantCompendiumDetailView : MonoBehaviour
    {
        [Header("Plant Identity")]
        [SerializeField] private TMP_Text plantIdLabel;
        [Header("Reusable Part Terms")]
        [SerializeField] private PlantPartTermView termPrefab;
        [SerializeField] private RectTransform termRoot;
        [Header("Detail Part Icons")]
        [SerializeField] private PlantDetailPartIconGroup partIconGroup;

        /// <summary>
        /// Row views looked up by child name under termRoot, or cloned from termPrefab; null until
        /// EnsureTermViews succeeds.
        /// </summary>
        private PlantPartTermView headTerm;
        private PlantPartTermView bodyTerm;
        private PlantPartTermView rootTerm;
        /// <summary>
        /// One collection per row, each built once around its row view and the prefab, and reused
        /// by every later Show call.
        /// </summary>
        private PlantPartTermCollection headTerms;
        private PlantPartTermCollection bodyTerms;
        private PlantPartTermCollection rootTerms;
        private PlantRoleDisplayView roleDisplay;

        public PlantPartTermView TermPrefab { get { return termPrefab; } }
        public RectTransform TermRoot { get { return termRoot; } }
        public TMP_Text PlantIdLabel { get { return plantIdLabel; } }
        public PlantDetailPartIconGroup PartIconGroup { get { return partIconGroup; } }

        /// <summary>
        /// The mapping id uses the single part assets, while the term rows use the part lists, so a
        /// definition with several heads still gets one id. A null plant hides the panel.
        /// </summary>
        public void Show(PlantDefinition plant)
        {
            if (plant == null)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);
            SetPlantId(ResolveMappingId(
                plant.RarityBalanceSettings,
                plant.HeadPartAsset,
                plant.BodyPartAsset,
                plant.RootPartAsset));
            ShowTerms(
                plant.HeadPartAssets,
                plant.BodyPartAssets,
                plant.RootPartAssets,
                plant.RarityBalanceSettings,
                plant.Range,
                plant.Effect);
        }

        /// <summary>
        /// ResolveSettings is called once for the id and once for the terms. Range is taken only
        /// from the root part and effect only from the head part; either is null when that part is
        /// missing.
        /// </summary>
        public void Show(PlantHybridCompendiumCombination combination)
        {
            if (combination == null || !combination.IsValid)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);
            SetPlantId(ResolveMappingId(
                combination.ResolveSettings(),
                combination.HeadPart,
                combination.BodyPart,
                combination.RootPart));
                ShowTerms(
                    combination.HeadPart,
                    combination.BodyPart,
                    combination.RootPart,
                    combination.ResolveSettings(),
                    combination.RootPart != null ? combination.RootPart.Range : null,
                    combination.HeadPart != null ? combination.HeadPart.Effect : null);
        }

        /// <summary>
        /// Resolving the icon group runs the full row layout pass, so hiding can still build term
        /// rows and icons when none exist yet.
        /// </summary>
        public void Hide()
        {
            SetPlantId(null);
            ResolvePartIconGroup()?.Clear();
            if (termRoot != null)
            {
                termRoot.gameObject.SetActive(false);
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Blank or whitespace ids hide the label entirely. Otherwise the id is trimmed and
        /// prefixed, so " A1 " shows as "#A1".
        /// </summary>
        private void SetPlantId(string id)
        {
            if (plantIdLabel == null)
            {
                return;
            }

            bool hasId = !string.IsNullOrWhiteSpace(id);
            plantIdLabel.text = hasId ? "#" + id.Trim() : string.Empty;
            plantIdLabel.gameObject.SetActive(hasId);
        }

        /// <summary>
        /// Both a missing settings asset and a failed lookup give an empty string, which SetPlantId
        /// treats as "no id".
        /// </summary>
        private static string ResolveMappingId(
            PlantHybridizationSettings settings,
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root)
        {
            string appearanceId;
            return settings != null && settings.TryGetCombinationAppearanceId(head, body, root, out appearanceId)
                ? appearanceId
                : string.Empty;
        }

        /// <summary>
        /// Wraps each single part in a one-element array, or an empty array when null, so both Show
        /// overloads share the list-based path.
        /// </summary>
        private bool ShowTerms(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantHybridizationSettings settings,
            PlantAbilityRangeConfiguration range,
            PlantAbilityEffectConfiguration effect)
        {
            return ShowTerms(
                head != null ? new[] { head } : Array.Empty<PlantHybridPartAsset>(),
                body != null ? new[] { body } : Array.Empty<PlantHybridPartAsset>(),
                root != null ? new[] { root } : Array.Empty<PlantHybridPartAsset>(),
                settings, range, effect);
        }

        private bool ShowTerms(
            IReadOnlyList<PlantHybridPartAsset> heads,
            IReadOnlyList<PlantHybridPartAsset> bodies,
            IReadOnlyList<PlantHybridPartAsset> roots,
            PlantHybridizationSettings settings,
            PlantAbilityRangeConfiguration range,
            PlantAbilityEffectConfiguration effect)
        {
            // Returns false without touching the UI when no term prefab can be found or loaded, or
            // when no RectTransform parent exists for the term root.
            if (!EnsureTermViews())
            {
                return false;
            }

            termRoot.gameObject.SetActive(true);
            // The role is derived from effect and range together; roleDisplay may still be null if
            // PlantRoleDisplayView.Ensure returned nothing.
            roleDisplay?.Show(PlantRoleResolver.Resolve(effect, range), settings);
            // Called again in case EnsureTermViews returned early on its fast path, where
            // collections are not rebuilt.
            EnsureTermCollections();
            rootTerms.Show(roots, settings, null, range);
            bodyTerms.Show(bodies, settings, null, range);
            headTerms.Show(heads, settings, null, range);
            // The icon group picks the first non-null part from each list, while the term
            // collections receive the whole lists.
            ResolvePartIconGroup()?.Show(heads, bodies, roots, range);

            return true;
        }

        public void ConfigurePartIconGroup(PlantDetailPartIconGroup group)
        {
            partIconGroup = group;
        }

        /// <summary>
        /// Every call reruns the row layout pass, which in play mode clears the group. Any Show
        /// that follows therefore starts from blank icons.
        /// </summary>
        private PlantDetailPartIconGroup ResolvePartIconGroup()
        {
            if (partIconGroup == null)
            {
                partIconGroup = GetComponentInChildren<PlantDetailPartIconGroup>(true);
            }
            EnsureTermRowPartIconLayout();
            return partIconGroup;
        }

        /// <summary>
        /// Returns true if it created, moved, renamed or reconfigured anything. A found or created
        /// group is always rebuilt around icons parented into the term rows.
        /// </summary>
        public bool EnsureTermRowPartIconLayout()
        {
            if (!EnsureTermViews())
            {
                return false;
            }

            bool changed = false;
            if (partIconGroup == null)
            {
                partIconGroup = GetComponentInChildren<PlantDetailPartIconGroup>(true);
            }

            if (partIconGroup == null)
            {
                // The fallback group sits in the top-right corner of termRoot with zero size. Its
                // icons live inside the rows, not under this object.
                GameObject rootObject = new GameObject("PartIcons", typeof(RectTransform), typeof(PlantDetailPartIconGroup));
                rootObject.layer = gameObject.layer;
                RectTransform rootRect = rootObject.GetComponent<RectTransform>();
                rootRect.SetParent(termRoot, false);
                rootRect.anchorMin = Vector2.one; rootRect.anchorMax = Vector2.one;
                rootRect.pivot = Vector2.one; rootRect.anchoredPosition = Vector2.zero;
                rootRect.sizeDelta = Vector2.zero;
                partIconGroup = rootObject.GetComponent<PlantDetailPartIconGroup>();
                changed = true;
            }

                // Enemy and friendly effect icons both go on the head row, with the friendly one
                // 40 units lower. Trigger goes on the body row and range on the root row.
                Image enemyEffect = EnsureRowIcon(
                    headTerm.transform,
                    "EnemyEffectIcon",
                    partIconGroup.EnemyEffectIcon,
                    Vector2.zero,
                    out bool rowChanged);
                changed |= rowChanged;
                Image friendlyEffect = EnsureRowIcon(
                    headTerm.transform,
                    "FriendlyEffectIcon",
                    partIconGroup.FriendlyEffectIcon,
                    new Vector2(0f, -40f),
                    out rowChanged);
                changed |= rowChanged;
                Image trigger = EnsureRowIcon(
                    bodyTerm.transform,
                    "TriggerIcon",
                    partIconGroup.TriggerIcon,
                    Vector2.zero,
                    out rowChanged);
                changed |= rowChanged;
                Image range = EnsureRowIcon(
                    rootTerm.transform,
                    "RangeIcon",
                    partIconGroup.RangeIcon,
                    Vector2.zero,
                    out rowChanged);
                changed |= rowChanged;

                // When the stored references differ from the row icons, the plain effect slot and
                // the enemy slot are both pointed at the same enemyEffect image.
                if (partIconGroup.EffectIcon != enemyEffect ||
                    partIconGroup.FriendlyEffectIcon != friendlyEffect ||
                    partIconGroup.TriggerIcon != trigger ||
                    partIconGroup.RangeIcon != range)
                {
                    partIconGroup.ConfigureReferences(enemyEffect, trigger, range);
                    partIconGroup.ConfigureSplitEffectReferences(enemyEffect, friendlyEffect);
                    changed = true;
                }
            // Any other Image left directly under the group object is destroyed, so only the four
            // row icons remain as its icons.
            changed |= RemoveObsoleteControllerIcons(enemyEffect, friendlyEffect, trigger, range);

                // In play mode the icons are blanked and the group deactivated. Shown content
                // therefore appears only through a later Show.
                if (Application.isPlaying)
                {
                    partIconGroup.Clear();
                }

            return changed;
        }

        /// <summary>
        /// Looks for an existing child named objectName in the row first, then falls back to the
        /// group's stored image, and creates a new image only if both are missing.
        /// </summary>
        private static Image EnsureRowIcon(
            Transform parent,
            string objectName,
            Image candidate,
            Vector2 defaultPosition,
            out bool changed)
        {
            changed = false;
            Transform existing = parent != null ? parent.Find(objectName) : null;
            Image image = existing != null ? existing.GetComponent<Image>() : null;
            if (image == null)
            {
                image = candidate;
            }

                // True when the image came from somewhere other than this row, such as the group's
                // old children or nowhere. Only those images get the default rect, so an icon
                // already positioned in its row keeps its layout.
                bool createdWithoutAuthoredPosition = image == null ||
                    image.transform.parent != parent;
                if (image == null)
            {
                image = CreateDetailPartIcon(parent, objectName, defaultPosition);
                changed = true;
            }
            else
            {
                // Reparenting uses worldPositionStays = false so the image takes its rect relative
                // to the row, not its old world placement.
                if (image.transform.parent != parent)
                {
                    image.rectTransform.SetParent(parent, false);
                    changed = true;
                }

                if (image.name != objectName)
                {
                    image.name = objectName;
                    changed = true;
                }

                    if (createdWithoutAuthoredPosition)
                    {
                        ApplyDefaultRowIconRect(image.rectTransform, defaultPosition);
                        changed = true;
                    }

                image.preserveAspect = true;
                image.raycastTarget = false;
            }

            // ignoreLayout stops any layout group on the row from sizing or moving the icon, so
            // the anchored position set here holds.
            LayoutElement layout = image.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = image.gameObject.AddComponent<LayoutElement>();
                changed = true;
            }

            if (!layout.ignoreLayout)
            {
                layout.ignoreLayout = true;
                changed = true;
            }

            return image;
        }

        /// <summary>
        /// New icons start disabled and inactive; PlantDetailPartIconGroup.SetIcon turns them on
        /// once a sprite is assigned.
        /// </summary>
        private static Image CreateDetailPartIcon(Transform parent, string objectName, Vector2 defaultPosition)
        {
            GameObject iconObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };

            RectTransform rect = iconObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
                ApplyDefaultRowIconRect(rect, defaultPosition);

            Image image = iconObject.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;

            // Keep it hidden until an icon is assigned.
            iconObject.SetActive(false);

            LayoutElement layout = iconObject.GetComponent<LayoutElement>();
            layout.ignoreLayout = true;
            // These preferred sizes differ from the 36×36 rect set by ApplyDefaultRowIconRect. The
            // rect is what sizes the icon, since layout ignores this element.
            layout.preferredWidth = 40f;
            layout.preferredHeight = 40f;
            return image;
        }

        /// <summary>
        /// Anchors and pivot sit at the row's top-left, so position offsets downward from there.
        /// For example (0, -40) puts a 36-unit icon just under one at (0, 0).
        /// </summary>
        private static void ApplyDefaultRowIconRect(RectTransform rect, Vector2 position)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(36f, 36f);
        }

        /// <summary>
        /// Runs backwards over the children because DestroyImmediate removes a child at once and
        /// would shift the later indices. Play mode uses the deferred Destroy instead, since Unity
        /// does not allow it outside play mode.
        /// </summary>
        private bool RemoveObsoleteControllerIcons( params Image[] retained)
        {
            if (partIconGroup == null) return false;
            bool changed = false;
            for (int index = partIconGroup.transform.childCount - 1; index >= 0; index--)
            {
                Transform child = partIconGroup.transform.GetChild(index);
                Image image = child.GetComponent<Image>();
                if (image == null || Array.IndexOf(retained, image) >= 0)
                {
                    continue;
                }

                changed = true;
                if (Application.isPlaying)
                {
                    Destroy(child.gameObject);
                }
                else
                {
                    DestroyImmediate(child.gameObject);
                }
            }

            return changed;
        }

        private bool EnsureTermViews()
        {
            // Fast path: rows already cached, so only the role display is filled in if it is
            // missing; collections are left to EnsureTermCollections.
            if (headTerm != null && bodyTerm != null && rootTerm != null)
            {
                if (roleDisplay == null)
                {
                    roleDisplay = PlantRoleDisplayView.Ensure(termRoot, rootTerm != null ? rootTerm.DescriptionLabel : null, 30f);
                }
                return true;
            }

            if (termPrefab == null)
            {
                termPrefab = PlantPartTermView.LoadCompendium();
            }

            if (termPrefab == null)
            {
                return false;
            }

            if (termRoot == null)
            {
                // Transform.Find returns null when there is no "Viewport/Content" child, so the
                // term root falls back to being a direct child of this object.
                RectTransform parent = transform.Find("Viewport/Content") as RectTransform
                    ?? transform as RectTransform;
                if (parent == null) return false;
                GameObject rootObject = new GameObject("PlantPartTerms", typeof(RectTransform));
                termRoot = rootObject.GetComponent<RectTransform>();
                termRoot.SetParent(parent, false);
                termRoot.anchorMin = new Vector2(0f, 1f);
                termRoot.anchorMax = new Vector2(0f, 1f);
                termRoot.pivot = new Vector2(0f, 1f);
                // Default placement: 18 units in from the left and 660 down from the top of the
                // parent, sized 300×128 to hold the three stacked rows.
                termRoot.anchoredPosition = new Vector2(18f, -660f);
                termRoot.sizeDelta = new Vector2(300f, 128f);
            }

            // Reusing rows found by name keeps repeated calls from adding duplicates. New rows are
            // stacked 42 units apart at 0, -42 and -84, which leaves a 2-unit gap between the
            // 40-unit-high rows.
            rootTerm = FindTerm("RootTerm") ?? CreateTerm("RootTerm", 0f);
            bodyTerm = FindTerm("BodyTerm") ?? CreateTerm("BodyTerm", -42f);
            headTerm = FindTerm("HeadTerm") ?? CreateTerm("HeadTerm", -84f);
            roleDisplay = PlantRoleDisplayView.Ensure(termRoot, rootTerm != null ? rootTerm.DescriptionLabel : null, 30f);
            EnsureTermCollections();
            return true;
        }

        /// <summary>
        /// Each collection is created only once and only for a row that exists, so calling this
        /// repeatedly is harmless.
        /// </summary>
        private void EnsureTermCollections()
        {
            if (headTerm != null && headTerms == null)
            {
                headTerms = new PlantPartTermCollection(headTerm, termPrefab);
            }
            if (bodyTerm != null && bodyTerms == null)
            {
                bodyTerms = new PlantPartTermCollection(bodyTerm, termPrefab);
            }
            if (rootTerm != null && rootTerms == null)
            {
                rootTerms = new PlantPartTermCollection(rootTerm, termPrefab);
            }
        }

        /// <summary>
        /// The row stretches across termRoot's full width (anchor x 0 to 1, width delta 0) and is
        /// 40 units tall, hanging down from the top by y.
        /// </summary>
        private PlantPartTermView CreateTerm(string objectName, float y)
        {
            PlantPartTermView term = Instantiate(termPrefab, termRoot);
            term.name = objectName;
            RectTransform rect = term.transform as RectTransform;
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(0f, y);
                rect.sizeDelta = new Vector2(0f, 40f);
            }

            return term;
        }

        /// <summary>
        /// Searches only direct children of termRoot by exact name. It returns null if termRoot is
        /// unset or the child has no PlantPartTermView.
        /// </summary>
        private PlantPartTermView FindTerm(string objectName)
        {
            Transform child = termRoot != null ? termRoot.Find(objectName) : null;
            return child != null ? child.GetComponent<PlantPartTermView>() : null;
        }
    }
}
