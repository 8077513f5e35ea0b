// Stands in for the Unity engine: MeshFilter, which hands a mesh to the MeshRenderer beside it.
using System;

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        private Mesh shared;
        [NonSerialized] private Mesh ownInstance;

        public Mesh sharedMesh
        {
            get => shared;
            set => shared = value;
        }

        // Reading .mesh gives this filter its own copy of the shared mesh, made once, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (shared && !ReferenceEquals(shared, ownInstance))
                {
                    ownInstance = new Mesh(shared) { name = shared.name + " Instance" };
                    shared = ownInstance;
                }

                return shared;
            }
            set
            {
                shared = value;
                ownInstance = value;
            }
        }
    }
}
