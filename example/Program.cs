using System;
using TheLastPotion.Progress;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: plays the host's part. It registers the game's scenes, runs the bootstraps, loads the first
    /// scene, then reads typed commands and steps the frame loop at 60 frames per simulated second.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            GameScenes.RegisterAll();
            EngineHost.Boot(GameScenes.FirstScene, typeof(ProgressManager).Assembly);
            var host = new CommandHost(Console.Out);
            string line;
            while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!host.Execute(line))
                {
                    break;
                }
            }

            return EngineHost.ExitCode;
        }
    }
}
