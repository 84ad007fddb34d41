/*
 * Builds hybrid plant sprites by pasting part sprites onto one fixed-size pixel canvas so that
 * their connection anchors meet at shared joints. Compose reads back each part's pixels, draws the
 * root first (hung from the body's lower joint), then the body and then the head, all at the
 * canvas centre joint, so later parts cover earlier ones. The sprite pivot follows the lowest
 * drawn part so the result stands where that part's own pivot did. Temporary textures are
 * destroyed on every path; the returned sprite and texture are hidden, unsaved runtime objects the
 * caller must destroy.
 */
using Fenberio.Appearance;
using System;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
	/// <summary>
	/// Per-part counts, with negative inputs stored as zero; IsComplete needs all three above zero,
	/// while HasAny needs only one.
	/// </summary>
	[Serializable]
	public readonly struct PlantHybridPartSeedCounts
	{
		public PlantHybridPartSeedCounts(int head, int body, int root)
		{
			Head = Math.Max(0, head);
			Body = Math.Max(0, body);
			Root = Math.Max(0, root);
		}

		public int Head { get; }
		public int Body { get; }
		public int Root { get; }
		public int Total => Head + Body + Root;
		public bool HasAny => Total > 0;
		public bool IsComplete => Head > 0 && Body > 0 && Root > 0;

		/// <summary>
		/// Any kind other than Head or Body, including undefined enum values, reads the Root count.
		/// </summary>
		public int GetCount(PlantHybridPartKind kind)
		{
			return kind switch
			{
				PlantHybridPartKind.Head => Head,
				PlantHybridPartKind.Body => Body,
				_ => Root
			};
		}
	}

	public static class PlantHybridPixelComposer
	{
		/// <summary>
		/// Normalized canvas point where the body's upper joint and the head's joint are placed;
		/// GetJointPixel turns it into pixels.
		/// </summary>
		public static readonly Vector2 JointCanvasAnchor =
			new Vector2(0.5f, 0.5f);

		public const int OutputWidth = 521;
		public const int OutputHeight = 512;

					/// <summary>
					/// Two-part overload: passing a null root makes the full overload skip the root
					/// layer and take the pivot from the body.
					/// </summary>
					public static Sprite Compose(
					IPlantHybridPartDefinition head,
					IPlantHybridPartDefinition body,
					out Texture2D resultTexture,
					string resultName = "PlantHybrid")
				{
					return Compose(head, body, null, out resultTexture, resultName);
				}

				public static Sprite Compose(
					IPlantHybridPartDefinition head,
					IPlantHybridPartDefinition body,
					IPlantHybridPartDefinition root,
					out Texture2D resultTexture,
					string resultName = "PlantHybrid")
				{
					resultTexture = null;

					// Head and body are required; root is optional.
					if (head?.Sprite == null || body?.Sprite == null)
						return null;

					Texture2D bodyTexture = Extract(body.Sprite);

					Texture2D headTexture = Extract(head.Sprite);

					// If the root sprite cannot be read back, the root becomes null and the result
					// is the same as the two-part case.
					Texture2D rootTexture = root?.Sprite != null ? Extract(root.Sprite) : null;

					// Textures already extracted are destroyed before bailing out, so a partial
					// failure leaks nothing.
					if (bodyTexture == null || headTexture == null)
					{
						DestroyRuntimeObject(bodyTexture);
						DestroyRuntimeObject(headTexture);
						DestroyRuntimeObject(rootTexture);
						return null;
					}

					Color32[] output = new Color32[OutputWidth * OutputHeight];
					Vector2 destinationAnchor = GetJointPixel();
					Vector2 outputPivot;

					if (rootTexture != null)
					{
						// The root's connection anchor is placed at the body's lower joint, not at
						// the canvas joint, so the root hangs below the body.
						Vector2 bodyLowerAnchor = GetBodyLowerJointPixel(
							body,
							bodyTexture,
							destinationAnchor);

						DrawPart(
							output,
							rootTexture,
							root,
							bodyLowerAnchor);

						outputPivot = GetOutputPivot(root, rootTexture, bodyLowerAnchor);
					}
					else
					{
						outputPivot = GetOutputPivot(
							body,
							bodyTexture,
							destinationAnchor);
					}

						// Drawing order sets layering: root under body, body under head.
						DrawPart(
						output,
						bodyTexture,
						body,
						destinationAnchor);

					DrawPart(
						output,
						headTexture,
						head,
						destinationAnchor);

							DestroyRuntimeObject(bodyTexture);
					DestroyRuntimeObject(headTexture);
					DestroyRuntimeObject(rootTexture);

					// The body sprite's pixels-per-unit sets the world size of the result even
					// when a root is drawn.
					return CreateResult(output, body.Sprite.pixelsPerUnit, outputPivot, resultName, out resultTexture);
				}

		/// <summary>
		/// Places a lone part's connection anchor on the canvas joint, the same spot it would take
		/// in Compose, so single and combined previews line up.
		/// </summary>
		public static Sprite ComposeSingle(
			IPlantHybridPartDefinition part,
			out Texture2D resultTexture,
			string resultName = "PlantHybridPart")
		{
			resultTexture = null;

			if (part?.Sprite == null)
				return null;

			Texture2D sourceTexture = Extract(part.Sprite);

			if (sourceTexture == null)
				return null;

			Color32[] output = new Color32[OutputWidth * OutputHeight];
			Vector2 destinationAnchor = GetJointPixel();

			DrawPart(output, sourceTexture, part, destinationAnchor);

			Vector2 outputPivot = GetOutputPivot(part, sourceTexture, destinationAnchor);

			DestroyRuntimeObject(sourceTexture);

			return CreateResult(output, part.Sprite.pixelsPerUnit, outputPivot, resultName, out resultTexture);
		}

		/// <summary>
		/// Guesses a part's joint from its opaque bounding box: horizontally its centre, vertically
		/// its bottom edge for a head and its top edge for other kinds. On false, anchor keeps
		/// these same edge defaults.
		/// </summary>
		public static bool TryEstimateConnectionAnchor(
			Sprite sprite,
			PlantHybridPartKind kind,
			out Vector2 anchor)
		{
			anchor = kind == PlantHybridPartKind.Head
				? new Vector2(0.5f, 0f)
				: new Vector2(0.5f, 1f);

			Texture2D texture = Extract(sprite);

			if (texture == null)
				return false;

			try
			{
				Color32[] pixels = texture.GetPixels32();

				int minX = texture.width;
				int maxX = -1;
				int minY = texture.height;
				int maxY = -1;

				for (int y = 0; y < texture.height; y++)
				{
					for (int x = 0; x < texture.width; x++)
					{
						// Pixels with alpha 8 or less count as empty, so faint fringes do not
						// widen the box.
						if (pixels[y * texture.width + x].a <= 8)
							continue;

						minX = Mathf.Min(minX, x);
						maxX = Mathf.Max(maxX, x);
						minY = Mathf.Min(minY, y);
						maxY = Mathf.Max(maxY, y);
					}
				}

				// No opaque pixel found leaves maxX at -1, below minX.
				if (maxX < minX || maxY < minY)
					return false;

				// Example: a 64-pixel-wide texture with opaque columns 10 to 50 gives 30 / 63 ≈
				// 0.476.
				float x01 = (minX + maxX) * 0.5f /
					Mathf.Max(1, texture.width - 1);

				float y01 =
					(float)(kind == PlantHybridPartKind.Head ? minY : maxY) /
					Mathf.Max(1, texture.height - 1);

				anchor = new Vector2(x01, y01);
				return true;
			}
			finally
			{
				DestroyRuntimeObject(texture);
			}
		}

			/// <summary>
			/// Predicts, in normalized canvas coordinates, where Compose will put the body's lower
			/// joint, using the sprite rect size instead of an extracted texture so no readback is
			/// needed. Example: a 100×200 unrotated body at scale 1 with anchors (0.5, 1) and (0.5,
			/// 0) gives pixel (260, 255.5 − 199 = 56.5), about (0.5, 0.11).
			/// </summary>
			public static bool TryGetBodyLowerCanvasAnchor(
				IPlantHybridPartDefinition body,
				out Vector2 canvasAnchor)
			{
				canvasAnchor = JointCanvasAnchor;

				if (body?.Sprite == null)
					return false;

				float spriteWidth = body.Sprite.rect.width;
				float spriteHeight = body.Sprite.rect.height;

				Vector2 upperSourceAnchor = new Vector2(
					body.ConnectionAnchor.x * Mathf.Max(0f, spriteWidth - 1f),
					body.ConnectionAnchor.y * Mathf.Max(0f, spriteHeight - 1f));

				Vector2 lowerSourceAnchor;

				// Parts without a lower anchor use bottom centre.
				if (body is IPlantThreePartVisualDefinition threePart)
				{
					lowerSourceAnchor = threePart.LowerConnectionAnchor;
				}
				else
				{
					lowerSourceAnchor = new Vector2(0.5f, 0f);
				}

				Vector2 localDelta = Vector2.Scale(
					new Vector2(
						lowerSourceAnchor.x * Mathf.Max(0f, spriteWidth - 1f),
						lowerSourceAnchor.y * Mathf.Max(0f, spriteHeight - 1f)) -
					upperSourceAnchor,
					body.Scale);

				// Same rotation as DrawPart, so this matches where the pixels land.
				float radians = -body.Rotation * Mathf.Deg2Rad;
				float sine = Mathf.Sin(radians);
				float cosine = Mathf.Cos(radians);

				Vector2 lowerPixel = GetJointPixel() + new Vector2(
					localDelta.x * cosine + localDelta.y * sine,
					-localDelta.x * sine + localDelta.y * cosine);

				canvasAnchor = new Vector2(
					Mathf.Clamp01(lowerPixel.x / Mathf.Max(1f, OutputWidth - 1)),
					Mathf.Clamp01(lowerPixel.y / Mathf.Max(1f, OutputHeight - 1)));

				return true;
			}

		/// <summary>
		/// Pads the canvas, fixes the pivot for that padding, and wraps it in a point-filtered,
		/// clamped sprite; blank or whitespace names fall back to PlantHybrid.
		/// </summary>
		private static Sprite CreateResult(
			Color32[] output,
			float pixelsPerUnit,
			Vector2 pivot,
			string resultName,
			out Texture2D resultTexture)
		{
			resultTexture = null;

			string safeName = string.IsNullOrWhiteSpace(resultName)
				? "PlantHybrid"
				: resultName.Trim();

			// Padding changes the canvas size, so the pivot must be recomputed against the new
			// size and the left and bottom offsets.
			Color32[] expandedOutput = CompositeSpriteCanvasPadding.ExpandPixels(
				output,
				OutputWidth,
				OutputHeight,
				out int expandedWidth,
				out int expandedHeight,
				out int paddingLeft,
				out int paddingBottom);

			Vector2 expandedPivot = CompositeSpriteCanvasPadding.AdjustNormalizedPivot(
				pivot,
				OutputWidth,
				OutputHeight,
				expandedWidth,
				expandedHeight,
				paddingLeft,
				paddingBottom);

			resultTexture = new Texture2D(
				expandedWidth,
				expandedHeight,
				TextureFormat.RGBA32,
				false)
			{
				name = safeName + "_Texture_Runtime"
			};

			resultTexture.filterMode = FilterMode.Point;
			resultTexture.wrapMode = TextureWrapMode.Clamp;
			// HideAndDontSave keeps these out of scene saves and unloads, so only an explicit
			// destroy frees them.
			resultTexture.hideFlags =
				HideFlags.HideAndDontSave;

			resultTexture.SetPixels32(expandedOutput);
			// No mipmaps; the texture stays readable after upload.
			resultTexture.Apply(false, false);

			Sprite result = Sprite.Create(
				resultTexture,
				new Rect(0f, 0f, expandedWidth, expandedHeight),
				expandedPivot,
				Mathf.Max(1f, pixelsPerUnit),
				0,
				SpriteMeshType.FullRect);

			result.name = safeName + "_Sprite_Runtime";
			result.hideFlags = HideFlags.HideAndDontSave;

			return result;
		}

		/// <summary>
		/// Carries the part sprite's pivot through the same scale, rotation and anchor placement
		/// used for drawing, giving the point on the canvas where that pivot landed, normalized and
		/// clamped to 0–1.
		/// </summary>
		private static Vector2 GetOutputPivot(
			IPlantHybridPartDefinition part,
			Texture2D sourceTexture,
			Vector2 destinationAnchor)
		{
			if (part?.Sprite == null || sourceTexture == null)
				return Vector2.one * 0.5f;

			Vector2 sourceAnchor = new Vector2(
				part.ConnectionAnchor.x * Mathf.Max(0, sourceTexture.width - 1),
				part.ConnectionAnchor.y * Mathf.Max(0, sourceTexture.height - 1));

			Vector2 local = Vector2.Scale(
				part.Sprite.pivot - sourceAnchor,
				part.Scale);

			float radians = -part.Rotation * Mathf.Deg2Rad;
			float sine = Mathf.Sin(radians);
			float cosine = Mathf.Cos(radians);

			Vector2 rotated = new Vector2(
				local.x * cosine + local.y * sine,
				-local.x * sine + local.y * cosine);

			Vector2 outputPivot =
				destinationAnchor + rotated;

			return new Vector2(
				Mathf.Clamp01(outputPivot.x / OutputWidth),
				Mathf.Clamp01(outputPivot.y / OutputHeight));
		}

			/// <summary>
			/// Finds the canvas pixel of the body's lower joint by taking the offset between its
			/// upper and lower anchors in source pixels, applying body scale and rotation, and
			/// adding it to where the upper anchor was placed.
			/// </summary>
			private static Vector2 GetBodyLowerJointPixel(
				IPlantHybridPartDefinition body,
				Texture2D bodyTexture,
				Vector2 upperDestinationAnchor)
			{
				Vector2 upperSourceAnchor = new Vector2(
					body.ConnectionAnchor.x * Mathf.Max(0, bodyTexture.width - 1),
					body.ConnectionAnchor.y * Mathf.Max(0, bodyTexture.height - 1));

				Vector2 lowerSourceAnchor;

				if (body is IPlantThreePartVisualDefinition threePart)
				{
					lowerSourceAnchor = threePart.LowerConnectionAnchor;
				}
				else
				{
					lowerSourceAnchor = new Vector2(0.5f, 0f);
				}

				Vector2 localDelta = Vector2.Scale(
					new Vector2(
						lowerSourceAnchor.x * Mathf.Max(0, bodyTexture.width - 1),
						lowerSourceAnchor.y * Mathf.Max(0, bodyTexture.height - 1)) -
					upperSourceAnchor,
					body.Scale);

				float radians = -body.Rotation * Mathf.Deg2Rad;
				float sine = Mathf.Sin(radians);
				float cosine = Mathf.Cos(radians);

				Vector2 rotatedDelta = new Vector2(
					localDelta.x * cosine + localDelta.y * sine,
					-localDelta.x * sine + localDelta.y * cosine);

				return upperDestinationAnchor + rotatedDelta;
			}

		/// <summary>
		/// Inverse mapping: each canvas pixel is moved into source space, relative to the
		/// destination anchor, and takes its nearest source pixel, so scaled or rotated parts leave
		/// no gaps. Canvas pixels mapping outside the source or onto fully transparent pixels are
		/// left as they are.
		/// </summary>
		private static void DrawPart(
			Color32[] destination,
			Texture2D sourceTexture,
			IPlantHybridPartDefinition part,
			Vector2 destinationAnchor)
		{
			int sourceWidth = sourceTexture.width;
			int sourceHeight = sourceTexture.height;
			Color32[] sourcePixels = sourceTexture.GetPixels32();

			Vector2 sourceAnchor = new Vector2(
				part.ConnectionAnchor.x * Mathf.Max(0, sourceWidth - 1),
				part.ConnectionAnchor.y * Mathf.Max(0, sourceHeight - 1));

			Vector2 scale = part.Scale;

			// The canvas offset is rotated by minus Rotation degrees to reach source space, so the
			// part appears turned by plus Rotation.
			float radians = -part.Rotation * Mathf.Deg2Rad;
			float sine = Mathf.Sin(radians);
			float cosine = Mathf.Cos(radians);

			for (int destinationY = 0; destinationY < OutputHeight; destinationY++)
			{
				for (int destinationX = 0; destinationX < OutputWidth; destinationX++)
				{
					Vector2 dest = new Vector2(
						destinationX - destinationAnchor.x,
						destinationY - destinationAnchor.y);

					float rotatedX =
						dest.x * cosine - dest.y * sine;

					float rotatedY =
						dest.x * sine + dest.y * cosine;

					// A zero scale component makes this division non-finite; such pixels are
					// rejected only if the rounded result falls outside the source.
					int sourceX = Mathf.RoundToInt(
						(rotatedX / scale.x) + sourceAnchor.x);

					int sourceY = Mathf.RoundToInt(
						(rotatedY / scale.y) + sourceAnchor.y);

					if (sourceX < 0 || sourceY < 0 ||
						sourceX >= sourceWidth ||
						sourceY >= sourceHeight)
					{
						continue;
					}

					Color32 sourceColor =
						sourcePixels[sourceY * sourceWidth + sourceX];

					if (sourceColor.a == 0)
						continue;

					int destinationIndex =
						destinationY * OutputWidth + destinationX;

					// Blends over what earlier parts drew instead of overwriting, so soft edges
					// stay smooth.
					destination[destinationIndex] =
						AlphaBlend(
							destination[destinationIndex],
							sourceColor);
				}
			}
		}

		/// <summary>
		/// With the canvas size, gives (260, 255.5), so the joint can fall between pixel centres.
		/// </summary>
		private static Vector2 GetJointPixel()
		{
			return new Vector2(
				JointCanvasAnchor.x * (OutputWidth - 1),
				JointCanvasAnchor.y * (OutputHeight - 1));
		}

		/// <summary>
		/// Runs the sprite through SpriteOverlayComposer with no layers to get a texture this class
		/// reads with GetPixels32; the caller owns and destroys that texture.
		/// </summary>
		private static Texture2D Extract(Sprite sprite)
		{
			if (sprite == null)
				return null;

			Sprite readableSprite = SpriteOverlayComposer.Compose(
				sprite,
				Array.Empty<SpriteOverlayLayer>(),
				out Texture2D readableTexture,
				resultName: "HybridReadback");

			// The intermediate sprite is discarded, keeping the original sprite untouched.
			if (readableSprite != null &&
				readableSprite != sprite)
			{
				DestroyRuntimeObject(readableSprite);
			}

			if (readableTexture != null)
			{
				readableTexture.filterMode = FilterMode.Point;
			}

			return readableTexture;
		}

		/// <summary>
		/// Straight-alpha "over" blend. Example: half-transparent blue (0, 0, 255, 128) over opaque
		/// red gives (127, 0, 128, 255).
		/// </summary>
		private static Color32 AlphaBlend(
			Color32 background,
			Color32 foreground)
		{
			float foregroundAlpha = foreground.a / 255f;
			float backgroundAlpha = background.a / 255f;
			float resultAlpha =
				foregroundAlpha +
				backgroundAlpha * (1f - foregroundAlpha);

			byte Blend(byte backgroundChannel, byte foregroundChannel)
			{
				float channel =
					foregroundChannel * foregroundAlpha +
					backgroundChannel * backgroundAlpha *
					(1f - foregroundAlpha);

				return (byte)Mathf.Clamp(
					Mathf.RoundToInt(channel / resultAlpha),
					0,
					255);
			}

			// Checked before any Blend call, since Blend divides by resultAlpha.
			if (resultAlpha <= 0.0001f)
				return new Color32(0, 0, 0, 0);

			return new Color32(
				Blend(background.r, foreground.r),
				Blend(background.g, foreground.g),
				Blend(background.b, foreground.b),
				(byte)Mathf.Clamp(
					Mathf.RoundToInt(resultAlpha * 255f),
					0,
					255));
		}

		private static void DestroyRuntimeObject(UnityEngine.Object value)
		{
			if (value == null)
				return;

			// Destroy is used in play mode; edit mode needs DestroyImmediate.
			if (Application.isPlaying)
				UnityEngine.Object.Destroy(value);
			else
				UnityEngine.Object.DestroyImmediate(value);
		}
	}
}
