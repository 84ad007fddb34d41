/*
 * Places one character instance at this object's position and rotation, either during Awake or
 * later, once the player confirms a character appearance. Awake spawns at once when no appearance
 * catalog loads or a selection is already confirmed. Otherwise it subscribes to the static
 * CharacterAppearanceSelection.Confirmed event and spawns from the handler. Spawn creates the
 * instance, points any CharacterRespawn on it back at this spawn point, plays a sound, logs and
 * raises CharacterSpawned. Editor gizmos mark the spot with a sphere and a short forward line.
 */
using System;
using Fenberio.Appearance;
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Managers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Spawn Point")]
    public sealed class CharacterSpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Keeps values saved under the older field name, so scenes that still store that name keep
        /// their prefab reference.
        /// </summary>
        [FormerlySerializedAs("playerPrefab")]
        [SerializeField] private GameObject characterPrefab;
        [SerializeField] private bool spawnOnAwake = true;
        [SerializeField] private bool spawnOnlyOnce = true;
        /// <summary>
        /// When null, Instantiate puts the instance at the scene root.
        /// </summary>
        [SerializeField] private Transform spawnedParent;

        [Header("Audio")]
        [SerializeField] private SoundCue spawnSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        public event Action<GameObject> CharacterSpawned;
        public GameObject CharacterPrefab => characterPrefab;
        public GameObject SpawnedCharacter => spawnedCharacter;

        /// <summary>
        /// Holds only the most recent instance; with spawnOnlyOnce off, each Spawn call overwrites
        /// it.
        /// </summary>
        private GameObject spawnedCharacter;
        /// <summary>
        /// True only while subscribed to the static event, so OnDestroy removes the handler only
        /// when one is attached; a leftover handler would keep the static event pointing at a
        /// destroyed component.
        /// </summary>
        private bool waitingForAppearance;

        private void Awake()
        {
            if (!spawnOnAwake)
                return;

            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            // A missing catalog means there is no appearance to wait for.
            if (catalog == null || CharacterAppearanceSelection.IsConfirmed)
            {
                Spawn();
                return;
            }

            waitingForAppearance = true;
            CharacterAppearanceSelection.Confirmed += HandleAppearanceConfirmed;
        }

        private void OnDestroy()
        {
            if (waitingForAppearance)
                CharacterAppearanceSelection.Confirmed -= HandleAppearanceConfirmed;
        }

        private void HandleAppearanceConfirmed()
        {
            // Unsubscribing first means a later confirmation cannot spawn a second character
            // through this handler.
            CharacterAppearanceSelection.Confirmed -= HandleAppearanceConfirmed;
            waitingForAppearance = false;
            Spawn();
        }

        public GameObject Spawn()
        {
            // Unity's overloaded null check treats a destroyed instance as null, so if the
            // character has been destroyed a new one is spawned even with spawnOnlyOnce set.
            if (spawnOnlyOnce && spawnedCharacter != null)
                return spawnedCharacter;
            if (characterPrefab == null)
            {
                Debug.LogError("[CharacterSpawnPoint] Character Prefab is not configured.", this);
                return null;
            }

            spawnedCharacter = Instantiate(
                characterPrefab,
                transform.position,
                transform.rotation,
                spawnedParent);
            // Removes the "(Clone)" suffix Unity adds, so the instance keeps the prefab's name.
            spawnedCharacter.name = characterPrefab.name;

            var respawn = spawnedCharacter.GetComponent<CharacterRespawn>();
            if (respawn != null)
                respawn.SetRespawnPoint(this);

            SoundManager.TryPlaySfx(spawnSound);
            debug.Log(this, nameof(CharacterSpawnPoint), $"Spawned {spawnedCharacter.name} at {transform.position}.");

            // Raised last, so subscribers receive a character that is already linked to its
            // respawn point.
            CharacterSpawned?.Invoke(spawnedCharacter);
            return spawnedCharacter;
        }

        private void OnDrawGizmos()
        {
            // With no debug settings, the gizmo is always drawn; ShouldDraw receives true only
            // from the selected-object pass.
            if (debug != null && !debug.ShouldDraw(false))
                return;

            DrawDebugGizmos();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug != null && !debug.ShouldDraw(true))
                return;

            DrawDebugGizmos();
        }

        private void DrawDebugGizmos()
        {
            // The shared Gizmos color is restored afterwards so other gizmo drawing keeps its own
            // color.
            Color previous = Gizmos.color;
            Gizmos.color = new Color(0.2f, 0.85f, 0.45f, 0.9f);
            Vector3 origin = transform.position;
            Gizmos.DrawWireSphere(origin + Vector3.up * 0.08f, 0.3f);
            Gizmos.DrawLine(origin, origin + transform.forward * 0.7f);
            Gizmos.color = previous;
        }
    }
}
