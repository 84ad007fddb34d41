/*
 * Lists every head, body and root hybrid that can be formed from the part assets in a plant
 * catalog, leaving out triples that a catalog plant already has. Each entry gets a string id,
 * which Unlock also uses with the compendium service. PlantHybridCompendium builds one
 * TheoreticalCombinationIndex per catalog and caches it statically, keyed by the catalog reference
 * and a content signature. The index stores each remaining triple as a single integer slot plus
 * its id. PlantHybridCompendiumCombination objects are created from the index on request and
 * resolve their name, sprite and settings from the three source plants.
 */
using System;
using System.Collections.Generic;
using Fenberio.Compendium;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// One hybrid triple described by its source plants. Each part is the matching part asset of
    /// its source, so the same plant can act as source for different slots.
    /// </summary>
    public sealed class PlantHybridCompendiumCombination
    {
        /// <summary>
        /// Filled by the index when one is available; otherwise it is computed on the first read of
        /// Id and then reused.
        /// </summary>
        private string cachedId;
        public PlantHybridCompendiumCombination(
            PlantDefinition headSource, PlantDefinition bodySource,
            PlantDefinition rootSource, string precomputedId = null)
        {
            HeadSource = headSource; BodySource = bodySource; RootSource = rootSource;
            cachedId = precomputedId;
        }
        public PlantDefinition HeadSource { get; }
        public PlantDefinition BodySource { get; }
        public PlantDefinition RootSource { get; }
        public PlantHybridPartAsset HeadPart => HeadSource != null ? HeadSource.HeadPartAsset : null;
        public PlantHybridPartAsset BodyPart => BodySource != null ? BodySource.BodyPartAsset : null;
        public PlantHybridPartAsset RootPart => RootSource != null ? RootSource.RootPartAsset : null;
        /// <summary>
        /// The id is computed at most once. A triple with a missing part caches the empty string
        /// that GetCombinationId returns.
        /// </summary>
        public string Id => cachedId ?? (cachedId = PlantHybridCompendium.GetCombinationId(HeadPart, BodyPart, RootPart));
        public string DisplayName
        {
            get
            {
                // A name from the resolved settings takes priority. Otherwise the three part names
                // are joined with "×", or the fixed fallback text is used when any part is
                // missing.
                var settings = ResolveSettings();
                if (settings != null && settings.TryGetCombinationDisplayName(
                    HeadPart, BodyPart, RootPart, out string name)) return name;
                return HeadPart == null || BodyPart == null || RootPart == null ? "未配置杂交植物" :
                    HeadPart.DisplayName + "×" + BodyPart.DisplayName + "×" + RootPart.DisplayName;
            }
        }
        public bool IsValid => HeadPart != null && BodyPart != null && RootPart != null;
        /// <summary>
        /// The settings sprite comes first; otherwise it uses the existing visual of the body
        /// source, then the head, then the root. This returns null when any part is missing.
        /// </summary>
        public Sprite GetCompositeSprite()
        {
            if (!IsValid) return null;
            var settings = ResolveSettings();
            return settings != null && settings.TryGetCombinationSprite(
                HeadPart, BodyPart, RootPart, out Sprite sprite) ? sprite :
                PlantHybridizationService.ResolveExistingPlantVisual(BodySource) ??
                PlantHybridizationService.ResolveExistingPlantVisual(HeadSource) ??
                PlantHybridizationService.ResolveExistingPlantVisual(RootSource);
        }
        /// <summary>
        /// Settings are taken from the first source with non-null RarityBalanceSettings, checked in
        /// the order body, head, root.
        /// </summary>
        public PlantHybridizationSettings ResolveSettings()
        {
            if (BodySource != null && BodySource.RarityBalanceSettings != null) return BodySource.RarityBalanceSettings;
            if (HeadSource != null && HeadSource.RarityBalanceSettings != null) return HeadSource.RarityBalanceSettings;
            return RootSource != null ? RootSource.RarityBalanceSettings : null;
        }
    }

    public static class PlantHybridCompendium
    {
        private const string Prefix = "hybrid.parts.";
        private static PlantCatalog cachedCatalog;
        private static int cachedCatalogSignature;
        private static TheoreticalCombinationIndex cachedIndex;

        /// <summary>
        /// Ids have the form "hybrid.parts.&lt;head&gt;.&lt;body&gt;.&lt;root&gt;" with each PartId
        /// normalized. For example, parts "Red Rose", "Vine" and "Deep-Root" give
        /// "hybrid.parts.red_rose.vine.deep-root". Any null part gives the empty string.
        /// </summary>
        public static string GetCombinationId(PlantHybridPartAsset head,
            PlantHybridPartAsset body, PlantHybridPartAsset root)
        {
            return head == null || body == null || root == null ? string.Empty :
                Prefix + Normalize(head.PartId) + "." + Normalize(body.PartId) + "." + Normalize(root.PartId);
        }

        public static string GetCombinationId(PlantDefinition definition)
        {
            return definition == null ? string.Empty : GetCombinationId(
                definition.HeadPartAsset, definition.BodyPartAsset, definition.RootPartAsset);
        }

        /// <summary>
        /// A plant without all three parts yields an empty id, so no unlock is attempted and false
        /// is returned.
        /// </summary>
        public static bool Unlock(PlantDefinition definition)
        {
            string id = GetCombinationId(definition);
            return !string.IsNullOrEmpty(id) && CompendiumUnlockService.Unlock(CompendiumCategory.Plant, id);
        }

        public static List<PlantHybridCompendiumCombination> BuildTheoreticalCombinations(PlantCatalog catalog = null)
        {
            // ReferenceEquals only treats a true null as "use the default catalog". A destroyed
            // catalog object passes through, and GetOrBuildIndex's Unity null check then returns
            // the empty index.
            if (ReferenceEquals(catalog, null)) catalog = PlantCatalog.LoadDefault();
            var index = GetOrBuildIndex(catalog);
            var result = new List<PlantHybridCompendiumCombination>(index.Count);
            // Slots whose TryCreate fails are skipped, so the list can be shorter than the index
            // Count.
            for (int i = 0; i < index.Count; i++)
                if (index.TryCreate(i, out PlantHybridCompendiumCombination combination)) result.Add(combination);
            return result;
        }

        public static int GetTheoreticalCombinationCount(PlantCatalog catalog = null)
        {
            if (ReferenceEquals(catalog, null)) catalog = PlantCatalog.LoadDefault();
            return GetOrBuildIndex(catalog).Count;
        }

        public static bool TryGetTheoreticalCombination(int index, out PlantHybridCompendiumCombination combination,
            PlantCatalog catalog = null)
        {
            // Without an explicit catalog, this reuses the last indexed catalog when it is still
            // alive, so indices stay consistent with the list the caller enumerated.
            if (ReferenceEquals(catalog, null)) catalog = cachedCatalog != null ? cachedCatalog : PlantCatalog.LoadDefault();
            return GetOrBuildIndex(catalog).TryCreate(index, out combination);
        }

        /// <summary>
        /// Only one index is cached. It is reused only for the same catalog object with an
        /// unchanged signature, so alternating between two catalogs rebuilds the index each time.
        /// </summary>
        private static TheoreticalCombinationIndex GetOrBuildIndex(PlantCatalog catalog)
        {
            if (catalog == null) return TheoreticalCombinationIndex.Empty;
            // The signature is recomputed on every call, which walks the whole plant list. This
            // lets in-place edits to the catalog or its parts invalidate the cache.
            int signature = CalculateCatalogSignature(catalog);
            if (cachedIndex != null && cachedCatalog == catalog && cachedCatalogSignature == signature)
                return cachedIndex;
            cachedCatalog = catalog;
            cachedCatalogSignature = signature;
            cachedIndex = BuildIndex(catalog);
            return cachedIndex;
        }

        /// <summary>
        /// The first catalog plant carrying a given PartId becomes that part's source; keys are
        /// compared case-insensitively. fixedPlants records each complete triple that a catalog
        /// plant already uses, so those triples are excluded from the index.
        /// </summary>
        private static TheoreticalCombinationIndex BuildIndex(PlantCatalog catalog)
        {
            var headSources = new Dictionary<string, PlantDefinition>(StringComparer.OrdinalIgnoreCase);
            var bodySources = new Dictionary<string, PlantDefinition>(StringComparer.OrdinalIgnoreCase);
            var rootSources = new Dictionary<string, PlantDefinition>(StringComparer.OrdinalIgnoreCase);
            var fixedPlants = new HashSet<CombinationKey>();
            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                var plant = catalog.Plants[i];
                if (plant == null) continue;
                AddUnique(headSources, plant.HeadPartAsset, plant);
                AddUnique(bodySources, plant.BodyPartAsset, plant);
                AddUnique(rootSources, plant.RootPartAsset, plant);
                if (plant.HeadPartAsset != null && plant.BodyPartAsset != null && plant.RootPartAsset != null)
                    fixedPlants.Add(new CombinationKey(
                        plant.HeadPartAsset.PartId, plant.BodyPartAsset.PartId, plant.RootPartAsset.PartId));
            }
            // Sorting by normalized id makes slot numbers and list order independent of the order
            // of plants in the catalog.
            var heads = SortSources(headSources);
            var bodies = SortSources(bodySources);
            var roots = SortSources(rootSources);
            var headIds = new string[heads.Count];
            var bodyIds = new string[bodies.Count];
            var rootIds = new string[roots.Count];
            for (int i = 0; i < heads.Count; i++) headIds[i] = Normalize(heads[i].HeadPartAsset.PartId);
            for (int i = 0; i < bodies.Count; i++) bodyIds[i] = Normalize(bodies[i].BodyPartAsset.PartId);
            for (int i = 0; i < roots.Count; i++) rootIds[i] = Normalize(roots[i].RootPartAsset.PartId);
            // The capacity is the full product of head, body and root counts minus the fixed
            // triples, floored at zero.
            var slots = new List<int>(Mathf.Max(0, heads.Count * bodies.Count * roots.Count - fixedPlants.Count));
            var ids = new List<string>(Mathf.Max(0, heads.Count * bodies.Count * roots.Count - fixedPlants.Count));
            for (int headCandidate = 0; headCandidate < heads.Count; headCandidate++)
                for (int bodyCandidate = 0; bodyCandidate < bodies.Count; bodyCandidate++)
                    for (int rootCandidate = 0; rootCandidate < roots.Count; rootCandidate++)
                    {
                        // The ids are already normalized, so FromNormalized skips normalizing them
                        // again inside this triple loop.
                        var key = CombinationKey.FromNormalized(headIds[headCandidate], bodyIds[bodyCandidate], rootIds[rootCandidate]);
                        if (fixedPlants.Contains(key)) continue;
                        // Slots use mixed-radix packing with roots as the lowest digit. For
                        // example, with 3 bodies and 4 roots, head 1, body 2 and root 3 give
                        // (1*3+2)*4+3 = 23, and TryCreate reverses this.
                        slots.Add((headCandidate * bodies.Count + bodyCandidate) * roots.Count + rootCandidate);
                        // The ids list runs parallel to slots, and each id matches what
                        // GetCombinationId returns for the same parts.
                        ids.Add(Prefix + headIds[headCandidate] + "." + bodyIds[bodyCandidate] + "." + rootIds[rootCandidate]);
                    }
            return new TheoreticalCombinationIndex(heads, bodies, roots, slots, ids);
        }

        /// <summary>
        /// Returns the source plants in the order of their normalized part ids; the keys themselves
        /// are discarded.
        /// </summary>
        private static List<PlantDefinition> SortSources(Dictionary<string, PlantDefinition> sources)
        {
            var entries = new List<KeyValuePair<string, PlantDefinition>>(sources);
            entries.Sort((left, right) => string.Compare(Normalize(left.Key), Normalize(right.Key),
                StringComparison.OrdinalIgnoreCase));
            var result = new List<PlantDefinition>(entries.Count);
            for (int i = 0; i < entries.Count; i++) result.Add(entries[i].Value);
            return result;
        }

        /// <summary>
        /// The hash mixes the catalog's instance id, the plant count, and for each plant its own
        /// instance id, its three part instance ids and the PartId string hashes. Reassigning a
        /// part or renaming a PartId therefore changes the signature. Unchecked arithmetic lets the
        /// multiplications wrap instead of throwing.
        /// </summary>
        private static int CalculateCatalogSignature(PlantCatalog catalog)
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + catalog.GetInstanceID();
                hash = hash * 31 + catalog.Plants.Count;
                for (int i = 0; i < catalog.Plants.Count; i++)
                {
                    var plant = catalog.Plants[i];
                    hash = hash * 31 + (plant != null ? plant.GetInstanceID() : 0);
                    hash = hash * 31 + (plant?.HeadPartAsset != null ? plant.HeadPartAsset.GetInstanceID() : 0);
                    hash = hash * 31 + (plant?.BodyPartAsset != null ? plant.BodyPartAsset.GetInstanceID() : 0);
                    hash = hash * 31 + (plant?.RootPartAsset != null ? plant.RootPartAsset.GetInstanceID() : 0);
                    hash = hash * 31 + (plant?.HeadPartAsset?.PartId?.GetHashCode() ?? 0);
                    hash = hash * 31 + (plant?.BodyPartAsset?.PartId?.GetHashCode() ?? 0);
                    hash = hash * 31 + (plant?.RootPartAsset?.PartId?.GetHashCode() ?? 0);
                }
                return hash;
            }
        }

        /// <summary>
        /// The first source registered for a part id wins; a null part or source is ignored.
        /// </summary>
        private static void AddUnique(IDictionary<string, PlantDefinition> values,
            PlantHybridPartAsset part, PlantDefinition source)
        {
            if (part == null || source == null || values.ContainsKey(part.PartId)) return;
            values.Add(part.PartId, source);
        }

        /// <summary>
        /// A blank value becomes "missing". Otherwise the value is trimmed and lowercased
        /// invariantly, and every character other than a letter, digit, underscore or hyphen
        /// becomes an underscore. For example, " Moon Lily! " becomes "moon_lily_".
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "missing";
            char[] chars = value.Trim().ToLowerInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-') chars[i] = '_';
            return new string(chars);
        }

        /// <summary>
        /// A triple used to detect the combinations that catalog plants already have. The public
        /// constructor normalizes its inputs, and FromNormalized takes values as they are.
        /// </summary>
        private readonly struct CombinationKey : IEquatable<CombinationKey>
        {
            private readonly string head, body, root;
            public CombinationKey(string head, string body, string root)
            {
                this.head = Normalize(head);
                this.body = Normalize(body);
                this.root = Normalize(root);
            }
            private CombinationKey(string head, string body, string root, bool preNormalized)
            {
                this.head = head;
                this.body = body;
                this.root = root;
            }
            public static CombinationKey FromNormalized(string head, string body, string root)
                => new CombinationKey(head, body, root, true);
            public bool Equals(CombinationKey other)
            {
                return string.Equals(head, other.head, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(body, other.body, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(root, other.root, StringComparison.OrdinalIgnoreCase);
            }
            public override bool Equals(object obj) { return obj is CombinationKey other && Equals(other); }
            /// <summary>
            /// The hash combines the three case-insensitive string hashes with the multiplier 397,
            /// using the same comparer as Equals so equal keys hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((StringComparer.OrdinalIgnoreCase.GetHashCode(head ?? string.Empty) * 397) ^
                        StringComparer.OrdinalIgnoreCase.GetHashCode(body ?? string.Empty)) * 397 ^
                        StringComparer.OrdinalIgnoreCase.GetHashCode(root ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Holds the sorted source lists and two parallel lists: packed slots and their ids,
        /// sharing the same position.
        /// </summary>
        private sealed class TheoreticalCombinationIndex
        {
            private readonly List<PlantDefinition> heads;
            private readonly List<PlantDefinition> bodies;
            private readonly List<PlantDefinition> roots;
            private readonly List<int> slots;
            private readonly List<string> ids;
            /// <summary>
            /// Used for a null catalog. Its Count is 0, so TryCreate on it always returns false.
            /// </summary>
            public static readonly TheoreticalCombinationIndex Empty = new TheoreticalCombinationIndex(
                new List<PlantDefinition>(), new List<PlantDefinition>(), new List<PlantDefinition>(),
                new List<int>(), new List<string>());
            public TheoreticalCombinationIndex(List<PlantDefinition> heads, List<PlantDefinition> bodies,
                List<PlantDefinition> roots, List<int> slots, List<string> ids)
            {
                this.heads = heads; this.bodies = bodies; this.roots = roots; this.slots = slots; this.ids = ids;
            }
            public int Count => slots.Count;
            public bool TryCreate(int index, out PlantHybridCompendiumCombination combination)
            {
                combination = null;
                // Empty body or root lists would make the decoding divide by zero, so they fail
                // early together with out-of-range indices.
                if (index < 0 || index >= slots.Count || bodies.Count == 0 || roots.Count == 0) return false;
                int slot = slots[index];
                // Decoding reverses the packing from BuildIndex. For example, slot 23 with 4 roots
                // and 3 bodies gives root 23%4=3, then 23/4=5, body 5%3=2, and head 5/3=1.
                int rootCandidate = slot % roots.Count;
                int withoutRoot = slot / roots.Count;
                int bodyCandidate = withoutRoot % bodies.Count;
                int headCandidate = withoutRoot / bodies.Count;
                if (headCandidate < 0 || headCandidate >= heads.Count) return false;
                combination = new PlantHybridCompendiumCombination(
                    heads[headCandidate], bodies[bodyCandidate], roots[rootCandidate],
                    index < ids.Count ? ids[index] : null);
                // The combination is assigned even when invalid, for example when a source's part
                // asset has since been removed, but the return value is then false.
                return combination.IsValid;
            }
        }
    }
}
