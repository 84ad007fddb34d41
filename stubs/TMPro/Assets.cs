// Stand-in for TextMeshPro's assets: TMP_Asset, TMP_FontAsset (its material and line metrics) and TMP_Settings (the default font).
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>Line metrics matching the stand-in's text measure (sampled at 90 points: ascender 0.8,
        /// descender 0.2, strikethrough 0.3 of the size).</summary>
        public FaceInfo faceInfo = new FaceInfo
        {
            familyName = "Stand-in", styleName = "Regular", pointSize = 90, scale = 1f, lineHeight = 108f,
            ascentLine = 72f, baseline = 0f, descentLine = -18f, strikethroughOffset = 27f,
        };
    }

    /// <summary>The TextMeshPro project settings; the default font asset is a plain one made on first use.</summary>
    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset s_DefaultFontAsset;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFontAsset == null)
                {
                    s_DefaultFontAsset = CreateInstance<TMP_FontAsset>();
                    s_DefaultFontAsset.name = "LiberationSans SDF";
                }
                return s_DefaultFontAsset;
            }
        }
    }
}
