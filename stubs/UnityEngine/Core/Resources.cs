// Stand-in for the Unity engine: Resources and TextAsset. Assets are read from the folder
// "Resources" beside the program: a TextAsset is <path>.json, .txt or .bytes; other assets are absent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return null;
            foreach (string ext in new[] { ".json", ".txt", ".bytes" })
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) } as T;
            }
            return null;
        }

        /// <summary>The engine's built-in assets always exist: one object of the type per name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (!s_Builtin.TryGetValue(key, out Object o))
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                s_Builtin[key] = o;
            }
            return (T)o;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public byte[] bytes => m_Bytes;
        public string text => new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true).ReadToEnd();
        public override string ToString() => text;
    }
}
