/*
 * Spawns gathered drops as scattered world pickups instead of a chest. Spawn checks its input,
 * resolves the drop type and origin, and splits the amount into per-pickup quantities. For each
 * spawned WorldPickup it makes sure a WorldPickupAutoCollect is bound to the actor, then launches
 * a TreasureRewardScatter along an evenly spaced direction mapped onto the source's movement
 * plane. It returns the first pickup that spawned, or null when nothing spawned, and callers can
 * treat null as failure.
 */
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Inventory;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fenberio.World
{
    /// <summary>
    /// 采集交互专用：
    /// 1. 采集掉落不生成箱子，直接在交互位置生成散射弹射的 Pickup。
    /// 2. 散射弹道由 TreasureRewardScatter 负责，
    ///    本 helper 只给每个 Pickup 附带自动拾取组件并通过平面基向量计算朝向再发射。
    /// </summary>
    public static class GatheredPickupBurst
    {
        /// <summary>
        /// Returns null without spawning when the prefab is missing, amount is zero or negative, or
        /// an item-type drop has no item definition; after that it returns null only if every
        /// WorldItemDropSpawner.Spawn call fails.
        /// </summary>
        public static WorldPickup Spawn(
            IWorldInteractable interactionSource,
            GameObject actor,
            WorldPickup prefab,
            WorldPickup.PickupType pickupType,
            int amount,
            ItemDefinition item,
            Vector2 scatterDistance,
            Vector2 scatterHeight,
            Vector2 scatterDuration,
            Vector2 scatterSpins)
        {
            if (prefab == null || amount <= 0)
            {
                return null;
            }

            // The type is resolved before the item check, so a Water or Fertilizer drop that
            // carries an item is validated as an item drop.
            WorldPickup.PickupType resolvedPickupType = ResolvePickupType(pickupType, item);
            if (resolvedPickupType == WorldPickup.PickupType.Item && item == null)
            {
                return null;
            }

            // The source may not be a Component; source is then null and the origin comes only
            // from the interaction transform or the world origin.
            Component source = interactionSource as Component;
            Vector3 origin = ResolveInteractionOrigin(interactionSource, actor, source);
            ExplorationMovementPlane movementPlane = MovementPlaneUtility.Resolve(source);

            // 金币与种子逐个生成，其余掉落合为一个 Pickup。
            bool individualPickups = resolvedPickupType == WorldPickup.PickupType.Coins ||
                                     (resolvedPickupType == WorldPickup.PickupType.Item &&
                                      item != null &&
                                      item.Kind == ItemKind.Seed);
            // Example: 3 coins give three pickups of 1 each, while 3 of a non-seed item give one
            // pickup of 3.
            int pickupInstances = individualPickups ? amount : 1;
            int amountPerInstance = individualPickups ? 1 : amount;
            // The random start angle rotates the whole fan, so repeated gathers do not land in the
            // same pattern.
            float angleStart = Random.Range(0f, 360f);

            WorldPickup firstSpawned = null;
            for (int index = 0; index < pickupInstances; index++)
            {
                WorldPickup spawned = WorldItemDropSpawner.Spawn(
                    prefab,
                    resolvedPickupType,
                    amountPerInstance,
                    item,
                    origin,
                    null);
                // A failed spawn is skipped, but its index still uses up an angle slot, so the
                // pickups that do spawn keep their spacing.
                if (spawned == null)
                {
                    continue;
                }

                if (firstSpawned == null)
                {
                    firstSpawned = spawned;
                }

                // 采集产出：强制走自动拾取。
                WorldPickupAutoCollect autoCollect = spawned.GetComponent<WorldPickupAutoCollect>();
                if (autoCollect == null)
                {
                    autoCollect = spawned.gameObject.AddComponent<WorldPickupAutoCollect>();
                }

                autoCollect.ConfigureForGatheredPickup(actor);

                // 均匀散开方向，避免重合。
                float angle = (angleStart + (360f * index / Mathf.Max(1, pickupInstances))) * Mathf.Deg2Rad;
                Vector2 scatterBase = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The unit-circle direction is read as planar coordinates and converted to a world
                // vector for the resolved movement plane.
                Vector3 scatterDirection = MovementPlaneUtility.PlanarDirectionToWorld(scatterBase, movementPlane);
                TreasureRewardScatter scatter = spawned.GetComponent<TreasureRewardScatter>();
                if (scatter == null)
                {
                    scatter = spawned.gameObject.AddComponent<TreasureRewardScatter>();
                }

                // Distance, height, duration and spins are each sampled independently for every
                // pickup.
                scatter.Launch(
                    scatterDirection,
                    RandomRange(scatterDistance),
                    RandomRange(scatterHeight),
                    RandomRange(scatterDuration),
                    RandomRange(scatterSpins));
            }

            return firstSpawned;
        }

        /// <summary>
        /// Tries the actor's CharacterInteraction point for this source first, then the source's
        /// interaction transform, then the component's own position, and finally the world origin.
        /// </summary>
        private static Vector3 ResolveInteractionOrigin(
            IWorldInteractable interactionSource,
            GameObject actor,
            Component source)
        {
            CharacterInteraction interaction = actor != null ? actor.GetComponent<CharacterInteraction>() : null;
            if (interaction != null && interactionSource != null && interactionSource.InteractionTransform != null)
            {
                return interaction.ResolveInteractionPoint(interactionSource);
            }

            if (interactionSource?.InteractionTransform != null)
            {
                return interactionSource.InteractionTransform.position;
            }

            return source != null ? source.transform.position : Vector3.zero;
        }

        // Water and fertilizer drops backed by an item definition spawn as items.
        private static WorldPickup.PickupType ResolvePickupType(WorldPickup.PickupType pickupType, ItemDefinition item)
        {
            if (item != null &&
                (pickupType == WorldPickup.PickupType.Water || pickupType == WorldPickup.PickupType.Fertilizer))
            {
                return WorldPickup.PickupType.Item;
            }

            return pickupType;
        }

        /// <summary>
        /// The range ends are ordered first, so a Vector2 written as (max, min) still samples
        /// correctly.
        /// </summary>
        private static float RandomRange(Vector2 range)
        {
            return Random.Range(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));
        }
    }
}
