// Stand-in for Unity's Material and Shader: they keep the properties set on them; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; }

        /// <summary>Always answers: a shader of that name.</summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
            return s;
        }

        public int renderQueue => name.Contains("Transparent") || name.Contains("Particle") ? 3000 : 2000;
    }

    public partial class Material : Object
    {
        static Material standInDefault;

        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        internal static Material StandInDefault => standInDefault ??= new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            foreach (var p in source.props) props[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000;
            set => queue = value;
        }

        T Get<T>(string name, T fallback) => props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        void Set(string name, object value) => props[name] = value;

        public void SetColor(string name, Color value) => Set(name, value);
        public Color GetColor(string name) => Get(name, new Color(0f, 0f, 0f, 0f));
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureOffset(string name, Vector2 value) => Set(name + "_ST.offset", value);
        public void SetTextureScale(string name, Vector2 value) => Set(name + "_ST.scale", value);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
