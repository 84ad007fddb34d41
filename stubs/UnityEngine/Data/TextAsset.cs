// Stand-in for UnityEngine.TextAsset: a text file served by Resources (see Resources.cs).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? string.Empty; }

        public string text { get; }
    }
}
