// Stands in for the Unity engine: Renderer, which holds materials and reports world bounds (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool rendererEnabled = true;
        private Material[] shared = new Material[0];
        // The per-renderer copies made by .material/.materials; a clone makes its own again.
        [NonSerialized] private readonly List<Material> instances = new List<Material>();

        public bool enabled
        {
            get => rendererEnabled;
            set => rendererEnabled = value;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        // The world box around the local box, taken through the transform's position, rotation and scale.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Transform t = transform;
                Vector3 min = local.min;
                Vector3 max = local.max;
                var result = new Bounds(t.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    result.Encapsulate(t.TransformPoint(corner));
                }

                return result;
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }

                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Reading these gives this renderer its own copies of its materials, made once, as Unity does.
        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                {
                    Material source = shared[i];
                    if (source && !instances.Contains(source))
                    {
                        var copy = new Material(source) { name = source.name + " (Instance)" };
                        instances.Add(copy);
                        shared[i] = copy;
                    }
                }

                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
    }
}
