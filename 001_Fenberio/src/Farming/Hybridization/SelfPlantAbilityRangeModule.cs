/*
 * Defines two range modules that each pick a single target without any radius. One takes the
 * casting plant's own health from the ability context, and the other takes the instigator that the
 * trigger stored in the context. Both clear the list first and return its resulting count.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    [CreateAssetMenu(fileName = "SelfRange", menuName = "Fenberio/Farming/Ability/Range/Self")]
    public sealed class SelfPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        protected override string ModuleTypeName => "自身范围器";
        protected override string ConfigurationGuideText => "始终只选取施法植物自身，不需要半径或格子参数。";

        public override string BuildSummary()
        {
            return "自身";
        }

        public override int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets)
        {
            // Clearing first means the list holds only this module's target, never leftovers from
            // an earlier collection.
            targets?.Clear();
            AddTarget(targets, context != null ? context.SourceHealth : null);
            // A null list yields 0, and a null context passes null on to AddTarget.
            return targets != null ? targets.Count : 0;
        }
    }

    [CreateAssetMenu(fileName = "TriggerSourceRange", menuName = "Fenberio/Farming/Ability/Range/Trigger Source")]
    public sealed class TriggerSourcePlantAbilityRangeModule : PlantAbilityRangeModule
    {
        protected override string ModuleTypeName => "本次触发来源范围器";
        protected override string ConfigurationGuideText =>
            "选取触发器写入上下文的来源目标。例如与“受击触发器”组合时，目标就是本次攻击者；该范围器没有半径参数。";

        public override string BuildSummary()
        {
            return "本次触发来源";
        }

        public override int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets)
        {
            targets?.Clear();
            AddTarget(targets, context != null ? context.Instigator : null);
            return targets != null ? targets.Count : 0;
        }
    }
}
