// Stands in for the Unity engine: LayerMask, a 32-bit set of layers, and the table of layer names.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] LayerNames = CreateBuiltinNames();

        private int mask;

        public int value
        {
            get => mask;
            set => mask = value;
        }

        public static implicit operator int(LayerMask layerMask) => layerMask.mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        /// <summary>The layer index with this name, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }

            for (int i = 0; i < LayerNames.Length; i++)
            {
                if (LayerNames[i] == layerName)
                {
                    return i;
                }
            }

            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            // A null array gives 0 in this stub, whereas Unity throws ArgumentNullException.
            if (layerNames == null)
            {
                return result;
            }

            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    result |= 1 << layer;
                }
            }

            return result;
        }

        /// <summary>Host API: names a layer as the project's tag manager would (kept across world resets).</summary>
        public static void SetLayerName(int layer, string name)
        {
            if (layer < 0 || layer >= LayerNames.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Layers run from 0 to 31.");
            }

            LayerNames[layer] = name ?? "";
        }

        private static string[] CreateBuiltinNames()
        {
            var names = new string[32];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = "";
            }

            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }
    }
}
