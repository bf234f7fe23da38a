// Stand-in for the RENSARENTools reader library, which cannot be had: it reads object data
// (id and model path) from RENSARENTools/objects.txt beside the running program, one object a
// line as "id<TAB>model path". Without that file it finds no object data.
using System;
using System.Collections.Generic;
using System.IO;

namespace RENSARENTools
{
    public static class Shared
    {
        private static RensarenReader _reader;

        public static RensarenReader GetReader()
        {
            return _reader ?? (_reader = new RensarenReader(Path.Combine(AppContext.BaseDirectory, "RENSARENTools", "objects.txt")));
        }
    }

    public class SceneObjCommon
    {
        public string ObjectModel;
    }

    public class RensarenReader
    {
        private readonly Dictionary<int, SceneObjCommon> _objects = new Dictionary<int, SceneObjCommon>();

        public RensarenReader(string dataFile)
        {
            if (!File.Exists(dataFile)) return;
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] parts = line.Split('\t');
                if (parts.Length >= 2 && int.TryParse(parts[0], out int id))
                    _objects[id] = new SceneObjCommon { ObjectModel = parts[1] };
            }
        }

        public bool FindObjData(int id)
        {
            return _objects.ContainsKey(id);
        }

        public bool GetObjectScene(int id, out SceneObjCommon com)
        {
            return _objects.TryGetValue(id, out com);
        }
    }
}
