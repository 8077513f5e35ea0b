using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    /// <summary>The ground every playable scene stands on.</summary>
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
        }
    }
}
