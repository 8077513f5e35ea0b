using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    /// <summary>The ground every playable scene stands on, and the Wilds' ruined wall.</summary>
    public static class WorldRig
    {
        public static void Build(SceneContext context)
        {
            SceneKit.Node("EventSystem").AddComponent<EventSystem>();
            if (context.SceneName == GameScenes.MainMenu || context.SceneName == GameScenes.Loading)
            {
                return;
            }

            GameObject ground = SceneKit.Node("Ground", null, new Vector3(0f, -0.5f, 0f));
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(200f, 1f, 200f);
            // Its visible surface, which the minimap photographs: a flat mesh over the top of the box.
            var surface = new Mesh { name = "Ground Surface" };
            surface.vertices = new[]
            {
                new Vector3(-100f, 0.5f, -100f), new Vector3(100f, 0.5f, -100f), new Vector3(100f, 0.5f, 100f), new Vector3(-100f, 0.5f, 100f)
            };
            ground.AddComponent<MeshFilter>().sharedMesh = surface;
            ground.AddComponent<MeshRenderer>();

            if (context.SceneName == GameScenes.Wilds)
            {
                // A ruined wall south of (8, 0, 0): standing there, it stands between the camera and the hero.
                GameObject wall = SceneKit.Node("RuinedWall", null, new Vector3(8f, 3f, -3f));
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 6f, 0.5f);
                wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            }
        }
    }
}
