/*
 * Builds a decal mesh along the sprite's manual contour and keeps its material values, deformation
 * inputs and sorting in step with the source SpriteRenderer. Refresh runs on enable, every
 * LateUpdate (also in edit mode), and from ForceRebuild and ConfigureOutput. Each time, it
 * resolves components, picks the scratch material, rebuilds geometry only when a hash of sprite,
 * flips, density and points changes, and copies material values only when their own hash changes.
 * Each slot on the contour becomes one quad whose four vertices share one position and differ only
 * in corner UV. While the mesh renders, the sprite's _ScratchMeshEnabled value is set to 1, and it
 * goes back to 0 whenever the mesh is hidden, disabled or destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Rendering
{
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[DefaultExecutionOrder(200)]
	[AddComponentMenu("Fenberio/Rendering/Sprite Outline Scratch Mesh")]
	[RequireComponent(typeof(SpriteRenderer))]
	public sealed class SpriteOutlineScratchMesh : MonoBehaviour
	{
		/// <summary>
		/// Child object that ResolveComponents searches for the output MeshFilter and MeshRenderer
		/// when this object has none.
		/// </summary>
		public const string OutputObjectName = "_OutlineDecals";
		/// <summary>
		/// Used both to accept the assigned material and to look up the shader for the runtime
		/// fallback material.
		/// </summary>
		private const string ScratchMeshShaderName = "Fenberio/Sprites/Outline Scratch Mesh";
		private static readonly int ScratchMeshEnabledId = Shader.PropertyToID("_ScratchMeshEnabled");
		private static readonly int SpriteLocalHeightId = Shader.PropertyToID("_SpriteLocalHeight");
		private static readonly int SpriteLocalBoundsId = Shader.PropertyToID("_SpriteLocalBounds");
		private static readonly int SourceFlipId = Shader.PropertyToID("_SourceFlip");
		private static readonly int StaticBendEnabledId = Shader.PropertyToID("_StaticBendEnabled");
		private static readonly int StaticBendAmountId = Shader.PropertyToID("_StaticBendAmount");
		private static readonly int StaticBendDirectionXId = Shader.PropertyToID("_StaticBendDirectionX");
		private static readonly int StaticBendDirectionYId = Shader.PropertyToID("_StaticBendDirectionY");
		private static readonly int StaticBendRadialBendId = Shader.PropertyToID("_StaticBendRadialBend");
		private static readonly int StaticBendUvRectId = Shader.PropertyToID("_StaticBendUvRect");
		private static readonly int MinXUvId = Shader.PropertyToID("_MinXUV");
		private static readonly int MaxXUvId = Shader.PropertyToID("_MaxXUV");
		private static readonly int MinYUvId = Shader.PropertyToID("_MinYUV");
		private static readonly int MaxYUvId = Shader.PropertyToID("_MaxYUV");
		/// <summary>
		/// Entries 0-3 are scratch textures and 4-7 the matching short-decal textures;
		/// SyncMaterialProperties pairs index i with i + 4.
		/// </summary>
		private static readonly string[] TextureProperties = new string[] { "_ScratchTex", "_ScratchTex2", "_ScratchTex3", "_ScratchTex4", "_ShortDecalTex", "_ShortDecalTex2", "_ShortDecalTex3", "_ShortDecalTex4" };
		/// <summary>
		/// The first eight entries line up one-to-one with TextureProperties, and the ninth is the
		/// extra _DecalScale.
		/// </summary>
		private static readonly string[] VectorProperties = new string[] { "_ScratchTexRect", "_ScratchTex2Rect", "_ScratchTex3Rect", "_ScratchTex4Rect", "_ShortDecalTexRect", "_ShortDecalTex2Rect", "_ShortDecalTex3Rect", "_ShortDecalTex4Rect", "_DecalScale" };
		/// <summary>
		/// Every entry is copied into the scratch block and folded into the material hash; missing
		/// properties are written as 0.
		/// </summary>
		private static readonly string[] FloatProperties = new string[] { "_ScratchTextureCount", "_ScratchRandomSeed", "_ScratchProgress", "_TransitionMode", "_OutlineWidth", "_ScratchDensity", "_ScratchRotation", "_ScratchNormalOffset", "_ScratchStrength", "_DecalStraightnessMode", "_DecalStraightnessFit" };

		/// <summary>
		/// Used only when its shader name matches exactly; otherwise a runtime fallback material is
		/// created.
		/// </summary>
		[SerializeField, HideInInspector, Tooltip("Shared material that uses " + ScratchMeshShaderName + ".")]
		private Material scratchMeshMaterial;

		/// <summary>
		/// Added to the source's sortingOrder on every sync, so the default 1 draws the decals just
		/// above the sprite.
		/// </summary>
		[SerializeField, Min(0), Tooltip("Sorting-order offset relative to the source SpriteRenderer.")]
		private int sortingOrderOffset = 1;

		private SpriteRenderer sourceRenderer;
		private SpriteOutlineManualContour manualContour;
		/// <summary>
		/// Serialized so that output components assigned by ConfigureOutput persist.
		/// </summary>
		[SerializeField, HideInInspector]
		private MeshFilter meshFilter;
		[SerializeField, HideInInspector]
		private MeshRenderer scratchRenderer;
		private MaterialPropertyBlock sourcePropertyBlock;
		private MaterialPropertyBlock scratchPropertyBlock;
		private Mesh generatedMesh;
		/// <summary>
		/// Created with HideAndDontSave and released in OnDestroy.
		/// </summary>
		private Material fallbackMaterial;
		/// <summary>
		/// Hashes from the last rebuild and the last property copy; the first Refresh is forced, so
		/// their initial 0 never suppresses work.
		/// </summary>
		private int geometryHash;
		private int materialHash;

		public MeshRenderer ScratchRenderer => scratchRenderer;
		public MeshFilter OutputFilter => meshFilter;

		private void OnEnable()
		{
			ResolveComponents();
			Refresh(true);
		}

		/// <summary>
		/// With ExecuteAlways and execution order 200, this runs after default-order scripts'
		/// LateUpdate, so sprite, flip or material changes made earlier in the frame show up the
		/// same frame.
		/// </summary>
		private void LateUpdate()
		{
			Refresh(false);
		}

		/// <summary>
		/// Hides the output but keeps the mesh, so re-enabling only needs the forced Refresh in
		/// OnEnable.
		/// </summary>
		private void OnDisable()
		{
			SetMainShaderScratchDisabled(false);
			if (scratchRenderer != null)
			{
				scratchRenderer.enabled = false;
			}
		}

		private void OnDestroy()
		{
			SetMainShaderScratchDisabled(false);
			DestroyGeneratedObject(generatedMesh);
			DestroyGeneratedObject(fallbackMaterial);
		}

		public void ForceRebuild()
		{
			Refresh(true);
		}

		/// <summary>
		/// Lets a caller supply output components that live elsewhere, then forces a full rebuild
		/// and sync with them.
		/// </summary>
		public void ConfigureOutput(MeshFilter outputFilter, MeshRenderer outputRenderer, Material material)
		{
			meshFilter = outputFilter;
			scratchRenderer = outputRenderer;
			scratchMeshMaterial = material;
			Refresh(true);
		}

		private void Refresh(bool force)
		{
			ResolveComponents();

			// When any prerequisite is missing, the sprite's flag goes back to 0 and the decal
			// renderer is hidden, so the sprite's own shader handles scratches alone.
			if (sourceRenderer == null
				|| sourceRenderer.sprite == null
				|| manualContour == null
				|| !manualContour.IsValid
				|| scratchRenderer == null
				|| meshFilter == null)
			{
				SetMainShaderScratchDisabled(false);
				if (scratchRenderer != null)
				{
					scratchRenderer.enabled = false;
				}
				return;
			}

			Material sourceMaterial = sourceRenderer.sharedMaterial;
			Material activeScratchMaterial = ResolveScratchMaterial();
			if (sourceMaterial == null || activeScratchMaterial == null)
			{
				SetMainShaderScratchDisabled(false);
				scratchRenderer.enabled = false;
				return;
			}

			// A sprite material that carries _ScratchDensity and _ScratchTex drives the decals;
			// otherwise the scratch material's own values are used.
			Material scratchPropertySource = SupportsScratchProperties(sourceMaterial) ? sourceMaterial : activeScratchMaterial;
			// A material swap forces both the rebuild and the property copy, because the old block
			// values were set up for the old material.
			if (scratchRenderer.sharedMaterial != activeScratchMaterial)
			{
				scratchRenderer.sharedMaterial = activeScratchMaterial;
				force = true;
			}

			int newGeometryHash = CalculateGeometryHash(scratchPropertySource);
			// A null generatedMesh covers the first run and any mesh lost since then, whatever the
			// hash says.
			if (force || newGeometryHash != geometryHash || generatedMesh == null)
			{
				BuildMesh(scratchPropertySource);
				geometryHash = newGeometryHash;
			}

			int newMaterialHash = CalculateMaterialHash(scratchPropertySource);
			if (force || newMaterialHash != materialHash)
			{
				SyncMaterialProperties(scratchPropertySource);
				materialHash = newMaterialHash;
			}

			// Not hash-gated, because it reads per-renderer property block values that can change
			// on any frame.
			SyncDeformationProperties(sourceMaterial);
			SyncSorting();
			// ClearMesh leaves zero vertices, so a degenerate contour keeps the renderer off and
			// the sprite flag at 0.
			scratchRenderer.enabled = generatedMesh != null && generatedMesh.vertexCount > 0;
			SetMainShaderScratchDisabled(scratchRenderer.enabled);
		}

		private void ResolveComponents()
		{
			// Cached fields are fetched from this object only when they hold no reference at all;
			// output components still missing afterwards are then looked for on the
			// OutputObjectName child.
			if (sourceRenderer is null)
			{
				sourceRenderer = GetComponent<SpriteRenderer>();
			}
			if (manualContour is null)
			{
				manualContour = GetComponent<SpriteOutlineManualContour>();
			}
			if (meshFilter is null)
			{
				meshFilter = GetComponent<MeshFilter>();
			}
			if (scratchRenderer is null)
			{
				scratchRenderer = GetComponent<MeshRenderer>();
			}

			Transform outputTransform = transform.Find(OutputObjectName);
			if (meshFilter == null && outputTransform != null)
			{
				meshFilter = outputTransform.GetComponent<MeshFilter>();
			}
			if (scratchRenderer == null && outputTransform != null)
			{
				scratchRenderer = outputTransform.GetComponent<MeshRenderer>();
			}

			if (meshFilter != null)
			{
				meshFilter.hideFlags |= HideFlags.HideInInspector;
			}
			if (scratchRenderer != null)
			{
				scratchRenderer.hideFlags |= HideFlags.HideInInspector;
			}

			if (sourcePropertyBlock == null)
			{
				sourcePropertyBlock = new MaterialPropertyBlock();
			}
			if (scratchPropertyBlock == null)
			{
				scratchPropertyBlock = new MaterialPropertyBlock();
			}
		}

		/// <summary>
		/// Returns the assigned material when its shader matches, otherwise a lazily created
		/// fallback; this is null when Shader.Find cannot locate the shader, and Refresh then hides
		/// the output.
		/// </summary>
		private Material ResolveScratchMaterial()
		{
			if (scratchMeshMaterial != null
				&& scratchMeshMaterial.shader != null
				&& scratchMeshMaterial.shader.name == ScratchMeshShaderName)
			{
				return scratchMeshMaterial;
			}

			if (fallbackMaterial == null)
			{
				Shader shader = Shader.Find(ScratchMeshShaderName);
				if (shader != null)
				{
					fallbackMaterial = new Material(shader)
					{
						name = "Outline Scratch Mesh (Runtime)",
						hideFlags = HideFlags.HideAndDontSave
					};
				}
			}

			return fallbackMaterial;
		}

		private void BuildMesh(Material sourceMaterial)
		{
				// Density is _ScratchDensity rounded and clamped to 1..64, with 12 when the
				// property is absent; it is also the number of quads.
				int density = Mathf.Clamp(Mathf.RoundToInt(GetFloat(sourceMaterial, "_ScratchDensity", 12f)), 1, 64);
			List<Vector2> localPoints = BuildLocalContourPoints();
			if (localPoints.Count < 3)
			{
				ClearMesh();
				return;
			}

			// cumulativeLength[i] is the arc length from point 0 to point i, and the last entry
			// includes the closing edge. Example: square (0,0),(1,0),(1,1),(0,1) gives
			// [0,1,2,3,4], total 4, and a shoelace sum of 2 (twice the area, positive for
			// counter-clockwise).
			float[] cumulativeLength = new float[localPoints.Count + 1];
			float signedArea = 0f;
			for (int i = 0; i < localPoints.Count; i++)
			{
				Vector2 current = localPoints[i];
				Vector2 next = localPoints[(i + 1) % localPoints.Count];
				cumulativeLength[i + 1] = cumulativeLength[i] + Vector2.Distance(current, next);
				signedArea += current.x * next.y - next.x * current.y;
			}
			float totalLength = cumulativeLength[localPoints.Count];
			// A zero perimeter or collinear points (zero area) leave no inside or outside to
			// orient normals, so the mesh is emptied.
			if (totalLength <= 0.0001f || Mathf.Abs(signedArea) <= 0.0001f)
			{
				ClearMesh();
				return;
			}

			Vector3[] vertices = new Vector3[density * 4];
			Vector3[] normals = new Vector3[density * 4];
			Vector4[] tangents = new Vector4[density * 4];
			Vector2[] uvs = new Vector2[density * 4];
			Vector2[] slotUvs = new Vector2[density * 4];
			int[] triangles = new int[density * 6];
			Vector2[] quadCorners = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
			// For a counter-clockwise contour the right-hand perpendicular points outward: on the
			// square's bottom edge, tangent (1,0) gives normal (0,-1).
			bool outsideOnPositive = signedArea > 0f;
			// Step for the central-difference tangent. Example: density 12 gives max(96, 256) =
			// 256, so a perimeter of 4 uses a step of 0.015625.
			float sampleDelta = totalLength / Mathf.Max(density * 8f, 256f);
			for (int slot = 0; slot < density; slot++)
			{
				// Slots sit at the centres of equal arc-length intervals: slot 0 of 12 on a
				// perimeter of 4 lies at 0.5 / 12 * 4 ≈ 0.167.
				float distance = (slot + 0.5f) / density * totalLength;
				Vector2 localPoint = SampleClosedContour(localPoints, cumulativeLength, totalLength, distance);
				Vector2 localBefore = SampleClosedContour(localPoints, cumulativeLength, totalLength, distance - sampleDelta);
				Vector2 localAfter = SampleClosedContour(localPoints, cumulativeLength, totalLength, distance + sampleDelta);
				// The tiny x offset keeps the vector non-zero when both samples coincide, so
				// normalized still returns a unit direction.
				Vector2 tangent = (localAfter - localBefore + new Vector2(0.000001f, 0f)).normalized;
				Vector2 outwardNormal = outsideOnPositive ? new Vector2(tangent.y, -tangent.x) : new Vector2(-tangent.y, tangent.x);
				int anchorSegment = FindContourSegment(cumulativeLength, localPoints.Count, totalLength, distance);
				float straightRunLength = CalculateStraightRunLength(localPoints, cumulativeLength, totalLength, distance, anchorSegment);
				int vertexIndex = slot * 4;
				for (int corner = 0; corner < 4; corner++)
				{
					int meshVertex = vertexIndex + corner;
					vertices[meshVertex] = new Vector3(localPoint.x, localPoint.y, 0f);
					normals[meshVertex] = new Vector3(outwardNormal.x, outwardNormal.y, 0f);
					tangents[meshVertex] = new Vector4(tangent.x, tangent.y, 0f, 1f);
					uvs[meshVertex] = quadCorners[corner];
					// The second UV channel carries the slot index and the straight-run length
					// around that slot.
					slotUvs[meshVertex] = new Vector2(slot, straightRunLength);
				}

				int triangleIndex = slot * 6;
				triangles[triangleIndex] = vertexIndex;
				triangles[triangleIndex + 1] = vertexIndex + 1;
				triangles[triangleIndex + 2] = vertexIndex + 2;
				triangles[triangleIndex + 3] = vertexIndex;
				triangles[triangleIndex + 4] = vertexIndex + 2;
				triangles[triangleIndex + 5] = vertexIndex + 3;
			}

			if (generatedMesh == null)
			{
				generatedMesh = new Mesh
				{
					name = "Outline Scratch Mesh",
					hideFlags = HideFlags.HideAndDontSave
				};
			}
			else
			{
				generatedMesh.Clear();
			}

			generatedMesh.vertices = vertices;
			generatedMesh.normals = normals;
			generatedMesh.tangents = tangents;
			generatedMesh.uv = uvs;
			generatedMesh.uv2 = slotUvs;
			generatedMesh.triangles = triangles;
			Bounds localBounds = sourceRenderer.sprite.bounds;
			// Expand grows the size by the given amount, so the bounds extend 4x the larger sprite
			// dimension past each side; culling uses these bounds instead of the collapsed vertex
			// positions.
			float spriteExtent = Mathf.Max(localBounds.size.x, localBounds.size.y) * 8f;
			localBounds.Expand(new Vector3(spriteExtent, spriteExtent, 1f));
			generatedMesh.bounds = localBounds;
			meshFilter.sharedMesh = generatedMesh;
		}

		/// <summary>
		/// Mirrors normalized points for flipX/flipY and maps them onto the sprite's local bounds.
		/// Example: bounds (-0.5,-1)..(0.5,1) turn (0.25,0.5) into (-0.25,0), or (0.25,0) with
		/// flipX. Consecutive points closer than 0.001 are dropped, and so is a last point that
		/// repeats the first.
		/// </summary>
		private List<Vector2> BuildLocalContourPoints()
		{
			List<Vector2> result = new List<Vector2>(manualContour.Points.Count);
			Bounds localBounds = sourceRenderer.sprite.bounds;
			for (int i = 0; i < manualContour.Points.Count; i++)
			{
				Vector2 normalized = manualContour.Points[i];
				if (sourceRenderer.flipX)
				{
					normalized.x = 1f - normalized.x;
				}
				if (sourceRenderer.flipY)
				{
					normalized.y = 1f - normalized.y;
				}

				Vector2 localPoint = new Vector2(
					Mathf.Lerp(localBounds.min.x, localBounds.max.x, normalized.x),
					Mathf.Lerp(localBounds.min.y, localBounds.max.y, normalized.y));
				if (result.Count == 0 || Vector2.SqrMagnitude(localPoint - result[result.Count - 1]) > 0.000001f)
				{
					result.Add(localPoint);
				}
			}

			if (result.Count > 2 && Vector2.SqrMagnitude(result[0] - result[result.Count - 1]) <= 0.000001f)
			{
				result.RemoveAt(result.Count - 1);
			}
			return result;
		}

		private void SyncMaterialProperties(Material sourceMaterial)
		{
			// Clearing drops stale values from other materials; deformation entries are rewritten
			// right after by SyncDeformationProperties in the same Refresh.
			scratchPropertyBlock.Clear();
			scratchPropertyBlock.SetColor("_ScratchColor", sourceMaterial.HasProperty("_ScratchColor") ? sourceMaterial.GetColor("_ScratchColor") : Color.white);

			for (int i = 0; i < TextureProperties.Length; i++)
			{
				string texturePropertyName = TextureProperties[i];
				if (sourceMaterial.HasProperty(texturePropertyName))
				{
					Texture texture = sourceMaterial.GetTexture(texturePropertyName);
					if (texture != null)
					{
						scratchPropertyBlock.SetTexture(texturePropertyName, texture);
					}
				}
			}

			for (int i = 0; i < VectorProperties.Length; i++)
			{
				string vectorPropertyName = VectorProperties[i];
				if (sourceMaterial.HasProperty(vectorPropertyName))
				{
					scratchPropertyBlock.SetVector(vectorPropertyName, sourceMaterial.GetVector(vectorPropertyName));
				}
			}

			// When a short-decal slot has no texture, the matching scratch texture and its rect
			// fill it; the rect defaults to (0,0,1,1) and is written even if no texture is found.
			for (int i = 0; i < 4; i++)
			{
				string textureA = TextureProperties[i];
				string textureB = TextureProperties[i + 4];
				bool sourceHasGenericTexture = sourceMaterial.HasProperty(textureB) && sourceMaterial.GetTexture(textureB) != null;
				if (sourceHasGenericTexture)
				{
					continue;
				}

				Texture fallbackTexture = sourceMaterial.HasProperty(textureA) ? sourceMaterial.GetTexture(textureA) : null;
				if (fallbackTexture != null)
				{
					scratchPropertyBlock.SetTexture(textureB, fallbackTexture);
				}
				scratchPropertyBlock.SetVector(VectorProperties[i + 4], sourceMaterial.HasProperty(VectorProperties[i]) ? sourceMaterial.GetVector(VectorProperties[i]) : new Vector4(0f, 0f, 1f, 1f));
			}

			for (int i = 0; i < FloatProperties.Length; i++)
			{
				string propertyName = FloatProperties[i];
				scratchPropertyBlock.SetFloat(propertyName, GetFloat(sourceMaterial, propertyName, 0f));
			}
			scratchPropertyBlock.SetFloat(SpriteLocalHeightId, sourceRenderer.sprite.bounds.size.y);
			scratchRenderer.SetPropertyBlock(scratchPropertyBlock);
		}

		private void SyncDeformationProperties(Material sourceMaterial)
		{
			// GetPropertyBlock overwrites the passed block with the renderer's current values, so
			// values set earlier are kept and only the entries below change.
			sourceRenderer.GetPropertyBlock(sourcePropertyBlock);
			scratchRenderer.GetPropertyBlock(scratchPropertyBlock);

			// Bending is flagged on only when the STATICBEND_ON keyword is enabled and the radial
			// bend property exists; the amounts are copied either way.
			bool hasStaticBend = sourceMaterial != null
				&& sourceMaterial.IsKeywordEnabled("STATICBEND_ON")
				&& sourceMaterial.HasProperty(StaticBendRadialBendId);
			scratchPropertyBlock.SetFloat(StaticBendEnabledId, hasStaticBend ? 1f : 0f);
			scratchPropertyBlock.SetFloat(StaticBendAmountId, GetSourceFloat(sourceMaterial, StaticBendAmountId, 0f));
			scratchPropertyBlock.SetFloat(StaticBendDirectionXId, GetSourceFloat(sourceMaterial, StaticBendDirectionXId, 0f));
			scratchPropertyBlock.SetFloat(StaticBendDirectionYId, GetSourceFloat(sourceMaterial, StaticBendDirectionYId, 0f));
			scratchPropertyBlock.SetFloat(StaticBendRadialBendId, GetSourceFloat(sourceMaterial, StaticBendRadialBendId, 0f));
			Bounds localBounds = sourceRenderer.sprite.bounds;
			scratchPropertyBlock.SetVector(SpriteLocalBoundsId, new Vector4(localBounds.min.x, localBounds.min.y, localBounds.size.x, localBounds.size.y));
			scratchPropertyBlock.SetVector(SourceFlipId, new Vector4(sourceRenderer.flipX ? 1f : 0f, sourceRenderer.flipY ? 1f : 0f, 0f, 0f));

			// With ATLAS_ON the UV rect comes from the source min/max values, otherwise it is the
			// full 0..1 range. Example: 0.25..0.75 gives offset 0.25 and size 0.5; size is floored
			// at 0.0001 so it never reaches zero.
			bool hasAtlasWarp = sourceMaterial != null && sourceMaterial.IsKeywordEnabled("ATLAS_ON");
			float minU = hasAtlasWarp ? GetSourceFloat(sourceMaterial, MinXUvId, 0f) : 0f;
			float maxU = hasAtlasWarp ? GetSourceFloat(sourceMaterial, MaxXUvId, 1f) : 1f;
			float minV = hasAtlasWarp ? GetSourceFloat(sourceMaterial, MinYUvId, 0f) : 0f;
			float maxV = hasAtlasWarp ? GetSourceFloat(sourceMaterial, MaxYUvId, 1f) : 1f;
			scratchPropertyBlock.SetVector(StaticBendUvRectId, new Vector4(minU, minV, Mathf.Max(maxU - minU, 0.0001f), Mathf.Max(maxV - minV, 0.0001f)));

			scratchRenderer.SetPropertyBlock(scratchPropertyBlock);
		}

		/// <summary>
		/// A per-renderer override in sourcePropertyBlock wins over the material, so the caller
		/// must have just fetched that block from the source renderer.
		/// </summary>
		private float GetSourceFloat(Material sourceMaterial, int propertyId, float fallback)
		{
			if (sourcePropertyBlock.HasFloat(propertyId))
			{
				return sourcePropertyBlock.GetFloat(propertyId);
			}
			return sourceMaterial != null && sourceMaterial.HasProperty(propertyId) ? sourceMaterial.GetFloat(propertyId) : fallback;
		}

		private void SyncSorting()
		{
			scratchRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
			scratchRenderer.sortingOrder = sourceRenderer.sortingOrder + sortingOrderOffset;
		}

		/// <summary>
		/// Writes 1 when the decal mesh renders and 0 otherwise, only for materials that declare
		/// the property; the existing block is read first so other per-renderer values survive.
		/// </summary>
		private void SetMainShaderScratchDisabled(bool meshEnabled)
		{
			if (sourceRenderer == null
				|| sourceRenderer.sharedMaterial == null
				|| !sourceRenderer.sharedMaterial.HasProperty(ScratchMeshEnabledId))
			{
				return;
			}

			sourceRenderer.GetPropertyBlock(sourcePropertyBlock);
			sourcePropertyBlock.SetFloat(ScratchMeshEnabledId, meshEnabled ? 1f : 0f);
			sourceRenderer.SetPropertyBlock(sourcePropertyBlock);
		}

		/// <summary>
		/// Combines sprite instance, flips, rounded density and every point in order; unchecked
		/// lets the multiply wrap on overflow rather than throw.
		/// </summary>
		private int CalculateGeometryHash(Material sourceMaterial)
		{
			unchecked
			{
				int hash = 17;
				hash = hash * 31 + sourceRenderer.sprite.GetInstanceID();
				hash = hash * 31 + sourceRenderer.flipX.GetHashCode();
				hash = hash * 31 + sourceRenderer.flipY.GetHashCode();
				hash = hash * 31 + Mathf.RoundToInt(GetFloat(sourceMaterial, "_ScratchDensity", 12f));
				for (int i = 0; i < manualContour.Points.Count; i++)
				{
					hash = hash * 31 + manualContour.Points[i].GetHashCode();
				}
				return hash;
			}
		}

		private int CalculateMaterialHash(Material sourceMaterial)
		{
			unchecked
			{
				// Seeding with the material's instance ID makes a material swap change the hash
				// even when the property values match.
				int hash = sourceMaterial.GetInstanceID();
				Color scratchColor = sourceMaterial.HasProperty("_ScratchColor") ? sourceMaterial.GetColor("_ScratchColor") : Color.white;
				hash = hash * 31 + scratchColor.GetHashCode();
				for (int i = 0; i < TextureProperties.Length; i++)
				{
					string texturePropertyName = TextureProperties[i];
					Texture texture = sourceMaterial.HasProperty(texturePropertyName) ? sourceMaterial.GetTexture(texturePropertyName) : null;
					hash = hash * 31 + (texture != null ? texture.GetInstanceID() : 0);
				}
				for (int i = 0; i < VectorProperties.Length; i++)
				{
					string vectorPropertyName = VectorProperties[i];
					Vector4 value = sourceMaterial.HasProperty(vectorPropertyName) ? sourceMaterial.GetVector(vectorPropertyName) : Vector4.zero;
					hash = hash * 31 + value.GetHashCode();
				}
				for (int i = 0; i < FloatProperties.Length; i++)
				{
					hash = hash * 31 + GetFloat(sourceMaterial, FloatProperties[i], 0f).GetHashCode();
				}
				hash = hash * 31 + sourceRenderer.sprite.bounds.size.y.GetHashCode();
				return hash;
			}
		}

		private static bool SupportsScratchProperties(Material material)
		{
			return material != null && material.HasProperty("_ScratchDensity") && material.HasProperty("_ScratchTex");
		}

		/// <summary>
		/// Keeps the Mesh object but empties it; zero vertices makes Refresh disable the renderer.
		/// </summary>
		private void ClearMesh()
		{
			if (generatedMesh != null)
			{
				generatedMesh.Clear();
			}
			if (meshFilter != null)
			{
				meshFilter.sharedMesh = generatedMesh;
			}
		}

		/// <summary>
		/// Repeat wraps negative or overshooting distances, then a linear scan finds the first
		/// segment ending at or past it; index Count-1 is the closing edge. Example on the square:
		/// 2.5 gives (0.5,1), and -0.015625 wraps to 3.984375, giving (0,0.015625).
		/// </summary>
		private static Vector2 SampleClosedContour(IReadOnlyList<Vector2> points, float[] cumulativeLength, float totalLength, float distance)
		{
			distance = Mathf.Repeat(distance, totalLength);
			int segment = 0;
			while (segment < points.Count - 1 && cumulativeLength[segment + 1] < distance)
			{
				segment++;
			}

			float segmentLength = cumulativeLength[segment + 1] - cumulativeLength[segment];
			float alpha = segmentLength > 0.000001f ? (distance - cumulativeLength[segment]) / segmentLength : 0f;
			return Vector2.Lerp(points[segment], points[(segment + 1) % points.Count], alpha);
		}

		/// <summary>
		/// Same scan as SampleClosedContour without the interpolation; the result stays in
		/// 0..pointCount-1.
		/// </summary>
		private static int FindContourSegment(float[] cumulativeLength, int pointCount, float totalLength, float distance)
		{
			distance = Mathf.Repeat(distance, totalLength);
			int segment = 0;
			while (segment < pointCount - 1 && cumulativeLength[segment + 1] < distance)
			{
				segment++;
			}
			return segment;
		}

		/// <summary>
		/// Walks backward and forward from the anchor segment while each neighbour stays within dot
		/// 0.92 (about 23 degrees) of the anchor direction, adding their lengths. It returns twice
		/// the shorter side, which is the longest straight stretch centred on the sample. Example:
		/// the square at distance 0.5 gets 0.5 on each side, perpendicular neighbours stop both
		/// walks, and the result is 1.
		/// </summary>
		private static float CalculateStraightRunLength(IReadOnlyList<Vector2> points, float[] cumulativeLength, float totalLength, float distance, int anchorSegment)
		{
			int pointCount = points.Count;
			distance = Mathf.Repeat(distance, totalLength);
			Vector2 anchorDirection = (points[(anchorSegment + 1) % pointCount] - points[anchorSegment] + new Vector2(0.000001f, 0f)).normalized;
			float before = distance - cumulativeLength[anchorSegment];
			float after = cumulativeLength[anchorSegment + 1] - distance;

			// Offsets stop before pointCount, so a walk never revisits the anchor segment, even on
			// a fully straight loop.
			for (int offset = 1; offset < pointCount; offset++)
			{
				int segment = WrapIndex(anchorSegment - offset, pointCount);
				Vector2 direction = (points[(segment + 1) % pointCount] - points[segment] + new Vector2(0.000001f, 0f)).normalized;
				if (Vector2.Dot(anchorDirection, direction) < 0.92f)
				{
					break;
				}
				before += Vector2.Distance(points[segment], points[(segment + 1) % pointCount]);
			}

			for (int offset = 1; offset < pointCount; offset++)
			{
				int segment = WrapIndex(anchorSegment + offset, pointCount);
				Vector2 direction = (points[(segment + 1) % pointCount] - points[segment] + new Vector2(0.000001f, 0f)).normalized;
				if (Vector2.Dot(anchorDirection, direction) < 0.92f)
				{
					break;
				}
				after += Vector2.Distance(points[segment], points[(segment + 1) % pointCount]);
			}

			return Mathf.Max(2f * Mathf.Min(before, after), 0.00001f);
		}

		/// <summary>
		/// C# % keeps the sign of the dividend, so -1 % 4 is -1, which is shifted to 3.
		/// </summary>
		private static int WrapIndex(int index, int count)
		{
			int wrapped = index % count;
			return wrapped < 0 ? wrapped + count : wrapped;
		}

		private static float GetFloat(Material material, string property, float fallback)
		{
			return material != null && material.HasProperty(property) ? material.GetFloat(property) : fallback;
		}

		private static void DestroyGeneratedObject(Object generatedObject)
		{
			if (generatedObject == null)
			{
				return;
			}

			// Destroy cannot be used outside play mode, so edit-mode cleanup uses
			// DestroyImmediate.
			if (Application.isPlaying)
			{
				Destroy(generatedObject);
			}
			else
			{
				DestroyImmediate(generatedObject);
			}
		}
	}
}
