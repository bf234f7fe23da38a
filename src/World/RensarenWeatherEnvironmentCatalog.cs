/*
 * Serializable data shapes for a weather and environment catalog. Profiles hold time slots of sun,
 * ambient, fog, sky and cloud values as float arrays. Cities name town and field profile ids and
 * give per-weather chances.
 */
using System;

namespace RENSAREN.World
{
    /// <summary>
    /// Only public fields, with no logic; the attribute lets serializers fill them.
    /// </summary>
    [Serializable]
    public class RensarenEnvTimeSlot
    {
        public float t;
        public float[] sun;
        public float[] amb;
        public float[] fog;
        public float[] skyTop;
        public float[] skyHor;
        public float[] cloud;
    }

    [Serializable]
    public class RensarenEnvProfileDef
    {
        public int id;
        public string name;
        public string slotName;
        public string[] monthCodes;
        public RensarenEnvTimeSlot[] slots;
    }

    [Serializable]
    public class RensarenCityClimateDef
    {
        public int cityId;
        public string name;
        public int townEnvId;
        public int fieldEnvId;
        public string climate;
        public float rainChance;
        public float snowChance;
        public float sandChance;
        public float cloudChance;
    }

    [Serializable]
    public class RensarenWeatherEnvironmentCatalog
    {
        public string source;
        public RensarenEnvProfileDef[] profiles;
        public RensarenCityClimateDef[] cities;
    }
}
