/*
 * Declares shared combat vocabulary: factions and their bit-mask form, status and stacking kinds,
 * projectile, attack and enemy-behaviour modes, and two hooks that rescale damage. Unity stores
 * enum fields as integers, so members without explicit values must keep their positions.
 */
using System;
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using UnityEngine.Tilemaps;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Hybridization;
using Fenberio.Farming.Grafting;
using Fenberio.Combat;
using Fenberio.Appearance;

namespace Fenberio.Combat {
    /// <summary>
    /// Each bit's index equals the matching CombatFaction value: Enemy is 2 there and 1 &lt;&lt; 2
    /// = 4 here, and Barricade is 5 there and 32 here. Everything sets all six bits, giving 63,
    /// while None matches nothing.
    /// </summary>
    [Flags]
    public enum CombatFactionMask
    {
        None = 0,
        Neutral = 1 << 0,
        Player = 1 << 1,
        Enemy = 1 << 2,
        Plant = 1 << 3,
        Home = 1 << 4,
        Barricade = 1 << 5,
        Everything = Neutral | Player | Enemy | Plant | Home | Barricade
    }

    /// <summary>
    /// Takes the current amount and returns a new one, so several modifiers can be chained by
    /// feeding each result into the next.
    /// </summary>
    public interface ICharacterOutgoingDamageModifier
    {
        float ModifyOutgoingDamage(
            CharacterHealth source,
            CharacterHealth target,
            CharacterAttack sourceAttack,
            float amount);
    }

    /// <summary>
    /// Has the same amount-in, amount-out shape, but is seen from the target's side, with the
    /// attacker passed as sourceOwner.
    /// </summary>
    public interface ICharacterDamageModifier
    {
        float ModifyIncomingDamage(
            CharacterHealth target,
            CharacterHealth sourceOwner,
            CharacterAttack sourceAttack,
            float amount);
    }

    public enum CharacterStatusType
    {
        Buff,
        Debuff,
        /// <summary>
        /// Neither helps nor harms; shows no applied popup. Values are saved as ints, so new
        /// types go at the end.
        /// </summary>
        Neutral
    }

    public enum CharacterStatusStackMode
    {
        RefreshDuration,
        AddStacksAndRefresh,
        ReplaceStacksAndRefresh,
        /// <summary>
        /// Reapplying keeps the stack count and refreshes source and duration. Values are saved as
        /// ints, so new modes go at the end.
        /// </summary>
        IndependentInstances
    }

    /// <summary>
    /// The explicit values 0 to 5 fix each faction's saved integer and its bit index in
    /// CombatFactionMask.
    /// </summary>
    public enum CombatFaction
    {
        Neutral = 0,
        Player = 1,
        Enemy = 2,
        Plant = 3,
        Home = 4,
        Barricade = 5
    }

    public enum ProjectileMovementMode
    {
        Linear,
        Parabolic,
        Homing,
        SkyDrop,
        GroundSpike
    }

    public enum ProjectileDamageMode
    {
        SingleTarget,
        Area
    }

    public enum ProjectileLaunchAnimationStyle
    {
        DefaultBend,
        SquashStretch,
        Squash
    }

    public enum PlayerAttackMode
    {
        LeftClick,
        Automatic
    }

    public enum SpiritMaterialBooleanBinding
    {
        ShaderKeyword,
        FloatProperty
    }

    public enum EnemyRank
    {
        Normal,
        Elite,
        Boss
    }

    public enum EnemyMovementBehavior
    {
        Direct,
        KeepDistance,
        Orbit,
        Charger
    }

    public enum EnemyObjectiveKind
    {
        PlayerPlant,
        Home
    }

    public enum EnemyAttackMode
    {
        Melee,
        HeavyStrike,
        Projectile,
        AreaPulse,
        AoeSlam,
        ProjectileVolley
    }
}
