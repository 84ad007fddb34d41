/*
 * Keeps a CameraFollow3D's temporary focus on a CharacterSpawnPoint while the bound character is
 * dead, if that option is on, and clears the focus when the character respawns. It subscribes to
 * the spawn point's CharacterSpawned event. Each spawned character becomes the camera's follow
 * target and supplies Died and Respawned events through its CharacterRespawn component. One
 * CharacterRespawn is bound at a time, and rebinding, reconfiguring or disabling detaches the
 * previous handlers first. While locked, LateUpdate reapplies the spawn-point focus. With focusing
 * off, a death only clears any leftover spawn-point focus, so the camera keeps following the
 * character.
 */
using Fenberio.Combat;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Optionally moves the gameplay camera to the player's spawn point while the character
    /// is dead, then returns it to the character after respawn.
    /// </summary>
    [DefaultExecutionOrder(110)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CameraFollow3D))]
    [AddComponentMenu("Fenberio/Exploration/Character Respawn Camera Focus")]
    public sealed class CharacterRespawnCameraFocus : MonoBehaviour
    {
        /// <summary>
        /// If left empty, it is filled from this GameObject in OnValidate, ResolveReferences and
        /// Configure.
        /// </summary>
        [Header("References")]
        [SerializeField]
        [Tooltip("负责平滑跟随与临时焦点切换的相机组件。")]
        private CameraFollow3D cameraFollow;

        /// <summary>
        /// Read only by ResolveReferences, and only in play mode when no spawn point is assigned;
        /// the search passes true, so inactive spawn points can also be found.
        /// </summary>
        [SerializeField]
        [Tooltip("引用为空时自动查找场景中的玩家出生点。")]
        private bool automaticallyFindSpawnPoint = true;

        [SerializeField]
        [Tooltip("玩家出生点。角色死亡时相机会锁定到这里。")]
        private CharacterSpawnPoint spawnPoint;

        /// <summary>
        /// The three-argument Configure overload forces this to false, overriding the inspector
        /// value.
        /// </summary>
        [SerializeField]
        [Tooltip("是否在死亡时把相机运镜到出生点。灵体模式下应保持关闭，让相机继续跟随角色。")]
        private bool focusSpawnPointOnDeath;

        /// <summary>
        /// Both OnValidate and Configure clamp this to at least 0.01, so Configure(..., 0f) stores
        /// 0.01.
        /// </summary>
        [Header("Transition")]
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("死亡与复活时，相机在玩家和出生点之间平滑切换的时间。")]
        private float transitionSmoothTime = 0.35f;

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// The CharacterRespawn whose Died and Respawned events are currently handled; null when
        /// none is bound.
        /// </summary>
        private CharacterRespawn respawn;
        /// <summary>
        /// Set only by HandleDied when focusing is on and both references exist; cleared by
        /// respawn, by a death with focusing off, and by OnDisable.
        /// </summary>
        private bool lockedToSpawnPoint;

        public CameraFollow3D CameraFollow => cameraFollow;

        public CharacterSpawnPoint SpawnPoint => spawnPoint;

        public float TransitionSmoothTime => transitionSmoothTime;

        public bool IsLockedToSpawnPoint => lockedToSpawnPoint;

        public bool FocusSpawnPointOnDeath => focusSpawnPointOnDeath;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            // Subscribing before binding catches characters spawned later, and binding picks up a
            // character that spawned before this component was enabled.
            SubscribeSpawnPoint();
            BindSpawnedCharacter();
        }

        private void OnDisable()
        {
            UnbindRespawn();
            UnsubscribeSpawnPoint();
            // Clearing the lock means re-enabling does not resume the dead-state focus until
            // another death.
            lockedToSpawnPoint = false;
        }

        private void OnValidate()
        {
            transitionSmoothTime = Mathf.Max(0.01f, transitionSmoothTime);
            if (cameraFollow == null)
            {
                cameraFollow = GetComponent<CameraFollow3D>();
            }
        }

        private void LateUpdate()
        {
            // Outside the dead-state lock, other code is free to set any focus.
            if (!lockedToSpawnPoint || cameraFollow == null || spawnPoint == null)
            {
                return;
            }

            // If the camera focus was changed externally,
            // keep the dead-state focus authoritative for the rest of the death.
            if (cameraFollow.FocusTarget != spawnPoint.transform)
            {
                cameraFollow.SetFocusTarget(spawnPoint.transform, transitionSmoothTime);
            }
        }

        /// <summary>
        /// 程序化场景初始化会复用已有组件，需要显式更新目标引用。
        /// </summary>
        public void Configure(CameraFollow3D follow, CharacterSpawnPoint characterSpawnPoint, float smoothTime)
        {
            // Passes false, so this overload always turns spawn-point focusing off.
            Configure(follow, characterSpawnPoint, smoothTime, false);
        }

        public void Configure(
            CameraFollow3D follow,
            CharacterSpawnPoint characterSpawnPoint,
            float smoothTime,
            bool focusOnDeath)
        {
            // Detaching from the old spawn point and respawn first stops them from calling into
            // this component after the references are replaced.
            UnbindRespawn();
            UnsubscribeSpawnPoint();
            cameraFollow = follow != null ? follow : GetComponent<CameraFollow3D>();
            spawnPoint = characterSpawnPoint;
            transitionSmoothTime = Mathf.Max(0.01f, smoothTime);
            focusSpawnPointOnDeath = focusOnDeath;
            SubscribeSpawnPoint();
            BindSpawnedCharacter();
        }

        /// <summary>
        /// Late-binds a character that is already in play.
        /// </summary>
        public void BindCharacter(GameObject character)
        {
            // The spawned character is what the camera follows; nothing else hands it over.
            if (cameraFollow != null && character != null) cameraFollow.SetTarget(character.transform);
            // A null character, or one without CharacterRespawn, leads to BindRespawn(null), which
            // only unbinds the previous respawn.
            BindRespawn(character != null ? character.GetComponent<CharacterRespawn>() : null);
        }

        public void SetSpawnPoint(CharacterSpawnPoint characterSpawnPoint)
        {
            // Assigning the same spawn point returns early, so the existing subscription and
            // binding stay in place.
            if (spawnPoint == characterSpawnPoint)
            {
                return;
            }

            UnbindRespawn();
            UnsubscribeSpawnPoint();
            spawnPoint = characterSpawnPoint;
            SubscribeSpawnPoint();
            BindSpawnedCharacter();
        }

        private void ResolveReferences()
        {
            if (cameraFollow == null)
            {
                cameraFollow = GetComponent<CameraFollow3D>();
            }

            if (spawnPoint == null && automaticallyFindSpawnPoint && Application.isPlaying)
            {
                spawnPoint = FindObjectOfType<CharacterSpawnPoint>(true);
            }
        }

        private void SubscribeSpawnPoint()
        {
            if (spawnPoint != null)
            {
                spawnPoint.CharacterSpawned += HandleCharacterSpawned;
            }
        }

        private void UnsubscribeSpawnPoint()
        {
            if (spawnPoint != null)
            {
                spawnPoint.CharacterSpawned -= HandleCharacterSpawned;
            }
        }

        private void BindSpawnedCharacter()
        {
            if (spawnPoint != null && spawnPoint.SpawnedCharacter != null)
            {
                // Routing through the spawn handler gives an already spawned character the same
                // setup as a newly spawned one.
                HandleCharacterSpawned(spawnPoint.SpawnedCharacter);
            }
        }

        private void HandleCharacterSpawned(GameObject character)
        {
            BindCharacter(character);
        }

        private void BindRespawn(CharacterRespawn value)
        {
            // Reporting the same instance twice would otherwise add Died and Respawned handlers a
            // second time.
            if (respawn == value)
            {
                return;
            }

            UnbindRespawn();
            respawn = value;
            if (respawn == null)
            {
                return;
            }

            respawn.Died += HandleDied;
            respawn.Respawned += HandleRespawned;
        }

        private void UnbindRespawn()
        {
            if (respawn == null)
            {
                return;
            }

            respawn.Died -= HandleDied;
            respawn.Respawned -= HandleRespawned;
            respawn = null;
        }

        private void HandleDied()
        {
            // Spirit mode: the camera stays on the character, and only a spawn-point focus left
            // from an earlier lock is cleared.
            if (!focusSpawnPointOnDeath)
            {
                lockedToSpawnPoint = false;
                // Focus targets set by other code are left alone; only the spawn point's own focus
                // is removed.
                if (cameraFollow != null
                    && spawnPoint != null
                    && cameraFollow.FocusTarget == spawnPoint.transform)
                {
                    cameraFollow.ClearFocusTarget(transitionSmoothTime);
                }

                debug.Log(this, nameof(CharacterRespawnCameraFocus),
                    "Player entered spirit state; camera continues following Player.");
                return;
            }

            // If either reference is missing, the lock and the camera are left unchanged.
            if (cameraFollow == null || spawnPoint == null)
            {
                return;
            }

            // Setting the lock lets LateUpdate reapply this focus if something else replaces it
            // before respawn.
            lockedToSpawnPoint = true;
            cameraFollow.SetFocusTarget(spawnPoint.transform, transitionSmoothTime);
            debug.Log(this, nameof(CharacterRespawnCameraFocus),
                "Player died; focusing " + spawnPoint.name + ".");
        }

        private void HandleRespawned()
        {
            lockedToSpawnPoint = false;
            // The focus is cleared only when it still points at the spawn point, so a focus set by
            // other code survives respawn.
            if (cameraFollow != null && spawnPoint != null && cameraFollow.FocusTarget == spawnPoint.transform)
            {
                cameraFollow.ClearFocusTarget(transitionSmoothTime);
            }

            debug.Log(this, nameof(CharacterRespawnCameraFocus), "Player respawned; returning focus to Player.");
        }

        private void OnDrawGizmosSelected()
        {
            // The gizmo is drawn only when death focusing is enabled and a spawn point is
            // assigned.
            if (!focusSpawnPointOnDeath || spawnPoint == null)
            {
                return;
            }

            Gizmos.color = new Color(0.25f, 0.85f, 1f, 0.9f);
            Gizmos.DrawLine(transform.position, spawnPoint.transform.position);
            Gizmos.DrawWireSphere(spawnPoint.transform.position, 0.24f);
        }
    }
}
