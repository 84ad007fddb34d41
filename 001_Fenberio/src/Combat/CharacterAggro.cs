/*
 * Decides which character an enemy unit attacks: a nearby player unit once enough threat has built
 * up, otherwise the nearest available objective or, for attacks that can hit barricades, the
 * nearest barricade. Threat grows on unblocked frames while the tracked player is inside the
 * detection range, and when a player unit damages this unit through the Damaged event of the
 * CharacterHealth on the same object. It decays on frames that add no proximity threat.
 * SelectTarget reads the shared tracked player, threat total and excluded plant, and SetTarget
 * raises TargetChanged only on a real change. The inventory of the nearest Player-faction unit is
 * watched so equipment can add a per-second threat bonus and pull tracking onto that player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Fenberio.Combat
{
    /// <summary>
    /// Holds one threat total for one tracked player unit at a time; objectives and barricades
    /// carry no threat and are ranked by distance alone.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterHealth))]
    [AddComponentMenu("Fenberio/Character/Character Aggro")]
    public sealed class CharacterAggro : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("Player Aggro")]
        [SerializeField][Min(0f)] private float playerDetectionRange = 2.5f;
        /// <summary>
        /// Kept at least as large as the detection range by OnValidate and Configure, so with the
        /// defaults a player picked up at 2.5 stays held until beyond 4.5.
        /// </summary>
        [SerializeField][Min(0f)] private float playerLoseRange = 4.5f;
        [SerializeField][Min(0f)] private float proximityThreatPerSecond = 0.5f;
        [SerializeField][Min(0f)] private float damageThreatPerPoint = 1f;
        /// <summary>
        /// Applied only on frames that add no proximity threat, so a player standing in range never
        /// loses threat.
        /// </summary>
        [SerializeField][Min(0f)] private float threatDecayPerSecond = 0.35f;
        /// <summary>
        /// Threshold for keeping aggro; with the defaults of 0.5 per second and a coefficient of 1,
        /// a player standing in detection range needs 2 seconds to reach it.
        /// </summary>
        [SerializeField][Min(0f)] private float minimumPlayerThreat = 1f;
        [Header("Shared Balance")]
        [SerializeField] private CombatAggroSettings settings;
        [Header("Components")]
        [SerializeField] private CharacterHealth health;
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new();

        public event Action<CharacterHealth> TargetChanged;

        /// <summary>
        /// actualPlayer is the Player-faction unit whose inventory supplies the equipment bonus,
        /// while trackedPlayer may also be a player-owned plant.
        /// </summary>
        CharacterHealth currentTarget, trackedPlayer, actualPlayer;
        CharacterInventory actualPlayerInventory;
        float playerThreat, equipmentThreatPerSecondBonus;
        bool subscribed;
        /// <summary>
        /// Skipped by SelectTarget and FindNearestObjective until ExcludePlant replaces it,
        /// ClearExcludedPlant runs, or AdvanceThreat sees it is no longer alive.
        /// </summary>
        CharacterHealth excludedPlant;

        public CharacterHealth CurrentTarget => currentTarget;
        public CharacterHealth TrackedPlayer => trackedPlayer;
        public float PlayerThreat => playerThreat;
        /// <summary>
        /// Blocks proximity gains and AddPlayerThreat gains, but AddPlayerThreat still records the
        /// player and decay keeps running.
        /// </summary>
        public bool SuppressPlayerThreat { get; set; }
        public float EquipmentThreatPerSecondBonus => equipmentThreatPerSecondBonus;
        /// <summary>
        /// Falls back to 1 when no shared settings asset is assigned.
        /// </summary>
        public float GlobalPlayerAggroCoefficient => settings == null ? 1f : settings.PlayerAggroCoefficient;
        public int GMDebugPriority => 290;
        public string GMDebugTitle => name + " (Aggro)";

        void Awake() => ResolveReferences();

        /// <summary>
        /// ResolveReferences must run before Subscribe, which skips subscribing while health is
        /// null.
        /// </summary>
        void OnEnable()
        {
            ResolveReferences();
            Subscribe();
            ResolveActualPlayerEquipment();
        }

        /// <summary>
        /// Unbinding the inventory removes the Changed handler; clearing the target raises
        /// TargetChanged only if a target was set.
        /// </summary>
        void OnDisable()
        {
            Unsubscribe();
            BindActualPlayerInventory(null);
            actualPlayer = null;
            SetTarget(null);
        }

        /// <summary>
        /// Applies the same clamps as Configure to values edited in the Inspector.
        /// </summary>
        void OnValidate()
        {
            playerDetectionRange = Mathf.Max(0f, playerDetectionRange);
            playerLoseRange = Mathf.Max(playerDetectionRange, playerLoseRange);
            proximityThreatPerSecond = Mathf.Max(0f, proximityThreatPerSecond);
            damageThreatPerPoint = Mathf.Max(0f, damageThreatPerPoint);
            threatDecayPerSecond = Mathf.Max(0f, threatDecayPerSecond);
            minimumPlayerThreat = Mathf.Max(0f, minimumPlayerThreat);
            ResolveReferences();
        }

        void Update()
        {
            // While the gate is blocked, threat neither grows nor decays.
            if (GameplaySimulationGate.IsBlocked)
            {
                return;
            }

            AdvanceThreat(Time.deltaTime);
        }

        /// <summary>
        /// Reapplies every tuning value with the OnValidate clamps; the subscribed flag keeps
        /// repeated calls from adding HandleDamaged twice.
        /// </summary>
        public void Configure(CombatAggroSettings sharedSettings, float detectionRange,
            float loseRange, float proximityPerSecond, float damagePerPoint,
            float decayPerSecond, float minimumThreat)
        {
            settings = sharedSettings;
            playerDetectionRange = Mathf.Max(0f, detectionRange);
            playerLoseRange = Mathf.Max(playerDetectionRange, loseRange);
            proximityThreatPerSecond = Mathf.Max(0f, proximityPerSecond);
            damageThreatPerPoint = Mathf.Max(0f, damagePerPoint);
            threatDecayPerSecond = Mathf.Max(0f, decayPerSecond);
            minimumPlayerThreat = Mathf.Max(0f, minimumThreat);
            ResolveReferences();
            if (isActiveAndEnabled)
            {
                Subscribe();
            }
        }

        /// <summary>
        /// Example: deltaTime 0.5, proximity 0.5 per second, equipment bonus 1, coefficient 1 gives
        /// +0.75; out of range the same step instead removes 0.35 × 0.5 = 0.175, floored at 0.
        /// </summary>
        public void AdvanceThreat(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            if (excludedPlant != null && !excludedPlant.IsAlive)
            {
                excludedPlant = null;
            }

            ResolveTrackedPlayer();
            float threatDelta = 0f;
            // The bonus is added only when the tracked unit is the same unit whose inventory is
            // bound.
            if (!SuppressPlayerThreat && IsPlayerWithinRange(trackedPlayer, playerDetectionRange))
            {
                float proximityPerSecond = proximityThreatPerSecond;
                if (trackedPlayer == actualPlayer)
                {
                    proximityPerSecond += equipmentThreatPerSecondBonus;
                }

                threatDelta = proximityPerSecond * GlobalPlayerAggroCoefficient * deltaTime;
            }

            playerThreat = threatDelta > 0f
                ? playerThreat + threatDelta
                : Mathf.Max(0f, playerThreat - threatDecayPerSecond * deltaTime);

            // Only a target that is the tracked player is dropped. Threat survives when the player
            // is alive but out of lose range or under the minimum, so a returning player can
            // regain aggro at once.
            if (!CanKeepPlayerAggro())
            {
                if (currentTarget == trackedPlayer)
                {
                    SetTarget(null);
                }

                // A dead or missing player loses all stored threat, so the next tracked player
                // starts from zero.
                if (trackedPlayer == null || !trackedPlayer.IsAlive)
                {
                    playerThreat = 0f;
                }
            }
        }

        /// <summary>
        /// Returns the tracked player when aggro can be kept, it is not the excluded plant and the
        /// attack can hit it; otherwise it returns the nearest objective or barricade, which may be
        /// null.
        /// </summary>
        public CharacterHealth SelectTarget(CharacterAttack attack)
        {
            if (attack == null)
            {
                SetTarget(null);
                return null;
            }

            ResolveTrackedPlayer();
            CharacterHealth best = CanKeepPlayerAggro() &&
                trackedPlayer != excludedPlant &&
                attack.CanTarget(trackedPlayer)
                ? trackedPlayer
                : FindNearestObjective(attack);

            SetTarget(best);
            return currentTarget;
        }

        /// <summary>
        /// Damage threat is scaled by the coefficient; for example 10 damage × 1 per point ×
        /// coefficient 1.5 adds 15.
        /// </summary>
        public void AddPlayerThreat(CharacterHealth player, float amount)
        {
            if (player == null || !IsPlayerUnit(player) || amount <= 0f)
            {
                return;
            }

            // The player is recorded as tracked even when suppression drops the threat.
            trackedPlayer = player;
            if (SuppressPlayerThreat)
            {
                return;
            }

            playerThreat += amount * GlobalPlayerAggroCoefficient;
            debug.Log(this, nameof(CharacterAggro),
                $"Player threat +{amount * GlobalPlayerAggroCoefficient:F2}; total {playerThreat:F2}.");
        }

        /// <summary>
        /// The tracked player is kept, so proximity can rebuild threat from zero.
        /// </summary>
        public void ClearPlayerThreat()
        {
            playerThreat = 0f;
            if (currentTarget == trackedPlayer)
            {
                SetTarget(null);
            }
        }

        /// <summary>
        /// Passing null clears the exclusion, and only a current target equal to the plant is
        /// dropped.
        /// </summary>
        public void ExcludePlant(CharacterHealth plant)
        {
            excludedPlant = plant;
            if (currentTarget == plant)
            {
                SetTarget(null);
            }

            debug.Log(this, nameof(CharacterAggro),
                $"Plant {(plant != null ? plant.name : "none")} excluded from targets (unreachable).");
        }

        public void ClearExcludedPlant()
        {
            excludedPlant = null;
        }

        /// <summary>
        /// Compares squared planar distances. Objectives and barricades share bestSqr, so a
        /// barricade wins only when strictly closer, and ties keep the earlier candidate.
        /// </summary>
        CharacterHealth FindNearestObjective(CharacterAttack attack)
        {
            IReadOnlyList<EnemyObjective> objectives = EnemyObjective.AllActive;
            CharacterHealth best = null;
            float bestSqr = float.PositiveInfinity;
            Vector2 origin = MovementPlaneUtility.WorldToPlanar(transform.position, attack.MovementPlane);

            for (int i = 0; i < objectives.Count; i++)
            {
                EnemyObjective objective = objectives[i];
                CharacterHealth candidate = objective != null ? objective.Health : null;
                if (objective == null || !objective.IsAvailable || !attack.CanTarget(candidate) ||
                    candidate == excludedPlant)
                {
                    continue;
                }

                float sqr = (MovementPlaneUtility.WorldToPlanar(
                    candidate.TargetTransform.position, attack.MovementPlane) - origin).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = candidate;
                }
            }

            // Barricades are only considered when the attack's faction mask includes them.
            if ((attack.TargetFactions & CombatFactionMask.Barricade) != 0)
            {
                IReadOnlyList<CharacterHealth> barricades = CharacterHealth.ByFaction[
                    (int)CombatFaction.Barricade];
                for (int i = 0; i < barricades.Count; i++)
                {
                    CharacterHealth candidate = barricades[i];
                    if (candidate == null || !candidate.IsAlive || !attack.CanTarget(candidate))
                    {
                        continue;
                    }

                    float sqr = (MovementPlaneUtility.WorldToPlanar(
                        candidate.TargetTransform.position, attack.MovementPlane) - origin).sqrMagnitude;
                    if (sqr < bestSqr)
                    {
                        bestSqr = sqr;
                        best = candidate;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Damage by a non-player attacker adds no threat; player damage adds the source's Damage
        /// times damageThreatPerPoint.
        /// </summary>
        void HandleDamaged(CharacterHealth receiver, CharacterAttack source)
        {
            CharacterHealth attacker = source != null ? source.OwnerHealth : null;
            if (attacker == null || !IsPlayerUnit(attacker))
            {
                return;
            }

            AddPlayerThreat(attacker, source.Damage * damageThreatPerPoint);
        }

        /// <summary>
        /// All four conditions must hold, and range is checked against the lose range rather than
        /// the detection range.
        /// </summary>
        public bool CanKeepPlayerAggro()
        {
            return trackedPlayer != null && trackedPlayer.IsAlive &&
                playerThreat >= minimumPlayerThreat &&
                IsPlayerWithinRange(trackedPlayer, playerLoseRange);
        }

        public bool IsPlayerUnit(CharacterHealth unit)
        {
            if (unit == null || !unit.IsAlive)
            {
                return false;
            }

            if (unit.Faction == CombatFaction.Player)
            {
                return true;
            }

            // A player-owned plant is a valid aggro target; other plant-faction
            // units are excluded.
            if (unit.Faction != CombatFaction.Plant)
            {
                return false;
            }

            // A unit of the Plant faction counts only when its objective component is of the
            // PlayerPlant kind.
            EnemyObjective objective = unit.GetComponent<EnemyObjective>();
            return objective != null && objective.Kind == EnemyObjectiveKind.PlayerPlant;
        }

        /// <summary>
        /// Uses the plane resolved for this component, while the target search methods use the
        /// attack's plane.
        /// </summary>
        bool IsPlayerWithinRange(CharacterHealth player, float range)
        {
            return player != null && player.IsAlive &&
                MovementPlaneUtility.Distance(
                    transform.position, player.TargetTransform.position,
                    MovementPlaneUtility.Resolve(this)) <= range;
        }

        /// <summary>
        /// When the bonus is positive and the equipped player is within lose range, that player
        /// takes over tracking from any other unit, keeping the current threat total. Otherwise a
        /// living tracked unit is kept, and only after it dies is the nearest player unit searched
        /// across the Player and Plant lists.
        /// </summary>
        void ResolveTrackedPlayer()
        {
            ResolveActualPlayerEquipment();
            if (equipmentThreatPerSecondBonus > 0f && IsPlayerWithinRange(actualPlayer, playerLoseRange))
            {
                trackedPlayer = actualPlayer;
                return;
            }

            if (trackedPlayer != null && trackedPlayer.IsAlive)
            {
                return;
            }

            trackedPlayer = null;
            float bestSqr = float.PositiveInfinity;
            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(this);
            Vector2 origin = MovementPlaneUtility.WorldToPlanar(transform.position, plane);
            IReadOnlyList<CharacterHealth> players = CharacterHealth.ByFaction[(int)CombatFaction.Player];
            FindNearestPlayerUnit(players, plane, origin, ref bestSqr);
            IReadOnlyList<CharacterHealth> plants = CharacterHealth.ByFaction[(int)CombatFaction.Plant];
            FindNearestPlayerUnit(plants, plane, origin, ref bestSqr);
        }

        /// <summary>
        /// The nearest Player-faction unit is searched again only when the current one is missing
        /// or dead, so it stays the same unit even if another gets closer; the inventory lookup
        /// runs on every call.
        /// </summary>
        void ResolveActualPlayerEquipment()
        {
            if (actualPlayer == null || !actualPlayer.IsAlive)
            {
                actualPlayer = null;
                float bestSqr = float.PositiveInfinity;
                ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(this);
                Vector2 origin = MovementPlaneUtility.WorldToPlanar(transform.position, plane);
                IReadOnlyList<CharacterHealth> players = CharacterHealth.ByFaction[(int)CombatFaction.Player];
                for (int i = 0; i < players.Count; i++)
                {
                    CharacterHealth candidate = players[i];
                    if (candidate == null || !candidate.IsAlive)
                    {
                        continue;
                    }

                    float sqr = (MovementPlaneUtility.WorldToPlanar(candidate.TargetTransform.position, plane) - origin).sqrMagnitude;
                    if (sqr < bestSqr)
                    {
                        bestSqr = sqr;
                        actualPlayer = candidate;
                    }
                }
            }

            CharacterInventory inventory = actualPlayer != null
                ? actualPlayer.GetComponent<CharacterInventory>()
                : null;
            BindActualPlayerInventory(inventory);
        }

        /// <summary>
        /// Swapping handlers here keeps at most one Changed subscription, and the bonus is
        /// recomputed each time the binding changes, including to null.
        /// </summary>
        void BindActualPlayerInventory(CharacterInventory inventory)
        {
            if (actualPlayerInventory == inventory)
            {
                return;
            }

            if (actualPlayerInventory != null)
            {
                actualPlayerInventory.Changed -= RefreshEquipmentThreatBonus;
            }

            actualPlayerInventory = inventory;
            if (actualPlayerInventory != null)
            {
                actualPlayerInventory.Changed += RefreshEquipmentThreatBonus;
            }

            RefreshEquipmentThreatBonus();
        }

        /// <summary>
        /// Also runs on each Changed event from the bound inventory, so equipment swaps update the
        /// bonus without polling.
        /// </summary>
        void RefreshEquipmentThreatBonus()
        {
            equipmentThreatPerSecondBonus = AuxiliaryEquipmentEffects
                .Resolve(actualPlayerInventory)
                .MonsterPlayerAggroThreatPerSecondBonus;
        }

        /// <summary>
        /// Updates trackedPlayer only for a strictly closer unit; the caller passes the same
        /// bestSqr to both lists, so the nearest across players and plants wins.
        /// </summary>
        void FindNearestPlayerUnit(IReadOnlyList<CharacterHealth> characters,
            ExplorationMovementPlane plane, Vector2 origin, ref float bestSqr)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                CharacterHealth candidate = characters[i];
                if (candidate == null || !candidate.IsAlive || !IsPlayerUnit(candidate))
                {
                    continue;
                }

                float sqr = (MovementPlaneUtility.WorldToPlanar(
                    candidate.TargetTransform.position, plane) - origin).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    trackedPlayer = candidate;
                }
            }
        }

        /// <summary>
        /// Raising the event and logging happen only on an actual change, so repeated selections of
        /// the same target stay silent.
        /// </summary>
        void SetTarget(CharacterHealth value)
        {
            if (currentTarget == value)
            {
                return;
            }

            currentTarget = value;
            TargetChanged?.Invoke(currentTarget);
            debug.Log(this, nameof(CharacterAggro),
                $"Target changed to {(currentTarget != null ? currentTarget.name : "none")}.");
        }

        void ResolveReferences()
        {
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }
        }

        /// <summary>
        /// The flag pairs with Unsubscribe so enable and disable cycles never stack handlers.
        /// </summary>
        void Subscribe()
        {
            if (subscribed || health == null)
            {
                return;
            }

            health.Damaged += HandleDamaged;
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed || health == null)
            {
                return;
            }

            health.Damaged -= HandleDamaged;
            subscribed = false;
        }

        /// <summary>
        /// Shows the threat total next to the minimum needed to keep aggro.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Aggro]");
            builder.Append("Target: ").AppendLine(currentTarget != null ? currentTarget.name : "none");
            builder.Append("Player: ").AppendLine(trackedPlayer != null ? trackedPlayer.name : "none");
            builder.Append("Player threat: ").Append(playerThreat.ToString("F2")).Append(" / ")
                .AppendLine(minimumPlayerThreat.ToString("F2"));
            builder.Append("Red cloth threat: +")
                .Append(equipmentThreatPerSecondBonus.ToString("F2")).AppendLine("/s");
            builder.Append("Global coefficient: ").AppendLine(GlobalPlayerAggroCoefficient.ToString("F2"));
        }

        /// <summary>
        /// Inner circle is the detection range, outer circle the lose range, drawn on this
        /// component's movement plane.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(this);
            Gizmos.color = new Color(1f, .7f, .15f, .7f);
            MovementPlaneUtility.DrawWireCircle(transform.position, playerDetectionRange, plane, 64);
            Gizmos.color = new Color(1f, .25f, .15f, .45f);
            MovementPlaneUtility.DrawWireCircle(transform.position, playerLoseRange, plane, 64);

            if (currentTarget != null)
            {
                Gizmos.DrawLine(transform.position, currentTarget.TargetTransform.position);
            }
        }
    }
}
