// Stand-in for UnityEngine.TextCore.FaceInfo: a font's line metrics in font units, as TMP_FontAsset.faceInfo reports them.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        internal string familyName { get; set; }
        internal string styleName { get; set; }
        internal int pointSize { get; set; }
        internal float scale { get; set; }
        internal float lineHeight { get; set; }
        internal float ascentLine { get; set; }
        internal float baseline { get; set; }
        internal float descentLine { get; set; }
        public float strikethroughOffset { get; set; }
    }
}
