// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock: named property stores with no GPU behind them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> PropertyNames = new List<string>();
        private static readonly Dictionary<string, Shader> ShadersByName = new Dictionary<string, Shader>();
        private static readonly ShaderProperties Globals = new ShaderProperties();

        public Shader() { }

        private Shader(string name) { this.name = name; }

        /// <summary>Returns the one plain Shader of that name (every name is known).</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name gets a Shader here, made on first request and reused after that.
            // Unity's Shader.Find returns null when no shader of that name is found; here only a
            // null or empty name gives null.
            if (string.IsNullOrEmpty(name)) return null;
            lock (ShadersByName)
            {
                if (!ShadersByName.TryGetValue(name, out var shader) || shader == null)
                {
                    shader = new Shader(name);
                    ShadersByName[name] = shader;
                }
                return shader;
            }
        }

        /// <summary>A stable id per property name: ids are handed out in order of first use.</summary>
        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id))
                {
                    id = PropertyNames.Count + 1;
                    PropertyIds[name] = id;
                    PropertyNames.Add(name);
                }
                return id;
            }
        }
        public static void SetGlobalFloat(int nameID, float value) => Globals.SetFloat(nameID, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.SetVector(nameID, value);
    }

    /// <summary>The values kept by a Material, a MaterialPropertyBlock or the shader globals.</summary>
    internal sealed class ShaderProperties
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector2> TextureOffsets = new Dictionary<int, Vector2>();
        internal readonly HashSet<string> Keywords = new HashSet<string>();

        internal void SetFloat(int id, float v) => Floats[id] = v;
        internal float GetFloat(int id) => Floats.TryGetValue(id, out var v) ? v : 0f;
        internal void SetColor(int id, Color v) { Colors[id] = v; Vectors.Remove(id); }
        internal Color GetColor(int id) => Colors.TryGetValue(id, out var v) ? v : Vectors.TryGetValue(id, out var w) ? new Color(w.x, w.y, w.z, w.w) : new Color(0f, 0f, 0f, 0f);
        internal void SetVector(int id, Vector4 v) { Vectors[id] = v; Colors.Remove(id); }
        internal Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : Colors.TryGetValue(id, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : new Vector4(0f, 0f, 0f, 0f);
        internal void SetTexture(int id, Texture v) => Textures[id] = v;
        internal Texture GetTexture(int id) => Textures.TryGetValue(id, out var v) ? v : null;

        internal bool Has(int id) => Floats.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id);


        internal void Clear()
        {
            Floats.Clear(); Colors.Clear(); Vectors.Clear(); Textures.Clear();
            TextureOffsets.Clear();
        }

        internal void CopyFrom(ShaderProperties other)
        {
            Clear();
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Colors) Colors[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in other.Textures) Textures[p.Key] = p.Value;
            foreach (var p in other.TextureOffsets) TextureOffsets[p.Key] = p.Value;
            Keywords.Clear();
            foreach (var k in other.Keywords) Keywords.Add(k);
        }
    }

    public class Material : Object
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        internal ShaderProperties Properties = new ShaderProperties();
        private int renderQueueOverride = -1;

        /// <summary>Instantiate gives the copy its own property values.</summary>
        internal override Object ShallowCloneForInstantiate()
        {
            var copy = (Material)base.ShallowCloneForInstantiate();
            copy.Properties = new ShaderProperties();
            copy.Properties.CopyFrom(Properties);
            return copy;
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            Properties.CopyFrom(source.Properties);
            renderQueueOverride = source.renderQueueOverride;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(MainTexId);
            set => SetTextureOffset(MainTexId, value);
        }

        internal bool enableInstancing { get; set; }

        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public float GetFloat(string name) => Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public void SetColor(string name, Color value) => Properties.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public Color GetColor(string name) => Properties.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.GetColor(nameID);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
        public Vector4 GetVector(string name) => Properties.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Properties.GetVector(nameID);
        public void SetTexture(int nameID, Texture value) => Properties.SetTexture(nameID, value);
        public Texture GetTexture(string name) => Properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Properties.GetTexture(nameID);
        internal void SetTextureOffset(int nameID, Vector2 value) => Properties.TextureOffsets[nameID] = value;
        internal Vector2 GetTextureOffset(int nameID) => Properties.TextureOffsets.TryGetValue(nameID, out var v) ? v : new Vector2(0f, 0f);

        /// <summary>True for a property this material has been given (the stand-in's shaders declare none).</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Answers only from values set on this material or copied into it. Unity answers from the
        /// properties its shader declares, so a declared property that was never set is true there
        /// but false here. A property that was set but is not declared is false there but true
        /// here.
        /// </summary>
        public bool HasProperty(int nameID) => Properties.Has(nameID);

        public void EnableKeyword(string keyword) => Properties.Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Properties.Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => Properties.Keywords.Contains(keyword);

    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderProperties Properties = new ShaderProperties();

        public void Clear() => Properties.Clear();

        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public void SetColor(string name, Color value) => Properties.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => Properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => Properties.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Properties.SetTexture(nameID, value);
        public bool HasFloat(int nameID) => Properties.Floats.ContainsKey(nameID);

        internal void CopyFrom(MaterialPropertyBlock other) => Properties.CopyFrom(other.Properties);
    }
}
