// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock. A shader is only a
// name, and it is taken to declare every property; a material is a bag of named properties and
// keywords that the game's code reads back. Nothing is compiled or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        Shader(string name) { this.name = name; }

        /// <summary>Every shader name is known to the stand-in: the same Shader object comes back for a name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity returns null when no shader has the name; here any non-null name yields a
            // Shader.
            if (!s_ByName.TryGetValue(name, out var s) || s == null) s_ByName[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
    }

    /// <summary>Property values keyed by Shader.PropertyToID, shared by Material and MaterialPropertyBlock.</summary>
    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();

        public MaterialPropertyBlock() { }

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other) => values = new Dictionary<int, object>(other.values);
    }

    public class Material : Object
    {
        /// <summary>
        /// color and mainTexture always use _Color and _MainTex here; Unity uses the properties the
        /// shader marks as main, which for the URP Lit shader are _BaseColor and _BaseMap.
        /// </summary>
        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        int _renderQueue = -1;
        internal Renderer m_InstanceOf; // the renderer that made this copy through Renderer.material(s)

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _props = new Dictionary<int, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; set; }

        /// <summary>-1 means "the shader's queue", 2000 (geometry) for every stand-in shader.</summary>
        public int renderQueue { get => _renderQueue < 0 ? 2000 : _renderQueue; set => _renderQueue = value; }

        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get => new List<string>(_keywords).ToArray();
            set
            {
                _keywords.Clear();
                if (value != null) foreach (var k in value) _keywords.Add(k);
            }
        }

        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        T Get<T>(int id, T fallback) => _props.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => _props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID, 0f);

        public void SetColor(string name, Color value) => _props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out var v) && v is Vector4 w ? (Color)w : Get(nameID, Color.white);

        public void SetVector(string name, Vector4 value) => _props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _props[nameID] = value;

        public void SetTexture(string name, Texture value) => _props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        // Offset and scale are kept as Unity keeps them, as the "<name>_ST" vector (scale xy, offset zw).
        Vector4 GetST(string name) => Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f));

        public Vector2 GetTextureOffset(string name) { var st = GetST(name); return new Vector2(st.z, st.w); }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = GetST(name);
            _props[Shader.PropertyToID(name + "_ST")] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = GetST(name);
            _props[Shader.PropertyToID(name + "_ST")] = new Vector4(value.x, value.y, st.z, st.w);
        }
    }
}
