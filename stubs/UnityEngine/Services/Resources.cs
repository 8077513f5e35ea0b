// Stands in for the Unity engine: Resources, assets looked up by path from what the host registered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// This stub has no LoadAsync or UnloadAsset, both of which Unity's Resources offers.
    /// </summary>
    public static class Resources
    {
        private struct Entry
        {
            public string Path;
            public Object Asset;
        }

        private static readonly object gate = new object();
        // Registration order is kept: Load returns the first match, LoadAll lists them in this order.
        private static readonly List<Entry> entries = new List<Entry>();

        /// <summary>Registers an asset under a Resources path (no extension, '/' separated).</summary>
        public static void RegisterForHost(string path, Object asset)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (ReferenceEquals(asset, null)) throw new ArgumentNullException(nameof(asset));
            lock (gate)
            {
                entries.Add(new Entry { Path = Normalize(path), Asset = asset });
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (systemTypeInstance == null) throw new ArgumentNullException(nameof(systemTypeInstance));
            string key = Normalize(path);
            lock (gate)
            {
                foreach (Entry entry in entries)
                {
                    if (entry.Asset != null && systemTypeInstance.IsInstanceOfType(entry.Asset)
                        && string.Equals(entry.Path, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.Asset;
                    }
                }
            }
            return null;
        }

        // Every registered T at the path itself or anywhere below that folder; "" means all of them.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            string folder = Normalize(path);
            var found = new List<T>();
            lock (gate)
            {
                foreach (Entry entry in entries)
                {
                    if (entry.Asset is T asset && asset != null && IsInside(entry.Path, folder)) found.Add(asset);
                }
            }
            return found.ToArray();
        }

        internal static void ResetModuleState()
        {
            lock (gate)
            {
                entries.Clear();
            }
        }

        private static bool IsInside(string assetPath, string folder)
        {
            if (folder.Length == 0) return true;
            if (!assetPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return false;
            return assetPath.Length == folder.Length || assetPath[folder.Length] == '/';
        }

        private static string Normalize(string path)
        {
            return path.Replace('\\', '/').Trim().Trim('/');
        }
    }
}
