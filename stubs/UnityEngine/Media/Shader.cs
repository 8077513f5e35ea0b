// Stands in for the Unity engine: Shader, known here only by name (Find hands out one shader per name).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        public int renderQueue => (int)Rendering.RenderQueue.Geometry;

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (!byName.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader(name);
                byName[name] = shader;
            }

            return shader;
        }

        internal static void ResetStatics() => byName.Clear();
    }
}
