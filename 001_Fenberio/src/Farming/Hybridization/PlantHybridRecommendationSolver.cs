/*
 * Recommends hybrid seed allocations for two parent plants. It enumerates every distinct
 * appearance reachable by taking each of the head, body and root from either parent, then tries
 * every pair of per-parent seed splits whose combined total equals the largest multiple of six
 * that fits. For each split it records, per appearance, the one giving the highest chance of
 * producing it. It then picks one appearance each for Attack, Defense and Support, ranked by
 * rarity, and one for Economy, ranked by vitality-to-growth ratio. The result holds at most four
 * entries, and one appearance may fill more than one category.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// Finds three-part probability solutions ranked by hybrid rarity, probability,
    /// target economy, and stable identity. Abilities classify purposes only; no core weight is changed.
    /// </summary>
    public static class PlantHybridRecommendationSolver
    {
        /// <summary>
        /// Probabilities closer than this are treated as tied, so the later tie-breakers decide
        /// between them.
        /// </summary>
        private const float ProbabilityEpsilon = 1.0E-06f;
        /// <summary>
        /// Upper bound applied to each parent's seed capacity, both in Build and in
        /// CalculateHighestCompleteBatchSeedTotal.
        /// </summary>
        private const int PlantHybridSeedInputViewMaximumAllocation = 9;

        public static IReadOnlyList<PlantHybridRecommendation> Build(
            PlantHybridizationSettings settings,
            PlantDefinition left,
            PlantDefinition right,
            int leftCapacity,
            int rightCapacity,
            bool mutualExclusionEnabled,
            float seedInfluenceBonus = 0f)
        {
            var outputs = new List<PlantHybridRecommendation>(4);
            // Missing inputs and every early exit below return the same empty list, never null.
            if (settings == null || left == null || right == null) return outputs;
            leftCapacity = Mathf.Clamp(leftCapacity, 0, PlantHybridSeedInputViewMaximumAllocation);
            rightCapacity = Mathf.Clamp(rightCapacity, 0, PlantHybridSeedInputViewMaximumAllocation);
            // With fewer than six seeds in total no complete batch exists, so the target total
            // would be zero. For example, capacities 3 and 2 stop here.
            if (leftCapacity <= 0 || rightCapacity <= 0 || leftCapacity + rightCapacity < 6) return outputs;

            // For example, capacities 5 and 4 give a target of 6, and 9 and 9 give 18.
            int target = CalculateHighestCompleteBatchSeedTotal(leftCapacity, rightCapacity);
            var candidates = BuildReachableCandidates(settings, left, right);
            if (candidates.Count == 0) return outputs;

            // Each option is a head/body/root split that uses between one seed and the full
            // capacity, so only pairs adding up to the target survive the filter below.
            var leftOptions = BuildCountOptions(leftCapacity);
            var rightOptions = BuildCountOptions(rightCapacity);
            for (int i = 0; i < leftOptions.Count; i++)
            {
                PlantHybridPartSeedCounts leftCounts = leftOptions[i];
                for (int j = 0; j < rightOptions.Count; j++)
                {
                    PlantHybridPartSeedCounts rightCounts = rightOptions[j];
                    if (leftCounts.Total + rightCounts.Total != target) continue;
                    // With mutual exclusion on, the two parents may not both put seeds on the same
                    // part. For example, left (2,0,1) and right (0,3,0) pass, but left (1,0,0) and
                    // right (1,2,0) fail.
                    if (mutualExclusionEnabled && HasOverlappingAllocation(leftCounts, rightCounts)) continue;
                    PlantHybridProbability probability = settings.Evaluate(left, leftCounts, right, rightCounts, seedInfluenceBonus);
                    // Invalid evaluations are skipped, so a candidate that no pair ever reaches
                    // keeps its -1 sentinel and is removed after the loops.
                    if (!probability.IsValid) continue;

                    for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
                    {
                        Candidate candidate = candidates[candidateIndex];
                        float distributionProbability = CalculateTargetProbability(
                            probability,
                            left,
                            right,
                            candidate.Appearance);
                        // Each candidate keeps its own best pair independently. A zero probability
                        // still beats the initial -1, so the first valid pair is always recorded.
                        if (!IsBetterSolution(distributionProbability, leftCounts, rightCounts, left, right, candidate)) continue;
                        candidate.BestProbability = distributionProbability;
                        candidate.BestLeft = leftCounts;
                        candidate.BestRight = rightCounts;
                    }
                }
            }

            // Drops only candidates that never received a valid pair. Candidates whose best chance
            // is 0 stay in the list.
            candidates.RemoveAll(candidate => candidate.BestProbability < 0f);
            // Each role call filters into its own list, so the order of the shared list is
            // untouched until the economy sort below.
            AppendBestRole(outputs, candidates, PlantHybridRecommendationKind.Attack);
            AppendBestRole(outputs, candidates, PlantHybridRecommendationKind.Defense);
            AppendBestRole(outputs, candidates, PlantHybridRecommendationKind.Support);
            candidates.Sort(CompareEconomy);
            AppendBest(outputs, candidates, PlantHybridRecommendationKind.Economy);
            return outputs;
        }

        /// <summary>
        /// Classifies an appearance from its head effect, body trigger and root range. Any
        /// configured appearance counts as Economy.
        /// </summary>
        public static bool MatchesCategory(PlantHybridRecommendationKind kind, PlantHybridAppearanceMapping appearance)
        {
            if (appearance == null || !appearance.IsConfigured) return false;
            if (kind == PlantHybridRecommendationKind.Economy) return true;

            PlantAbilityEffectConfiguration effect = appearance.Head.Effect;
            PlantAbilityTriggerConfiguration trigger = appearance.Body.Trigger;
            PlantAbilityRangeConfiguration range = appearance.Root.Range;
            PlantAbilitySupportedRelations relations = PlantPartDescriptionFormatter.GetSupportedRelations(range);
            bool hostile = (relations & PlantAbilitySupportedRelations.Hostile) != 0;
            bool friendly = (relations & PlantAbilitySupportedRelations.Friendly) != 0;
            // A missing effect or trigger is read as enemy Damage, no friendly effect, and a
            // Damaged trigger. With hostile relations, a part missing both therefore qualifies as
            // Defense.
            var enemyEffect = effect != null ? effect.EnemyEffectType : PlantAbilityEnemyEffectType.Damage;
            var friendlyEffect = effect != null ? effect.FriendlyEffectType : PlantAbilityFriendlyEffectType.None;
            var triggerType = trigger != null ? trigger.Type : PlantAbilityTriggerType.Damaged;
            // Burn and positive hostile buff damage count as damage alongside plain Damage. They
            // only make the effect offensive when the range reaches hostile targets.
            bool damageLike = enemyEffect == PlantAbilityEnemyEffectType.Damage
                || enemyEffect == PlantAbilityEnemyEffectType.Burn
                || (effect != null && effect.SupportsHostileBuffDamage && effect.HostileBuffDamage > 0f);
            bool offensiveEffect = hostile && damageLike;
            bool supportiveEffect = friendly && friendlyEffect != PlantAbilityFriendlyEffectType.None;

            switch (kind)
            {
                case PlantHybridRecommendationKind.Attack:
                    return offensiveEffect && (triggerType == PlantAbilityTriggerType.Interval
                        || triggerType == PlantAbilityTriggerType.PlayerAttack);
                case PlantHybridRecommendationKind.Defense:
                {
                    // Defense accepts either a damaging effect fired on Damaged or SelfDeath, or a
                    // friendly effect that the role resolver classes as Defense.
                    bool defenseTrigger = triggerType == PlantAbilityTriggerType.Damaged
                        || triggerType == PlantAbilityTriggerType.SelfDeath;
                    bool supportiveDefense = supportiveEffect
                        && PlantRoleResolver.Resolve(effect, range) == PlantRole.Defense;
                    return (offensiveEffect && defenseTrigger) || supportiveDefense;
                }
                case PlantHybridRecommendationKind.Support:
                    return supportiveEffect && PlantRoleResolver.Resolve(effect, range) == PlantRole.Support;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Multiplies the per-part chances that the child inherits the target's head, body and
        /// root. The result is 0 for invalid probabilities or unconfigured targets.
        /// </summary>
        public static float CalculateTargetProbability(
            PlantHybridProbability probability,
            PlantDefinition left,
            PlantDefinition right,
            PlantHybridAppearanceMapping target)
        {
            if (!probability.IsValid || left == null || right == null || target == null || !target.IsConfigured) return 0f;
            float head = MatchChance(left.HeadPartAsset, right.HeadPartAsset, target.Head, probability.LeftHeadChance, probability.RightHeadChance);
            float body = MatchChance(left.BodyPartAsset, right.BodyPartAsset, target.Body, probability.LeftBodyChance, probability.RightBodyChance);
            float root = MatchChance(left.RootPartAsset, right.RootPartAsset, target.Root, probability.LeftRootChance, probability.RightRootChance);
            // For example, part chances of 0.5, 1 and 0.4 give 0.2.
            return Mathf.Clamp01(head * body * root);
        }

        public static int CalculateHighestCompleteBatchSeedTotal(int leftCapacity, int rightCapacity)
        {
            leftCapacity = Mathf.Clamp(leftCapacity, 0, PlantHybridSeedInputViewMaximumAllocation);
            rightCapacity = Mathf.Clamp(rightCapacity, 0, PlantHybridSeedInputViewMaximumAllocation);
            // Integer division floors to whole batches of six, so 9 + 9 = 18 stays 18, while 7 + 4
            // = 11 becomes 6.
            return ((leftCapacity + rightCapacity) / 6) * 6;
        }

        /// <summary>
        /// Each of the three bits picks which parent supplies head, body and root, giving up to
        /// eight combinations. Combinations with a missing part or no configured appearance are
        /// skipped.
        /// </summary>
        private static List<Candidate> BuildReachableCandidates(
            PlantHybridizationSettings settings,
            PlantDefinition left,
            PlantDefinition right)
        {
            var result = new List<Candidate>(8);
            var seen = new HashSet<PlantHybridAppearanceMapping>();
            for (int bits = 0; bits < 8; bits++)
            {
                PlantHybridPartAsset head = (bits & 1) == 0 ? left.HeadPartAsset : right.HeadPartAsset;
                PlantHybridPartAsset body = (bits & 2) == 0 ? left.BodyPartAsset : right.BodyPartAsset;
                PlantHybridPartAsset root = (bits & 4) == 0 ? left.RootPartAsset : right.RootPartAsset;
                if (head == null || body == null || root == null) continue;
                if (!settings.TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping appearance) || appearance == null) continue;
                // Different part combinations can map to the same appearance. Only the first one
                // found, in bit order, sets that appearance's rarity and economy score.
                if (!seen.Add(appearance)) continue;
                int vitality = head.VitalityContribution + body.VitalityContribution + root.VitalityContribution;
                int growth = head.GrowthContribution + body.GrowthContribution + root.GrowthContribution;
                result.Add(new Candidate
                {
                    Settings = settings,
                    Appearance = appearance,
                    Rarity = settings.CalculateHybridRarity(head, body, root),
                    EconomyScore = growth > 0 ? (float)vitality / growth : float.PositiveInfinity
                });
            }
            return result;
        }

        /// <summary>
        /// For a capacity of c this yields every non-negative triple summing to 1..c. With c = 2
        /// that is 9 options.
        /// </summary>
        private static List<PlantHybridPartSeedCounts> BuildCountOptions(int capacity)
        {
            var result = new List<PlantHybridPartSeedCounts>();
            for (int head = 0; head <= capacity; head++)
            {
                for (int body = 0; body <= capacity - head; body++)
                {
                    for (int root = 0; root <= capacity - head - body; root++)
                    {
                        if (head + body + root <= 0) continue;
                        result.Add(new PlantHybridPartSeedCounts(head, body, root));
                    }
                }
            }
            return result;
        }

        private static bool HasOverlappingAllocation(PlantHybridPartSeedCounts left, PlantHybridPartSeedCounts right)
        {
            return (left.Head > 0 && right.Head > 0)
                || (left.Body > 0 && right.Body > 0)
                || (left.Root > 0 && right.Root > 0);
        }

        /// <summary>
        /// If both parents carry the target part, their chances add, capped at 1. If neither does,
        /// the chance is 0.
        /// </summary>
        private static float MatchChance(PlantHybridPartAsset leftPart, PlantHybridPartAsset rightPart, PlantHybridPartAsset targetPart, float leftChance, float rightChance)
        {
            float chance = 0f;
            if (leftPart == targetPart) chance += leftChance;
            if (rightPart == targetPart) chance += rightChance;
            return Mathf.Clamp01(chance);
        }

        /// <summary>
        /// Ranks a new pair against the candidate's current best. Higher probability wins, then a
        /// larger seed total, then fewer seeds on non-matching parts, then the smaller left split
        /// and then the smaller right split by head, body and root.
        /// </summary>
        private static bool IsBetterSolution(
            float probability,
            PlantHybridPartSeedCounts left,
            PlantHybridPartSeedCounts right,
            PlantDefinition leftParent,
            PlantDefinition rightParent,
            Candidate candidate)
        {
            if (probability > candidate.BestProbability + ProbabilityEpsilon) return true;
            // Within epsilon the pair counts as a tie even if it is slightly lower, so a
            // marginally lower probability can still replace the best through the tie-breakers.
            if (Mathf.Abs(probability - candidate.BestProbability) > ProbabilityEpsilon) return false;

            int totalSeeds = left.Total + right.Total;
            int currentTotal = candidate.BestLeft.Total + candidate.BestRight.Total;
            // A current total of zero means nothing has been recorded yet. Inside Build, every
            // pair has the same target total.
            if (currentTotal <= 0 || totalSeeds > currentTotal) return true;
            if (totalSeeds < currentTotal) return false;

            // Counts seeds spent on parts whose parent asset differs from the target's part,
            // preferring splits that put seeds only where they can help.
            int nonTargetSeeds = CountNonTargetSeeds(left, right, leftParent, rightParent, candidate.Appearance);
            int currentNonTargetSeeds = CountNonTargetSeeds(candidate.BestLeft, candidate.BestRight, leftParent, rightParent, candidate.Appearance);
            if (nonTargetSeeds < currentNonTargetSeeds) return true;
            if (nonTargetSeeds > currentNonTargetSeeds) return false;
            return CompareCounts(left, candidate.BestLeft) < 0
                || (CompareCounts(left, candidate.BestLeft) == 0 && CompareCounts(right, candidate.BestRight) < 0);
        }

        private static int CountNonTargetSeeds(
            PlantHybridPartSeedCounts left,
            PlantHybridPartSeedCounts right,
            PlantDefinition leftParent,
            PlantDefinition rightParent,
            PlantHybridAppearanceMapping target)
        {
            // When any input is null, every seed counts as non-target.
            if (leftParent == null || rightParent == null || target == null) return left.Total + right.Total;
            int result = 0;
            if (leftParent.HeadPartAsset != target.Head) result += left.Head;
            if (leftParent.BodyPartAsset != target.Body) result += left.Body;
            if (leftParent.RootPartAsset != target.Root) result += left.Root;
            if (rightParent.HeadPartAsset != target.Head) result += right.Head;
            if (rightParent.BodyPartAsset != target.Body) result += right.Body;
            if (rightParent.RootPartAsset != target.Root) result += right.Root;
            return result;
        }

        /// <summary>
        /// Lexicographic order by head, then body, then root. For example, (1,2,0) sorts before
        /// (1,3,0).
        /// </summary>
        private static int CompareCounts(PlantHybridPartSeedCounts a, PlantHybridPartSeedCounts b)
        {
            int result = a.Head.CompareTo(b.Head);
            if (result != 0) return result;
            result = a.Body.CompareTo(b.Body);
            return result != 0 ? result : a.Root.CompareTo(b.Root);
        }

        /// <summary>
        /// Sorts descending by rarity, then by probability, then by economy score, with ascending
        /// ordinal appearance Id as the final deterministic tie-break.
        /// </summary>
        private static int CompareRarity(Candidate a, Candidate b)
        {
            int result = b.Rarity.CompareTo(a.Rarity);
            if (result != 0) return result;
            result = b.BestProbability.CompareTo(a.BestProbability);
            if (result != 0) return result;
            result = b.EconomyScore.CompareTo(a.EconomyScore);
            return result != 0 ? result : CompareIdentity(a, b);
        }

        /// <summary>
        /// Same keys as CompareRarity, but the economy score comes first and rarity last.
        /// </summary>
        private static int CompareEconomy(Candidate a, Candidate b)
        {
            int result = b.EconomyScore.CompareTo(a.EconomyScore);
            if (result != 0) return result;
            result = b.BestProbability.CompareTo(a.BestProbability);
            if (result != 0) return result;
            result = b.Rarity.CompareTo(a.Rarity);
            return result != 0 ? result : CompareIdentity(a, b);
        }

        private static int CompareIdentity(Candidate a, Candidate b)
        {
            // A missing appearance compares as an empty Id.
            string leftId = a.Appearance != null ? a.Appearance.Id : string.Empty;
            string rightId = b.Appearance != null ? b.Appearance.Id : string.Empty;
            return string.Compare(leftId, rightId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps only the candidates matching the role and adds the top one by rarity order. If
        /// none match, nothing is added for that role.
        /// </summary>
        private static void AppendBestRole(ICollection<PlantHybridRecommendation> output, IEnumerable<Candidate> candidates, PlantHybridRecommendationKind kind)
        {
            var filtered = new List<Candidate>();
            foreach (Candidate candidate in candidates)
                if (MatchesCategory(kind, candidate.Appearance)) filtered.Add(candidate);
            if (filtered.Count == 0) return;
            filtered.Sort(CompareRarity);
            AppendBest(output, filtered, kind);
        }

        /// <summary>
        /// Expects the list to be sorted already and takes its first element. The literal 1 is
        /// passed through unchanged with every recommendation.
        /// </summary>
        private static void AppendBest(ICollection<PlantHybridRecommendation> output, IList<Candidate> candidates, PlantHybridRecommendationKind kind)
        {
            if (candidates == null || candidates.Count == 0) return;
            Candidate best = candidates[0];
            output.Add(new PlantHybridRecommendation(kind, 1, best.Settings, best.Appearance,
                best.BestLeft, best.BestRight, best.BestProbability, best.Rarity, best.EconomyScore));
        }

        /// <summary>
        /// Mutable per-appearance record. Build's loops overwrite the Best fields in place as
        /// better seed splits are found.
        /// </summary>
        private sealed class Candidate
        {
            public PlantHybridizationSettings Settings;
            public PlantHybridAppearanceMapping Appearance;
            public PlantRarity Rarity;
            public float EconomyScore;
            /// <summary>
            /// -1 marks that no valid split has been recorded yet. Any real probability in 0..1
            /// beats it.
            /// </summary>
            public float BestProbability = -1f;
            public PlantHybridPartSeedCounts BestLeft;
            public PlantHybridPartSeedCounts BestRight;
        }
    }
}
