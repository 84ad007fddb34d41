// Stand-in for UnityEngine.TextCore.FaceInfo: a font's line metrics in font units, as TMP_FontAsset.faceInfo reports them.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
        public float strikethroughOffset { get; set; }
    }
}
