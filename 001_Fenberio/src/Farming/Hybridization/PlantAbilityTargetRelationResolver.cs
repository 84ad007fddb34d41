/*
 * Maps a target's combat faction to a friendly, hostile or unsupported relation seen from the
 * source. A source targeting itself is always friendly, and a null target or an unlisted faction
 * is unsupported.
 */
using Fenberio.Combat;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>战斗阵营到磁场语义的统一解析器。</summary>
    public static class PlantAbilityTargetRelationResolver
    {
        public static PlantAbilityTargetRelation Resolve(CharacterHealth source, CharacterHealth target)
        {
            if (target == null)
            {
                return PlantAbilityTargetRelation.Unsupported;
            }

            // Self-targeting wins before the faction is read, and the source's own faction is
            // never consulted.
            if (source == target)
            {
                return PlantAbilityTargetRelation.Friendly;
            }

            switch (target.Faction)
            {
                // Player, Plant, Home and Barricade all count as friendly, and only Enemy counts
                // as hostile.
                case CombatFaction.Player:
                case CombatFaction.Plant:
                case CombatFaction.Home:
                case CombatFaction.Barricade:
                    return PlantAbilityTargetRelation.Friendly;
                case CombatFaction.Enemy:
                    return PlantAbilityTargetRelation.Hostile;
                default:
                    return PlantAbilityTargetRelation.Unsupported;
            }
        }

        public static bool IsSupported(CharacterHealth source, CharacterHealth target)
        {
            return Resolve(source, target) != PlantAbilityTargetRelation.Unsupported;
        }
    }
}
