/*
 * Declares two serialized data types with no behaviour. ExplorationGroundObjectSettings records a
 * ground object's name, active state, layer, world pose and scale, renderer settings, sprite
 * settings, and 2D and 3D box collider values. ExplorationViewModeProfile is a project asset that
 * groups everything tied to one exploration view mode: camera pose, projection and clip planes,
 * ground and movement planes, follow, home focus, zoom, orbit, sprite billboarding and sorting, a
 * list of ground object settings, and movement and interaction keys. Every field is public and
 * read directly by other code; nothing here validates ranges or ties fields to one another.
 */
using System.Collections.Generic;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    [System.Serializable]
    public sealed class ExplorationGroundObjectSettings
    {
        public string objectName;
        public bool activeSelf;
        public int layer;
        public Vector3 worldPosition;
        public Vector3 worldEulerAngles;
        /// <summary>
        /// Scale and size fields default to one, so a newly added list entry is not created with
        /// zero size.
        /// </summary>
        public Vector3 localScale = Vector3.one;
        public ExplorationGroundRendererKind rendererKind;
        public bool rendererEnabled;
        public Material material;
        public bool receiveShadows;
        /// <summary>
        /// Written with its full namespace because UnityEngine.Rendering has no using directive in
        /// this file.
        /// </summary>
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode;
        public Color spriteColor = Color.white;
        public Sprite sprite;
        public Vector2 spriteSize = Vector2.one;
        public SpriteDrawMode spriteDrawMode;
        public int sortingLayerId;
        public int sortingOrder;
        public bool hasBoxCollider2D;
        /// <summary>
        /// The has* flags and the enabled, trigger, offset, center and size values are kept apart
        /// for the 2D and 3D box colliders.
        /// </summary>
        public bool boxCollider2DEnabled;
        public bool boxCollider2DIsTrigger;
        public Vector2 boxCollider2DOffset;
        public Vector2 boxCollider2DSize = Vector2.one;
        public float boxCollider2DEdgeRadius;
        public bool hasBoxCollider3D;
        public bool boxCollider3DEnabled;
        public bool boxCollider3DIsTrigger;
        public Vector3 boxCollider3DCenter;
        public Vector3 boxCollider3DSize = Vector3.one;
    }

    [CreateAssetMenu(
        fileName = "ViewMode",
        menuName = "Fenberio/Exploration/View Mode Profile")]
    public sealed class ExplorationViewModeProfile : ScriptableObject
    {
        [Header("Identity")]
        public ExplorationViewMode viewMode;
        [TextArea] public string description;

        [Header("Camera Transform")]
        public Vector3 cameraWorldPosition;
        /// <summary>
        /// Euler angles in degrees, in world space.
        /// </summary>
        public Vector3 cameraWorldEulerAngles;
        [Header("Camera Projection")]
        public bool orthographic;

        [Header("Ground")]
        public ExplorationMovementPlane groundPlane;

        [Header("Player Operation")]
        public ExplorationMovementPlane movementPlane;
        public bool mouseWheelSelectsHotbar;
        public float fieldOfView = 30.0f;
        public float orthographicSize = 5.0f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000.0f;
        /// <summary>
        /// -1 has every bit set, which selects all layers in a Unity culling mask.
        /// </summary>
        public int cullingMask = -1;

        [Header("Camera Follow")]
        public bool cameraFollowEnabled = true;
        public float followSmoothTime = 0.12f;

        [Header("Camera Home Focus")]
        public bool homeFocusEnabled = true;
        public KeyCode homeFocusKey = KeyCode.H;
        public float homeFocusTransitionSmoothTime = 0.35f;
        public bool automaticallyFindHome = true;

        [Header("Camera Zoom")]
        public CameraZoomMode zoomMode = CameraZoomMode.LocalForward;
        public float scrollSensitivity = 1.0f;
        public float minimumFieldOfView = 20.0f;
        public float maximumFieldOfView = 50.0f;
        public float fieldOfViewStep = 3.0f;
        public float fieldOfViewSmoothTime = 0.08f;
        public float minimumForwardDistance = 5.0f;
        public float maximumForwardDistance = 18.0f;
        public float forwardStep = 1.25f;

        [Header("Camera Orbit")]
        public bool orbitEnabled = true;
        public KeyCode rotateLeftKey = KeyCode.Q;
        public KeyCode rotateRightKey = KeyCode.E;
        /// <summary>
        /// With the default 45-degree step, eight Q or E presses turn the camera a full circle.
        /// </summary>
        public float rotationStep = 45.0f;
        public float rotationDuration = 0.28f;
        /// <summary>
        /// The default curve rises from 0 to 1 over a normalized time of 0 to 1, easing in and out.
        /// </summary>
        public AnimationCurve rotationEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Sprite Facing And Sorting")]
        public bool billboardFacingEnabled = true;
        public bool automaticallyBillboardSceneSprites = true;
        public float billboardRefreshInterval = 1f;
        public bool excludeHorizontalGroundSprites = true;
        /// <summary>
        /// A threshold compared against a ground normal; the default is 0.85.
        /// </summary>
        public float groundNormalThreshold = 0.85f;
        public TransparencySortMode transparencySortMode = TransparencySortMode.CustomAxis;
        /// <summary>
        /// Unity uses this axis to sort transparent objects only when the sort mode is CustomAxis.
        /// </summary>
        public Vector3 transparencySortAxis = Vector3.forward;
        public bool depthSortingEnabled = true;
        /// <summary>
        /// Initialized so a newly created asset has an empty list rather than null.
        /// </summary>
        public List<ExplorationGroundObjectSettings> groundObjects = new List<ExplorationGroundObjectSettings>();

        /// <summary>
        /// These fields carry no header of their own, so the Inspector shows them under the
        /// previous "Sprite Facing And Sorting" heading.
        /// </summary>
        public bool cameraRelativeMovement = true;
        public bool clickToMove = true;
        public bool lockToSpawnHeight = true;
        public float moveSpeed = 3.25f;
        public float acceleration = 24.0f;
        public float deceleration = 32.0f;
        public float destinationTolerance = 0.08f;

        public KeyCode interactKey = KeyCode.F;
        public float interactionRange = 1.55f;
        public KeyCode waterKey = KeyCode.Z;
        public KeyCode fertilizeKey = KeyCode.X;
        public KeyCode harvestKey = KeyCode.C;
        public bool numberKeysSelectHotbar = true;
    }
}
