// Stand-in for the Unity engine: Resources and TextAsset. Assets are read from the folder
// "Resources" beside the program: a TextAsset is <path>.json, .txt or .bytes; a ScriptableObject is
// <path>.json with JsonUtility's field rules, where an asset it references is written as a name and
// loads as a blank placeholder of that name (a prefab is a bare template GameObject outside the
// scene). Other assets are absent.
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
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                string json = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
                if (!File.Exists(json)) return null;
                var asset = (T)Activator.CreateInstance(typeof(T), true);
                asset.name = Path.GetFileName(path);
                JsonUtility.FromJsonOverwriteAsset(File.ReadAllText(json), asset);
                return asset;
            }
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return null;
            foreach (string ext in new[] { ".json", ".txt", ".bytes" })
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) } as T;
            }
            return null;
        }

        /// <summary>The engine's built-in assets always exist: one object of the type per name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            (T)Placeholder(typeof(T), Path.GetFileNameWithoutExtension(path));

        /// <summary>
        /// A blank asset of the type with the name, one per type and name: a prefab is a GameObject
        /// with only its Transform that is not in the scene (Instantiate puts copies there).
        /// </summary>
        internal static Object Placeholder(Type type, string name)
        {
            string key = type.FullName + "|" + name;
            if (!s_Builtin.TryGetValue(key, out Object o))
            {
                if (type == typeof(GameObject)) PlayerLoop.s_Objects.Remove((GameObject)(o = new GameObject()));
                else if (type == typeof(Texture2D)) o = new Texture2D(1, 1);
                else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
                else o = (Object)Activator.CreateInstance(type, true);
                o.name = name;
                s_Builtin[key] = o;
            }
            return o;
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
