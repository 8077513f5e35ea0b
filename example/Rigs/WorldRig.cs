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
