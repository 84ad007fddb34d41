/*
 * Drives a grid of authored NativePlantAutoPlantElementView cells. It collects them from
 * contentRoot in sibling order, binds those that have a definition, and refreshes their available
 * counts on an unscaled-time interval while playing. Counts come from a
 * CharacterAutoGatherController found in the scene or, when none is found, from a count of mature
 * WildPlantGatherable entries with the same definition. GetSortedNativeDefinitions is a separate
 * static helper that lists catalog plants without duplicates, ordered by id.
 */
using System;
using System.Collections.Generic;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Native Plant Auto Plant Grid View")]
    public sealed class NativePlantAutoPlantGridView : MonoBehaviour
    {
        [SerializeField] private RectTransform contentRoot;
        /// <summary>
        /// The Min attribute keeps the inspector value at 1 or more, and ColumnCount clamps to at
        /// least 1 as well.
        /// </summary>
        [SerializeField, Min(1f)] private int columnCount = 12;
        /// <summary>
        /// Update also floors this to 0.05 seconds.
        /// </summary>
        [SerializeField, Min(0.05f)] private float refreshInterval = 0.25f;
        [SerializeField, Range(0f, 1f)] private float unavailableAlpha = 0.42f;

        private readonly List<NativePlantAutoPlantElementView> elements = new List<NativePlantAutoPlantElementView>();
        private float nextRefreshTime;
        private CharacterAutoGatherController autoGather;

        public RectTransform ContentRoot => contentRoot;
        public int ColumnCount => Mathf.Max(1, columnCount);
        public IReadOnlyList<NativePlantAutoPlantElementView> Elements => elements;

        private void Awake()
        {
            ResolveReferences();
            BindAuthoredElements();
        }

        /// <summary>
        /// Each enable rebuilds the cell list from the children present at that moment.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            BindAuthoredElements();
        }

        private void Update()
        {
            if (!Application.isPlaying || Time.unscaledTime < nextRefreshTime)
            {
                return;
            }
            // Example: with a 0.25 interval and a refresh at 3.0 s, the next refresh runs on the
            // first frame at or after 3.25 s.
            nextRefreshTime = Time.unscaledTime + Mathf.Max(0.05f, refreshInterval);
            RefreshCounts();
        }

        public void BindAuthoredElements()
        {
            ResolveReferences();
            // The list is cleared before rebuilding; contentRoot falls back to this transform, so
            // it is null only when that transform is not a RectTransform.
            elements.Clear();
            if (contentRoot == null)
            {
                return;
            }

            // Inactive cells are included.
            NativePlantAutoPlantElementView[] authored = contentRoot.GetComponentsInChildren<NativePlantAutoPlantElementView>(true);
            // Sibling indexes count per parent, so this order follows the layout only for cells
            // that share one parent.
            Array.Sort(authored, (left, right) => left.transform.GetSiblingIndex().CompareTo(right.transform.GetSiblingIndex()));
            for (int index = 0; index < authored.Length; index++)
            {
                NativePlantAutoPlantElementView element = authored[index];
                // Cells without a definition are left out and never receive counts.
                if (element == null || element.Definition == null)
                {
                    continue;
                }
                element.Bind();
                elements.Add(element);
            }
            // Counts are filled in at once instead of waiting for the next interval.
            RefreshCounts();
        }

        public static List<PlantDefinition> GetSortedNativeDefinitions()
        {
            var definitions = new List<PlantDefinition>();
            var catalog = PlantCatalog.LoadDefault();
            if (catalog == null)
            {
                // A missing catalog yields an empty list.
                return definitions;
            }

            for (int index = 0; index < catalog.Plants.Count; index++)
            {
                PlantDefinition definition = catalog.Plants[index];
                // Duplicates are removed by reference, so repeated catalog entries appear once.
                if (definition != null && !definitions.Contains(definition))
                {
                    definitions.Add(definition);
                }
            }
            // Ordinal comparison orders by character code, so "Zinnia" sorts before "aster".
            definitions.Sort((left, right) => string.Compare(
                ResolveSortId(left),
                ResolveSortId(right),
                StringComparison.Ordinal));
            return definitions;
        }

        private void RefreshCounts()
        {
            ResolveReferences();
            for (int index = 0; index < elements.Count; index++)
            {
                NativePlantAutoPlantElementView element = elements[index];
                if (element == null)
                {
                    continue;
                }

                // The auto-gather controller's count is used when one was found; otherwise mature
                // wild plants are counted directly.
                int count = autoGather != null
                    ? autoGather.CountAvailableWildPlants(element.Definition)
                    : CountMatureWildPlants(element.Definition);
                element.SetAvailableCount(count, unavailableAlpha);
            }
        }

        private static int CountMatureWildPlants(PlantDefinition definition)
        {
            int total = 0;
            IReadOnlyList<WildPlantGatherable> entries = WildPlantGatherable.All;
            for (int index = 0; index < entries.Count; index++)
            {
                WildPlantGatherable entry = entries[index];
                // Only mature entries count.
                if (entry != null && entry.Definition == definition && entry.IsMature)
                {
                    total++;
                }
            }
            return total;
        }

        private void ResolveReferences()
        {
            if (contentRoot == null)
            {
                contentRoot = transform as RectTransform;
            }
            // The scene search runs only in play mode and is retried on each call while no
            // controller has been found.
            if (autoGather == null && Application.isPlaying)
            {
                autoGather = FindObjectOfType<CharacterAutoGatherController>();
            }
        }

        private static string ResolveSortId(PlantDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }
            // Falls back to the asset name when PlantId is blank or whitespace.
            return !string.IsNullOrWhiteSpace(definition.PlantId) ? definition.PlantId : definition.name;
        }
    }
}
