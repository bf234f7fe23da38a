/*
 * Loads static game data from JSON text assets in Resources the first time Instance is read, and
 * keeps it for the life of the process. The data covers the asset catalog, character and item
 * definitions, the height table, UI strings, UI control rectangles and a server list. Load skips
 * any asset that is missing and leaves that collection empty, or keeps the default where there is
 * one. The lookup methods then filter those collections to choose character-creation options,
 * starter equipment and UI controls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Data;
namespace RENSAREN.Core
{
    public class RensarenDatabase
    {
        private static RensarenDatabase _instance;
        public static RensarenDatabase Instance => _instance ?? (_instance = Load());

        public RensarenAssetCatalog Catalog { get; private set; }
        public List<RensarenCharDef> Chars { get; } = new List<RensarenCharDef>();
        public List<RensarenItemDef> Items { get; } = new List<RensarenItemDef>();
        /// <summary>
        /// Default table; it is replaced only when the catalog supplies a non-empty one.
        /// </summary>
        public float[] HeightScaleTable { get; private set; } = new float[] { 0.94f, 0.97f, 1.00f, 1.03f, 1.06f };
        public List<string> Servers { get; } = new List<string>();
        public Dictionary<string, string> UiTexts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, RensarenUiControlDef> UiControls { get; } = new Dictionary<string, RensarenUiControlDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Id indexes are built alongside the lists; with duplicate ids the list keeps every entry,
        /// but the index keeps the last one.
        /// </summary>
        private readonly Dictionary<int, RensarenCharDef> _charsById = new Dictionary<int, RensarenCharDef>();
        private readonly Dictionary<int, RensarenItemDef> _itemsById = new Dictionary<int, RensarenItemDef>();

        private static RensarenDatabase Load()
        {
            var db = new RensarenDatabase();
            db.Catalog = Resources.Load<RensarenAssetCatalog>("RENSAREN/RensarenAssetCatalog");

            var charTxt = Resources.Load<TextAsset>("RENSAREN/Data/charcreate_catalog");
            if (charTxt != null)
            {
                var cc = JsonUtility.FromJson<RensarenCharCatalogJson>(charTxt.text);
                if (cc?.chars != null)
                    foreach (var c in cc.chars)
                    {
                        db.Chars.Add(c);
                        db._charsById[c.id] = c;
                    }
                if (cc?.items != null)
                    foreach (var i in cc.items)
                    {
                        db.Items.Add(i);
                        db._itemsById[i.id] = i;
                    }
                if (cc?.height_scale_table != null && cc.height_scale_table.Length > 0)
                    db.HeightScaleTable = cc.height_scale_table;
            }

            var uiTxt = Resources.Load<TextAsset>("RENSAREN/Data/textuisystem_ui");
            if (uiTxt != null)
            {
                var ui = JsonUtility.FromJson<RensarenUiTextsJson>(uiTxt.text);
                if (ui?.entries != null)
                    foreach (var e in ui.entries)
                        if (!string.IsNullOrEmpty(e.key))
                            db.UiTexts[e.key] = e.text;
            }

            var rects = Resources.Load<TextAsset>("RENSAREN/Data/outer_ui_rects");
            if (rects != null)
            {
                var ur = JsonUtility.FromJson<RensarenUiRectsJson>(rects.text);
                if (ur?.controls != null)
                    foreach (var c in ur.controls)
                    {
                        // Keys are file::section::name in lowercase, matching the format
                        // FindControl builds; a later duplicate replaces an earlier one.
                        string key = (c.file + "::" + c.section + "::" + c.name).ToLowerInvariant();
                        db.UiControls[key] = c;
                    }
            }

            var div = Resources.Load<TextAsset>("RENSAREN/Data/divisioninfo");
            if (div != null)
            {
                var dj = JsonUtility.FromJson<RensarenDivisionJson>(div.text);
                if (dj?.strings != null)
                    foreach (var s in dj.strings)
                    {
                        if (string.IsNullOrEmpty(s)) continue;
                        // Skips entries that begin with a digit and contain a dot, such as "1.5",
                        // plus entries starting with "DIV" and entries shorter than three
                        // characters.
                        if (char.IsDigit(s[0]) && s.Contains(".")) continue;
                        if (s.StartsWith("DIV") || s.Length < 3) continue;
                        // Removes duplicates while keeping first-seen order.
                        if (!db.Servers.Contains(s)) db.Servers.Add(s);
                    }
            }

            // Guarantees at least one server entry, even when the division data is missing or
            // everything was filtered out.
            if (db.Servers.Count == 0) db.Servers.Add("Thiên Bình");
            return db;
        }

        public string GetText(string uioKey, string fallback = "")
        {
            if (!string.IsNullOrEmpty(uioKey) && UiTexts.TryGetValue(uioKey, out var txt))
                return txt.Replace("\\n", "\n");
            return fallback;
        }

        public RensarenCharDef GetCharById(int id)
        {
            return _charsById.TryGetValue(id, out var c) ? c : null;
        }

        public RensarenItemDef GetItemById(int id)
        {
            return _itemsById.TryGetValue(id, out var i) ? i : null;
        }

        public List<RensarenCharDef> GetCreateChars(RensarenRace race, RensarenGender gender)
        {
            var list = new List<RensarenCharDef>();
            foreach (var c in Chars)
            {
                if (c.country != (int)race) continue;
                // A character counts as female if any of three signals match: "_WOMAN_" in its
                // code, "woman" in its bsr field, or gender 1.
                bool isWoman = (c.code != null && c.code.IndexOf("_WOMAN_", StringComparison.OrdinalIgnoreCase) >= 0) ||
                               (c.bsr != null && c.bsr.IndexOf("woman", StringComparison.OrdinalIgnoreCase) >= 0) ||
                               c.gender == 1;
                // Female requests keep only female characters; any other gender value keeps only
                // non-female ones.
                if ((gender == RensarenGender.Female) != isWoman) continue;
                list.Add(c);
            }
            list.Sort((a, b) => a.id.CompareTo(b.id));
            return list;
        }

        public List<RensarenItemDef> GetCreateWeapons(RensarenRace race)
        {
            var list = new List<RensarenItemDef>();
            foreach (var i in Items)
            {
                if (i.country != (int)race) continue;
                if (i.TypeId3 != 6) continue; // WeaponR
                list.Add(i);
            }
            list.Sort((a, b) => a.id.CompareTo(b.id));
            return list;
        }

        public RensarenItemDef GetStarterShield(RensarenRace race)
        {
            foreach (var i in Items)
                if (i.country == (int)race && i.TypeId3 == 4) return i; // ShieldItem
            return null;
        }

        public (RensarenItemDef helm, RensarenItemDef body, RensarenItemDef gauntlet) GetStarterArmorSet(RensarenRace race, RensarenGender gender, int armorTier)
        {
            if (armorTier <= 0) return (null, null, null);
            // Maps the tier to a type id per race: race 0 gives tier 1→3, 2→2 and 3 or more→1,
            // while other races give 11, 10 and 9; for example, race 1 at tier 2 looks for TypeId3
            // 10.
            int typeId3 = (int)race == 0 ? (armorTier == 1 ? 3 : armorTier == 2 ? 2 : 1) : (armorTier == 1 ? 11 : armorTier == 2 ? 10 : 9);
            // Any gender other than Male is matched with the "_W_" tag.
            string genderTag = gender == RensarenGender.Male ? "_M_" : "_W_";
            RensarenItemDef helm = null, body = null, gaunt = null;
            foreach (var i in Items)
            {
                if (i.country != (int)race) continue;
                if (i.TypeId3 != typeId3) continue;
                if (i.code.IndexOf(genderTag, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // When several items match a slot, the last one in Items order wins; slots with no
                // match stay null.
                if (i.TypeId4 == 3) helm = i;
                else if (i.TypeId4 == 4) body = i;
                else if (i.TypeId4 == 6) gaunt = i;
            }
            return (helm, body, gaunt);
        }

        public RensarenUiControlDef FindControl(string resinfoFile, string section, string controlName)
        {
            string key = (resinfoFile + "::" + section + "::" + controlName).ToLowerInvariant();
            if (UiControls.TryGetValue(key, out var c)) return c;
            // Fallback matches the control name in any section of the same file and returns the
            // first one the dictionary enumerates.
            foreach (var kv in UiControls)
                if (kv.Key.StartsWith(resinfoFile.ToLowerInvariant() + "::") &&
                    string.Equals(kv.Value.name, controlName, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        public float GetHeightScale(int heightIndex)
        {
            if (HeightScaleTable == null || HeightScaleTable.Length == 0) return 1f;
            // Out-of-range indices clamp to the ends; for example, index 7 on the default
            // five-entry table reads index 4, giving 1.06.
            int i = Mathf.Clamp(heightIndex, 0, HeightScaleTable.Length - 1);
            float v = HeightScaleTable[i];
            // Values of 0.1 or less are treated as invalid and fall back to 1.
            return v > 0.1f ? v : 1f;
        }
    }
}
