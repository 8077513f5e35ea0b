// Stands in for the Unity engine: Application, the facts of the running program and the way out.
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{

    public static class Application
    {
        /// <summary>The folder named by PERSISTENT_DATA_PATH, else one under the user's home.</summary>
        public static string persistentDataPath
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                string path = string.IsNullOrEmpty(configured)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "crossbow-game")
                    : configured;
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool isPlaying => true;
        public static string version => "1.0";

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            Debug.Log("Application.Quit");
            EngineHost.RequestQuit(exitCode);
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManager.IsRegistered(levelName);
    }
}
