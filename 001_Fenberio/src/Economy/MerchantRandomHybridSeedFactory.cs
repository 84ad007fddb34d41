/*
 * Builds a one-off seed item for a merchant from a head, body and root part taken from the plant
 * registry. TryCreate gathers the unique parts of each kind from non-hybrid plant definitions and
 * resolves which hybridization settings apply. It then picks one of the settings' appearance
 * mappings whose three parts all exist among those candidates. A seed comes out only for such a
 * mapped combination. The seed's genome and a runtime plant definition are built from it, and if
 * that definition cannot be built the seed is destroyed.
 */
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Economy
{
    public static class MerchantRandomHybridSeedFactory
    {
        /// <summary>
        /// On every false return, seed is null and vitalityContribution is 0. On success, seed is a
        /// new runtime item and the contribution is the sum of the three chosen parts.
        /// </summary>
        public static bool TryCreate(PlantHybridizationSettings configuredSettings, out ItemDefinition seed, out int vitalityContribution)
        {
            seed = null;
            vitalityContribution = 0;

            // Each list holds distinct part assets. If any kind is empty, no three-part plant can
            // be formed, so the method stops before touching settings.
            List<Candidate> heads = Collect(PlantHybridPartKind.Head);
            List<Candidate> bodies = Collect(PlantHybridPartKind.Body);
            List<Candidate> roots = Collect(PlantHybridPartKind.Root);
            if (heads.Count == 0 || bodies.Count == 0 || roots.Count == 0)
            {
                return false;
            }

            // An explicit argument wins; otherwise the settings come from the candidates' source
            // definitions. The result may still be null, which the mapping step treats as having
            // no mappings.
            PlantHybridizationSettings settings = ResolveSettings(configuredSettings, heads, bodies, roots);
            Candidate head;
            Candidate body;
            Candidate root;
            PlantHybridAppearanceMapping appearance;
            bool usedMappedCombination = TrySelectMappedCombination(settings, heads, bodies, roots, out head, out body, out root, out appearance);
            // These uniform picks leave appearance null, and the branch below returns false in
            // that case, so only mapped combinations reach seed creation.
            if (!usedMappedCombination)
            {
                head = heads[Random.Range(0, heads.Count)];
                body = bodies[Random.Range(0, bodies.Count)];
                root = roots[Random.Range(0, roots.Count)];
                appearance = null;
            }

            // The "N" format writes the GUID as 32 hex digits without hyphens, so each call gets
            // its own id, shared by the genome and, with an ".item" suffix, by the seed.
            string runtimeId = $"merchant.random_seed.{System.Guid.NewGuid():N}";
            Sprite plantSprite;
            Sprite seedSprite;
            Texture2D previewTexture;
            string displayName = null;
            if (usedMappedCombination)
            {
                plantSprite = appearance.Sprite;
                // When the mapping has no seed-stage sprite, the grown plant sprite is reused as
                // the seed icon.
                seedSprite = appearance.ResolveStageSprite(PlantStage.Seed, false) ?? plantSprite;
                previewTexture = plantSprite != null ? plantSprite.texture : null;
                displayName = appearance.DisplayName;
            }
            else
            {
                return false;
            }

            // A mapping can lack a sprite or a name, and either gap aborts creation before any
            // object is made.
            if (plantSprite == null || seedSprite == null || string.IsNullOrWhiteSpace(displayName))
            {
                return false;
            }

            PlantHybridProbability ownProbability = new PlantHybridProbability(1f, 0f, 1f, 0f, 1f, 0f, 0f);
            // Each part list holds only the one chosen part. The three sources are the definitions
            // that supplied the parts, and two or three of them may be the same definition.
            PlantHybridGenome genome = new PlantHybridGenome(
                runtimeId,
                head.Source,
                body.Source,
                root.Source,
                new[] { head.Part },
                new[] { body.Part },
                new[] { root.Part },
                plantSprite,
                previewTexture,
                ownProbability,
                true,
                displayName);

            seed = ItemDefinition.CreateRuntime(
                runtimeId + ".item",
                displayName,
                ItemKind.Seed,
                seedSprite,
                9,
                ItemAcquisitionDestination.InventoryStorage);
            // The genome is attached to the seed before the plant definition is built from both.
            seed.ConfigureHybridGenome(genome);

            PlantDefinition childDefinition = PlantDefinition.CreateRuntimeHybrid(genome, seed, settings);
            if (childDefinition == null)
            {
                // The seed is a UnityEngine.Object made at runtime, so it is destroyed here rather
                // than left behind, and the out value is reset so the caller receives nothing.
                Object.Destroy(seed);
                seed = null;
                return false;
            }

            // For example, parts contributing 2, 3 and 1 give 6.
            vitalityContribution = head.Part.VitalityContribution + body.Part.VitalityContribution + root.Part.VitalityContribution;
            return true;
        }

        /// <summary>
        /// Fallback order is bodies, then heads, then roots. Within each list, the first candidate
        /// whose source has non-null RarityBalanceSettings decides.
        /// </summary>
        private static PlantHybridizationSettings ResolveSettings(
            PlantHybridizationSettings configuredSettings,
            IReadOnlyList<Candidate> heads,
            IReadOnlyList<Candidate> bodies,
            IReadOnlyList<Candidate> roots)
        {
            if (configuredSettings != null)
            {
                return configuredSettings;
            }
            PlantHybridizationSettings settings = FindSettings(bodies);
            if (settings != null)
            {
                return settings;
            }
            settings = FindSettings(heads);
            return settings != null ? settings : FindSettings(roots);
        }

        /// <summary>
        /// Candidates follow registry order, so the earliest registered source with settings is
        /// used.
        /// </summary>
        private static PlantHybridizationSettings FindSettings(IReadOnlyList<Candidate> candidates)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                PlantHybridizationSettings settings = candidates[i].Source.RarityBalanceSettings;
                if (settings != null)
                {
                    return settings;
                }
            }
            return null;
        }

        /// <summary>
        /// All usable mappings are gathered first, and then one is drawn uniformly. With 3 viable
        /// mappings, Random.Range(0, 3) yields 0, 1 or 2, because its int maximum is exclusive.
        /// </summary>
        private static bool TrySelectMappedCombination(
            PlantHybridizationSettings settings,
            IReadOnlyList<Candidate> heads,
            IReadOnlyList<Candidate> bodies,
            IReadOnlyList<Candidate> roots,
            out Candidate head,
            out Candidate body,
            out Candidate root,
            out PlantHybridAppearanceMapping appearance)
        {
            head = default;
            body = default;
            root = default;
            appearance = null;
            if (settings == null || settings.AppearanceMappings == null)
            {
                return false;
            }

            List<MappedCombination> viableMappings = new List<MappedCombination>();
            IReadOnlyList<PlantHybridAppearanceMapping> mappings = settings.AppearanceMappings;
            for (int i = 0; i < mappings.Count; i++)
            {
                PlantHybridAppearanceMapping mapping = mappings[i];
                // Null or unconfigured mappings are skipped, so they never enter the draw.
                if (mapping == null || !mapping.IsConfigured)
                {
                    continue;
                }
                // A mapping counts only if every one of its parts is among the collected
                // candidates. Parts that come only from hybrid definitions, or that are missing,
                // rule the mapping out.
                if (!TryFindCandidate(heads, mapping.Head, out Candidate mappedHead)
                    || !TryFindCandidate(bodies, mapping.Body, out Candidate mappedBody)
                    || !TryFindCandidate(roots, mapping.Root, out Candidate mappedRoot))
                {
                    continue;
                }
                viableMappings.Add(new MappedCombination(mappedHead, mappedBody, mappedRoot, mapping));
            }
            if (viableMappings.Count == 0)
            {
                return false;
            }

            MappedCombination selected = viableMappings[Random.Range(0, viableMappings.Count)];
            head = selected.Head;
            body = selected.Body;
            root = selected.Root;
            appearance = selected.Appearance;
            return true;
        }

        /// <summary>
        /// Parts are matched with ==. Collect removes duplicates, so at most one candidate can
        /// match a given part.
        /// </summary>
        private static bool TryFindCandidate(IReadOnlyList<Candidate> candidates, PlantHybridPartAsset part, out Candidate candidate)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Part == part)
                {
                    candidate = candidates[i];
                    return true;
                }
            }
            candidate = default;
            return false;
        }

        /// <summary>
        /// Definitions that already carry a HybridGenome are skipped, so generated hybrids never
        /// supply parts. An asset is kept only if its own Kind matches the requested kind.
        /// </summary>
        private static List<Candidate> Collect(PlantHybridPartKind kind)
        {
            List<Candidate> candidates = new List<Candidate>();
            HashSet<PlantHybridPartAsset> seen = new HashSet<PlantHybridPartAsset>();
            IReadOnlyList<PlantDefinition> definitions = PlantRegistry.All;
            for (int i = 0; i < definitions.Count; i++)
            {
                PlantDefinition definition = definitions[i];
                if (definition == null || definition.HybridGenome != null)
                {
                    continue;
                }
                IReadOnlyList<PlantHybridPartAsset> assets = definition.GetHybridPartAssets(kind);
                if (assets == null)
                {
                    continue;
                }
                for (int partIndex = 0; partIndex < assets.Count; partIndex++)
                {
                    PlantHybridPartAsset part = assets[partIndex];
                    // HashSet.Add returns false for a part already seen, so a part shared by
                    // several definitions is credited to the first one in registry order.
                    if (part != null && part.Kind == kind && seen.Add(part))
                    {
                        candidates.Add(new Candidate(definition, part));
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Pairs a part asset with the plant definition it was found on. That definition is later
        /// used as the genome source and searched for settings.
        /// </summary>
        private readonly struct Candidate
        {
            public Candidate(PlantDefinition source, PlantHybridPartAsset part)
            {
                Source = source;
                Part = part;
            }
            public PlantDefinition Source { get; }
            public PlantHybridPartAsset Part { get; }
        }

        /// <summary>
        /// Holds one viable mapping together with the candidates that satisfy its head, body and
        /// root, so the draw returns all four at once.
        /// </summary>
        private readonly struct MappedCombination
        {
            public MappedCombination(Candidate head, Candidate body, Candidate root, PlantHybridAppearanceMapping appearance)
            {
                Head = head;
                Body = body;
                Root = root;
                Appearance = appearance;
            }

            public Candidate Head { get; }
            public Candidate Body { get; }
            public Candidate Root { get; }
            public PlantHybridAppearanceMapping Appearance { get; }
        }
    }
}
