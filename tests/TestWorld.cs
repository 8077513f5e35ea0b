using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Example;
using TheLastPotion.Progress;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh engine world, an empty save folder and the game's statics as they were at start,
    /// then boots the start's scenes the way Program does.
    /// </summary>
    public abstract class TestWorld : IDisposable
    {
        private static Dictionary<FieldInfo, object> initialStatics;
        private readonly string dataFolder;

        protected readonly List<string> Log = new List<string>();

        protected TestWorld()
        {
            EngineHost.ResetWorld();
            RestoreStatics();
            // Patrols, loot and shakes draw random numbers; a fixed seed makes every run the same.
            UnityEngine.Random.InitState(1);
            dataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", dataFolder);
            Debug.LogSink = line => Log.Add(line);
            GameScenes.RegisterAll();
        }

        protected string DataFolder => dataFolder;

        /// <summary>Boots as the start does and loads the scene.</summary>
        protected static void Boot(string sceneName)
        {
            EngineHost.Boot(sceneName, typeof(ProgressManager).Assembly);
            EngineHost.Step();
        }

        /// <summary>Ends this run and starts the program again on the same save folder.</summary>
        protected static void Restart(string sceneName)
        {
            EngineHost.ResetWorld();
            RestoreStatics();
            GameScenes.RegisterAll();
            Boot(sceneName);
        }

        protected static void Run(float seconds) => EngineHost.RunSeconds(seconds);

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        protected static GameObject Player => GameObject.FindGameObjectWithTag("Player");

        public void Dispose()
        {
            EngineHost.ResetWorld();
            Debug.LogSink = Console.WriteLine;
            try
            {
                Directory.Delete(dataFolder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Puts every writable static field of the game back to its value at start.</summary>
        private static void RestoreStatics()
        {
            if (initialStatics == null)
            {
                initialStatics = new Dictionary<FieldInfo, object>();
                foreach (Type type in typeof(ProgressManager).Assembly.GetTypes())
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }

                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsInitOnly && !field.IsLiteral)
                        {
                            initialStatics[field] = field.GetValue(null);
                        }
                    }
                }
            }

            foreach (KeyValuePair<FieldInfo, object> entry in initialStatics)
            {
                entry.Key.SetValue(null, entry.Value);
            }
        }
    }
}
