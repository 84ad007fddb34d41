/*
 * Paints a UI Image with a gradient by baking a Unity Gradient into a one-pixel-tall texture,
 * wrapping it in a sprite and drawing it through a material made from a named shader that gets
 * angle, offset and scale. OnEnable records the Image's own sprite and material, builds the
 * material and calls Apply. Setters and inspector edits set a dirty flag so that Apply rebaked the
 * texture before swapping in the sprite and material. Disable and destroy put back the recorded
 * sprite and material if the Image still shows the generated ones, and destroy frees the generated
 * objects.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public class DiscreteGradientImage : MonoBehaviour
{
    [SerializeField]
    private Gradient gradient = DefaultGradient();

    [SerializeField]
    private bool discrete = true;

    [SerializeField, Min(2)]
    private int steps = 5;

    [SerializeField, Range(2, 512)]
    private int smoothResolution = 256;

    [SerializeField]
    private float angle;

    [SerializeField]
    private float offset;

    [SerializeField, Min(0.0001f)]
    private float scale = 1f;

    private Image image;
    private Material runtimeMaterial;
    private Texture2D gradientTexture;
    private Sprite gradientSprite;
    private Sprite originalSprite;
    private Material originalMaterial;
    /// <summary>
    /// Makes the capture happen once per enable; RestoreOriginalState clears it so the next
    /// OnEnable records the Image again.
    /// </summary>
    private bool hasOriginalState;
    /// <summary>
    /// Set whenever texture colors or width may change; Apply rebakes only when it is set or no
    /// texture exists.
    /// </summary>
    private bool dirty = true;

    private static readonly int AngleId = Shader.PropertyToID("_Angle");
    private static readonly int OffsetId = Shader.PropertyToID("_Offset");
    private static readonly int ScaleId = Shader.PropertyToID("_Scale");

    public Gradient Gradient
    {
        get => gradient;
        set
        {
            gradient = value;
            dirty = true;
            Apply();
        }
    }

    public bool Discrete
    {
        get => discrete;
        set
        {
            discrete = value;
            dirty = true;
            Apply();
        }
    }

    public int Steps
    {
        get => steps;
        set
        {
            steps = Mathf.Max(2, value);
            dirty = true;
            Apply();
        }
    }

    /// <summary>
    /// No dirty flag here, because angle, offset and scale only feed shader floats and need no
    /// rebake.
    /// </summary>
    public float Angle
    {
        get => angle;
        set
        {
            angle = value;
            Apply();
        }
    }

    public float Offset
    {
        get => offset;
        set
        {
            offset = value;
            Apply();
        }
    }

    public float Scale
    {
        get => scale;
        set
        {
            scale = Mathf.Max(0.0001f, value);
            Apply();
        }
    }

    private void OnEnable()
    {
        // Must run before CaptureOriginalState, which does nothing while image is null.
        image = GetComponent<Image>();
        CaptureOriginalState();
        EnsureMaterial();
        dirty = true;
        Apply();
    }

    private void OnValidate()
    {
        // Clamps serialized values to the same limits the setters use, so a value of 0 for steps
        // becomes 2.
        steps = Mathf.Max(2, steps);
        smoothResolution = Mathf.Clamp(smoothResolution, 2, 512);
        scale = Mathf.Max(0.0001f, scale);
        dirty = true;

        // An inactive component is skipped here; OnEnable applies later.
        if (isActiveAndEnabled)
        {
            image = GetComponent<Image>();
            EnsureMaterial();
            Apply();
        }
    }

    private void OnDisable()
    {
        RestoreOriginalState();
    }

    private void OnDestroy()
    {
        RestoreOriginalState();
        DestroyRuntimeObject(runtimeMaterial);
        DestroyRuntimeObject(gradientSprite);
        DestroyRuntimeObject(gradientTexture);
    }

    private void CaptureOriginalState()
    {
        if (hasOriginalState || image == null)
        {
            return;
        }

        originalSprite = image.sprite;
        originalMaterial = image.material;
        hasOriginalState = true;
    }

    private void RestoreOriginalState()
    {
        if (image != null && hasOriginalState)
        {
            // Restores only what still belongs to this component, so a sprite or material assigned
            // elsewhere in the meantime is kept.
            if (image.sprite == gradientSprite)
            {
                image.sprite = originalSprite;
            }

            if (image.material == runtimeMaterial)
            {
                image.material = originalMaterial;
            }
        }

        hasOriginalState = false;
    }

    [ContextMenu("Refresh Gradient")]
    public void Refresh()
    {
        dirty = true;
        Apply();
    }

    private void Apply()
    {
        if (image == null || !isActiveAndEnabled)
        {
            return;
        }

        EnsureMaterial();

        // If the shader wasn't found, the Image is left unchanged.
        if (runtimeMaterial == null)
        {
            return;
        }

        if (dirty || gradientTexture == null)
        {
            RebuildTexture();
            dirty = false;
        }

        runtimeMaterial.SetFloat(AngleId, angle);
        runtimeMaterial.SetFloat(OffsetId, offset);
        runtimeMaterial.SetFloat(ScaleId, scale);
        // Assigned on each call because RebuildTexture may have replaced the sprite.
        image.sprite = gradientSprite;
        image.material = runtimeMaterial;
    }

    private void EnsureMaterial()
    {
        if (runtimeMaterial != null)
        {
            return;
        }

        Shader shader = Shader.Find("Fenberio/UI/Gradient Image");
        if (shader == null)
        {
            Debug.LogError("Missing shader: Fenberio/UI/Gradient Image", this);
            return;
        }

        // HideAndDontSave keeps the material out of saved scenes; OnDestroy frees it.
        runtimeMaterial = new Material(shader)
        {
            name = "DiscreteGradientImage (Instance)",
            hideFlags = HideFlags.HideAndDontSave
        };
    }

    private void RebuildTexture()
    {
        // Discrete mode needs only one pixel per band, and smooth mode samples smoothResolution
        // pixels.
        int textureWidth = discrete ? steps : smoothResolution;
        bool recreateTexture = gradientTexture == null || gradientTexture.width != textureWidth;

        if (recreateTexture)
        {
            DestroyRuntimeObject(gradientSprite);
            gradientSprite = null;
            DestroyRuntimeObject(gradientTexture);
            gradientTexture = new Texture2D(textureWidth, 1, TextureFormat.RGBA32, false)
            {
                name = "DiscreteGradientImage Gradient",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        // Point filtering keeps band edges hard; bilinear blends neighbouring samples in smooth
        // mode.
        gradientTexture.filterMode = discrete ? FilterMode.Point : FilterMode.Bilinear;

        for (int i = 0; i < textureWidth; i++)
        {
            // With steps 5, t runs 0, 0.25, 0.5, 0.75, 1. The discrete remap turns these into 0,
            // 0.25, 0.5, 0.75 and 1.25. Clamp01 then brings 1.25 back to 1.
            float t = textureWidth <= 1 ? 0f : i / (float)(textureWidth - 1);
            if (discrete)
            {
                t = steps <= 1 ? 0f : Mathf.Floor(t * steps) / (steps - 1);
            }

            gradientTexture.SetPixel(i, 0, gradient.Evaluate(Mathf.Clamp01(t)));
        }

        // Uploads the pixels without mipmaps and keeps the texture readable, so later rebakes can
        // write to it again.
        gradientTexture.Apply(false, false);

        // A new sprite is made only after the texture was recreated. Otherwise the existing sprite
        // already shows the updated pixels.
        if (gradientSprite == null)
        {
            // The rect covers the whole texture, with a centred pivot at 100 pixels per unit.
            gradientSprite = Sprite.Create(
                gradientTexture,
                new Rect(0f, 0f, gradientTexture.width, gradientTexture.height),
                new Vector2(0.5f, 0.5f),
                100f
            );
            gradientSprite.name = "DiscreteGradientImage Sprite";
            gradientSprite.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    private static Gradient DefaultGradient()
    {
        Gradient result = new Gradient();
        result.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.25f, 0.55f, 1f), 0f),
                new GradientColorKey(new Color(1f, 0.8f, 0.25f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f)
            }
        );

        return result;
    }

    private static void DestroyRuntimeObject(Object target)
    {
        if (target == null)
        {
            return;
        }

        // Destroy is deferred and is meant for play mode. In edit mode, where ExecuteAlways runs
        // this, objects are freed with DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }
}
