/*
 * Sets how a hybrid plant is shown (composed from parts or mapped to one sprite), its three part
 * kinds, and its recommended roles.
 */
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public enum PlantHybridAppearanceMode
    {
        PartComposition,
        CombinationSpriteMapping
    }

    public enum PlantHybridPartKind
    {
        Head,
        Body,
        Root
    }

    public enum PlantHybridRecommendationKind
    {
        Attack,
        Defense,
        Support,
        Economy
    }
}
