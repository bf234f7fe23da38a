/*
 * Serializable rows group string-table entries by kind, with six arrays on one root. Items and
 * skills use an int id with two strings, mobs and cities an id with one string, NPCs two strings,
 * and zones an int reg with one string.
 */
using System;

namespace RENSAREN.Core
{
    /// String table rows: /pk2/Media/server_dep/silkroad/textdata/*_en.txt (DecodeString SilkroadSecurityAPI.dll).
    [Serializable]
    public class RensarenPk2EnStringsJson
    {
        public RensarenLocIdNameDesc[] items;
        public RensarenLocIdNameDesc[] skills;
        public RensarenLocIdName[] mobs;
        public RensarenLocKeyName[] npcs;
        public RensarenLocIdName[] cities;
        public RensarenLocRegName[] zones;
    }

    [Serializable]
    public class RensarenLocIdNameDesc
    {
        public int id;
        public string          n;
        public string          d;
    }

    [Serializable]
    public class RensarenLocIdName
    {
        public int id;
        public string          n;
    }

    [Serializable]
    public class RensarenLocKeyName
    {
        public string          k;
        public string          n;
    }

    [Serializable]
    public class RensarenLocRegName
    {
        public int reg;
        public string          n;
    }
}
