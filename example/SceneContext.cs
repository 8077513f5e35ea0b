using UnityEngine;

namespace Example
{
    /// <summary>What the rigs of one scene share while it is built.</summary>
    public sealed class SceneContext
    {
        public SceneContext(string sceneName)
        {
            SceneName = sceneName;
        }

        public string SceneName { get; }
        public GameObject Player { get; set; }
        public Camera MainCamera { get; set; }
        public Canvas Hud { get; set; }
    }
}
