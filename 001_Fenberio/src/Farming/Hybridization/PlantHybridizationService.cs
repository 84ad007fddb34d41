using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 杂交核心逻辑：批次规则、概率预览、按概率抽取部件、生成或复用运行时杂交种子，以及存档恢复。
    /// Every hybrid seed is keyed by the part ids it carries, so the same head, body and root
    /// combination always comes back as the same seed item and stacks with it.
    /// </summary>
    public static class PlantHybridizationService
    {
        /// <summary>
        /// Each group of six invested seeds (both parents together) yields one hybrid result.
        /// This matches the recommendation solver, which only plans whole groups of six.
        /// </summary>
        private const int SeedsPerBatchResult = 6;
        /// <summary>
        /// The slot machine has three reels, so a batch never yields more than three results.
        /// </summary>
        private const int MaximumBatchResults = 3;
        private const int HybridSeedMaxStack = 9;
        private const string HybridIdPrefix = "hybrid.";
        private const string SeedItemSuffix = ".seed";
        private const char RoleSeparator = '|';
        private const char PartSeparator = '+';

        private static readonly Dictionary<string, ItemDefinition> RuntimeSeeds =
            new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<UnityEngine.Object, GuaranteedResultOverride> GuaranteedOverrides =
            new Dictionary<UnityEngine.Object, GuaranteedResultOverride>();

        /// <summary>
        /// Clears the seed cache and the overrides when play starts, so nothing from an earlier
        /// session is reused when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            RuntimeSeeds.Clear();
            GuaranteedOverrides.Clear();
        }

        /// <summary>
        /// Both parents need at least one allocated seed, and together at least one group of six.
        /// </summary>
        public static bool HasEnoughSeedsForBatch(PlantHybridPartSeedCounts leftCounts, PlantHybridPartSeedCounts rightCounts)
        {
            return leftCounts.HasAny
                && rightCounts.HasAny
                && leftCounts.Total + rightCounts.Total >= SeedsPerBatchResult;
        }

        /// <summary>
        /// One result per whole group of six seeds, at most three. For example 9 + 5 seeds give
        /// 14 / 6 = 2 results. Returns 0 when the batch minimum is not met.
        /// </summary>
        public static int CalculateBatchResultCount(PlantHybridPartSeedCounts leftCounts, PlantHybridPartSeedCounts rightCounts)
        {
            if (!HasEnoughSeedsForBatch(leftCounts, rightCounts))
            {
                return 0;
            }

            int groups = (leftCounts.Total + rightCounts.Total) / SeedsPerBatchResult;
            return Mathf.Clamp(groups, 1, MaximumBatchResults);
        }

        public static string BuildMinimumBatchSeedMessage(int leftTotal, int rightTotal)
        {
            if (leftTotal <= 0 || rightTotal <= 0)
            {
                return "请为两株亲本都投入并分配至少 1 粒种子";
            }

            int total = leftTotal + rightTotal;
            if (total < SeedsPerBatchResult)
            {
                return "每批杂交至少需要两株亲本合计 " + SeedsPerBatchResult + " 粒种子（当前 " + total
                    + " 粒，还差 " + (SeedsPerBatchResult - total) + " 粒）";
            }

            // Enough seeds in total: the caller refused for another reason, such as an allocation
            // larger than the stack, so the rule itself is restated.
            return "每 " + SeedsPerBatchResult + " 粒种子产出 1 粒杂交种子，当前合计 " + total + " 粒，请检查两株亲本的种子数量";
        }

        /// <summary>
        /// Two seeds are the same identity when they are the same item, carry the same hybrid part
        /// combination, share an item id, or grow the same plant. A null seed matches nothing.
        /// </summary>
        public static bool MatchesSeedIdentity(ItemDefinition seed, ItemDefinition other)
        {
            if (seed == null || other == null)
            {
                return false;
            }

            if (seed == other)
            {
                return true;
            }

            if (seed.HybridGenome != null && other.HybridGenome != null)
            {
                return string.Equals(BuildHybridId(seed.HybridGenome), BuildHybridId(other.HybridGenome), StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(seed.ItemId)
                && string.Equals(seed.ItemId.Trim(), other.ItemId?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            PlantDefinition seedPlant = PlantRegistry.FindBySeed(seed);
            return seedPlant != null && seedPlant == PlantRegistry.FindBySeed(other);
        }

        /// <summary>
        /// Computes the per-part chances for the current parents and allocations. Nothing is
        /// consumed or created; the head sprites come from the shared composite caches, so the
        /// preview owns no assets. A missing settings asset or unknown parent gives an invalid
        /// preview.
        /// </summary>
        public static PlantHybridPreview CreatePreview(
            PlantHybridizationSettings settings,
            ItemDefinition leftSeed,
            PlantHybridPartSeedCounts leftCounts,
            ItemDefinition rightSeed,
            PlantHybridPartSeedCounts rightCounts,
            float seedInfluenceBonus)
        {
            PlantDefinition left = PlantRegistry.FindBySeed(leftSeed);
            PlantDefinition right = PlantRegistry.FindBySeed(rightSeed);
            if (settings == null || left == null || right == null)
            {
                return default;
            }

            PlantHybridProbability probability = settings.Evaluate(left, leftCounts, right, rightCounts, seedInfluenceBonus);
            if (!probability.IsValid)
            {
                return default;
            }

            // Each head is shown on the likelier body and root, so the dominant sprite is the
            // most likely outcome for that head.
            bool bodyFromLeft = probability.LeftBodyChance >= probability.RightBodyChance;
            bool rootFromLeft = probability.LeftRootChance >= probability.RightRootChance;
            PlantDefinition bodySource = bodyFromLeft ? left : right;
            PlantDefinition rootSource = rootFromLeft ? left : right;
            Sprite leftHeadSprite = ResolveAppearance(settings, left.HeadPartAsset, bodySource.BodyPartAsset, rootSource.RootPartAsset,
                left, bodySource, out Texture2D leftHeadTexture);
            Sprite rightHeadSprite = ResolveAppearance(settings, right.HeadPartAsset, bodySource.BodyPartAsset, rootSource.RootPartAsset,
                right, bodySource, out Texture2D rightHeadTexture);
            return new PlantHybridPreview(
                left,
                right,
                probability,
                leftHeadSprite,
                leftHeadTexture,
                rightHeadSprite,
                rightHeadTexture,
                true);
        }

        /// <summary>
        /// Runs one batch: checks the batch rules, rolls every result from the preview's chances
        /// (the first result is the guaranteed seed when one is given or registered for these
        /// parents), then removes the allocated parent seeds from inputs and puts each result in
        /// its own empty slot of resultOutput. Nothing changes unless the whole batch succeeds.
        /// </summary>
        public static PlantHybridizationBatchResult TryHybridizeBatch(
            PlantHybridizationSettings settings,
            InventoryContainer inputs,
            InventoryContainer resultOutput,
            ItemDefinition leftSeed,
            PlantHybridPartSeedCounts leftCounts,
            ItemDefinition rightSeed,
            PlantHybridPartSeedCounts rightCounts,
            float seedInfluenceBonus,
            ItemDefinition guaranteedResult)
        {
            if (settings == null)
            {
                return PlantHybridizationBatchResult.Invalid("未配置杂交参数");
            }

            if (inputs == null || resultOutput == null)
            {
                return PlantHybridizationBatchResult.Invalid("杂交台未就绪");
            }

            if (leftSeed == null || rightSeed == null || !leftCounts.HasAny || !rightCounts.HasAny)
            {
                return PlantHybridizationBatchResult.Invalid(BuildMinimumBatchSeedMessage(leftCounts.Total, rightCounts.Total));
            }

            if (!HasEnoughSeedsForBatch(leftCounts, rightCounts))
            {
                return PlantHybridizationBatchResult.Invalid(BuildMinimumBatchSeedMessage(leftCounts.Total, rightCounts.Total));
            }

            if (settings.RequireFullSeedGroupPerParent && (!leftCounts.IsComplete || !rightCounts.IsComplete))
            {
                return PlantHybridizationBatchResult.Invalid("每株亲本都需要为头部、身体、根部各分配至少 1 粒种子");
            }

            // The same item in both slots draws both allocations from one pool.
            bool sameSeed = leftSeed == rightSeed;
            if (sameSeed
                ? inputs.Count(leftSeed) < leftCounts.Total + rightCounts.Total
                : inputs.Count(leftSeed) < leftCounts.Total || inputs.Count(rightSeed) < rightCounts.Total)
            {
                return PlantHybridizationBatchResult.Invalid("亲本种子数量不足");
            }

            PlantHybridPreview preview = CreatePreview(settings, leftSeed, leftCounts, rightSeed, rightCounts, seedInfluenceBonus);
            if (!preview.IsValid)
            {
                return PlantHybridizationBatchResult.Invalid("当前组合无法杂交");
            }

            int resultCount = CalculateBatchResultCount(leftCounts, rightCounts);
            List<int> freeSlots = FindEmptySlots(resultOutput, resultCount);
            if (freeSlots.Count < resultCount)
            {
                return PlantHybridizationBatchResult.Invalid("请先取走上一轮的杂交结果");
            }

            ItemDefinition guaranteed = guaranteedResult != null ? guaranteedResult : FindGuaranteedResultOverride(leftSeed, rightSeed);
            PlantHybridizationResult[] results = new PlantHybridizationResult[resultCount];
            for (int i = 0; i < resultCount; i++)
            {
                results[i] = i == 0 && guaranteed != null
                    ? CreateGuaranteedResult(guaranteed, preview.Left, preview.Right)
                    : RollResult(settings, preview);
                if (!results[i].Succeeded)
                {
                    // Seeds already created stay cached for later batches; no input was touched.
                    return PlantHybridizationBatchResult.Invalid(results[i].Message);
                }
            }

            if (sameSeed)
            {
                inputs.Remove(leftSeed, leftCounts.Total + rightCounts.Total);
            }
            else
            {
                inputs.Remove(leftSeed, leftCounts.Total);
                inputs.Remove(rightSeed, rightCounts.Total);
            }

            StringBuilder names = new StringBuilder();
            for (int i = 0; i < results.Length; i++)
            {
                ItemDefinition seed = results[i].ResultSeed;
                resultOutput.SetSlot(freeSlots[i], seed, Mathf.Clamp(settings.OutputSeedAmount, 1, seed.MaxStack));
                if (i > 0)
                {
                    names.Append('、');
                }
                names.Append(seed.DisplayName);
            }

            if (guaranteed != null)
            {
                ConsumeGuaranteedResultOverride(leftSeed, rightSeed, guaranteed);
            }

            return PlantHybridizationBatchResult.Success(results, "杂交成功，获得 " + results.Length + " 个杂交结果：" + names);
        }

        /// <summary>
        /// Builds the seed of a configured six-digit appearance id from the base plants that own
        /// its three parts. A combination that a catalog plant already has returns that plant's
        /// own seed.
        /// </summary>
        public static PlantHybridizationResult CreateSeedByAppearanceId(string appearanceId)
        {
            if (string.IsNullOrWhiteSpace(appearanceId))
            {
                return PlantHybridizationResult.Invalid("外观 ID 为空");
            }

            string requested = appearanceId.Trim();
            if (!TryFindAppearance(requested, out PlantHybridizationSettings settings, out PlantHybridAppearanceMapping mapping))
            {
                return PlantHybridizationResult.Invalid("未找到外观 ID " + requested);
            }

            PlantDefinition headSource = FindBasePlantWithPart(PlantHybridPartKind.Head, mapping.Head);
            PlantDefinition bodySource = FindBasePlantWithPart(PlantHybridPartKind.Body, mapping.Body);
            PlantDefinition rootSource = FindBasePlantWithPart(PlantHybridPartKind.Root, mapping.Root);
            if (headSource == null || bodySource == null || rootSource == null)
            {
                return PlantHybridizationResult.Invalid("外观 ID " + requested + " 的部件不属于任何已登记植物");
            }

            // An appearance seed inherits nothing from parents, so each part comes wholly from its
            // own source, as with the merchant's random seeds.
            PlantHybridProbability ownProbability = new PlantHybridProbability(1f, 0f, 1f, 0f, 1f, 0f, 0f);
            ItemDefinition seed = GetOrCreateSeed(
                settings,
                headSource,
                bodySource,
                rootSource,
                new[] { mapping.Head },
                new[] { mapping.Body },
                new[] { mapping.Root },
                ownProbability,
                null);
            return seed != null
                ? PlantHybridizationResult.Success(seed, "已生成 " + seed.DisplayName)
                : PlantHybridizationResult.Invalid("外观 ID " + requested + " 无法生成种子");
        }

        /// <summary>
        /// The six-digit mapping id of the genome's primary head, body and root, or an empty
        /// string when no mapping covers them.
        /// </summary>
        public static string ResolveAppearanceId(PlantHybridGenome genome)
        {
            if (genome == null)
            {
                return string.Empty;
            }

            PlantHybridizationSettings settings = ResolveSettings(null, genome.BodySource, genome.HeadSource, genome.RootSource);
            return settings != null
                && settings.TryGetCombinationAppearanceId(genome.PrimaryHeadPart, genome.PrimaryBodyPart, genome.PrimaryRootPart, out string id)
                ? id
                : string.Empty;
        }

        /// <summary>
        /// Rebuilds a hybrid seed from its saved record: sources by plant id, parts by part id,
        /// chances as saved. Records without sources or parts fall back to the appearance id and
        /// then to the hybrid id. Returns null when the head or body cannot be found.
        /// </summary>
        public static ItemDefinition TryRecreateRuntimeSeed(RunSaveHybridGenome saved)
        {
            if (saved == null)
            {
                return null;
            }

            List<PlantHybridPartAsset> headParts = ResolveParts(PlantHybridPartKind.Head, saved.headPartIds);
            List<PlantHybridPartAsset> bodyParts = ResolveParts(PlantHybridPartKind.Body, saved.bodyPartIds);
            List<PlantHybridPartAsset> rootParts = ResolveParts(PlantHybridPartKind.Root, saved.rootPartIds);
            PlantDefinition headSource = ResolveSource(saved.headSourcePlantId, PlantHybridPartKind.Head, headParts);
            PlantDefinition bodySource = ResolveSource(saved.bodySourcePlantId, PlantHybridPartKind.Body, bodyParts);
            PlantDefinition rootSource = ResolveSource(saved.rootSourcePlantId, PlantHybridPartKind.Root, rootParts);
            if (headSource == null || bodySource == null)
            {
                if (!string.IsNullOrWhiteSpace(saved.appearanceId))
                {
                    PlantHybridizationResult byAppearance = CreateSeedByAppearanceId(saved.appearanceId);
                    if (byAppearance.Succeeded)
                    {
                        return byAppearance.ResultSeed;
                    }
                }

                return TryRecreateLegacyRuntimeSeed(saved.hybridId);
            }

            PlantHybridProbability probability = new PlantHybridProbability(
                saved.leftHeadChance, saved.rightHeadChance,
                saved.leftBodyChance, saved.rightBodyChance,
                saved.leftRootChance, saved.rightRootChance,
                saved.familyDifference);
            if (!probability.IsValid)
            {
                probability = new PlantHybridProbability(1f, 0f, 1f, 0f, 1f, 0f, 0f);
            }

            return GetOrCreateSeed(null, headSource, bodySource, rootSource, headParts, bodyParts, rootParts, probability, saved.displayName);
        }

        /// <summary>
        /// Recreates a seed from an id alone, as older saves stored it: the seed's appearance id.
        /// </summary>
        public static ItemDefinition TryRecreateLegacyRuntimeSeed(string itemId)
        {
            PlantHybridizationResult byAppearance = CreateSeedByAppearanceId(itemId);
            return byAppearance.Succeeded ? byAppearance.ResultSeed : null;
        }

        /// <summary>
        /// A sprite the plant already shows, without composing a new one: its mapped or shared
        /// mature sprite, then its authored mature stage sprite, then its genome's composite.
        /// </summary>
        public static Sprite ResolveExistingPlantVisual(PlantDefinition plant)
        {
            if (plant == null)
            {
                return null;
            }

            Sprite sprite = plant.GetStageSprite(PlantStage.Mature);
            if (sprite != null)
            {
                return sprite;
            }

            PlantStageDefinition mature = plant.GetStage(PlantStage.Mature);
            if (mature != null && mature.Sprite != null)
            {
                return mature.Sprite;
            }

            return plant.HybridGenome != null ? plant.HybridGenome.ComposedSprite : null;
        }

        /// <summary>
        /// Registers, for this owner, the seed that the next batch of these two parents (in either
        /// order) yields first. A later call by the same owner replaces its override.
        /// </summary>
        public static void SetGuaranteedResultOverride(
            UnityEngine.Object owner,
            ItemDefinition leftParent,
            ItemDefinition rightParent,
            ItemDefinition result)
        {
            if (owner == null || leftParent == null || rightParent == null || result == null)
            {
                return;
            }

            GuaranteedOverrides[owner] = new GuaranteedResultOverride(leftParent, rightParent, result);
        }

        /// <summary>
        /// Only the owner's own override is removed.
        /// </summary>
        public static void ClearGuaranteedResultOverride(UnityEngine.Object owner)
        {
            if (!ReferenceEquals(owner, null))
            {
                GuaranteedOverrides.Remove(owner);
            }
        }

        private static ItemDefinition FindGuaranteedResultOverride(ItemDefinition leftSeed, ItemDefinition rightSeed)
        {
            PruneDestroyedOwners();
            foreach (GuaranteedResultOverride entry in GuaranteedOverrides.Values)
            {
                if (entry.Matches(leftSeed, rightSeed))
                {
                    return entry.Result;
                }
            }

            return null;
        }

        /// <summary>
        /// An override is used up by one successful batch, as the panel's own copy is.
        /// </summary>
        private static void ConsumeGuaranteedResultOverride(ItemDefinition leftSeed, ItemDefinition rightSeed, ItemDefinition result)
        {
            PruneDestroyedOwners();
            List<UnityEngine.Object> used = new List<UnityEngine.Object>();
            foreach (KeyValuePair<UnityEngine.Object, GuaranteedResultOverride> pair in GuaranteedOverrides)
            {
                if (pair.Value.Result == result && pair.Value.Matches(leftSeed, rightSeed))
                {
                    used.Add(pair.Key);
                }
            }

            for (int i = 0; i < used.Count; i++)
            {
                GuaranteedOverrides.Remove(used[i]);
            }
        }

        private static void PruneDestroyedOwners()
        {
            List<UnityEngine.Object> destroyed = null;
            foreach (UnityEngine.Object owner in GuaranteedOverrides.Keys)
            {
                if (owner == null)
                {
                    (destroyed ??= new List<UnityEngine.Object>()).Add(owner);
                }
            }

            for (int i = 0; destroyed != null && i < destroyed.Count; i++)
            {
                GuaranteedOverrides.Remove(destroyed[i]);
            }
        }

        /// <summary>
        /// Each part picks its primary side from the preview's chances; with repeated terms on,
        /// the other side's part may join it with that side's chance. A result whose whole part
        /// set equals a parent's is rolled again, up to MaximumParentResultRerolls times.
        /// </summary>
        private static PlantHybridizationResult RollResult(PlantHybridizationSettings settings, PlantHybridPreview preview)
        {
            PlantDefinition left = preview.Left;
            PlantDefinition right = preview.Right;
            PlantHybridProbability probability = preview.Probability;
            PlantHybridRoleInheritance head = default;
            PlantHybridRoleInheritance body = default;
            PlantHybridRoleInheritance root = default;
            int rerolls = settings.MaximumParentResultRerolls;
            for (int attempt = 0; attempt <= rerolls; attempt++)
            {
                head = RollRole(settings, left, right, PlantHybridPartKind.Head, probability.LeftHeadChance, probability.RightHeadChance);
                body = RollRole(settings, left, right, PlantHybridPartKind.Body, probability.LeftBodyChance, probability.RightBodyChance);
                root = RollRole(settings, left, right, PlantHybridPartKind.Root, probability.LeftRootChance, probability.RightRootChance);
                if (!MatchesParent(left, head, body, root) && !MatchesParent(right, head, body, root))
                {
                    break;
                }
            }

            PlantDefinition headSource = head.IsValid ? head.VisualSource : (head.InheritedFromRight ? right : left);
            PlantDefinition bodySource = body.IsValid ? body.VisualSource : (body.InheritedFromRight ? right : left);
            PlantDefinition rootSource = root.IsValid ? root.VisualSource : (root.InheritedFromRight ? right : left);
            ItemDefinition seed = GetOrCreateSeed(
                settings,
                headSource,
                bodySource,
                rootSource,
                head.Parts,
                body.Parts,
                root.Parts,
                probability,
                null);
            if (seed == null)
            {
                return PlantHybridizationResult.Invalid("杂交结果无法生成种子");
            }

            PlantHybridInheritance inheritance = new PlantHybridInheritance(
                head.InheritedFromLeft, head.InheritedFromRight,
                body.InheritedFromLeft, body.InheritedFromRight,
                root.InheritedFromLeft, root.InheritedFromRight);
            return PlantHybridizationResult.Success(seed, "获得 " + seed.DisplayName, inheritance);
        }

        private static PlantHybridRoleInheritance RollRole(
            PlantHybridizationSettings settings,
            PlantDefinition left,
            PlantDefinition right,
            PlantHybridPartKind kind,
            float leftChance,
            float rightChance)
        {
            float total = leftChance + rightChance;
            float leftShare = total > 0f ? leftChance / total : 0.5f;
            bool primaryFromLeft = UnityEngine.Random.value < leftShare;
            float secondaryChance = primaryFromLeft ? 1f - leftShare : leftShare;
            bool includeSecondary = settings.AllowRepeatedTerms && UnityEngine.Random.value < secondaryChance;
            return PlantHybridPartInheritanceResolver.Resolve(settings, left, right, kind, primaryFromLeft, includeSecondary);
        }

        private static bool MatchesParent(
            PlantDefinition parent,
            PlantHybridRoleInheritance head,
            PlantHybridRoleInheritance body,
            PlantHybridRoleInheritance root)
        {
            return parent != null
                && SameParts(parent.GetHybridPartAssets(PlantHybridPartKind.Head), head.Parts)
                && SameParts(parent.GetHybridPartAssets(PlantHybridPartKind.Body), body.Parts)
                && SameParts(parent.GetHybridPartAssets(PlantHybridPartKind.Root), root.Parts);
        }

        /// <summary>
        /// Order-independent comparison by reference.
        /// </summary>
        private static bool SameParts(IReadOnlyList<PlantHybridPartAsset> a, IReadOnlyList<PlantHybridPartAsset> b)
        {
            int countA = a?.Count ?? 0;
            int countB = b?.Count ?? 0;
            if (countA != countB)
            {
                return false;
            }

            for (int i = 0; i < countA; i++)
            {
                bool found = false;
                for (int j = 0; j < countB && !found; j++)
                {
                    found = ReferenceEquals(a[i], b[j]);
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The guaranteed seed is given as it is. Its inheritance flags say which parent owns
        /// each of its primary parts.
        /// </summary>
        private static PlantHybridizationResult CreateGuaranteedResult(ItemDefinition guaranteed, PlantDefinition left, PlantDefinition right)
        {
            PlantDefinition plant = PlantRegistry.FindBySeed(guaranteed);
            PlantHybridGenome genome = guaranteed.HybridGenome ?? plant?.HybridGenome;
            PlantHybridPartAsset head = genome != null ? genome.PrimaryHeadPart : plant?.HeadPartAsset;
            PlantHybridPartAsset body = genome != null ? genome.PrimaryBodyPart : plant?.BodyPartAsset;
            PlantHybridPartAsset root = genome != null ? genome.PrimaryRootPart : plant?.RootPartAsset;
            PlantHybridInheritance inheritance = new PlantHybridInheritance(
                OwnsPart(left, PlantHybridPartKind.Head, head), OwnsPart(right, PlantHybridPartKind.Head, head),
                OwnsPart(left, PlantHybridPartKind.Body, body), OwnsPart(right, PlantHybridPartKind.Body, body),
                OwnsPart(left, PlantHybridPartKind.Root, root), OwnsPart(right, PlantHybridPartKind.Root, root));
            return PlantHybridizationResult.Success(guaranteed, "获得 " + guaranteed.DisplayName, inheritance);
        }

        private static bool OwnsPart(PlantDefinition plant, PlantHybridPartKind kind, PlantHybridPartAsset part)
        {
            if (plant == null || part == null)
            {
                return false;
            }

            IReadOnlyList<PlantHybridPartAsset> parts = plant.GetHybridPartAssets(kind);
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                if (ReferenceEquals(parts[i], part))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the seed of this exact part combination: a catalog plant's own seed when one
        /// has these single parts, otherwise the cached runtime hybrid seed, created on first use
        /// with its runtime plant (as MerchantRandomHybridSeedFactory does).
        /// </summary>
        private static ItemDefinition GetOrCreateSeed(
            PlantHybridizationSettings settings,
            PlantDefinition headSource,
            PlantDefinition bodySource,
            PlantDefinition rootSource,
            IReadOnlyList<PlantHybridPartAsset> headParts,
            IReadOnlyList<PlantHybridPartAsset> bodyParts,
            IReadOnlyList<PlantHybridPartAsset> rootParts,
            PlantHybridProbability probability,
            string savedDisplayName)
        {
            if (headSource == null || bodySource == null)
            {
                return null;
            }

            settings = ResolveSettings(settings, bodySource, headSource, rootSource);
            PlantHybridPartAsset head = FirstOrFallback(headParts, headSource.HeadPartAsset);
            PlantHybridPartAsset body = FirstOrFallback(bodyParts, bodySource.BodyPartAsset);
            PlantHybridPartAsset root = FirstOrFallback(rootParts, rootSource?.RootPartAsset);
            if (PartCount(headParts) <= 1 && PartCount(bodyParts) <= 1 && PartCount(rootParts) <= 1)
            {
                ItemDefinition native = FindNativeSeed(head, body, root);
                if (native != null)
                {
                    return native;
                }
            }

            string hybridId = BuildHybridId(
                RoleKey(headParts, head),
                RoleKey(bodyParts, body),
                RoleKey(rootParts, root));
            if (RuntimeSeeds.TryGetValue(hybridId, out ItemDefinition cached) && cached != null && cached.SeedSourcePlant != null)
            {
                return cached;
            }

            PlantHybridAppearanceMapping mapping = null;
            string displayName = settings != null && settings.TryGetCombinationAppearance(head, body, root, out mapping)
                && !string.IsNullOrWhiteSpace(mapping.DisplayName)
                ? mapping.DisplayName
                : savedDisplayName;
            Sprite plantSprite = ResolveAppearance(settings, head, body, root, headSource, bodySource, out Texture2D texture);
            PlantHybridGenome genome = new PlantHybridGenome(
                hybridId,
                headSource,
                bodySource,
                rootSource,
                headParts ?? (IReadOnlyList<PlantHybridPartAsset>)Array.Empty<PlantHybridPartAsset>(),
                bodyParts ?? (IReadOnlyList<PlantHybridPartAsset>)Array.Empty<PlantHybridPartAsset>(),
                rootParts ?? (IReadOnlyList<PlantHybridPartAsset>)Array.Empty<PlantHybridPartAsset>(),
                plantSprite,
                texture,
                probability,
                true,
                displayName);
            // A mapping without a seed-stage sprite shows the grown plant sprite on the seed.
            Sprite seedSprite = mapping != null ? mapping.ResolveStageSprite(PlantStage.Seed, false) ?? plantSprite : plantSprite;
            ItemDefinition seed = ItemDefinition.CreateRuntime(
                hybridId + SeedItemSuffix,
                genome.DisplayName,
                ItemKind.Seed,
                seedSprite,
                HybridSeedMaxStack,
                ItemAcquisitionDestination.InventoryStorage);
            // DontSave keeps this runtime-only item out of scene and asset saving.
            seed.hideFlags = HideFlags.DontSave;
            // The seed goes into CreateRuntimeHybrid below, so it carries the genome first.
            seed.ConfigureHybridGenome(genome);
            if (PlantDefinition.CreateRuntimeHybrid(genome, seed, settings) == null)
            {
                UnityEngine.Object.Destroy(seed);
                return null;
            }

            RuntimeSeeds[hybridId] = seed;
            return seed;
        }

        /// <summary>
        /// Sprite order: the combination mapping, a valid 3×4 grid assembly when the body source
        /// uses one, the connection-anchor composite, then an existing plant visual. The caches
        /// own whatever they compose.
        /// </summary>
        private static Sprite ResolveAppearance(
            PlantHybridizationSettings settings,
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantDefinition headSource,
            PlantDefinition bodySource,
            out Texture2D texture)
        {
            texture = null;
            if (settings != null && settings.TryGetCombinationSprite(head, body, root, out Sprite mapped))
            {
                texture = mapped.texture;
                return mapped;
            }

            Sprite sprite = null;
            if (bodySource != null && bodySource.AssemblyMode == PlantAssemblyMode.Grid3x4
                && PlantGridAssemblyValidator.Validate(head, body, root, bodySource.GridAssembly).IsValid)
            {
                sprite = PlantGridCompositeSpriteCache.GetOrCreate(head, body, root, bodySource.GridAssembly, out texture);
            }

            if (sprite == null && head != null && body != null)
            {
                sprite = PlantHybridCompositeSpriteCache.GetOrCreate(head, body, root, out texture);
            }

            if (sprite == null)
            {
                sprite = ResolveExistingPlantVisual(bodySource) ?? ResolveExistingPlantVisual(headSource);
                texture = sprite != null ? sprite.texture : null;
            }

            return sprite;
        }

        private static ItemDefinition FindNativeSeed(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root)
        {
            if (head == null || body == null)
            {
                return null;
            }

            ItemDefinition mapped = PlantSeedItemRegistry.TryGetNativeSeed(head, body, root);
            if (mapped != null)
            {
                return mapped;
            }

            // Catalog plants without a configured mapping still own their seed item.
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            for (int i = 0; catalog != null && i < catalog.Plants.Count; i++)
            {
                PlantDefinition plant = catalog.Plants[i];
                if (plant != null && plant.HybridGenome == null
                    && plant.HeadPartAsset == head && plant.BodyPartAsset == body && plant.RootPartAsset == root)
                {
                    return plant.SeedItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Part ids are matched ignoring case against every registered plant's parts of that kind.
        /// Unknown ids are skipped.
        /// </summary>
        private static List<PlantHybridPartAsset> ResolveParts(PlantHybridPartKind kind, IReadOnlyList<string> partIds)
        {
            List<PlantHybridPartAsset> result = new List<PlantHybridPartAsset>();
            for (int i = 0; partIds != null && i < partIds.Count; i++)
            {
                PlantHybridPartAsset part = FindPart(kind, partIds[i]);
                if (part != null && !result.Contains(part))
                {
                    result.Add(part);
                }
            }

            return result;
        }

        private static PlantHybridPartAsset FindPart(PlantHybridPartKind kind, string partId)
        {
            if (string.IsNullOrWhiteSpace(partId))
            {
                return null;
            }

            string requested = partId.Trim();
            IReadOnlyList<PlantDefinition> plants = PlantRegistry.All;
            for (int i = 0; i < plants.Count; i++)
            {
                IReadOnlyList<PlantHybridPartAsset> parts = plants[i] != null ? plants[i].GetHybridPartAssets(kind) : null;
                for (int j = 0; parts != null && j < parts.Count; j++)
                {
                    if (parts[j] != null && string.Equals(parts[j].PartId, requested, StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[j];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A saved source id is looked up first; a hybrid source from an earlier session is not
        /// registered yet, so the base plant owning the role's first part stands in for it.
        /// </summary>
        private static PlantDefinition ResolveSource(string plantId, PlantHybridPartKind kind, IReadOnlyList<PlantHybridPartAsset> parts)
        {
            PlantDefinition plant = FindPlantById(plantId);
            if (plant != null)
            {
                return plant;
            }

            return parts != null && parts.Count > 0 ? FindBasePlantWithPart(kind, parts[0]) : null;
        }

        private static PlantDefinition FindPlantById(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
            {
                return null;
            }

            string requested = plantId.Trim();
            IReadOnlyList<PlantDefinition> plants = PlantRegistry.All;
            for (int i = 0; i < plants.Count; i++)
            {
                if (plants[i] != null && string.Equals(plants[i].PlantId, requested, StringComparison.OrdinalIgnoreCase))
                {
                    return plants[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The first registered plant without a genome that lists the part under that kind.
        /// </summary>
        private static PlantDefinition FindBasePlantWithPart(PlantHybridPartKind kind, PlantHybridPartAsset part)
        {
            if (part == null)
            {
                return null;
            }

            IReadOnlyList<PlantDefinition> plants = PlantRegistry.All;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantDefinition plant = plants[i];
                if (plant != null && plant.HybridGenome == null && OwnsPart(plant, kind, part))
                {
                    return plant;
                }
            }

            return null;
        }

        private static bool TryFindAppearance(string appearanceId, out PlantHybridizationSettings settings, out PlantHybridAppearanceMapping mapping)
        {
            settings = null;
            mapping = null;
            IReadOnlyList<PlantDefinition> plants = PlantRegistry.All;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantHybridizationSettings candidate = plants[i] != null ? plants[i].RarityBalanceSettings : null;
                if (candidate != null && candidate.TryGetAppearanceById(appearanceId, out mapping))
                {
                    settings = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Explicit settings win, then the body's, head's and root's, the order CreateRuntimeHybrid
        /// uses.
        /// </summary>
        private static PlantHybridizationSettings ResolveSettings(
            PlantHybridizationSettings settings,
            PlantDefinition body,
            PlantDefinition head,
            PlantDefinition root)
        {
            if (settings != null) return settings;
            if (body != null && body.RarityBalanceSettings != null) return body.RarityBalanceSettings;
            if (head != null && head.RarityBalanceSettings != null) return head.RarityBalanceSettings;
            return root != null ? root.RarityBalanceSettings : null;
        }

        private static string BuildHybridId(PlantHybridGenome genome)
        {
            return BuildHybridId(
                RoleKey(genome.HeadParts, genome.PrimaryHeadPart),
                RoleKey(genome.BodyParts, genome.PrimaryBodyPart),
                RoleKey(genome.RootParts, genome.PrimaryRootPart));
        }

        /// <summary>
        /// For example heads "fire" and "ice", body "vine" and root "bulb" give
        /// "hybrid.fire+ice|vine|bulb".
        /// </summary>
        private static string BuildHybridId(string headKey, string bodyKey, string rootKey)
        {
            return HybridIdPrefix + headKey + RoleSeparator + bodyKey + RoleSeparator + rootKey;
        }

        private static string RoleKey(IReadOnlyList<PlantHybridPartAsset> parts, PlantHybridPartAsset fallback)
        {
            if (parts == null || parts.Count == 0)
            {
                return fallback != null ? fallback.PartId : string.Empty;
            }

            StringBuilder key = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == null) continue;
                if (key.Length > 0) key.Append(PartSeparator);
                key.Append(parts[i].PartId);
            }

            return key.ToString();
        }

        private static PlantHybridPartAsset FirstOrFallback(IReadOnlyList<PlantHybridPartAsset> parts, PlantHybridPartAsset fallback)
        {
            return parts != null && parts.Count > 0 && parts[0] != null ? parts[0] : fallback;
        }

        private static int PartCount(IReadOnlyList<PlantHybridPartAsset> parts)
        {
            return parts?.Count ?? 0;
        }

        private static List<int> FindEmptySlots(InventoryContainer container, int needed)
        {
            List<int> result = new List<int>(needed);
            for (int i = 0; i < container.SlotCount && result.Count < needed; i++)
            {
                ItemStack stack = container.GetSlot(i);
                if (stack != null && stack.IsEmpty)
                {
                    result.Add(i);
                }
            }

            return result;
        }

        private readonly struct GuaranteedResultOverride
        {
            public GuaranteedResultOverride(ItemDefinition left, ItemDefinition right, ItemDefinition result)
            {
                Left = left;
                Right = right;
                Result = result;
            }

            public ItemDefinition Left { get; }
            public ItemDefinition Right { get; }
            public ItemDefinition Result { get; }

            /// <summary>
            /// Parent order does not matter.
            /// </summary>
            public bool Matches(ItemDefinition leftSeed, ItemDefinition rightSeed)
            {
                return (MatchesSeedIdentity(leftSeed, Left) && MatchesSeedIdentity(rightSeed, Right))
                    || (MatchesSeedIdentity(leftSeed, Right) && MatchesSeedIdentity(rightSeed, Left));
            }
        }
    }
}
