/*
 * Moves this object to a chosen target's position plus a world offset in every LateUpdate, in the
 * editor as well as in play. For Player, the target is the spawned character, or the spawn point
 * itself until a character exists. Any other kind uses the home storage, and fallbackTarget covers
 * whatever is missing. In play mode, missing references are searched for in the scene, and the
 * spawn point's CharacterSpawned event snaps the anchor onto a new character. Runtime motion is
 * smoothed with SmoothDamp, while editor mode or a near-zero smoothTime snaps directly.
 */
using Fenberio.Exploration;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Rendering
{
    /// <summary>
    /// ExecuteAlways runs OnEnable and LateUpdate in edit mode, where the snap branch keeps the
    /// anchor on its target in the scene view.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/World Light Anchor Follower")]
    public sealed class WorldLightAnchorFollower : MonoBehaviour
    {
        public WorldLightAnchorTarget TargetKind => targetKind;
        /// <summary>
        /// Reading this goes through ResolveTarget, which in play mode may run a scene search.
        /// </summary>
        public Transform CurrentTarget => ResolveTarget();
        public Vector3 WorldOffset => worldOffset;

        [SerializeField]
        [Tooltip("灯光锚点要跟随的场景目标。")]
        private WorldLightAnchorTarget targetKind = WorldLightAnchorTarget.Player;

        [SerializeField]
        [Tooltip("目标尚未生成或无法自动找到时使用的备用目标。")]
        private Transform fallbackTarget;

        [SerializeField]
        [Tooltip("玩家生成点。玩家生成后会自动切换为跟随玩家本体。")]
        private CharacterSpawnPoint characterSpawnPoint;

        [SerializeField]
        [Tooltip("家容器。目标类型为家时跟随它。")]
        private HomeStorage home;

        [SerializeField]
        [Tooltip("相对于跟随目标的世界坐标偏移。")]
        private Vector3 worldOffset = new Vector3(0f, 3f, 0f);

        [SerializeField, Min(0f)]
        [Tooltip("运行时跟随平滑时间。0 表示立即跟随。")]
        private float smoothTime = 0.08f;

        /// <summary>
        /// SmoothDamp's carried speed. It is zeroed on every snap so the next smoothed frame does
        /// not overshoot with an old speed.
        /// </summary>
        private Vector3 velocity;
        /// <summary>
        /// This is the spawn point the handler is actually attached to. It can differ from
        /// characterSpawnPoint after Configure or a scene search changes that field.
        /// </summary>
        private CharacterSpawnPoint subscribedSpawnPoint;

        private void OnEnable()
        {
            ResolveReferences();
            SubscribeToSpawnPoint();
            SnapToTarget();
        }

        private void OnDisable()
        {
            UnsubscribeFromSpawnPoint();
        }

        private void LateUpdate()
        {
            Transform target = ResolveTarget();
            if (target == null)
            {
                return;
            }

            Vector3 destination = target.position + worldOffset;
            // Values up to 0.0001 count as zero, so a tiny smoothTime behaves like immediate
            // following.
            if (!Application.isPlaying || smoothTime <= 0.0001f)
            {
                transform.position = destination;
                velocity = Vector3.zero;
                return;
            }

            transform.position = Vector3.SmoothDamp(
                transform.position,
                destination,
                ref velocity,
                smoothTime);
        }

        public void Configure(
            WorldLightAnchorTarget kind,
            Transform fallback,
            CharacterSpawnPoint spawnPoint,
            HomeStorage homeTarget,
            Vector3 offset,
            float followSmoothTime)
        {
            // Detaching first stops the old spawn point from calling HandleCharacterSpawned once
            // it is replaced.
            UnsubscribeFromSpawnPoint();
            targetKind = kind;
            fallbackTarget = fallback;
            characterSpawnPoint = spawnPoint;
            home = homeTarget;
            worldOffset = offset;
            // A negative time is clamped to 0, which selects the snap branch in LateUpdate.
            smoothTime = Mathf.Max(0f, followSmoothTime);
            SubscribeToSpawnPoint();
            SnapToTarget();
        }

        private void ResolveReferences()
        {
            // In edit mode no search happens, so only assigned references and the fallback are
            // used.
            if (!Application.isPlaying)
            {
                return;
            }

            if (targetKind == WorldLightAnchorTarget.Player && characterSpawnPoint == null)
            {
                // The true argument includes inactive objects. While nothing is found, this search
                // runs again on every ResolveTarget call, including every LateUpdate.
                characterSpawnPoint = FindObjectOfType<CharacterSpawnPoint>(true);
            }

            if (targetKind == WorldLightAnchorTarget.Home && home == null)
            {
                home = FindObjectOfType<HomeStorage>(true);
            }
        }

        private Transform ResolveTarget()
        {
            ResolveReferences();

            if (targetKind == WorldLightAnchorTarget.Player)
            {
                if (characterSpawnPoint != null)
                {
                    GameObject character = characterSpawnPoint.SpawnedCharacter;
                    return character != null ? character.transform : characterSpawnPoint.transform;
                }
            }
            else if (home != null)
            {
                return home.transform;
            }

            return fallbackTarget;
        }

        private void SubscribeToSpawnPoint()
        {
            if (!Application.isPlaying ||
                targetKind != WorldLightAnchorTarget.Player ||
                characterSpawnPoint == null ||
                subscribedSpawnPoint == characterSpawnPoint)
            {
                return;
            }

            UnsubscribeFromSpawnPoint();
            subscribedSpawnPoint = characterSpawnPoint;
            subscribedSpawnPoint.CharacterSpawned += HandleCharacterSpawned;
        }

        private void UnsubscribeFromSpawnPoint()
        {
            if (subscribedSpawnPoint == null)
            {
                return;
            }

            subscribedSpawnPoint.CharacterSpawned -= HandleCharacterSpawned;
            subscribedSpawnPoint = null;
        }

        private void HandleCharacterSpawned(GameObject character)
        {
            // Spawning snaps without smoothing, so the light does not glide from the spawn point
            // to the new character.
            velocity = Vector3.zero;
            if (character != null)
            {
                transform.position = character.transform.position + worldOffset;
            }
        }

        private void SnapToTarget()
        {
            Transform target = ResolveTarget();
            if (target == null)
            {
                return;
            }

            transform.position = target.position + worldOffset;
            velocity = Vector3.zero;
        }
    }
}
