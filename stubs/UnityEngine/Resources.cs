// Stand-in for the Unity engine: Resources and TextAsset. Text comes from a Resources folder; art is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        private static List<string> roots;

        // "Resources" beside the game assembly, then <repo>/src/Resources above it.
        private static IEnumerable<string> Roots()
        {
            if (roots != null) return roots;
            var found = new List<string>();
            string beside = Path.Combine(Application.GameFolder, "Resources");
            if (Directory.Exists(beside)) found.Add(beside);
            for (var dir = new DirectoryInfo(Application.GameFolder); dir != null; dir = dir.Parent)
            {
                string src = Path.Combine(dir.FullName, "src", "Resources");
                if (Directory.Exists(src))
                {
                    found.Add(src);
                    break;
                }
            }
            roots = found;
            return roots;
        }

        private static string FindFile(string path)
        {
            foreach (var root in Roots())
            {
                string full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                string dir = Path.GetDirectoryName(full);
                if (!Directory.Exists(dir)) continue;
                string stem = Path.GetFileName(full);
                foreach (var file in Directory.GetFiles(dir))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Path.GetFileNameWithoutExtension(file) == stem) return file;
                }
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (typeof(TextAsset).IsAssignableFrom(systemTypeInstance))
            {
                string file = FindFile(path);
                return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }
            // Any other type gets a new blank asset whether or not a file exists, with textures
            // and sprites 64 by 64, and only an abstract type gives null. Unity instead returns
            // null for a missing path and hands back the same loaded asset on each call.
            return Placeholder(systemTypeInstance, Path.GetFileName(path));
        }

        // One placeholder per file of the folder, or none when the folder is absent.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var root in Roots())
            {
                string dir = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir))
                {
                    if (!file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) names.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            var all = new List<T>();
            foreach (var name in names)
            {
                var asset = Load(path + "/" + name, typeof(T)) as T;
                if (asset != null) all.Add(asset);
            }
            return all.ToArray();
        }

        private static Object Placeholder(Type type, string name)
        {
            Object asset;
            if (type == typeof(Texture2D) || type == typeof(Texture)) asset = new Texture2D(64, 64);
            else if (type == typeof(Sprite)) asset = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            else if (type.IsAbstract) return null;
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public override string ToString() => text;
    }
}
