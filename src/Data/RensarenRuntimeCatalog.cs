/*
 * Holds the plain serializable shapes for catalog data: character and item definitions, a
 * height-scale table, UI control layouts, UI text entries and a string list. These classes carry
 * data only. The only logic is in the item definition's guarded reads into its tid array.
 */
using System;
using UnityEngine;

namespace RENSAREN.Data
{
    [Serializable]
    public class RensarenCharDef { public int id; public string code; public int country; public int gender; public string bsr; }

    [Serializable]
    public class RensarenItemDef
    {
        public int id; public string code; public int[] tid; public int country; public int req_gender;
        public string bsr; public string bsr_offhand; public string bsr_female; public string icon_png;
        /// <summary>
        /// Reads the third tid entry, or 0 when tid is null or has fewer than three entries; for
        /// tid {1, 3, 1} TypeId3 is 1 and TypeId4 is 0.
        /// </summary>
        public int TypeId3 => tid != null && tid.Length >= 3 ? tid[2] : 0;
        public int TypeId4 => tid != null && tid.Length >= 4 ? tid[3] : 0;
    }

    [Serializable]
    public class RensarenCharCatalogJson
    {
        public RensarenCharDef[] chars;
        public RensarenItemDef[] items;
        public float[] height_scale_table;
    }

    [Serializable]
    public class RensarenUiControlDef
    {
        public string file; public string section; public string parent; public string name;
        public int id; public int[] rect; public string ddj; public string style; public string text; public string class_name;
    }
    [Serializable] public class RensarenUiRectsJson { public RensarenUiControlDef[] controls; }
    [Serializable] public class RensarenUiTextEntry { public string key; public string text; }
    [Serializable] public class RensarenUiTextsJson { public RensarenUiTextEntry[] entries; }

    [Serializable] public class RensarenDivisionJson { public string[] strings; }
}
