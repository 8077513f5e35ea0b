// Stands in for the Unity engine: Material, a shader with named colour/float properties and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        // Properties every material here answers to, with the defaults of Unity's lit shaders.
        private static readonly string[] DeclaredColors = { "_Color", "_BaseColor" };
        private static readonly Dictionary<string, float> DeclaredFloats = new Dictionary<string, float>
        {
            { "_Mode", 0f },
            { "_Surface", 0f },
            { "_SrcBlend", (float)Rendering.BlendMode.One },
            { "_DstBlend", (float)Rendering.BlendMode.Zero },
            { "_ZWrite", 1f }
        };

        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // -1 means "from the shader", as in Unity.
        public int renderQueue
        {
            get => queue >= 0 ? queue : (shader ? shader.renderQueue : (int)Rendering.RenderQueue.Geometry);
            set => queue = value < -1 ? -1 : value;
        }

        public bool HasProperty(string name)
        {
            // A name counts here once it has been set, and the fixed names count whatever the
            // shader is, whereas Unity answers only from the properties the shader declares.
            return name != null && (colors.ContainsKey(name) || floats.ContainsKey(name)
                || System.Array.IndexOf(DeclaredColors, name) >= 0 || DeclaredFloats.ContainsKey(name));
        }

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name)
        {
            if (colors.TryGetValue(name, out Color value))
            {
                return value;
            }

            if (System.Array.IndexOf(DeclaredColors, name) >= 0)
            {
                return Color.white;
            }

            Debug.LogError("Material '" + this.name + "' with Shader '" + ShaderName + "' doesn't have a color property '" + name + "'", this);
            return Color.clear;
        }

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name)
        {
            if (floats.TryGetValue(name, out float value) || DeclaredFloats.TryGetValue(name, out value))
            {
                return value;
            }

            Debug.LogError("Material '" + this.name + "' with Shader '" + ShaderName + "' doesn't have a float or range property '" + name + "'", this);
            return 0f;
        }

        public void SetInt(string name, int value) => SetFloat(name, value);

        public int GetInt(string name) => (int)GetFloat(name);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keyword != null && keywords.Contains(keyword);

        private string ShaderName => shader ? shader.name : "Hidden/InternalErrorShader";
    }
}
