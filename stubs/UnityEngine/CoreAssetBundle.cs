// Stand-in for UnityEngine.AssetBundle and Display. A stand-in asset bundle file is a text file that
// lists the scene paths it holds, one per line (e.g. "Assets/Scenes/Level_3.unity"); it holds no
// other assets. A bundle stays loaded (GetAllLoadedAssetBundles) until it is unloaded or the stand-in is
// reset.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        private string[] m_ScenePaths = new string[0];
        private string m_Path = "";

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            string full = Path.GetFullPath(path);
            foreach (AssetBundle loaded in s_Loaded)
            {
                if (string.Equals(loaded.m_Path, full, StringComparison.OrdinalIgnoreCase)) return null;
            }
            List<string> scenes = new List<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                string scene = line.Trim();
                if (scene.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) scenes.Add(scene);
            }
            AssetBundle bundle = new AssetBundle { m_ScenePaths = scenes.ToArray(), m_Path = full, name = Path.GetFileName(path) };
            s_Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        public string[] GetAllScenePaths() => (string[])m_ScenePaths.Clone();

        public T[] LoadAllAssets<T>() where T : Object => new T[0];

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
        }

        internal static void Reset()
        {
            s_Loaded.Clear();
        }
    }

    public sealed class Display
    {
    }
}
