/*
 * Holds four static invincibility flags that damage code checks through BlocksDamage, plus a GM
 * panel section that toggles them. The flags change only through the Set methods, which all go
 * through SetState, so each real change raises Changed with the combined state and writes a GM log
 * line. Setting a flag to the value it already has does nothing. Flags and subscribers are cleared
 * at subsystem registration, which runs before any scene loads, and the GM drawer is registered
 * after the first scene loads.
 */
using System;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 全局角色无敌开关：
    /// <list type="bullet">
    /// <item><description><c>AllPlayerUnitsInvincible</c>：玩家阵营、玩家种植的植物和庄园塔全部无敌（最高优先级）。</description></item>
    /// <item><description><c>PlayerInvincible</c>：玩家阵营无敌。</description></item>
    /// <item><description><c>PlantInvincible</c>：Plant 阵营无敌。</description></item>
    /// <item><description><c>HomeInvincible</c>：庄园塔（Home 阵营）无敌。</description></item>
    /// </list>
    /// 不区分伤害类型。
    /// 通过 GM 面板「无敌」分类切换。
    /// </summary>
    public static class CharacterInvincibility
    {
        /// <summary>
        /// Category key passed with "Combat" to GMPanel.RegisterCustomDrawer; the panel finds this
        /// drawer by it.
        /// </summary>
        private const string GmKey = "Invincibility";

        /// <summary>
        /// Checked before the per-faction flags in BlocksDamage, so it can only add protection on
        /// top of them, never remove it.
        /// </summary>
        private static bool allPlayerUnitsInvincible;
        private static bool playerInvincible;
        private static bool plantInvincible;
        private static bool homeInvincible;

        /// <summary>任一无敌开关变化时触发（参数为当前是否有任一开关开启）。</summary>
        public static event Action<bool> Changed;

        public static bool AllPlayerUnitsInvincible => allPlayerUnitsInvincible;
        public static bool PlayerInvincible => playerInvincible;
        public static bool PlantInvincible => plantInvincible;
        public static bool HomeInvincible => homeInvincible;

        /// <summary>是否存在任一无敌开关开启（GM 面板显示「无敌中」用）。</summary>
        public static bool AnyInvincibilityEnabled =>
            allPlayerUnitsInvincible || playerInvincible || plantInvincible || homeInvincible;

        /// <summary>目标受伤时是否应被无敌拦截。全体玩家单位无敌时，Plant 阵营按实体细分（仅玩家种植）。</summary>
        public static bool BlocksDamage(CharacterHealth target)
        {
            if (target == null) return false;
            // Example: with only this flag on, a Plant target that has no EnemyObjective of kind
            // PlayerPlant fails IsPlayerUnit and falls through to plantInvincible, which is false,
            // so it still takes damage.
            if (allPlayerUnitsInvincible && IsPlayerUnit(target)) return true;
            bool result;
            // Each faction flag covers every target of that faction whatever the all-units flag
            // says; factions other than Player, Plant and Home are never blocked.
            switch (target.Faction)
            {
                case CombatFaction.Player:
                    result = playerInvincible;
                    break;
                case CombatFaction.Plant:
                    result = plantInvincible;
                    break;
                case CombatFaction.Home:
                    result = homeInvincible;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        public static void SetAllPlayerUnitsInvincible(bool value) => SetState(ref allPlayerUnitsInvincible, value, "All player units");
        public static void SetPlayerInvincible(bool value) => SetState(ref playerInvincible, value, "Player");
        public static void SetPlantInvincible(bool value) => SetState(ref plantInvincible, value, "Plants");
        public static void SetHomeInvincible(bool value) => SetState(ref homeInvincible, value, "Home");

        /// <summary>
        /// Static fields can survive between play sessions when the domain is not reloaded, so this
        /// clears the flags and drops Changed subscribers left from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            allPlayerUnitsInvincible = false;
            playerInvincible = false;
            plantInvincible = false;
            homeInvincible = false;
            Changed = null;
        }

        /// <summary>启动时向 GM 面板注册「无敌」分类的自绘区（见 GMPanel.RegisterCustomDrawer）。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterGmDrawer()
        {
            GMPanel.RegisterCustomDrawer("Combat", GmKey, DrawGmControls);
        }

        /// <summary>GM 面板「Combat / Invincibility」分类下的自绘区（由 GMPanel 调用）。</summary>
        private static void DrawGmControls()
        {
            // Each toggle reads the field directly but writes only through its setter, so a GM
            // click raises Changed and logs exactly like a change made from code.
            DrawToggle(allPlayerUnitsInvincible, "All player units invincible (player, planted plants, home)", SetAllPlayerUnitsInvincible);
            DrawToggle(playerInvincible, "Player invincible", SetPlayerInvincible);
            DrawToggle(plantInvincible, "Plants invincible", SetPlantInvincible);
            DrawToggle(homeInvincible, "Home invincible", SetHomeInvincible);
        }

        /// <summary>判断目标是否属于「玩家单位」这一大类，用于 <see cref="allPlayerUnitsInvincible"/> 的拦截范围。</summary>
        private static bool IsPlayerUnit(CharacterHealth target)
        {
            // Player and Home always count; a Plant counts only when it carries an EnemyObjective
            // of kind PlayerPlant, so other Plant-faction objects stay outside the all-units flag.
            if (target.Faction == CombatFaction.Player || target.Faction == CombatFaction.Home) return true;
            if (target.Faction != CombatFaction.Plant) return false;
            var objective = target.GetComponent<EnemyObjective>();
            return objective != null && objective.Kind == EnemyObjectiveKind.PlayerPlant;
        }

        private static void SetState(ref bool field, bool value, string label)
        {
            // An unchanged value returns here, so neither Changed nor the log fires.
            if (field == value) return;
            field = value;
            // The argument is the combined state, not the flag just changed: turning Plants off
            // while Home is still on sends true.
            Changed?.Invoke(AnyInvincibilityEnabled);
            GMLogBuffer.Append($"[Combat] {label} invincibility {(value ? "enabled" : "disabled")}.", LogType.Log);
        }

        private static void DrawToggle(bool current, string label, Action<bool> setter)
        {
            // GUILayout.Toggle returns the clicked state in the same OnGUI pass; the setter runs
            // only when that differs from the field.
            var newValue = GUILayout.Toggle(current, label);
            if (newValue != current) setter(newValue);
        }
    }
}
