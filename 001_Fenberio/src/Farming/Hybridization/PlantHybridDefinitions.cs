/*
 * Describes hybrid plant parts through separate interfaces: placement and ability, stats, detail
 * text, and an optional lower anchor. It also selects whether parts are assembled by connection
 * anchors or on a 3x4 grid.
 */
using Fenberio.Combat;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public interface IPlantHybridPartDefinition
    {
        PlantFamilyDefinition Family { get; }
        Sprite Sprite { get; }
        Vector2 ConnectionAnchor { get; }
        Vector2 CanvasAnchor { get; }
        Vector2 Scale { get; }
        float Rotation { get; }
        PlantHybridAbilityDefinition Ability { get; }
        bool IsConfigured { get; }
    }

    /// <summary>
    /// AbilityPower sits beside separate enemy and friendly powers, which matches the hostile and
    /// friendly split used in ability effects.
    /// </summary>
    public interface IPlantPartStatDefinition
    {
        PlantRarity Rarity { get; }
        int GrowthContribution { get; }
        int VitalityContribution { get; }
        float EnemyAbilityPower { get; }
        float FriendlyAbilityPower { get; }
        float AbilityPower { get; }
        float AttackSpeed { get; }
    }

    public interface IPlantPartDetailDefinition
    {
        string DetailDescription { get; }
        string EnemyDetailDescription { get; }
        string FriendlyDetailDescription { get; }
    }

    /// <summary>
    /// This is separate from IPlantHybridPartDefinition, so only definitions that also implement it
    /// expose LowerConnectionAnchor, and callers must test for it.
    /// </summary>
    public interface IPlantThreePartVisualDefinition
    {
        Vector2 LowerConnectionAnchor { get; }
    }

    public enum PlantAssemblyMode
    {
        ConnectionAnchors,
        Grid3x4
    }
}
