/*
 * Each frame the owner's horizontal velocity is estimated from how far its transform moved, and
 * every detectionInterval seconds an overlap sphere around it finds decoration sprites whose
 * material has the bend property. Scan marks each found renderer's FlattenEntry as in range. On
 * the first contact above the speed threshold, Scan also stores an impulse of amount, direction
 * and roll. Every frame, UpdateTransitions springs each entry toward that impulse while its hold
 * timer runs, then back to zero, and writes the result into the renderer's property block and the
 * billboard roll. The entries dictionary is shared by Scan, UpdateTransitions and OnDisable. An
 * entry is removed once it is out of range and at rest, or once its renderer is destroyed.
 */
using System.Collections.Generic;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// Player-owned sensor that flattens nearby decoration sprites when the player brushes past
    /// them. Uses Physics.OverlapSphere against decoration colliders and drives the bend through
    /// per-renderer material property blocks.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Decoration Flatten Sensor")]
    public sealed class DecorationFlattenSensor : MonoBehaviour
    {
        /// <summary>
        /// Fallback names, used when the matching serialized name below is null, empty or
        /// whitespace.
        /// </summary>
        private const string AmountProperty = "_StaticBendAmount";
        private const string DirectionXProperty = "_StaticBendDirectionX";
        private const string DirectionYProperty = "_StaticBendDirectionY";
        private const string RootYProperty = "_StaticBendRootY";
        private const string WindSuppressProperty = "_WindSuppress";
        /// <summary>
        /// OverlapSphereNonAlloc fills at most this many colliders per scan; any further hits in
        /// the sphere are not seen during that scan.
        /// </summary>
        private const int OverlapBufferCapacity = 64;

        [Header("检测")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("玩家周围扫描装饰物的球形半径。")]
        private float detectionRadius = 2.5f;
        /// <summary>
        /// Each scan resets the countdown to this value, so 0 makes the timer expire every frame
        /// and a scan run in every Update.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.5f)]
        [Tooltip("扫描间隔秒数，0 表示每帧扫描。增大可降低性能开销。")]
        private float detectionInterval = 0.1f;
        [SerializeField]
        [Tooltip("只检测这些层的 Collider。默认 Everything。装饰物 Visual 通常在 Occluder(12) 层。")]
        private LayerMask decorationMask = ~0;
        [SerializeField]
        [Tooltip("是否检测 IsTrigger 的 Collider。装饰物的 BoxCollider 通常是触发器，保持开启。")]
        private bool queryTriggers = true;

        [Header("触发条件")]
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("玩家移动速度低于此值不触发（米/秒）。防止静止或微移误触发。")]
        private float minTriggerSpeed = 0.5f;
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("玩家速度 × 此值 = 倒伏量，受 maxBendAmount 上限约束。")]
        private float speedToBendFactor = 8f;

        [Header("倒伏参数")]
        [SerializeField] private string bendAmountProperty    = "_StaticBendAmount";
        [SerializeField] private string bendDirectionXProperty = "_StaticBendDirectionX";
        [SerializeField] private string bendDirectionYProperty = "_StaticBendDirectionY";
        [SerializeField] private string bendRootYProperty     = "_StaticBendRootY";
        [SerializeField] private string bendWindSuppressProperty = "_WindSuppress";
        [SerializeField]
        [Min(0f)]
        [Tooltip("倒伏量的上限。AllIn1 shader 范围 0-50。")]
        private float maxBendAmount = 25f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("触发后倒伏保持的时间（秒），之后开始弹性回弹。0 = 立即回弹。")]
        private float holdDuration = 0.08f;
        [SerializeField]
        [Range(0f, 60f)]
        [Tooltip("上下移动时给Z轴叠加的旋转幅度（度）。让上下压扁有方向区分：上→正转，下→反转。默认 8。")]
        private float rollScale = 8f;

        [Header("弹性回弹")]
        [SerializeField]
        [Min(0.001f)]
        [Tooltip("越大倒伏/回弹越快。默认 150。")]
        private float springStiffness = 150f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("越小过冲越多（越弹）。阻尼比 = damping/(2*sqrt(stiffness))，<1 为欠阻尼会有弹性回弹。默认 10。")]
        private float springDamping = 10f;
        [SerializeField]
        [Min(0.001f)]
        [Tooltip("风压制的弹簧刚度，越大压风/恢复越快。独立于倒伏刚度，避免触发瞬间 WIND 跳变。默认 80。")]
        private float windSuppressStiffness = 80f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("风压制弹簧阻尼，越大越少过冲。默认 14（临界阻尼附近，无过冲快速响应）。")]
        private float windSuppressDamping = 14f;

        /// <summary>
        /// Starts at 0, so the first Update after the component exists runs a scan immediately.
        /// </summary>
        private float detectionTimer;
        /// <summary>
        /// Shader property IDs cached by ResolveReferences; Scan's HasProperty check and
        /// ApplyToBlock both use them.
        /// </summary>
        private int amountId;
        private int dirXId;
        private int dirYId;
        private int rootYId;
        private int windSuppressId;
        /// <summary>
        /// Reused on every scan so the overlap query does not allocate.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[OverlapBufferCapacity];
        /// <summary>
        /// One spring state per renderer. Several colliders under the same renderer share a single
        /// entry.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, FlattenEntry> entries = new Dictionary<SpriteRenderer, FlattenEntry>();
        /// <summary>
        /// Keys are gathered here and removed after the loop, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private readonly List<SpriteRenderer> pendingRemoval = new List<SpriteRenderer>();

        /// <summary>
        /// Per-renderer animation state, created lazily by GetOrCreateEntry. It lives until
        /// UpdateTransitions or OnDisable removes it.
        /// </summary>
        private sealed class FlattenEntry
        {
            public MaterialPropertyBlock block;
            public SpriteRenderer renderer;
            public BillboardSprite billboard;
            public Transform visualTransform;
            /// <summary>
            /// Sprite pivot height as a 0..1 fraction of the sprite rect, passed to the shader as
            /// the bend root.
            /// </summary>
            public float rootY;
            // Amount (0..maxBendAmount scale)
            public float currentAmount;
            /// <summary>
            /// Target and velocity follow the same spring pattern as the direction and roll groups
            /// below.
            /// </summary>
            public float targetAmount;
            public float amountVelocity;
            // Direction
            public Vector2 currentDir;
            public Vector2 targetDir;
            public Vector2 dirVelocity;
            // Roll (degrees, visual-only presentation tilt layered on top of rotation)
            public float currentRoll;
            public float targetRoll;
            public float rollVelocity;
            // Wind (independent spring so trigger pulse doesn't cause a visible WIND flicker)
            public float windSuppress;
            public float windSuppressVelocity;
            // State
            public bool inRange;
            public bool triggered;
            /// <summary>
            /// Counts down in UpdateTransitions; while it is positive the impulse is the spring
            /// target.
            /// </summary>
            public float holdTimer;
            // Per-trigger impulse (set on trigger, held for holdDuration)
            public float impulseAmount;
            public Vector2 impulseDir;
            public float impulseRoll;
        }

        /// <summary>
        /// Resolving here and again in OnEnable is cheap, because the referencesResolved flag makes
        /// only the first call do work.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Resetting previousPosition keeps a teleport or move made while disabled from showing up
        /// as a velocity spike on the first Update.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            previousPosition = playerTransform != null ? playerTransform.position : Vector3.zero;
        }

        /// <summary>
        /// Caches the owner transform, the motor and the five shader IDs, then sets the flag so
        /// later calls return at once.
        /// </summary>
        private void ResolveReferences()
        {
            if (referencesResolved)
            {
                return;
            }

            playerTransform = transform;
            motor = GetComponent<CharacterMotor2D>();
            amountId = Shader.PropertyToID(ResolvePropertyName(bendAmountProperty, AmountProperty));
            dirXId = Shader.PropertyToID(ResolvePropertyName(bendDirectionXProperty, DirectionXProperty));
            dirYId = Shader.PropertyToID(ResolvePropertyName(bendDirectionYProperty, DirectionYProperty));
            rootYId = Shader.PropertyToID(ResolvePropertyName(bendRootYProperty, RootYProperty));
            windSuppressId = Shader.PropertyToID(ResolvePropertyName(bendWindSuppressProperty, WindSuppressProperty));
            referencesResolved = true;
        }

        /// <summary>
        /// Example: "  _Bend " becomes "_Bend"; null, "" or "   " become the fallback.
        /// </summary>
        private static string ResolvePropertyName(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private void Update()
        {
            // Velocity comes from the position delta rather than from physics, so any transform
            // movement of the owner counts.
            float dt = Time.deltaTime;
            // Track player velocity from position delta (X/Z plane only — bending is XZ horizontal).
            Vector3 currentPosition = playerTransform.position;
            Vector3 delta = currentPosition - previousPosition;
            // Y is zeroed, so jumps and falls never add to speed or bend direction.
            delta.y = 0f;
            // Guards against dividing by a near-zero dt, for example when time is paused. Example:
            // a move of 0.05 m in 0.016 s gives about 3.1 m/s.
            playerVelocity = dt > 0.0001f ? delta / dt : Vector3.zero;
            playerSpeed = playerVelocity.magnitude;
            previousPosition = currentPosition;

            // Scanning runs on this countdown, but UpdateTransitions below runs every frame so
            // springs stay smooth between scans.
            detectionTimer -= dt;
            if (detectionTimer <= 0f)
            {
                detectionTimer = detectionInterval;
                Scan();
            }

            UpdateTransitions(dt);
        }

        private Vector3 playerVelocity;
        private float playerSpeed;
        private Vector3 previousPosition;
        private Transform playerTransform;
        private CharacterMotor2D motor;
        private bool referencesResolved;

        /// <summary>
        /// Refreshes inRange for all entries, creates entries for newly found decorations and arms
        /// the impulse on first contact.
        /// </summary>
        private void Scan()
        {
            // Clearing first means only renderers hit in this scan count as in range; the rest
            // start releasing in UpdateTransitions.
            foreach (KeyValuePair<SpriteRenderer, FlattenEntry> kvp in entries)
            {
                kvp.Value.inRange = false;
            }

            Vector3 center = playerTransform.position;
            // Trigger colliders are included only when queryTriggers is on.
            QueryTriggerInteraction triggerInteraction = queryTriggers
                ? QueryTriggerInteraction.Collide
                : QueryTriggerInteraction.Ignore;

            int hitCount = Physics.OverlapSphereNonAlloc(center, detectionRadius, overlapBuffer, decorationMask, triggerInteraction);
            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = overlapBuffer[i];
                // Skips null slots in the reused buffer.
                if (hit == null)
                {
                    continue;
                }

                // Only colliders under a PlaceableWorldObject whose Kind is Decoration take part.
                PlaceableWorldObject placeable = hit.GetComponentInParent<PlaceableWorldObject>();
                if (placeable == null || placeable.Kind != PlaceableWorldObjectKind.Decoration)
                {
                    continue;
                }

                // The renderer is looked up on the collider's object or its ancestors, so the
                // collider must sit at or below its SpriteRenderer.
                SpriteRenderer renderer = hit.GetComponentInParent<SpriteRenderer>();
                if (renderer == null)
                {
                    continue;
                }

                Material material = renderer.sharedMaterial;
                // Renderers whose shared material lacks the amount property are skipped, and no
                // entry is created for them.
                if (material == null || !material.HasProperty(amountId))
                {
                    continue;
                }

                FlattenEntry entry = GetOrCreateEntry(renderer);
                entry.inRange = true;

                // Fires once per contact. The player must leave range, which clears triggered in
                // UpdateTransitions, before this renderer can be re-triggered.
                if (!entry.triggered && playerSpeed >= minTriggerSpeed)
                {
                    entry.triggered = true;
                    entry.holdTimer = holdDuration;
                    // Bend direction follows player movement relative to the camera's horizontal
                    // axes, so player→bend stays on a single coordinate system regardless of how
                    // the sprite is rotated.
                    Camera cam = CameraFollow3D.ActiveCamera;
                    // Without an active camera, world X and Z stand in for the camera axes.
                    Vector3 camRight = cam != null ? cam.transform.right : Vector3.right;
                    Vector3 camForward = cam != null ? cam.transform.forward : Vector3.forward;
                    // Flattened onto the XZ plane and normalized only when non-degenerate, so a
                    // camera looking straight down does not produce NaN.
                    camRight.y = 0f;
                    camForward.y = 0f;
                    if (camRight.sqrMagnitude > 0.0001f) camRight.Normalize();
                    if (camForward.sqrMagnitude > 0.0001f) camForward.Normalize();
                    Vector3 n = playerVelocity.normalized;
                    // Example: moving along camera right gives n·right = 1 and n·forward = 0, so
                    // bendDir = (1, 0) and roll = 0. Moving along camera forward, or against it,
                    // gives bendDir = (0, −1) either way, with roll +8 or −8.
                    float forwardComponent = Vector3.Dot(n, camRight);
                    float upwardComponent = Vector3.Dot(n, camForward);
                    // Y always bends toward negative uvY, scaled by how much of the movement
                    // runs along the camera's forward axis.
                    Vector2 bendDir = new Vector2(forwardComponent, -Mathf.Abs(upwardComponent));
                    // A horizontally flipped sprite mirrors its UVs, so the X bend and the roll
                    // are negated to keep the bend on the player's side.
                    if (renderer.flipX)
                    {
                        bendDir.x = -bendDir.x;
                    }

                    // Example: speed 1.5 m/s gives 1.5 × 8 = 12, under the 25 cap.
                    entry.impulseAmount = Mathf.Min(maxBendAmount, playerSpeed * speedToBendFactor);
                    entry.impulseDir = bendDir;
                    // Z-axis freedom: walking toward / away (upwardComponent) tilts the sprite
                    // in opposite directions, giving each bent flower a directional identity.
                    entry.impulseRoll = upwardComponent * rollScale;
                    if (renderer.flipX)
                    {
                        entry.impulseRoll = -entry.impulseRoll;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the existing entry for the renderer, or creates and stores one with its
        /// billboard, transform, property block and pivot-derived root height.
        /// </summary>
        private FlattenEntry GetOrCreateEntry(SpriteRenderer renderer)
        {
            if (entries.TryGetValue(renderer, out FlattenEntry existing))
            {
                return existing;
            }

            float rootY = 0f;
            Sprite sprite = renderer.sprite;
            if (sprite != null)
            {
                float spriteHeight = sprite.rect.height;
                if (spriteHeight > 0.001f)
                {
                    // Pivot and rect are both in pixels. Example: pivot y 8 in a 32-pixel-tall
                    // sprite gives rootY 0.25, clamped into 0..1.
                    rootY = Mathf.Clamp01(sprite.pivot.y / spriteHeight);
                }
            }

            FlattenEntry entry = new FlattenEntry
            {
                renderer = renderer,
                billboard = renderer.GetComponent<BillboardSprite>(),
                visualTransform = renderer.transform,
                block = new MaterialPropertyBlock(),
                rootY = rootY,
            };
            entries[renderer] = entry;
            return entry;
        }

        /// <summary>
        /// Steps every entry's springs by dt, pushes the values to the renderer, and releases
        /// entries that are out of range and settled.
        /// </summary>
        private void UpdateTransitions(float dt)
        {
            pendingRemoval.Clear();
            // One stiffness and one decay factor are computed per frame and shared by the amount,
            // direction and roll springs of all entries.
            float stiffness = Mathf.Max(0.001f, springStiffness);
            float expFactor = Mathf.Exp(-springDamping * dt);

            foreach (KeyValuePair<SpriteRenderer, FlattenEntry> kvp in entries)
            {
                FlattenEntry entry = kvp.Value;

                // A destroyed renderer compares equal to null under Unity's equality, so its entry
                // is dropped without touching the renderer.
                if (entry.renderer == null)
                {
                    pendingRemoval.Add(kvp.Key);
                    continue;
                }

                // Leaving range re-arms the trigger, so walking back in can bend the sprite again.
                if (!entry.inRange)
                {
                    entry.triggered = false;
                }

                if (entry.holdTimer > 0f)
                {
                    entry.targetAmount = entry.impulseAmount;
                    entry.targetDir = entry.impulseDir;
                    entry.targetRoll = entry.impulseRoll;
                    entry.holdTimer -= dt;
                }
                else
                {
                    entry.targetAmount = 0f;
                    // The direction target stays at the impulse while only amount and roll return
                    // to zero, so the sprite springs upright along the same axis instead of
                    // swinging sideways.
                    entry.targetDir = entry.impulseDir;
                    entry.targetRoll = 0f;
                }

                // Semi-implicit Euler spring with exponential damping toward target — gives the
                // elastic snap-up and damped settle. Amount/dir/roll share stiffness and damping
                // but keep their own velocities.
                entry.amountVelocity += (entry.targetAmount - entry.currentAmount) * stiffness * dt;
                // Example with target 25, current 0, stiffness 150 and dt 0.016: velocity becomes
                // 25 × 150 × 0.016 = 60, decays by exp(−0.16) ≈ 0.852 to about 51.1, and the
                // amount moves about 0.82 this frame.
                entry.amountVelocity *= expFactor;
                entry.currentAmount += entry.amountVelocity * dt;

                entry.dirVelocity += (entry.targetDir - entry.currentDir) * stiffness * dt;
                entry.dirVelocity *= expFactor;
                entry.currentDir += entry.dirVelocity * dt;

                entry.rollVelocity += (entry.targetRoll - entry.currentRoll) * stiffness * dt;
                entry.rollVelocity *= expFactor;
                entry.currentRoll += entry.rollVelocity * dt;

                // WIND suppress eases in/out on its own track so the trigger pulse on bend
                // amount doesn't cause a visible WIND flicker. Driven by the flower's actual
                // bend magnitude (not the trigger's target), giving it a natural tail.
                float windActivity = Mathf.Clamp01(Mathf.Max(
                    Mathf.Abs(entry.currentAmount),
                    Mathf.Abs(entry.amountVelocity) * 0.5f) / 2f);
                // Any amount of 2 or more, or an amount velocity of 4 or more, gives full
                // suppression. Example: an amount of 1 at rest gives 0.5.
                float windTargetSupp = windActivity;
                entry.windSuppressVelocity += (windTargetSupp - entry.windSuppress) * windSuppressStiffness * dt;
                entry.windSuppressVelocity *= Mathf.Exp(-windSuppressDamping * dt);
                entry.windSuppress += entry.windSuppressVelocity * dt;
                // Clamped after the step, because the spring could otherwise overshoot outside the
                // 0..1 range passed to the shader.
                entry.windSuppress = Mathf.Clamp01(entry.windSuppress);

                // Written every frame for each live entry, including frames without a scan.
                ApplyToBlock(entry);

                // Release only when out of range and the amount and roll are back at rest.
                if (!entry.inRange
                    && !entry.triggered
                    && entry.currentAmount <= 0.001f
                    && Mathf.Abs(entry.amountVelocity) <= 0.05f
                    && Mathf.Abs(entry.currentRoll) <= 0.05f)
                {
                    if (entry.billboard != null)
                    {
                        // Drop the visual-only roll before releasing the property block, so the
                        // sprite snaps back to its base rotation instead of carrying the tilt.
                        entry.billboard.SetPresentationRoll(0f);
                    }
                    // Passing null clears the renderer's property block, which removes the bend
                    // overrides along with any other values in that block.
                    entry.renderer.SetPropertyBlock(null);
                    pendingRemoval.Add(kvp.Key);
                }
            }

            // Deferred removal, including destroyed renderers; an entry removed here is recreated
            // by GetOrCreateEntry if a later scan finds the renderer again.
            for (int i = 0; i < pendingRemoval.Count; i++)
            {
                entries.Remove(pendingRemoval[i]);
            }
        }

        /// <summary>
        /// The renderer's current block is read first so that other properties already in it are
        /// kept when the five bend values are written back.
        /// </summary>
        private void ApplyToBlock(FlattenEntry entry)
        {
            entry.renderer.GetPropertyBlock(entry.block);
            entry.block.SetFloat(amountId, entry.currentAmount);
            entry.block.SetFloat(dirXId, entry.currentDir.x);
            entry.block.SetFloat(dirYId, entry.currentDir.y);
            entry.block.SetFloat(rootYId, entry.rootY);
            entry.block.SetFloat(windSuppressId, entry.windSuppress);
            entry.renderer.SetPropertyBlock(entry.block);

            if (entry.billboard != null)
            {
                entry.billboard.SetPresentationRoll(entry.currentRoll);
            }
        }

        /// <summary>
        /// Resets roll and property blocks for every tracked renderer and forgets all entries. A
        /// later enable starts from scratch, with springs at zero.
        /// </summary>
        private void OnDisable()
        {
            foreach (KeyValuePair<SpriteRenderer, FlattenEntry> kvp in entries)
            {
                if (kvp.Value.billboard != null)
                {
                    kvp.Value.billboard.SetPresentationRoll(0f);
                }
                // Checks both the key and the stored renderer, skipping destroyed renderers
                // instead of calling into them.
                if (kvp.Key != null && kvp.Value.renderer != null)
                {
                    kvp.Value.renderer.SetPropertyBlock(null);
                }
            }
            entries.Clear();
            pendingRemoval.Clear();
        }
    }
}
