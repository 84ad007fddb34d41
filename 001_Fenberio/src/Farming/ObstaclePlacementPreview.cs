/*
 * Shows a see-through copy of an obstacle at a candidate position while the player places it. Each
 * Show overload works out a movement plane and, when both a grid and an ObstacleGridVisual are
 * present, a grid layout. It then calls ShowFullObject, which clones the source prefab once under
 * an inactive staging root, switches off the clone's behaviours, colliders and physics, and swaps
 * its renderers to the preview material. It also records each renderer's original colours and
 * textures, which every later Show uses to tint the clone through one shared
 * MaterialPropertyBlock. The clone is rebuilt only when a different source is passed, and
 * SetVisible(false) hides it without destroying it.
 */
using Fenberio.Exploration;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>Transparent placeholder instantiated while the player holds a placeable obstacle.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Obstacle Placement Preview")]
    public sealed class ObstaclePlacementPreview : MonoBehaviour
    {
        /// <summary>
        /// Both colour names and both texture names are kept because a material may expose either
        /// pair. Reads try _BaseColor and _BaseMap first, and writes set both names of a pair.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        [Header("Legacy Renderer Templates")]
        [SerializeField, Tooltip("Legacy Sprite preview renderer. Full obstacle previews now use a cloned obstacle hierarchy.")] private SpriteRenderer spriteRenderer;
        [SerializeField, Tooltip("Legacy Mesh preview filter. Full obstacle previews now use a cloned obstacle hierarchy.")] private MeshFilter meshFilter;
        [SerializeField, Tooltip("Legacy Mesh preview renderer. Full obstacle previews now use a cloned obstacle hierarchy.")] private MeshRenderer meshRenderer;
        [Header("Full Prefab Preview")]
        [SerializeField, Tooltip("Transparent material applied to every MeshRenderer and SpriteRenderer in the cloned obstacle preview.")] private Material meshPreviewMaterial;
        [SerializeField, Tooltip("Inactive staging root used to clone the complete obstacle prefab before collision and gameplay components are disabled.")] private Transform compositePreviewRoot;

        /// <summary>
        /// Created on first tint and then reused. It is cleared before each renderer slot is
        /// written, so nothing from one slot carries over to the next.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// The live clone under compositePreviewRoot, or null. It is replaced only by
        /// EnsureCompositeInstance.
        /// </summary>
        private GameObject compositeInstance;
        /// <summary>
        /// The prefab reference the current clone came from. EnsureCompositeInstance compares
        /// against it by reference to decide whether the clone can be reused.
        /// </summary>
        private GameObject compositeSource;
        /// <summary>
        /// True when the current clone contains at least one MeshRenderer. It is reset whenever the
        /// clone is rebuilt or destroyed.
        /// </summary>
        private bool compositeHasMesh;
        /// <summary>
        /// One entry per mesh or sprite renderer in the clone, holding the materials and colour it
        /// had before the preview material replaced them. ApplyPreviewTint tints from these values,
        /// so the lists must be rebuilt with every new clone.
        /// </summary>
        private readonly System.Collections.Generic.List<MeshPreviewState> meshStates = new System.Collections.Generic.List<MeshPreviewState>();
        private readonly System.Collections.Generic.List<SpritePreviewState> spriteStates = new System.Collections.Generic.List<SpritePreviewState>();

        public SpriteRenderer SpriteRenderer => spriteRenderer;
        public MeshFilter MeshFilter => meshFilter;
        public MeshRenderer MeshRenderer => meshRenderer;
        public Material MeshPreviewMaterial => meshPreviewMaterial;
        public Transform CompositePreviewRoot => compositePreviewRoot;
        public GameObject PreviewInstance => compositeInstance;
        /// <summary>
        /// Checks activeSelf on the staging root rather than activeInHierarchy. It can do this
        /// because SetVisible(false) also deactivates that root.
        /// </summary>
        public bool IsShowingMesh => (meshRenderer != null && meshRenderer.enabled) || (compositePreviewRoot != null && compositePreviewRoot.gameObject.activeSelf && compositeHasMesh);

        private void Awake()
        {
            // Fills any unassigned legacy references and adopts an existing "Composite" child
            // before the first Show.
            ResolveReferences();
            SuppressCameraFacing();
        }

        private void OnEnable()
        {
            // Runs again on each enable, so a BillboardSprite that was switched back on is
            // disabled once more.
            SuppressCameraFacing();
        }

        /// <summary>
        /// Runs in the editor when serialized values change. It applies the same reference lookup
        /// and shadow and probe settings the runtime path uses.
        /// </summary>
        private void OnValidate()
        {
            ResolveReferences();
            SuppressCameraFacing();
            ConfigurePreviewRenderer();
        }

        /// <summary>
        /// Sets the legacy templates and the preview material. A clone that already exists keeps
        /// the mesh and sprite materials it received when it was built, so a new material applies
        /// to those slots only after a different source is next cloned.
        /// </summary>
        public void Configure(SpriteRenderer sprite, MeshFilter filter, MeshRenderer mesh, Material previewMaterial)
        {
            spriteRenderer = sprite;
            meshFilter = filter;
            meshRenderer = mesh;
            meshPreviewMaterial = previewMaterial;
            ConfigurePreviewRenderer();
        }

        /// <summary>
        /// This overload has no grid, so no layout is applied. A null obstacle gives a null source,
        /// which makes ShowFullObject hide the preview and return false.
        /// </summary>
        public bool Show(CharacterObstacle obstacle, Vector3 worldPosition, bool isValid, Color validColor, Color invalidColor, float rotationDegrees = 0f)
        {
            ExplorationMovementPlane plane = obstacle != null ? MovementPlaneUtility.Resolve(obstacle) : ExplorationMovementPlane.WorldXZ;
            return ShowFullObject(
                obstacle != null ? obstacle.gameObject : null,
                obstacle,
                plane,
                worldPosition,
                isValid ? validColor : invalidColor,
                rotationDegrees,
                false,
                default);
        }

        public bool Show(CharacterObstacle obstacle, LandGrid grid, Vector2Int coordinate, Vector3 worldPosition, bool isValid, Color validColor, Color invalidColor, float rotationDegrees = 0f)
        {
            // The grid's plane takes priority over the obstacle's own, so a preview on a grid
            // always matches that grid's orientation.
            ExplorationMovementPlane plane = grid != null
                ? grid.MovementPlane
                : MovementPlaneUtility.Resolve(obstacle);
            ObstacleGridVisual visual = obstacle != null ? obstacle.GetComponent<ObstacleGridVisual>() : null;
            bool hasLayout = visual != null && grid != null;
            // A layout is resolved only when the obstacle carries an ObstacleGridVisual and a grid
            // is given. Otherwise ShowFullObject receives default with hasLayout false.
            ObstacleGridVisual.Layout layout = !hasLayout ? default : visual.ResolveLayout(grid, coordinate);
            return ShowFullObject(
                obstacle != null ? obstacle.gameObject : null,
                obstacle,
                plane,
                worldPosition,
                isValid ? validColor : invalidColor,
                rotationDegrees,
                hasLayout,
                layout);
        }

        /// <summary>
        /// The prefab cloned for display can differ from the obstacle that supplies the grid visual
        /// and plane. Without a grid or an obstacle, the plane is resolved from this component.
        /// </summary>
        public bool Show(GameObject sourcePrefab, CharacterObstacle obstacle, LandGrid grid, Vector2Int coordinate, Vector3 worldPosition, bool isValid, Color validColor, Color invalidColor, float rotationDegrees = 0f)
        {
            ExplorationMovementPlane plane = grid != null
                ? grid.MovementPlane
                : obstacle != null ? MovementPlaneUtility.Resolve(obstacle) : MovementPlaneUtility.Resolve(this);
            ObstacleGridVisual visual = obstacle != null ? obstacle.GetComponent<ObstacleGridVisual>() : null;
            bool hasLayout = visual != null && grid != null;
            ObstacleGridVisual.Layout layout = !hasLayout ? default : visual.ResolveLayout(grid, coordinate);
            return ShowFullObject(
                sourcePrefab, obstacle, plane, worldPosition, isValid ? validColor : invalidColor,
                rotationDegrees, hasLayout, layout);
        }

        /// <summary>
        /// Active state is changed only when it differs from the request. Hiding also turns off the
        /// legacy renderers and the staging root, but it keeps the clone, so showing the same
        /// source again does not re-instantiate it.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (gameObject.activeSelf != visible) gameObject.SetActive(visible);
            if (visible) return;
            DisableLegacyRenderers();
            if (compositePreviewRoot != null) compositePreviewRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns true only when the clone is built, placed and visible. The source must have at
        /// least one Renderer, searching inactive children too; if it has none, the preview is
        /// hidden and false is returned.
        /// </summary>
        private bool ShowFullObject(GameObject sourcePrefab, CharacterObstacle obstacle, ExplorationMovementPlane plane, Vector3 worldPosition, Color tint, float rotationDegrees, bool hasLayout, ObstacleGridVisual.Layout layout)
        {
            if (sourcePrefab == null || sourcePrefab.GetComponentsInChildren<Renderer>(true).Length == 0)
            {
                SetVisible(false);
                return false;
            }
            // This object must be active before work starts, since the caller may have hidden it
            // through SetVisible(false).
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            ResolveReferences();
            SuppressCameraFacing();
            DisableLegacyRenderers();
            EnsureCompositeRoot();
            // This is false only if EnsureCompositeRoot failed to produce a root.
            if (compositePreviewRoot == null) return false;

            // The root stays inactive while a new clone is instantiated under it, so the clone's
            // behaviours are switched off by DisableGameplayComponents before they are ever
            // enabled. The clone is shown only once it is fully positioned and tinted.
            compositePreviewRoot.gameObject.SetActive(false);
            EnsureCompositeInstance(sourcePrefab);
            if (compositeInstance == null) return false;

            Quaternion orientation = ObstacleGridVisual.RotationForPlane(rotationDegrees, plane);
            // The rotation is set on this object, not on the clone, so the clone inherits it
            // through the staging root.
            transform.SetPositionAndRotation(worldPosition, orientation);
            // Must run after the transform is set, because ApplyGridLayout reads
            // transform.rotation to orient the chosen visual.
            if (hasLayout && obstacle != null) ApplyGridLayout(obstacle, layout, plane);
            ApplyPreviewTint(tint);

            // The preview keeps the source prefab's world scale, whatever
            // parent it is placed under.
            Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // For example, a source with lossyScale (2, 2, 2) under a parent with lossyScale (0.5,
            // 1, 1) gets local scale (4, 2, 2). Any parent axis near zero leaves that axis
            // unscaled.
            transform.localScale = Divide(sourcePrefab.transform.lossyScale, parentScale);
            // The staging root is reset to identity, so the clone sits exactly on this object's
            // transform.
            compositePreviewRoot.localPosition = Vector3.zero;
            compositePreviewRoot.localRotation = Quaternion.identity;
            compositePreviewRoot.localScale = Vector3.one;
            compositePreviewRoot.gameObject.SetActive(true);
            return true;
        }

        private void EnsureCompositeInstance(GameObject source)
        {
            // The clone is reused only while it still exists and was made from the same prefab
            // reference.
            if (compositeInstance != null && compositeSource == source) return;
            DestroyCompositeInstance();
            compositeSource = source;
            // The clone is parented to the staging root, which is inactive at this point.
            compositeInstance = Instantiate(source, compositePreviewRoot);
            compositeInstance.name = source.name + " (Preview)";
            compositeInstance.transform.localPosition = Vector3.zero;
            compositeInstance.transform.localRotation = Quaternion.identity;
            compositeInstance.transform.localScale = Vector3.one;
            // This sets only the clone's own active flag. It does not become active in the
            // hierarchy until ShowFullObject reactivates the root.
            compositeInstance.SetActive(true);
            // Renderers are not Behaviours, so they stay on after this call.
            // ConfigurePreviewRenderers then decides which of them remain visible.
            DisableGameplayComponents(compositeInstance);
            ConfigurePreviewRenderers(compositeInstance);
        }

        /// <summary>
        /// Walks every renderer in the clone, including inactive ones. Mesh and sprite renderers
        /// get the preview look and are recorded for tinting. Any other renderer type is switched
        /// off, so it shows nothing in the preview.
        /// </summary>
        private void ConfigurePreviewRenderers(GameObject root)
        {
            meshStates.Clear();
            spriteStates.Clear();
            compositeHasMesh = false;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer target = renderers[index];
                if (target is MeshRenderer meshTarget)
                {
                    ConfigureMeshRenderer(meshTarget);
                    compositeHasMesh = true;
                }
                else if (target is SpriteRenderer spriteTarget)
                {
                    ConfigureSpriteRenderer(spriteTarget);
                }
                else
                {
                    target.enabled = false;
                }
            }
        }

        private void ConfigureMeshRenderer(MeshRenderer target)
        {
            Material[] originalMaterials = target.sharedMaterials;
            MeshFilter targetFilter = target.GetComponent<MeshFilter>();
            int meshMaterialCount = targetFilter != null && targetFilter.sharedMesh != null
                ? targetFilter.sharedMesh.subMeshCount
                : 0;
            // The slot count is the larger of the material count and the submesh count, and at
            // least 1. For example, one material on a mesh with 3 submeshes gives 3 preview slots.
            int materialCount = Mathf.Max(1, Mathf.Max(originalMaterials.Length, meshMaterialCount));
            meshStates.Add(new MeshPreviewState
            {
                Renderer = target,
                SourceMaterials = originalMaterials,
                MaterialCount = materialCount
            });
            // Without a preview material, the original materials stay in place and are only tinted
            // through the property block.
            if (meshPreviewMaterial != null)
            {
                Material[] previewMaterials = new Material[materialCount];
                for (int index = 0; index < previewMaterials.Length; index++) previewMaterials[index] = meshPreviewMaterial;
                target.sharedMaterials = previewMaterials;
            }
            // Shadows and probes are turned off so the preview neither casts shadows onto the
            // scene nor takes lighting from probes.
            target.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            target.receiveShadows = false;
            target.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            target.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void ConfigureSpriteRenderer(SpriteRenderer target)
        {
            // Stores the sprite's original material and colour before they are overwritten.
            // ApplyPreviewTint needs them for every later tint.
            spriteStates.Add(new SpritePreviewState
            {
                Renderer = target,
                SourceMaterial = target.sharedMaterial,
                SourceColor = target.color
            });
            if (meshPreviewMaterial != null)
            {
                target.sharedMaterial = meshPreviewMaterial;
                // The colour is reset to white because ApplyPreviewTint folds the original colour
                // into the block colour, so it is not applied twice.
                target.color = Color.white;
            }
            target.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            target.receiveShadows = false;
            target.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            target.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void ApplyPreviewTint(Color tint)
        {
            if (propertyBlock == null) propertyBlock = new MaterialPropertyBlock();
            // Each mesh slot gets its source material's colour and texture multiplied by the tint.
            // Entries whose renderer has been destroyed are skipped.
            for (int stateIndex = 0; stateIndex < meshStates.Count; stateIndex++)
            {
                MeshPreviewState state = meshStates[stateIndex];
                if (state.Renderer == null) continue;
                for (int materialIndex = 0; materialIndex < state.MaterialCount; materialIndex++)
                {
                    // If there are more slots than materials, the extra slots reuse the last
                    // material.
                    Material sourceMaterial = ResolveSourceMaterial(state.SourceMaterials, materialIndex);
                    ApplyRendererProperties(
                        state.Renderer,
                        materialIndex,
                        ReadSourceColor(sourceMaterial),
                        ReadSourceTexture(sourceMaterial),
                        tint);
                }
            }
            for (int stateIndex = 0; stateIndex < spriteStates.Count; stateIndex++)
            {
                SpritePreviewState state = spriteStates[stateIndex];
                if (state.Renderer == null) continue;
                Color baseColor = MultiplyColor(state.SourceColor, tint);
                // Without a preview material, the sprite is tinted through its own colour. For
                // example, source (1, 0.5, 0.5, 1) with tint (0, 1, 0, 0.5) becomes (0, 0.5, 0,
                // 0.5).
                if (meshPreviewMaterial == null)
                {
                    state.Renderer.color = baseColor;
                    continue;
                }
                // With a preview material, the colour is sprite colour × material colour × tint.
                // The texture comes from the sprite when one is set, otherwise from the original
                // material.
                Color sourceColor = MultiplyColor(state.SourceColor, ReadSourceColor(state.SourceMaterial));
                Texture sourceTexture = state.Renderer.sprite != null
                    ? state.Renderer.sprite.texture
                    : ReadSourceTexture(state.SourceMaterial);
                ApplyRendererProperties(state.Renderer, 0, sourceColor, sourceTexture, tint);
            }
        }

        /// <summary>
        /// Writes one material slot. Both colour names are set so that either kind of shader reads
        /// the tint.
        /// </summary>
        private void ApplyRendererProperties(Renderer target, int materialIndex, Color sourceColor, Texture sourceTexture, Color tint)
        {
            Color finalColor = MultiplyColor(sourceColor, tint);
            propertyBlock.Clear();
            propertyBlock.SetColor(BaseColorId, finalColor);
            propertyBlock.SetColor(ColorId, finalColor);
            // When no source texture is found, the block sets no texture and the preview
            // material's own texture stays in use.
            if (sourceTexture != null)
            {
                propertyBlock.SetTexture(BaseMapId, sourceTexture);
                propertyBlock.SetTexture(MainTexId, sourceTexture);
            }
            target.SetPropertyBlock(propertyBlock, materialIndex);
        }

        /// <summary>
        /// Maps the obstacle's line visual, corner visual and the layout's chosen root onto the
        /// clone. Only whichever of the line and corner visuals is the chosen root stays active; if
        /// no root is found, both are turned off.
        /// </summary>
        private void ApplyGridLayout(CharacterObstacle sourceObstacle, ObstacleGridVisual.Layout layout, ExplorationMovementPlane plane)
        {
            ObstacleGridVisual sourceVisual = sourceObstacle.GetComponent<ObstacleGridVisual>();
            if (sourceVisual == null) return;
            GameObject cloneLineVisual = FindCloneCounterpart(sourceObstacle.transform, sourceVisual.LineVisual, compositeInstance.transform);
            GameObject cloneCornerVisual = FindCloneCounterpart(sourceObstacle.transform, sourceVisual.CornerVisual, compositeInstance.transform);
            GameObject cloneVisualRoot = FindCloneCounterpart(sourceObstacle.transform, layout.VisualRoot, compositeInstance.transform);
            if (cloneLineVisual != null) cloneLineVisual.SetActive(cloneVisualRoot == cloneLineVisual);
            if (cloneCornerVisual != null) cloneCornerVisual.SetActive(cloneVisualRoot == cloneCornerVisual);
            if (cloneVisualRoot == null || layout.VisualRoot == null) return;
            // Uses this object's rotation, which ShowFullObject has already set, together with the
            // source root's local rotation.
            cloneVisualRoot.transform.localRotation = ObstacleGridVisual.ResolveVisualLocalRotation(transform.rotation, layout.VisualRoot.transform.localRotation, layout, plane);
        }

        /// <summary>
        /// Finds the clone object at the same sibling-index path as sourceObject below sourceRoot.
        /// For example, child 0 of root child 2 gives the path [0, 2], which is replayed as
        /// GetChild(2).GetChild(0). The clone's hierarchy must match the source's, or the path
        /// leads to an unrelated object or to null.
        /// </summary>
        private static GameObject FindCloneCounterpart(Transform sourceRoot, GameObject sourceObject, Transform cloneRoot)
        {
            if (sourceRoot == null || sourceObject == null || cloneRoot == null) return null;
            if (sourceObject.transform == sourceRoot) return cloneRoot.gameObject;
            System.Collections.Generic.List<int> path = new System.Collections.Generic.List<int>();
            Transform current = sourceObject.transform;
            while (current != null && current != sourceRoot)
            {
                path.Add(current.GetSiblingIndex());
                current = current.parent;
            }
            // Returns null when sourceObject is not below sourceRoot at all.
            if (current != sourceRoot) return null;
            Transform cloneCurrent = cloneRoot;
            for (int index = path.Count - 1; index >= 0; index--)
            {
                int childIndex = path[index];
                // The clone may have fewer children at this level, in which case no counterpart
                // exists.
                if (childIndex < 0 || childIndex >= cloneCurrent.childCount) return null;
                cloneCurrent = cloneCurrent.GetChild(childIndex);
            }
            return cloneCurrent.gameObject;
        }

        /// <summary>
        /// Fills only the fields that are still null. The sprite is looked up on this object only,
        /// while the mesh filter and renderer are searched in children outside the staging root.
        /// </summary>
        private void ResolveReferences()
        {
            if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
            if (meshFilter == null) meshFilter = FindLegacyComponent<MeshFilter>();
            if (meshRenderer == null) meshRenderer = FindLegacyComponent<MeshRenderer>();
            if (compositePreviewRoot == null)
            {
                // An existing child named "Composite" is adopted, so a root saved with the object
                // is reused and not duplicated.
                Transform legacyRoot = transform.Find("Composite");
                if (legacyRoot != null) compositePreviewRoot = legacyRoot;
            }
        }

        private T FindLegacyComponent<T>() where T : Component
        {
            // Components inside the composite preview root belong to the cloned obstacle.
            T[] found = GetComponentsInChildren<T>(true);
            for (int index = 0; index < found.Length; index++)
            {
                // Returns the first match in child order, including inactive children. IsChildOf
                // is also true for the root itself, so a component on the staging root is
                // excluded.
                if (compositePreviewRoot == null || !found[index].transform.IsChildOf(compositePreviewRoot)) return found[index];
            }
            return null;
        }

        private void SuppressCameraFacing()
        {
            // Only a BillboardSprite on this object is disabled. Any on the clone are already
            // switched off by DisableGameplayComponents.
            BillboardSprite billboard = GetComponent<BillboardSprite>();
            if (billboard != null) billboard.enabled = false;
        }

        /// <summary>
        /// Gives the legacy mesh renderer the same shadow and probe settings as the cloned
        /// renderers. This does nothing when no mesh renderer is assigned.
        /// </summary>
        private void ConfigurePreviewRenderer()
        {
            if (meshRenderer == null) return;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void DisableLegacyRenderers()
        {
            if (spriteRenderer != null) spriteRenderer.enabled = false;
            if (meshRenderer != null) meshRenderer.enabled = false;
            // Clearing the mesh leaves the legacy filter with nothing to draw, alongside turning
            // its renderer off.
            if (meshFilter != null) meshFilter.sharedMesh = null;
        }

        private void EnsureCompositeRoot()
        {
            if (compositePreviewRoot != null) return;
            // A new GameObject starts active; ShowFullObject deactivates it immediately after this
            // returns.
            GameObject root = new GameObject("Composite");
            root.transform.SetParent(transform, false);
            compositePreviewRoot = root.transform;
        }

        /// <summary>
        /// Clears the recorded states first, so no tint pass can touch renderers that belong to a
        /// destroyed clone.
        /// </summary>
        private void DestroyCompositeInstance()
        {
            meshStates.Clear();
            spriteStates.Clear();
            compositeHasMesh = false;
            if (compositeInstance != null)
            {
                // Deactivating first hides the clone at once, because Destroy only removes the
                // object later in the frame. DestroyImmediate is used outside play mode, where
                // Destroy cannot be used.
                compositeInstance.SetActive(false);
                if (Application.isPlaying) Destroy(compositeInstance);
                else DestroyImmediate(compositeInstance);
            }
            compositeInstance = null;
            compositeSource = null;
        }

        /// <summary>
        /// Switches off every Behaviour, collider and physics body in the clone, including inactive
        /// children. This keeps the preview from running logic, blocking or being blocked, or
        /// falling.
        /// </summary>
        private static void DisableGameplayComponents(GameObject root)
        {
            Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
            for (int index = 0; index < behaviours.Length; index++) behaviours[index].enabled = false;
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++) colliders[index].enabled = false;
            Collider2D[] colliders2D = root.GetComponentsInChildren<Collider2D>(true);
            for (int index = 0; index < colliders2D.Length; index++) colliders2D[index].enabled = false;
            Rigidbody[] rigidbodies = root.GetComponentsInChildren<Rigidbody>(true);
            // Rigidbody has no enabled flag, so it is stopped, made kinematic and excluded from
            // collision detection.
            for (int index = 0; index < rigidbodies.Length; index++)
            {
                rigidbodies[index].detectCollisions = false;
                rigidbodies[index].velocity = Vector3.zero;
                rigidbodies[index].angularVelocity = Vector3.zero;
                rigidbodies[index].isKinematic = true;
            }
            Rigidbody2D[] rigidbodies2D = root.GetComponentsInChildren<Rigidbody2D>(true);
            // Setting simulated to false removes the 2D body from the physics simulation.
            for (int index = 0; index < rigidbodies2D.Length; index++)
            {
                rigidbodies2D[index].velocity = Vector2.zero;
                rigidbodies2D[index].angularVelocity = 0f;
                rigidbodies2D[index].simulated = false;
            }
        }

        /// <summary>
        /// A null or empty array gives null, which reads as a white colour and no texture. An index
        /// past the end is clamped: with 2 materials, index 3 returns materials[1].
        /// </summary>
        private static Material ResolveSourceMaterial(Material[] materials, int index)
        {
            if (materials == null || materials.Length == 0) return null;
            return materials[Mathf.Min(index, materials.Length - 1)];
        }

        /// <summary>
        /// White is the neutral value for MultiplyColor, so a material without a colour property
        /// leaves the tint unchanged.
        /// </summary>
        private static Color ReadSourceColor(Material material)
        {
            if (material == null) return Color.white;
            if (material.HasProperty(BaseColorId)) return material.GetColor(BaseColorId);
            if (material.HasProperty(ColorId)) return material.GetColor(ColorId);
            return Color.white;
        }

        private static Texture ReadSourceTexture(Material material)
        {
            if (material == null) return null;
            if (material.HasProperty(BaseMapId)) return material.GetTexture(BaseMapId);
            if (material.HasProperty(MainTexId)) return material.GetTexture(MainTexId);
            return null;
        }

        /// <summary>
        /// Any divisor axis with magnitude at or below 0.0001 passes its value through unchanged
        /// instead of dividing. For example, (2, 2, 2) / (0.5, 0, 1) gives (4, 2, 2).
        /// </summary>
        private static Vector3 Divide(Vector3 value, Vector3 divisor)
        {
            return new Vector3(
                Mathf.Abs(divisor.x) > 0.0001f ? value.x / divisor.x : value.x,
                Mathf.Abs(divisor.y) > 0.0001f ? value.y / divisor.y : value.y,
                Mathf.Abs(divisor.z) > 0.0001f ? value.z / divisor.z : value.z);
        }

        /// <summary>
        /// Multiplies channel by channel, including alpha, so the tint's alpha sets the preview's
        /// transparency. For example, 1 × 0.4 gives 0.4.
        /// </summary>
        private static Color MultiplyColor(Color left, Color right)
        {
            return new Color(left.r * right.r, left.g * right.g, left.b * right.b, left.a * right.a);
        }

        /// <summary>
        /// Holds what one cloned mesh renderer looked like before preview setup, plus the number of
        /// slots to tint.
        /// </summary>
        private sealed class MeshPreviewState
        {
            public MeshRenderer Renderer;
            public Material[] SourceMaterials;
            public int MaterialCount;
        }

        /// <summary>
        /// Holds one cloned sprite renderer's original material and colour.
        /// </summary>
        private sealed class SpritePreviewState
        {
            public SpriteRenderer Renderer;
            public Material SourceMaterial;
            public Color SourceColor;
        }
    }
}
