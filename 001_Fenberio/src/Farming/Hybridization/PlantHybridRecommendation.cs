
/*
 * Immutable record of one ranked hybridization suggestion, bundling the settings, target
 * appearance, part seed counts for both sides, and its chance, rarity and economy score.
 */
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
	public readonly struct PlantHybridRecommendation
	{
		/// <summary>
		/// Rank is raised to at least 1 and the probability clamped to 0–1; the economy score is
		/// stored unchanged.
		/// </summary>
		public PlantHybridRecommendation(
			PlantHybridRecommendationKind kind,
			int rank,
			PlantHybridizationSettings settings,
			PlantHybridAppearanceMapping appearance,
			PlantHybridPartSeedCounts leftCounts,
			PlantHybridPartSeedCounts rightCounts,
			float maximumProbability,
			PlantRarity rarity,
			float economyScore)
		{
			Kind = kind;
			Rank = Mathf.Max(1, rank);
			Settings = settings;
			Appearance = appearance;
			LeftCounts = leftCounts;
			RightCounts = rightCounts;
			MaximumProbability = Mathf.Clamp01(maximumProbability);
			Rarity = rarity;
			EconomyScore = economyScore;
		}

		public PlantHybridRecommendationKind Kind { get; }
		public int Rank { get; }
		public PlantHybridizationSettings Settings { get; }
		public PlantHybridAppearanceMapping Appearance { get; }
		public PlantHybridPartSeedCounts LeftCounts { get; }
		public PlantHybridPartSeedCounts RightCounts { get; }
		public float MaximumProbability { get; }
		public PlantRarity Rarity { get; }
		public float EconomyScore { get; }
		/// <summary>
		/// A recommendation without an appearance, or with one not configured, is invalid whatever
		/// its other values.
		/// </summary>
		public bool IsValid => Appearance != null && Appearance.IsConfigured;
	}
}
