// Stands in for the Unity engine: MeshRenderer, a renderer sized by the mesh of its MeshFilter.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }
}
