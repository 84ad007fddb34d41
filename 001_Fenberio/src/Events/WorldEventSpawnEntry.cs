/*
 * A serializable inspector row that pairs a world-event definition with a prefab to spawn, an
 * optional spawn point, and flags for destroying the instance when the event ends and for allowing
 * several instances.
 */
using System;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// One inspector row tying a world-event definition to a scene prefab.
    /// </summary>
    [Serializable]
    public sealed class WorldEventSpawnEntry
    {
        [SerializeField] private WorldEventDefinition definition;
        [SerializeField] private GameObject prefab;
        [SerializeField] private Transform spawnPoint;
        /// <summary>
        /// Defaults to true, and the constructor's optional parameter uses the same default, so
        /// spawned content is removed when its event ends unless turned off.
        /// </summary>
        [SerializeField] private bool destroyWhenEventEnds = true;

        [SerializeField] private bool allowMultipleInstances;

        public WorldEventDefinition Definition => definition;
        public GameObject Prefab => prefab;
        public Transform SpawnPoint => spawnPoint;
        public bool DestroyWhenEventEnds => destroyWhenEventEnds;
        public bool AllowMultipleInstances => allowMultipleInstances;

        /// <summary>
        /// Creating a row with no arguments keeps the field defaults above: content is destroyed at
        /// event end and only one instance is allowed.
        /// </summary>
        public WorldEventSpawnEntry()
        {
        }

        /// <summary>
        /// Only the definition and prefab are required; the spawn point is left null unless one is
        /// passed in.
        /// </summary>
        public WorldEventSpawnEntry(WorldEventDefinition eventDefinition, GameObject contentPrefab,
            Transform contentSpawnPoint = null, bool destroyOnEnd = true, bool allowMultiple = false)
        {
            definition = eventDefinition;
            prefab = contentPrefab;
            spawnPoint = contentSpawnPoint;
            destroyWhenEventEnds = destroyOnEnd;
            allowMultipleInstances = allowMultiple;
        }
    }
}
