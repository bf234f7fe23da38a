/*
 * Holds the client option values in static properties, a private record of the option-window
 * settings, label tables for the option selectors, precompiled patterns for a small markup subset,
 * and a helper that adds one sprite piece to a skinned frame. The static options have public
 * getters but private setters, so only code inside RensarenWorldWindowsUI can change them, and
 * each keeps its shown default until it does. The selector label tables are indexed by the integer
 * fields of SilkroadOptionState.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // ================================================================
        // STATIC CLIENT OPTION SETTINGS (IN MEMORY)
        // ================================================================
        public static bool OptShowDamageNumbers { get; private set; } = true;
        public static bool OptShowAllSkillEffects { get; private set; } = true;
        public static bool OptShowSelfName { get; private set; } = true;
        public static bool OptShowGuildName { get; private set; } = true;
        public static bool OptShowMonsterNames { get; private set; } = true;
        public static bool OptShowNpcNames { get; private set; } = true;
        public static bool OptShowBeginnerMark { get; private set; } = true;
        public static bool OptAutoSaveEnabled { get; private set; } = true;
        public static bool OptShowMobHpBar { get; private set; } = true;
        public static bool OptShowDropItemNames { get; private set; } = true;
        
        /// <summary>
        /// The three values line up with the three entries of OptEffectModeLabels, so a mode can be
        /// used directly as that table's index.
        /// </summary>
        public static int OptEffectMode { get; private set; } = 0; // 0: Show All, 1: Attacks Only, 2: Hide All
        /// <summary>
        /// The four levels match the four entries of OptQualityLabels, so the default of 2 selects
        /// that table's third entry.
        /// </summary>
        public static int OptEffectQuality { get; private set; } = 2; // 0: Low, 1: Medium, 2: High, 3: Max
        public static bool OptLightEffect { get; private set; } = true;
        public static bool OptWeatherEffect { get; private set; } = true;
        public static bool OptWaveCloth { get; private set; } = true;
        
        /// <summary>
        /// Both multipliers start at 1.0f, which leaves character and background sight distances
        /// unscaled until they are changed.
        /// </summary>
        public static float OptCharSightMultiplier { get; private set; } = 1.0f;
        public static float OptBgSightMultiplier { get; private set; } = 1.0f;

        public static bool OptAutoPickup { get; private set; } = false;
        public static bool OptLockHud { get; private set; } = false;
        public static bool OptDispGuide { get; private set; } = true;
        public static bool OptDispNotice { get; private set; } = true;
        public static bool OptCommSystemMsg { get; private set; } = true;
        public static bool OptDispCharShadow { get; private set; } = true;
        public static bool OptShowPartyBuffs { get; private set; } = true;
        public static bool IsRebindingKey { get; private set; } = false;

        /// <summary>
        /// Holds the option window's values as plain fields, with selector choices stored as
        /// integer indices and toggles as bools; a new instance starts from the defaults written
        /// here.
        /// </summary>
        private class SilkroadOptionState
        {
            public int resIndex;
            public int brightness = 2;
            public bool fullScreen;
            public int graphicQuality = 2;
            public int sightRange = 2;
            public int charSight = 2;
            public int bgSight = 2;
            public int shadowDetail = 2; // Medium
            public int effectQuality = 2; // High
            public int waterDetail = 2;
            public bool lightEffect = true;
            public bool bloomEffect = true;
            public bool waterReflect = true;
            public bool reflectEffect = true;
            public bool weatherEffect = true;
            public bool waveCloth = true;
            public int cameraViewMode = 0;
            /// <summary>
            /// Index 2 is the third of the five entries in OptSensLabels, which is where the 100%
            /// reading comes from.
            /// </summary>
            public int camSensIdx = 2; // 100%
            public bool vsyncOn = true;
            public int bgmStep = 5;
            public int sfxStep = 9;
            public int ambStep = 4;
            public bool bgmMute;
            public bool sfxMute;
            public bool ambMute;
            public bool dispGuide = true;
            public bool dispNotice = true;
            public bool dispDamage = true;
            public bool dispAutoHideSys = true;
            public bool dispQuickPartyBuff = true;
            public bool dispFastIntro = true;
            public bool dispMobHpBar = true;
            public bool dispCharShadow = true;
            public bool dispDropNames = true;
            public bool commPartyInvite = true;
            public bool commExchange = true;
            public bool commWhisper = true;
            public bool commSystemMsg = true;
            public bool commGuildInvite = true;
            public bool commAcademyInvite = true;
            public bool nameSelf = true;
            public bool nameMonster = true;
            public bool nameGuild = true;
            public bool nameOtherChar = true;
            public bool nameNpc = true;
            public bool nameBeginner = true;
            public bool otherAutoSave = true;
            public bool otherVoice = true;
            public bool otherAutoPickup = false;
            public bool otherLockHud = false;
            public int langId = 5;
            public int language;
            public int effectMode = 0; // all
            public bool wheelQuickSlot = false;

            /// <summary>
            /// MemberwiseClone makes a shallow copy, but every field here is an int or a bool, so
            /// the copy shares no state and changing it leaves the source untouched.
            /// </summary>
            public SilkroadOptionState Clone()
            {
                return (SilkroadOptionState)this.MemberwiseClone();
            }
        }

        /// <summary>
        /// C# zero-fills a new int array, so this holds seven zeros; readonly fixes only the
        /// reference, not the elements.
        /// </summary>
        private readonly static int[] ZeroWhiteStats = new int[7];

        // UI sub-tab side menu labels & icons
        private static readonly (string key, string icon, string label, string tip)[] MainPopupSideTabs = new[]
        {
            ("char", "interface/mainpopup/main_sysbutton_character", "Thông tin Nhân vật (C)", "Xem chỉ số nhân vật, cộng điểm Tiềm năng và trạng thái Nghề nghiệp."),
            ("inv", "interface/mainpopup/main_sysbutton_inventory", "Hành trang & Trang bị (I)", "Quản lý 3 trang Hành trang, Trang bị chiến đấu và Thời trang Avatar."),
            ("skill", "interface/mainpopup/main_sysbutton_skill", "Kỹ năng (K)", "Nâng cấp Tuyệt kỹ, học Kỹ năng và xem mô phỏng 3D."),
            ("action", "interface/mainpopup/main_sysbutton_action", "Hành động & Biểu cảm (H)", "Thực hiện các hành động cơ bản và biểu cảm nhân vật."),
            ("party", "interface/mainpopup/main_sysbutton_party", "Tổ đội (P)", "Xem thông tin Tổ đội hiện tại, thiết lập chia EXP/Vật phẩm và chiêu mộ đồng đội."),
            ("quest", "interface/mainpopup/main_sysbutton_quest", "Nhiệm vụ (Q)", "Theo dõi tiến độ nhiệm vụ đang nhận và phần thưởng."),
            ("academy", "interface/mainpopup/main_sysbutton_apprenticeship", "Học viện (L)", "Hệ thống Sư Đồ, danh dự Học viện và phần thưởng thăng cấp.")
        };

        /// <summary>
        /// Each entry pairs a width and height with its display label, listed from smallest to
        /// largest.
        /// </summary>
        private static readonly (int w, int h, string label)[] OptResolutions = new[]
        {
            (1280, 720, "1280 x 720 (HD)"),
            (1366, 768, "1366 x 768"),
            (1600, 900, "1600 x 900 (HD+)"),
            (1920, 1080, "1920 x 1080 (Full HD)"),
            (2560, 1440, "2560 x 1440 (2K)")
        };

        /// <summary>
        /// Five brightness entries give indices 0 to 4, so the default brightness of 2 selects the
        /// middle label.
        /// </summary>
        private static readonly string[] OptBrightLabels = new[] { "Rất tối", "Tối", "Bình thường", "Sáng", "Rất sáng" };
        private static readonly string[] OptQualityLabels = new[] { "Thấp", "Trung bình", "Cao", "Tối đa" };
        /// <summary>
        /// Four entries, so valid indices run from 0 to 3; the default charSight and bgSight of 2
        /// both pick the third label.
        /// </summary>
        private static readonly string[] OptSightLabels = new[] { "Rất hẹp", "Hẹp", "Rộng", "Rất rộng" };
        /// <summary>
        /// Three-level selectors use indices 0 to 2, so a default of 2 picks the last, highest
        /// entry.
        /// </summary>
        private static readonly string[] OptTriLabels = new[] { "Thấp", "Trung bình", "Cao" };
        private static readonly string[] OptNarrowLabels = new[] { "Hẹp", "Trung bình", "Rộng" };
        /// <summary>
        /// Index 0 is the off entry, so shadow levels are shifted by one against OptQualityLabels;
        /// the default shadowDetail of 2 selects the third label.
        /// </summary>
        private static readonly string[] OptShadowLabels = new[] { "Tắt", "Thấp", "Trung bình", "Cao" };
        private static readonly string[] OptEffectModeLabels = new[] { "Hiện tất cả", "Chỉ đòn đánh", "Tắt toàn bộ" };
        private static readonly string[] OptSensLabels = new[] { "50%", "75%", "100%", "130%", "160%" };
        /// <summary>
        /// Two entries, off at 0 and on at 1, so a bool toggle becomes an index by mapping false to
        /// 0 and true to 1.
        /// </summary>
        private static readonly string[] OptOnOffLabels = new[] { "Tắt", "Bật" };

        // ================================================================
        // COMPILED REGEX CONSTANTS FOR MARKUP RENDERING
        // ================================================================
        private static readonly System.Text.RegularExpressions.Regex _rxSml2Tag = new System.Text.RegularExpressions.Regex(@"</?sml2\s*>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; in any letter case, since the
        /// whitespace and the slash are both optional.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rxBrTag = new System.Text.RegularExpressions.Regex(@"<br\s*/?>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts whitespace only between the tag name and the closing bracket, so a strong tag
        /// carrying attributes does not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rxStrongOpen = new System.Text.RegularExpressions.Regex(@"<strong\s*>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex _rxStrongClose = new System.Text.RegularExpressions.Regex(@"</strong\s*>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 captures the color value, which must be non-empty and in double quotes;
        /// single-quoted or unquoted values and any extra attribute make the tag fail to match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rxFontOpen = new System.Text.RegularExpressions.Regex(@"<font\s+color\s*=\s*""([^""]+)""\s*>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex _rxFontClose = new System.Text.RegularExpressions.Regex(@"</font\s*>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches each run of digits, so in "Lv 105 (+3)" it finds "105" and then "3"; it has no
        /// IgnoreCase because digits have no case.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rxDigits = new System.Text.RegularExpressions.Regex(@"\d+", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Builds one non-interactive image piece inside frame.box, placed by the given anchors and
        /// offsets; frame is only read, never changed.
        /// </summary>
        private static void AddSkinnedFramePiece(string n, string suffix, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, bool tiled, ref NamedBox frame)
        {
            // Uses the frame's own prefixed sprite when the lookup finds it and otherwise the
            // default mframe_wnd_ sprite with the same suffix; when both lookups yield null the
            // method returns before creating anything.
            var s = UiSp(frame.prefix + suffix) ?? UiSp("interface/frame/mframe_wnd_" + suffix);
            if (s == null) return;
            // Passing false to SetParent keeps local values, so the anchors and offsets set next
            // are measured against frame.box.
            var g = new GameObject(n); g.transform.SetParent(frame.box, false);
            var r = g.AddComponent<RectTransform>(); r.anchorMin = aMin; r.anchorMax = aMax;
            r.offsetMin = oMin; r.offsetMax = oMax;
            var i = g.AddComponent<Image>(); i.sprite = s;
            // Tiled repeats the sprite across the piece's area, whereas Simple stretches one copy
            // over it; raycastTarget is off so the frame art never takes clicks meant for the
            // controls underneath.
            i.type = tiled ? Image.Type.Tiled : Image.Type.Simple; i.raycastTarget = false;
        }
    }
}
