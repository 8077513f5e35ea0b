using System;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's scenes, each built in code the way its scene file would hold it. Every scene asks each rig for
    /// its part; the player rig comes first, so the others find the player, camera and HUD in the context.
    /// </summary>
    public static class GameScenes
    {
        public const string FirstScene = "MainMenu";
        public const string MainMenu = "MainMenu";
        public const string Loading = "LoadingScene";
        public const string Hub = "Hub";
        public const string Wilds = "Wilds";
        public const string Story = "Story";

        public static void RegisterAll()
        {
            GameAssets.Register();
            Register(MainMenu);
            Register(Loading);
            Register(Hub);
            Register(Wilds);
            Register(Story);
        }

        private static void Register(string sceneName)
        {
            EngineHost.RegisterScene(sceneName, () => Build(sceneName));
        }

        public static void Build(string sceneName)
        {
            var context = new SceneContext(sceneName);
            Action<SceneContext>[] rigs =
            {
                WorldRig.Build,
                PlayerRig.Build,
                DialogueRig.Build,
                ProgressRig.Build,
                CombatRig.Build,
                StoryRig.Build,
                AudioRig.Build,
                TransitionRig.Build,
                NavigationRig.Build
            };

            foreach (Action<SceneContext> rig in rigs)
            {
                rig(context);
            }
        }
    }
}
