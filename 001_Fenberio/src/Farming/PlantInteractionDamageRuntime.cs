/*
 * Classifies a plant's origin, growth stage and rarity. PlantRarity starts at Uncommon, unlike
 * CompendiumRarity, so their integers do not line up: Rare is 1 here but 2 there.
 */
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Hybridization;
using Fenberio.Farming.Grafting;
using Fenberio.Appearance;

namespace Fenberio.Farming
{
    public enum PlantOrigin
    {
        Planted,
        Wild
    }

    public enum PlantStage
    {
        Seed,
        Seedling,
        Mature
    }

    public enum PlantRarity
    {
        Uncommon,
        Rare,
        Epic,
        Legendary
    }
}
