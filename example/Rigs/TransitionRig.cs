using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Scene exits, spawn points and the loading screen. The Hub's walk-in exit to the Wilds is straight ahead of
    /// the start (+z, past the blacksmith), its exit to Story (press E) behind it (-z, past the ability table); the
    /// Wilds and Story each have a walk-in exit back behind their arrival point. Spawn point ids are the ones the
    /// triggers name; each arrival point stands clear of every trigger.
    /// </summary>
    public static class TransitionRig
    {
        public const string FromHub = "FromHub";
        public const string FromWilds = "FromWilds";
        public const string FromStory = "FromStory";

        public static void Build(SceneContext context)
        {
            switch (context.SceneName)
            {
                case GameScenes.Loading:
                    BuildLoadingScreen();
                    break;
                case GameScenes.Hub:
                    Exit("Exit_ToWilds", new Vector3(0f, 1f, 8.5f), 2f, GameScenes.Wilds, FromHub, false, true);
                    SceneTransitionTrigger toStory = Exit("Exit_ToStory", new Vector3(0f, 1f, -9f), 3f, GameScenes.Story, FromHub, true, true);
                    SceneKit.Set(toStory, "promptText", DialogueRig.Prompt(context));
                    SpawnPoint(FromWilds, new Vector3(2.5f, 0f, 6.5f), 180f);
                    SpawnPoint(FromStory, new Vector3(2.5f, 0f, -6.5f), 0f);
                    SpawnResolver();
                    break;
                case GameScenes.Wilds:
                    Exit("Exit_ToHub", new Vector3(0f, 1f, -6f), 2f, GameScenes.Hub, FromWilds, false, false);
                    SpawnPoint(FromHub, Vector3.zero, 0f);
                    SpawnResolver();
                    break;
                case GameScenes.Story:
                    Exit("Exit_ToHub", new Vector3(0f, 1f, -6f), 2f, GameScenes.Hub, FromStory, false, false);
                    SpawnPoint(FromHub, Vector3.zero, 0f);
                    SpawnResolver();
                    break;
            }
        }

        private static void BuildLoadingScreen()
        {
            Canvas canvas = SceneKit.Canvas("LoadingCanvas", 100);
            Image background = SceneKit.Image(canvas.transform, "Background");
            background.color = Color.black;
            Slider progress = SceneKit.Slider(canvas.transform, "LoadingProgressBar", 0f, 1f, 0f);
            progress.interactable = false;
            var text = SceneKit.Text(canvas.transform, "LoadingText", "Loading");

            LoadingSceneController controller = SceneKit.Add<LoadingSceneController>(SceneKit.Node("LoadingSceneController"));
            SceneKit.Set(controller, "progressSlider", progress);
            SceneKit.Set(controller, "loadingText", text);
        }

        /// <summary>A trigger volume 6 m wide across the way and depth metres along it.</summary>
        private static SceneTransitionTrigger Exit(string name, Vector3 centre, float depth, string targetScene, string spawnPointId, bool requirePress, bool allowShooting)
        {
            GameObject node = SceneKit.Node(name, null, centre);
            node.layer = EnemyKit.TriggerLayer;
            BoxCollider box = node.AddComponent<BoxCollider>();
            box.size = new Vector3(6f, 2f, depth);
            SceneTransitionTrigger trigger = SceneKit.Add<SceneTransitionTrigger>(node);
            SceneKit.Set(trigger, "targetSceneName", targetScene);
            SceneKit.Set(trigger, "targetSpawnPointId", spawnPointId);
            SceneKit.Set(trigger, "requireButtonPress", requirePress);
            SceneKit.Set(trigger, "setShootingPermissionOnTransition", true);
            SceneKit.Set(trigger, "allowShootingInTargetScene", allowShooting);
            return trigger;
        }

        private static void SpawnPoint(string id, Vector3 position, float yaw)
        {
            GameObject node = SceneKit.Node("SpawnPoint_" + id, null, position);
            node.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            SceneKit.Set(SceneKit.Add<SceneSpawnPoint>(node), "spawnPointId", id);
        }

        private static void SpawnResolver()
        {
            SceneKit.Add<PlayerSpawnResolver>(SceneKit.Node("PlayerSpawnResolver"));
        }
    }
}
