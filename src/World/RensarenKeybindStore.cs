/*
 * Maps each hotkey action id to a key: the default from the fixed table, unless PlayerPrefs holds
 * an override stored under the prefix plus the entry's id. Ids are matched ignoring case, but
 * prefs are always read and written under the entry's own id, so "INV" and "inv" share one stored
 * key. WasPressed resolves the bound key and then polls the Input System keyboard for that key in
 * the current frame. SetKey and ResetToDefaults save PlayerPrefs at once, so the next GetKey sees
 * the change.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENSAREN.World
{
    /// <summary>
    /// Rebindable game hotkeys. Each action has a default key (the window titles show them, e.g.
    /// "Hành trang & Trang bị (I)"); a rebound key is kept in PlayerPrefs under rensaren_key_&lt;id&gt;.
    /// </summary>
    public static class RensarenKeybindStore
    {
        public sealed class Entry
        {
            public string id;
            public string descVi;
            public Key defaultKey;

            public Entry(string id, string descVi, Key defaultKey)
            {
                this.id = id;
                this.descVi = descVi;
                this.defaultKey = defaultKey;
            }
        }

        /// <summary>
        /// Find returns the first entry whose id matches ignoring case, so ids here must stay
        /// unique ignoring case.
        /// </summary>
        public static readonly Entry[] Entries =
        {
            new Entry("char", "Thông tin Nhân vật", Key.C),
            new Entry("inv", "Hành trang & Trang bị", Key.I),
            new Entry("skill", "Kỹ năng", Key.K),
            new Entry("quest", "Nhiệm vụ", Key.Q),
            new Entry("map", "Bản đồ Thế giới", Key.M),
            new Entry("action", "Hành động & Biểu cảm", Key.H),
            new Entry("party", "Tổ đội", Key.P),
            new Entry("ptm", "Ghép tổ đội", Key.E),
            new Entry("guild", "Bang hội", Key.U),
            new Entry("academy", "Học viện", Key.L),
            new Entry("stallnet", "Tìm gian hàng", Key.F),
            new Entry("job", "Nghề nghiệp", Key.J),
            new Entry("alchemy", "Giả kim thuật", Key.Y),
            new Entry("mall", "Item Mall", Key.F10),
            new Entry("pet", "Thú nuôi (COS)", Key.T),
            new Entry("target", "Chọn quái gần nhất", Key.Tab),
            new Entry("attack", "Tấn công mục tiêu gần nhất", Key.Space),
            new Entry("walk", "Đi bộ / Chạy", Key.R),
            new Entry("sit", "Ngồi / Đứng", Key.X),
            new Entry("pickup", "Nhặt đồ", Key.G),
            new Entry("nasrun", "Ác Quỷ Giáng Thế", Key.N),
            new Entry("berserk", "Cuồng Nộ", Key.B),
            new Entry("warp_mob", "Dịch chuyển tới bầy quái (thử nghiệm)", Key.F8),
            new Entry("boss40", "Dịch chuyển tới Boss cấp 40 (thử nghiệm)", Key.F9),
            new Entry("boss60", "Dịch chuyển tới Boss cấp 60 (thử nghiệm)", Key.F11),
        };

        private const string PrefPrefix = "rensaren_key_";

        private static Entry Find(string id)
        {
            // Array.Find yields null when no id matches, and the callers turn that into Key.None
            // or a silent return.
            return Array.Find(Entries, e => string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The bound key; an unknown id has no key.</summary>
        public static Key GetKey(string id)
        {
            Entry e = Find(id);
            if (e == null) return Key.None;
            // With no stored pref the default comes back, so "inv" with no override gives Key.I.
            return (Key)PlayerPrefs.GetInt(PrefPrefix + e.id, (int)e.defaultKey);
        }

        public static void SetKey(string id, Key key)
        {
            Entry e = Find(id);
            if (e == null) return;
            // Binding a key equal to the default still writes a pref; only ResetToDefaults removes
            // overrides.
            PlayerPrefs.SetInt(PrefPrefix + e.id, (int)key);
            PlayerPrefs.Save();
        }

        public static void ResetToDefaults()
        {
            // Once a pref is deleted, GetKey falls back to defaultKey; prefs for ids that are not
            // in Entries are left untouched.
            foreach (Entry e in Entries) PlayerPrefs.DeleteKey(PrefPrefix + e.id);
            PlayerPrefs.Save();
        }

        public static bool WasPressed(Keyboard kb, string id)
        {
            Key key = GetKey(id);
            // Key.None here covers both an unknown id and an action explicitly bound to None; in
            // both cases nothing ever counts as pressed.
            if (kb == null || key == Key.None) return false;
            // Scans every key control for one whose keyCode matches and returns that control's
            // press flag for this frame; the first match decides.
            foreach (var control in kb.allKeys)
            {
                if (control != null && control.keyCode == key) return control.wasPressedThisFrame;
            }
            return false;
        }

        /// <summary>Short label for a key: "I", "F10", "Tab", "1".</summary>
        public static string FormatKeyLabel(Key key)
        {
            if (key == Key.None) return "-";
            string s = key.ToString();
            // "Digit1" loses its five-letter prefix and becomes "1"; names such as "F10" or "Tab"
            // are returned unchanged.
            return s.StartsWith("Digit", StringComparison.Ordinal) ? s.Substring(5) : s;
        }
    }
}
