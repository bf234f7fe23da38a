/*
 * Keeps the chosen UI language and turns Vietnamese UI strings into the current language at
 * runtime. The language id comes from PlayerPrefs first and from silkcfg.dat second, with
 * Vietnamese as the default, and SetLanguage writes it back to both. Translation has three stages:
 * whole-phrase lookup, then a cached translation per input string, then a per-language compiled
 * substring index applied outside short rich-text tags and line by line. ApplyToHierarchy stores
 * each Text's Vietnamese source in a tag component so later passes can retranslate it.
 * RensarenAutoLocalizeWatcher runs that pass on language change, a dirty mark, input, or a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.Core
{
    /// <summary>
    /// RENSAREN viết UI bằng tiếng Việt. Ngôn ngữ thứ 6 là native của file; các ngôn ngữ còn lại
    /// dùng phrase/substring translation chạy runtime trên mọi UI sinh bằng mã.
    /// Lưu/đọc cấu hình qua SettingsDir (silkcfg.dat + SROptionSet.dat).
    /// </summary>
    public static class RensarenLocalization
    {
        /// <summary>
        /// One selectable language; in the shown table id equals its array position, and pk2Key is
        /// empty for KR, EN and VI.
        /// </summary>
        public struct LanguageInfo
        {
            public int id;
            public string code;
            public string nativeName;
            public string pk2Key;
        }

        /// <summary>Language ids; 6 and 7 have translation tables but no entry in Languages.</summary>
        public const int LangKO = 0, LangCN = 1, LangTW = 2, LangJA = 3, LangEN = 4, LangVI = 5, LangDE = 6, LangTR = 7;

        /// <summary>
        /// Every clamp in this class uses Languages.Length - 1, so SetLanguage, EnsureInitialized
        /// and CurrentLanguageInfo only ever produce ids 0 to 5.
        /// </summary>
        public static readonly LanguageInfo[] Languages = new[]
        {
            new LanguageInfo { id = 0, code = "KR", nativeName = "한국어", pk2Key = "" },                 // 한국어
            new LanguageInfo { id = 1, code = "CN", nativeName = "简体中文", pk2Key = "SR_Client_CH.pk2" }, // 简体
            new LanguageInfo { id = 2, code = "TW", nativeName = "繁體中文", pk2Key = "SR_Client_TW.pk2" }, // 繁體
            new LanguageInfo { id = 3, code = "JP", nativeName = "日本語", pk2Key = "SR_Client_J.pk2" },   // 日本
            new LanguageInfo { id = 4, code = "EN", nativeName = "English", pk2Key = "" },                 // English
            new LanguageInfo { id = 5, code = "VI", nativeName = "Tiếng Việt", pk2Key = "" }              // Tiếng Việt native
        };

        /// <summary>
        /// Set to true before the loading work runs, so EnsureInitialized does its body at most
        /// once, even if that work throws.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Holds 0 until EnsureInitialized runs; the public entry points call EnsureInitialized
        /// before they read it.
        /// </summary>
        private static int _currentLangId;

        /// <summary>
        /// Reading this property triggers lazy initialization, which is why the watcher can use it
        /// without any prior setup call.
        /// </summary>
        public static int CurrentLanguageId
        {
            get
            {
                EnsureInitialized();
                return _currentLangId;
            }
        }

        public static LanguageInfo CurrentLanguageInfo
        {
            // The clamp keeps the index valid even though the const ids 6 and 7 exist.
            get { return Languages[Mathf.Clamp(CurrentLanguageId, 0, Languages.Length - 1)]; }
        }

        /// <summary>
        /// Raised only by SetLanguage and only when the clamped id differs from the previous one,
        /// after persistence and before root canvases are re-applied.
        /// </summary>
        public static event Action<int> OnLanguageChanged;

        /// <summary>
        /// Frame number of the last request for a UI pass; the watcher sweeps when this equals
        /// Time.frameCount.
        /// </summary>
        public static int UiDirtyFrame { get; private set; }

        public static void MarkUiDirty()
        {
            // While Vietnamese is active, the text shown is already the source, so no sweep is
            // requested; this reads the field directly and does not initialize.
            if (_currentLangId != LangVI)
                UiDirtyFrame = Time.frameCount;
        }

        /// <summary>
        /// Derives the folder from the parent of persistentDataPath, for example /a/b/c gives
        /// /a/b/RENSAREN Mobile 3D Preview/setting, and creates it on each read; any exception
        /// falls back to persistentDataPath itself.
        /// </summary>
        public static string SettingsDir
        {
            get
            {
                try
                {
                    var parent = Directory.GetParent(Application.persistentDataPath);
                    string d = Path.Combine(parent != null ? Path.Combine(parent.FullName, "RENSAREN Mobile 3D Preview") : Application.persistentDataPath, "setting");
                    Directory.CreateDirectory(d);
                    return d;
                }
                catch
                {
                    return Application.persistentDataPath;
                }
            }
        }

        public static void EnsureInitialized()
        {
            // The flag makes repeated calls cheap, since every public path calls this method.
            if (_initialized) return;
            _initialized = true;

            // The UI key table: every language but Vietnamese shows the English text, Vietnamese keeps T's fallback.
            var table = Resources.Load<TextAsset>("RENSAREN/Data/ui_key_strings");
            // If the asset is missing, _dict is left untouched and T returns its fallbacks; a
            // repeated k in the table overwrites the earlier row.
            if (table != null)
                foreach (var row in JsonUtility.FromJson<UiKeyTable>(table.text).keys)
                    _dict[row.k] = new[] { row.n, row.n, row.n, row.n, row.n, "" };

            // A saved PlayerPrefs value takes priority over silkcfg.dat, and it is clamped to 0 to
            // 5.
            if (PlayerPrefs.HasKey("rensaren_opt_lang"))
            {
                _currentLangId = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_lang", LangVI), 0, Languages.Length - 1);
                return;
            }

            // Tương thích ngược: lấy ngôn ngữ từ silkcfg.dat cũ nếu còn, nếu không mặc định tiếng Việt.
            if (TryReadLanguageFromSilkCfg(out int fromFile))
                _currentLangId = Mathf.Clamp(fromFile, 0, Languages.Length - 1);
            else
                _currentLangId = LangVI;
        }

        /// <summary>
        /// Clamps first, so SetLanguage(7) ends up selecting id 5. It then resets the translation
        /// cache, stamps the dirty frame, optionally persists, raises the event, and re-translates
        /// the active root canvases right away instead of waiting for the watcher.
        /// </summary>
        public static void SetLanguage(int langId, bool persist = true)
        {
            EnsureInitialized();
            int next = Mathf.Clamp(langId, 0, Languages.Length - 1);
            bool changed = next != _currentLangId;
            _currentLangId = next;
            // Clearing here and tagging the cache with the new id keeps TranslateUiText from
            // returning strings made for the previous language.
            _trCache.Clear();
            _trCacheLang = _currentLangId;
            // This is stamped even when the id did not change, so the watchers still sweep this
            // frame.
            UiDirtyFrame = Time.frameCount;

            if (persist)
            {
                PlayerPrefs.SetInt("rensaren_opt_lang", _currentLangId);
                PlayerPrefs.Save();
                // Rewrites silkcfg.dat with the current screen size and fullscreen state and the
                // stored quality option, which defaults to 2.
                WriteSilkCfgDat(Screen.width, Screen.height, Screen.fullScreen, _currentLangId, PlayerPrefs.GetInt("rensaren_opt_qual", 2));
            }

            if (changed)
                OnLanguageChanged?.Invoke(_currentLangId);

            // Only active canvases are found, and only root canvases are walked, because nested
            // canvases are reached through their root's hierarchy.
            var roots = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] != null && roots[i].isRootCanvas)
                    ApplyToHierarchy(roots[i].transform, false);
            }
        }

        /// <summary>
        /// The array is index-aligned with ids, so a dropdown index can be passed straight to
        /// SetLanguage.
        /// </summary>
        public static string[] GetLanguageDisplayNames()
        {
            var arr = new string[Languages.Length];
            for (int i = 0; i < Languages.Length; i++) arr[i] = Languages[i].nativeName;
            return arr;
        }

        /// <summary>
        /// Layout: bytes 0 to 2 are ASCII S, R, C, byte 3 is 1, bytes 4 to 7 and 8 to 11 hold width
        /// and height in BitConverter's platform byte order, byte 12 is fullscreen, byte 13 is the
        /// language, byte 14 is quality, byte 15 is fixed, and the rest stay zero. Width 640 is
        /// stored as 800. Errors are silently ignored.
        /// </summary>
        public static void WriteSilkCfgDat(int width, int height, bool fullScreen, int langId, int graphicQuality)
        {
            try
            {
                string path = Path.Combine(SettingsDir, "silkcfg.dat");
                byte[] buf = new byte[23];
                buf[0] = (byte)'S'; buf[1] = (byte)'R'; buf[2] = (byte)'C'; buf[3] = 1;
                BitConverter.GetBytes(Mathf.Clamp(width, 800, 7680)).CopyTo(buf, 4);
                BitConverter.GetBytes(Mathf.Clamp(height, 600, 4320)).CopyTo(buf, 8);
                buf[12] = fullScreen ? (byte)1 : (byte)0;
                buf[13] = (byte)Mathf.Clamp(langId, 0, 7);
                buf[14] = (byte)Mathf.Clamp(graphicQuality, 0, 3);
                buf[15] = 0x0D;
                File.WriteAllBytes(path, buf);
            }
            catch { }
        }

        /// <summary>
        /// This is the reader for WriteSilkCfgDat's layout; on any failure it returns false and
        /// langId stays at LangVI.
        /// </summary>
        private static bool TryReadLanguageFromSilkCfg(out int langId)
        {
            langId = LangVI;
            try
            {
                string path = Path.Combine(SettingsDir, "silkcfg.dat");
                if (!File.Exists(path)) return false;
                byte[] buf = File.ReadAllBytes(path);
                // The header must match, the file must be at least 16 bytes, and byte 13 must be
                // below 6; a stored 7 is rejected, so EnsureInitialized falls back to Vietnamese.
                if (buf.Length >= 16 && buf[0] == 'S' && buf[1] == 'R' && buf[2] == 'C' && buf[13] < Languages.Length)
                {
                    langId = buf[13];
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes a little-endian uint 13, then the payload length, then the payload, so a 10-byte
        /// payload produces an 18-byte file. A null payload writes nothing, and I/O errors are
        /// swallowed.
        /// </summary>
        public static void WriteRensarenOptionSetDat(byte[] payload)
        {
            if (payload == null) return;
            try
            {
                string path = Path.Combine(SettingsDir, "SROptionSet.dat");
                using MemoryStream ms = new MemoryStream(payload.Length + 16);
                using BinaryWriter bw = new BinaryWriter(ms);
                bw.Write(13u);
                bw.Write((uint)payload.Length);
                bw.Write(payload);
                File.WriteAllBytes(path, ms.ToArray());
            }
            catch { }
        }

        /// <summary>Key UI chuẩn: trả về chữ đa ngữ cho ngôn ngữ hiện hành, fallback tiếng Việt.</summary>
        public static string T(string key, string viFallback = "")
        {
            EnsureInitialized();
            // The index is clamped to the row length, so a shorter row serves its last slot. With
            // the rows built in EnsureInitialized, ids 0 to 4 get the English text and id 5 hits
            // the empty slot and falls through.
            if (!string.IsNullOrEmpty(key) && _dict.TryGetValue(key, out var row) && row != null && row.Length > 0)
            {
                int idx = Mathf.Clamp(_currentLangId, 0, row.Length - 1);
                if (!string.IsNullOrEmpty(row[idx])) return row[idx];
            }
            return viFallback;    // fallback nguyên dạng ban đầu (thường là tiếng Việt)
        }

        /// <summary>
        /// Shape expected by JsonUtility: a JSON object with a "keys" array whose elements expose
        /// the k and n fields read in EnsureInitialized.
        /// </summary>
        [Serializable]
        private sealed class UiKeyTable
        {
            public RensarenLocKeyName[] keys;
        }

        /// <summary>
        /// by2 maps two lowercased leading characters to candidate keys sorted longest first; by1
        /// holds keys that are exactly one character. wb marks keys that need a word boundary on
        /// their letter ends.
        /// </summary>
        private sealed class CompiledLangIndex
        {
            public Dictionary<uint, (string vi, string lo, bool wb)[]> by2;
            public Dictionary<char, (string vi, string lo, bool wb)> by1;
        }
        /// <summary>
        /// UI key mapped to per-language strings indexed by language id; filled in
        /// EnsureInitialized and read by T.
        /// </summary>
        private static readonly Dictionary<string, string[]> _dict = new Dictionary<string, string[]>();
        /// <summary>
        /// Trimmed Vietnamese phrase mapped to translations indexed by language id. It is used for
        /// whole-string matches and as the first source when GetCompiledIndex builds an index.
        /// </summary>
        private static readonly Dictionary<string, string[]> _viPhraseMap = new Dictionary<string, string[]>();
        /// <summary>
        /// Keyed by the exact untrimmed input with ordinal comparison. Writers skip storing once
        /// the cache holds 16384 entries, so later strings are recomputed on each call.
        /// </summary>
        private static readonly Dictionary<string, string> _trCache = new Dictionary<string, string>(8192, StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so the first TranslateUiText call always clears and claims the cache.
        /// </summary>
        private static int _trCacheLang = -1;
        /// <summary>
        /// Shared component buffer, reused to avoid allocating on every sweep; ApplyToHierarchy
        /// clears it before and after use.
        /// </summary>
        private static readonly List<Text> _tmpTextBuf = new List<Text>(256);
        /// <summary>
        /// Eight lazily filled slots, one per const language id, each built on first use by
        /// GetCompiledIndex.
        /// </summary>
        private static CompiledLangIndex[] _compiledLangIndices;
        /// <summary>
        /// Case-insensitive substrings that HasTranslatableViText checks only after the diacritic
        /// test fails and only for strings of at least 3 characters.
        /// </summary>
        private static readonly string[] _asciiViTokens =
        {
            "/đặt", " đặt", "đặt ", " thay", "thay mật", "mật khẩu", "khẩu ", " trượt", "trượt ", " đổi", "đổi kh",
            "xác nhận", " nhắn", "nhắn ", "thư riêng", " kinh", "kinh nghiệm", "gold/kinh", " lao", "lao (",
            "lớn ", " lên", "lên 1", " bao", "bao gồm", "triệu bạc", "70 triệu", "vật phẩn", "phẩn chiến", " rằng",
            "hồng ", "chờ", "đến", "đợi", "tiến", "huyết", "thể", "mối", "phiên",
            " ăn", "hóa", "hỏa", "phép", "đỏ", " dùng", "dùng ", "tiêu hao", "hồi ", " có", "có thể", " không",
            "không ", " bán", " sử", "sử dụng", " cá", "câu cá", "nhân vật", " đã", " bị", " tiếp", " nhận",
            "hóa thần", " hoàn", "hoàn thành", "nhánh mới", "yêu cầu", " cần", "cần thêm", "thêm 50", " tung", "tung tin",
            "nghi đình", "ra vẻ", " đổi trang", "trang bị", " trong", " ngủ", " ở", "ở trong", " điểm", "điểm danh",
            "thành công", " tặng", "tặng thêm", " bút", "bút lông", " chú", "chú ý", " khi", "sẽ ", "hiện trong",
            "nhận sát", "sát thương", "khòi", "khổng lồ", "nghiệp viên", "rằng ", " tiếp", "tiếp nhận", " nhưng", "lửa ",
            "thú bay", " đám", "đám mây", " đầy", "đầy sao", "sao lá", "chọn quái", "quái bị", "bị đâm", " bằng ",
            "thương", " rìu", "rìu ", " về", "về tọa", "tọa độ", " cần", "thuần thục", " hầu", "hầu hết", "hệ của",
            "của hầu", " vài", "vài vật", "phẩn đều", "đều", "soi dĩa", "dĩa gương", "gương soi", " nặng", "nặng 90",
            "tuần suất", " hồi", " súng", "súng chỉ", "chỉ xuất", "xuất hiện", "phi cực", " khóm", "khóm sao",
            "sao ", " kỹ", "kỹ năng", " trụ", "trụ ghim", " xóm", "xóm sự", "sự kiện", "nhiêu như", "như đèn",
            "đèn lồng", "lồng vẫn", "vẫn sáng", "sáng hoặc", " tương", "tương ứng", "ứng mỗi", "mỗi khe", " nó", "nó thấy",
            "thấy cô", "cô chưa", "chưa thoát", " được", "được điều", "đổi mất", " chiêu", "chiêu hồi", "tiệp ",
            "tên minh", "minh họa", "lửa mới", "mới xuất", "xuất sân", "sân chơi", " ra", "ra ngoại", "ngoại thành", "lộ trình",
            "trình mod", "mod enigma"
        };

        // Chung
        private static readonly (string, string)[] _subRepsEN = {
            ("Chọn loại vũ khí nhân vật Á", "Select Asian character weapon type"),
            ("Chọn loại vũ khí nhân vật Âu", "Select European character weapon type"),
            ("Mũ Thương", "Spear Hat"),
            ("Mũ Đao", "Blade Hat"),
            ("Mũ Kiếm", "Sword Hat"),
            ("Mũ Cung", "Bow Hat"),
            ("Mũ Nỏ", "Crossbow Hat"),
            ("Mũ Tiêu", "Musket Hat"),
            ("Áo Thương", "Spear-Type Clothing"),
            ("Áo Đao", "Blade-Type Clothing"),
            ("Áo Kiếm", "Sword-Type Clothing"),
            ("Áo Cung", "Bow-Type Clothing"),
            ("Áo Nỏ", "Crossbow-Type Clothing"),
            ("Áo Tiêu", "Musket-Type Clothing"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "You are currently not growing at double rate, so you take damage"),
            ("Bạc độc quyền khác server", "Silver gold exclusive to other server"),
            ("túi/lần đầu thu thập", "pouch/first collection"),
            ("Phiến Vũ Khí", "Blade-Type")
        };

        // Hàn Quốc
        private static readonly (string, string)[] _subRepsKR = {
            ("Chọn loại vũ khí nhân vật Á", "아시아 캐릭터 무기 유형 선택"),
            ("Chọn loại vũ khí nhân vật Âu", "유럽 캐릭터 무기 유형 선택"),
            ("Mũ Thương", "창 투구"),
            ("Mũ Đao", "도 투구"),
            ("Mũ Kiếm", "검 투구"),
            ("Mũ Cung", "활 투구"),
            ("Mũ Nỏ", "석궁 투구"),
            ("Mũ Tiêu", "화승총 투구"),
            ("Áo Thương", "창형 의류"),
            ("Áo Đao", "도형 의류"),
            ("Áo Kiếm", "검형 의류"),
            ("Áo Cung", "활형 의류"),
            ("Áo Nỏ", "석궁형 의류"),
            ("Áo Tiêu", "화승총형 의류"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "현재 2배 성장 중이 아니므로 피해를 입습니다"),
            ("Keo bạc", "은 말뚝"),
            ("Dao săn thứ", "사냥 칼 세 번째 줄"),
            ("gói/đường dự phòng lần thu thập đầu tiên", "주머니/첫 수집 예비 줄"),
            ("Kiếm siêu bí ẩn", "초비밀 검"),
            ("Tăng phép thuần thục lv3006938", "레벨 3006938 숙련도 증가"),
            ("sự kiện hàng tuần_sửa UI xóa bỏ mức vaXóa thanh tiến độ hiển thị เลเวล ", "주간 이벤트 레벨 UI 삭제하기 진행률 표시줄 삭제하기 레벨 "),
            ("Phun lửa sao ", "불꽃 별 분출 "),
            ("Hồi trạng thái với normal method kết nối", "일반 연결 방식으로 상태 회복"),
            ("3 gói", "3개 주머니"),
            ("Giả lập phép/đánh thường dành đỏ", "붉은색 전용 마법/일반 공격 에뮬레이션"),
            ("Sửa skill level dưới 20/giảm hp", "20레벨 미만 스킬 수정/체력 감소"),
            ("Tập hợp nhiều tháng để hỗ trợ", "지원을 받기 위해 여러 달을 모으기"),
            (" xuất sân chơi ", " 경기장으로 출장 "),
            ("Lớn nhất", "가장 큰"),
            ("Kinh de 2 nhân vật mối mối ", "두 캐릭터 모두 관계를 넓히십시오 "),
            ("Kinh nghiệm nhân lên 1 50 triệu", "경험치 5천만 증가 1 "),
            ("triệu bạc", "은전 100만 냥"),
            ("Vật phẩm bao gồm 2 túi", "아이템에는 가방 2개가 포함됩니다"),
            ("de 2 nhân vật", "캐릭터 2개 모두"),
            ("Lao ", "진안 "),
            ("Phéó die phai", "주름진 선 사망"),
            ("Bói", "부적 캐릭터"),
            ("Á bình thường", "아시아 일반"),
            ("3 tháng", "3달")
        };

        // Trung Quốc đại lục
        private static readonly (string, string)[] _subRepsCN = {
            ("Chọn loại vũ khí nhân vật Á", "选择亚洲角色武器类型"),
            ("Chọn loại vũ khí nhân vật Âu", "选择欧洲角色武器类型"),
            ("Mũ Thương", "枪帽"),
            ("Mũ Đao", "刀帽"),
            ("Mũ Kiếm", "剑帽"),
            ("Mũ Cung", "弓帽"),
            ("Mũ Nỏ", "弩帽"),
            ("Mũ Tiêu", "火枪帽"),
            ("Áo Thương", "枪型衣服"),
            ("Áo Đao", "刀型衣服"),
            ("Áo Kiếm", "剑型衣服"),
            ("Áo Cung", "弓型衣服"),
            ("Áo Nỏ", "弩型衣服"),
            ("Áo Tiêu", "火枪型衣服"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "当前未发生倍增伤害"),
            ("Bạc độc quyền khác server", "独家银币其他服务器"),
            ("túi/lần đầu thu thập", "口袋/第一次"),
            ("Phiến Vũ Khí", "武器")
        };


        // Đài Loan
        private static readonly (string, string)[] _subRepsTW = {
            ("Chọn loại vũ khí nhân vật Á", "選擇亞洲角色武器類型"),
            ("Chọn loại vũ khí nhân vật Âu", "選擇歐洲角色武器類型"),
            ("Mũ Thương", "槍帽"),
            ("Mũ Đao", "刀帽"),
            ("Mũ Kiếm", "劍帽"),
            ("Mũ Cung", "弓帽"),
            ("Mũ Nỏ", "弩帽"),
            ("Mũ Tiêu", "火槍帽"),
            ("Áo Thương", "槍型衣服"),
            ("Áo Đao", "刀型衣服"),
            ("Áo Kiếm", "劍型衣服"),
            ("Áo Cung", "弓型衣服"),
            ("Áo Nỏ", "弩型衣服"),
            ("Áo Tiêu", "火槍型衣服"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "目前沒有倍增傷害"),
            ("Bạc độc quyền khác server", "獨家銀幣其他伺服器"),
            ("túi/lần đầu thu thập", "口袋/第一次"),
            ("Phiến Vũ Khí", "武器")
        };

        // Nhật Bản
        private static readonly (string, string)[] _subRepsJP = {
            ("Chọn loại vũ khí nhân vật Á", "アジアキャラクターの武器の種類を選択してください"),
            ("Chọn loại vũ khí nhân vật Âu", "ヨーロッパキャラクターの武器の種類を選択してください"),
            ("Mũ Thương", "槍の帽子"),
            ("Mũ Đao", "刀の帽子"),
            ("Mũ Kiếm", "剣の帽子"),
            ("Mũ Cung", "弓の帽子"),
            ("Mũ Nỏ", "弩の帽子"),
            ("Mũ Tiêu", "鉄砲の帽子"),
            ("Áo Thương", "槍型の服"),
            ("Áo Đao", "刀型の服"),
            ("Áo Kiếm", "剣型の服"),
            ("Áo Cung", "弓型の赤い金属服"),
            ("Áo Nỏ", "弩型の服"),
            ("Áo Tiêu", "銃型の服"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "現在2倍成長中ではないため、ダメージを受けます"),
            ("Bạc độc quyền khác server", "他のサーバーには独占的な銀貨"),
            ("túi/lần đầu thu thập", "ポケット/初回収集"),
            ("Phiến Vũ Khí", "武器")
        };

        // Đức
        private static readonly (string, string)[] _subRepsDE = {
            ("Chọn loại vũ khí nhân vật Á", "Asiatische Charakterwaffe wählen"),
            ("Chọn loại vũ khí nhân vật Âu", "Europäische Charakterwaffe wählen"),
            ("Mũ Thương", "Speer-Hut"),
            ("Mũ Đao", "Schwert-Hut"),
            ("Mũ Kiếm", "Kriegschwert-Hut"),
            ("Mũ Cung", "Bogen-Hut"),
            ("Mũ Nỏ", "Armbrust-Hut"),
            ("Mũ Tiêu", "Feuerlocke-Hut"),
            ("Áo Thương", "Kleidung (Speer)"),
            ("Áo Đao", "Kleidung (Schwert)"),
            ("Áo Kiếm", "Kleidung (Kriegschwert)"),
            ("Áo Cung", "Kleidung (Bogen)"),
            ("Áo Nỏ", "Kleidung (Armbrust)"),
            ("Áo Tiêu", "Kleidung (Feuerlocke)")
        };

        // Thổ Nhĩ Kỳ
        private static readonly (string, string)[] _subRepsTR = {
            ("Chọn loại vũ khí nhân vật Á", "Asya Karakter Silah Türü Seçin"),
            ("Chọn loại vũ khí nhân vật Âu", "Avrupa Karakter Silah Türü Seçin"),
            ("Mũ Thương", "Mızrak Şapkası"),
            ("Mũ Đao", "Kılıç Şapkası"),
            ("Mũ Kiếm", "Kater Şapkası"),
            ("Mũ Cung", "Yay Şapkası"),
            ("Mũ Nỏ", "Tatar Yayı Şapkası"),
            ("Mũ Tiêu", "Fitil Silahı Şapkası"),
            ("Áo Thương", "Mızrak Türü Kıyafetler"),
            ("Áo Đao", "Kılıç Türü Kıyafetler"),
            ("Áo Kiếm", "Kater Türü Kıyafetler"),
            ("Áo Cung", "Yay Türü Kıyafetler"),
            ("Áo Nỏ", "Tatar Yayı Türü Kıyafetler"),
            ("Áo Tiêu", "Çakmaklı Tüfek Türü Kıyafetler"),
            ("Hiện tại bạn không phát triển gấp hai lần nhận sát thương", "Şu anda 2 kat Büyüme Yoktur - Hasar Alınır."),
            ("Bạc độc quyền khác server", "Sunucular arası parlama özel gümüşü."),
            ("túi/lần đầu thu thập", "Cep/Keşif için İlk toplama."),
            ("Phiến Vũ Khí", "Silahlar")
        };

        /// <summary>
        /// Builds the substring index for one language. Phrase-map entries come first, then the
        /// language's replacement table fills gaps. Bare words and invariant names are dropped, and
        /// what remains is grouped by first character or first two characters.
        /// </summary>
        private static CompiledLangIndex GetCompiledIndex(int langId)
        {
            // Eight slots cover ids 0 to 7, so German and Turkish indexes can be built even though
            // Languages stops at 5.
            if (_compiledLangIndices == null) _compiledLangIndices = new CompiledLangIndex[8];
            int id = Mathf.Clamp(langId, 0, 7);
            if (_compiledLangIndices[id] != null) return _compiledLangIndices[id];

            // Comparison ignores case, so keys differing only in case merge. Entries whose
            // translation equals the key are skipped because replacing them would do nothing.
            var byPhrase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _viPhraseMap)
            {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null || id >= kv.Value.Length) continue;
                string translation = kv.Value[id];
                if (!string.IsNullOrEmpty(translation) && !string.Equals(kv.Key, translation, StringComparison.Ordinal))
                    byPhrase[kv.Key] = translation;
            }

            (string, string)[] subReps = id == 0 ? _subRepsKR : id == 1 ? _subRepsCN : id == 2 ? _subRepsTW : id == 3 ? _subRepsJP : id == 6 ? _subRepsDE : id == 7 ? _subRepsTR : _subRepsEN;
            // The table is chosen by the id on the line above; ids 4 and 5 both use the English
            // table. Entries are added only when the key is absent, so the phrase map wins any
            // conflict.
            for (int i = 0; i < subReps.Length; i++)
            {
                if (!string.IsNullOrEmpty(subReps[i].Item1) && !string.IsNullOrEmpty(subReps[i].Item2))
                    if (!byPhrase.ContainsKey(subReps[i].Item1)) byPhrase[subReps[i].Item1] = subReps[i].Item2;
            }

            // Keys equal to any of these words, ignoring case, never become substring keys. This
            // keeps short names from being replaced inside longer text.
            var invariantBrandOrName = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Thương", "Đao", "Kiếm", "Cung", "Nỏ", "Tiêu", "Nhân", "Á", "Âu", "Mũ", "Băng", "Lôi", "Hỏa",
                "Đóng", "Mở", "Lưu", "Thử", "Sáng", "Tối", "Phép", "Khách", "Chào", "Cười", "Giận", "Khóc", "Ngồi", "Đứng", "Chạy",
                "Đánh", "Sửa", "Xóa", "Gửi", "Xem", "Rời", "Trục", "Xếp", "Hủy", "Tên", "Chặn", "Bật", "Tắt", "Hàng", "Thư", "Đội",
                "Tộc", "Cấp", "Đá", "Ô", "Quần", "Giáp", "Thú", "Lửa", "Nước", "Đất", "Gió", "Sống", "Bạc", "Đồng", "Sắt", "Trói", "Bỏng",
                "Khác", "Nhặt", "Chiến", "Thủ", "Công", "Điểm", "Trang", "Kho", "Mua", "Bang", "Nam", "Nữ", "Vua"
            };

            var byStr2 = new Dictionary<uint, System.Collections.Generic.List<(string vi, string lo, bool wb)>>(512);
            var byChar1 = new Dictionary<char, (string vi, string lo, bool wb)>();

            foreach (var kv in byPhrase)
            {
                string vi = kv.Key;
                if (invariantBrandOrName.Contains(vi)) continue;
                // A key without spaces, colon, brackets, bullets, slash or diacritics is skipped.
                // "Lao " has a space and is kept; a plain ASCII word is dropped.
                bool isSingleWord = vi.IndexOf(' ') < 0 && vi.IndexOf(':') < 0 && vi.IndexOf('(') < 0 && vi.IndexOf('[') < 0 && vi.IndexOf('•') < 0 && vi.IndexOf('●') < 0 && vi.IndexOf('/') < 0 && !HasVietnameseDiacritics(vi);
                if (isSingleWord) continue;
                // wb is true when either end is a letter. "Lao " starts with a letter, so only its
                // left side is later checked for a neighbouring letter.
                bool wb = char.IsLetter(vi[0]) || char.IsLetter(vi[vi.Length - 1]);
                // Only the first one-character key per lowercased character is kept; later ones
                // are ignored.
                if (vi.Length == 1)
                {
                    char c0 = char.ToLowerInvariant(vi[0]);
                    if (!byChar1.ContainsKey(c0)) byChar1[c0] = (vi, kv.Value, wb);
                    continue;
                }
                // Packs the lowercased first character into the high 16 bits and the second into
                // the low 16 bits; TranslatePlainSegment builds the same value from the text at
                // each position.
                uint prefix = ((uint)char.ToLowerInvariant(vi[0]) << 16) | (uint)char.ToLowerInvariant(vi[1]);
                if (!byStr2.TryGetValue(prefix, out var bucket)) { bucket = new System.Collections.Generic.List<(string vi, string lo, bool wb)>(4); byStr2[prefix] = bucket; }
                bucket.Add((vi, kv.Value, wb));
            }

            var byStr2Arr = new Dictionary<uint, (string vi, string lo, bool wb)[]>(byStr2.Count);
            foreach (var grp in byStr2)
            {
                // Sorting longest first makes the scan pick the longest key that matches at a
                // position. List.Sort is unstable, so keys of equal length have no guaranteed
                // order.
                grp.Value.Sort((a, b) => b.vi.Length.CompareTo(a.vi.Length));
                byStr2Arr[grp.Key] = grp.Value.ToArray();
            }
            var compiled = new CompiledLangIndex { by2 = byStr2Arr, by1 = byChar1 };
            // The result is kept in its slot and reused; SetLanguage clears only _trCache, not
            // these indexes.
            _compiledLangIndices[id] = compiled;
            return compiled;
        }

        /// <summary>
        /// Returns false when key would run past the end of seg. Characters match if they are equal
        /// or equal after ToLowerInvariant.
        /// </summary>
        private static bool RegionEqualsIgnoreCase(string seg, int offset, string key)
        {
            int klen = key.Length;
            if (offset + klen > seg.Length) return false;
            for (int i = 0; i < klen; i++)
            {
                char cs = seg[offset + i];
                char ck = key[i];
                if (cs != ck && char.ToLowerInvariant(cs) != char.ToLowerInvariant(ck)) return false;
            }
            return true;
        }

        /// <summary>
        /// Characters below 192 are skipped. A character counts if it falls in 192 to 591 or 7680
        /// to 7935, so 'A' (65) does not count and 'ệ' (7879) does.
        /// </summary>
        public static bool HasVietnameseDiacritics(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch < 192) continue;
                if (ch <= 591 || (ch >= 7680 && ch <= 7935)) return true;
            }
            return false;
        }

        /// <summary>
        /// Diacritics decide first; otherwise strings shorter than 3 characters are rejected before
        /// the token scan.
        /// </summary>
        public static bool HasTranslatableViText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (HasVietnameseDiacritics(s)) return true;
            if (s.Length < 3) return false;
            for (int i = 0; i < _asciiViTokens.Length; i++)
                if (s.IndexOf(_asciiViTokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Translates one tag-free, newline-free piece. A whole-phrase hit on the trimmed text
        /// wins; otherwise a greedy left-to-right scan replaces the longest by2 key at each
        /// position, else a by1 key, else copies the character.
        /// </summary>
        private static string TranslatePlainSegment(string seg, int langIdx, CompiledLangIndex index)
        {
            if (string.IsNullOrWhiteSpace(seg)) return seg;
            string trimmed = seg.Trim();
            if (_viPhraseMap.TryGetValue(trimmed, out var pm) && pm != null && langIdx < pm.Length && !string.IsNullOrEmpty(pm[langIdx]))
            {
                // Splices the translation where the trimmed text sits, so "  Đóng " keeps its two
                // leading spaces and its trailing space.
                int pos = seg.IndexOf(trimmed, StringComparison.Ordinal);
                return seg.Substring(0, pos) + pm[langIdx] + seg.Substring(pos + trimmed.Length);
            }
            // A null index leaves the segment unchanged even if it looks Vietnamese.
            if (!HasTranslatableViText(seg) || index == null) return seg;
            int len = seg.Length;
            System.Text.StringBuilder sb = null;
            int i = 0;
            while (i < len)
            {
                bool matched = false;
                // The two-character prefix needs at least two characters left, so the last
                // character can only match through by1.
                if (i + 1 < len)
                {
                    uint prefix = ((uint)char.ToLowerInvariant(seg[i]) << 16) | (uint)char.ToLowerInvariant(seg[i + 1]);
                    if (index.by2.TryGetValue(prefix, out var bucket))
                    {
                        for (int bq = 0; bq < bucket.Length; bq++)
                        {
                            var e = bucket[bq];
                            string vi = e.vi;
                            if (i + vi.Length > len) continue;
                            if (!RegionEqualsIgnoreCase(seg, i, vi)) continue;
                            // With wb set, a key is rejected when a letter touches a letter end.
                            // In "Balao ", "lao " at position 2 has 'a' on its left and is
                            // skipped.
                            if (e.wb)
                            {
                                bool leftLetter = char.IsLetter(vi[0]) && i > 0 && char.IsLetter(seg[i - 1]);
                                int ried = i + vi.Length;
                                bool rightLetter = char.IsLetter(vi[vi.Length - 1]) && ried < len && char.IsLetter(seg[ried]);
                                if (leftLetter || rightLetter) continue;
                            }
                            // The builder is created only on the first replacement and gets the
                            // untouched prefix copied in, so a segment with no matches costs no
                            // allocation.
                            if (sb == null) { sb = new System.Text.StringBuilder(len + 24); if (i > 0) sb.Append(seg, 0, i); }
                            sb.Append(e.lo);
                            i += vi.Length;
                            matched = true;
                            break;
                        }
                    }
                }
                // Single-character keys are tried only when no longer key matched at this
                // position.
                if (!matched && index.by1.Count > 0)
                {
                    char c = char.ToLowerInvariant(seg[i]);
                    if (index.by1.TryGetValue(c, out var e1))
                    {
                        bool okWord = true;
                        if (e1.wb)
                        {
                            bool leftLetter = char.IsLetter(e1.vi[0]) && i > 0 && char.IsLetter(seg[i - 1]);
                            // For a one-character key the character is both first and last, so
                            // both neighbours are checked against e1.vi[0].
                            bool rightLetter = char.IsLetter(e1.vi[0]) && i + 1 < len && char.IsLetter(seg[i + 1]);
                            // A bounded one-character key next to another letter is left as it is.
                            if (leftLetter || rightLetter) okWord = false;
                        }
                        if (okWord)
                        {
                            if (sb == null) { sb = new System.Text.StringBuilder(len + 16); if (i > 0) sb.Append(seg, 0, i); }
                            sb.Append(e1.lo);
                            i++;
                            matched = true;
                        }
                    }
                }
                if (matched) continue;
                // Before any replacement there is no builder, so characters are not copied and the
                // original string is returned at the end.
                if (sb != null) sb.Append(seg[i]);
                i++;
            }
            return sb == null ? seg : sb.ToString();
        }

        /// <summary>
        /// Copies anything from '&lt;' to a '&gt;' that ends within 28 characters as a tag and
        /// translates the text between tags, so "&lt;b&gt;Mũ Đao&lt;/b&gt;" keeps both tags and
        /// translates only the middle.
        /// </summary>
        private static string ReplaceOutsideRichTags(string input, int langIdx, CompiledLangIndex index)
        {
            if (string.IsNullOrEmpty(input) || index == null) return input;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(input.Length + 32);
            int i = 0;
            int n = input.Length;
            while (i < n)
            {
                if (input[i] == '<')
                {
                    int gt = input.IndexOf('>', i + 1);
                    // A '<' with no close '>' in range is not treated as a tag and falls through
                    // to become the first character of a text segment.
                    if (gt > i && (gt - i) <= 28)
                    {
                        sb.Append(input, i, gt - i + 1);
                        i = gt + 1;
                        continue;
                    }
                }
                int start = i;
                while (i < n && (input[i] != '<' || i == start)) i++;
                string seg = input.Substring(start, i - start);
                // Whitespace-only runs between tags are copied as they are.
                if (string.IsNullOrWhiteSpace(seg)) { sb.Append(seg); continue; }
                // Splitting on '\n' keeps a key from matching across lines and lets whole-phrase
                // lookup see each line on its own.
                if (seg.IndexOf('\n') >= 0)
                {
                    int k = 0;
                    // A trailing newline yields a final empty piece, which TranslatePlainSegment
                    // returns unchanged before the loop breaks.
                    while (k <= seg.Length)
                    {
                        int nl = seg.IndexOf('\n', k);
                        if (nl < 0) { sb.Append(TranslatePlainSegment(seg.Substring(k), langIdx, index)); break; }
                        sb.Append(TranslatePlainSegment(seg.Substring(k, nl - k), langIdx, index));
                        sb.Append('\n');
                        k = nl + 1;
                    }
                }
                else sb.Append(TranslatePlainSegment(seg, langIdx, index));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Translates a Vietnamese string into the current language with caching: whole trimmed
        /// phrase first, then a bold-wrapped phrase, then the substring engine. Non-Vietnamese
        /// input is cached as itself.
        /// </summary>
        public static string TranslateUiText(string viText)
        {
            EnsureInitialized();
            // Vietnamese is the source language, so it returns the input and never touches the
            // cache.
            if (string.IsNullOrEmpty(viText) || _currentLangId == LangVI) return viText;
            // This catches language ids that were set without going through SetLanguage's own
            // cache reset, including the first call.
            if (_trCacheLang != _currentLangId) { _trCache.Clear(); _trCacheLang = _currentLangId; }
            if (_trCache.TryGetValue(viText, out string cached)) return cached;

            string trimmed = viText.Trim();
            // A whole-phrase hit returns the bare translation, so surrounding whitespace in viText
            // is not kept here.
            if (_viPhraseMap.TryGetValue(trimmed, out var pmWhole) && pmWhole != null && _currentLangId < pmWhole.Length && !string.IsNullOrEmpty(pmWhole[_currentLangId]))
            {
                string res = pmWhole[_currentLangId];
                if (_trCache.Count < 16384) _trCache[viText] = res;
                return res;
            }
            // Text judged non-Vietnamese is cached as itself so later lookups skip the checks.
            if (!HasTranslatableViText(viText))
            {
                if (_trCache.Count < 16384) _trCache[viText] = viText;
                return viText;
            }
            // Length above 7 guarantees something sits between the tags; "<b>Đóng</b>" gives the
            // inner phrase "Đóng", which is re-wrapped in bold after lookup.
            if (trimmed.StartsWith("<b>", StringComparison.OrdinalIgnoreCase) && trimmed.EndsWith("</b>", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 7)
            {
                string inner = trimmed.Substring(3, trimmed.Length - 7).Trim();
                if (_viPhraseMap.TryGetValue(inner, out var pmIn) && pmIn != null && _currentLangId < pmIn.Length && !string.IsNullOrEmpty(pmIn[_currentLangId]))
                {
                    string res = "<b>" + pmIn[_currentLangId] + "</b>";
                    if (_trCache.Count < 16384) _trCache[viText] = res;
                    return res;
                }
            }

            // Builds the index on first use for this language, then runs the tag-aware substring
            // pass.
            var compiled = GetCompiledIndex(_currentLangId);
            string outStr = ReplaceOutsideRichTags(viText, _currentLangId, compiled);
            if (_trCache.Count < 16384) _trCache[viText] = outStr;
            return outStr;
        }

        /// <summary>
        /// Re-translates every Text under root from the Vietnamese source stored in its
        /// RensarenLocalizedTextTag. It also picks up text changed by game code since the last pass as
        /// the new source.
        /// </summary>
        public static void ApplyToHierarchy(Transform root, bool includeInactive = true)
        {
            // Null roots are ignored. The pass is driven by SetLanguage for root canvases and by
            // the watcher for its own subtree.
            if (root == null) return;
            EnsureInitialized();

            _tmpTextBuf.Clear();
            // The results include Text on root itself; inactive objects are included only when
            // asked.
            root.GetComponentsInChildren(includeInactive, _tmpTextBuf);
            for (int i = 0; i < _tmpTextBuf.Count; i++)
            {
                var textComp = _tmpTextBuf[i];
                if (textComp == null) continue;
                string current = textComp.text;
                if (string.IsNullOrEmpty(current)) continue;

                RensarenLocalizedTextTag tag = textComp.GetComponent<RensarenLocalizedTextTag>();
                // A Text already showing the output of a pass in this language is skipped, which
                // keeps repeated sweeps cheap.
                if (tag != null && tag.lastLangId == _currentLangId && string.Equals(current, tag.lastApplied, StringComparison.Ordinal))
                    continue;

                // A skip tag on the Text or on any ancestor, active or not, excludes it.
                if (textComp.GetComponentInParent<RensarenSkipLocalizationTag>(true) != null) continue;
                var ifBuffer = textComp.GetComponentInParent<InputField>(true);
                // The InputField's own text component holds user input and is left alone; its
                // other Text children, such as a placeholder, are still processed.
                if (ifBuffer != null && ifBuffer.textComponent == textComp) continue;
                if (tag == null)
                {
                    // In a non-Vietnamese language, a Text is tagged only when it looks Vietnamese
                    // or is a known phrase and its translation actually differs. In Vietnamese,
                    // every untagged non-empty Text gets a tag.
                    if (_currentLangId != LangVI && (!(HasTranslatableViText(current) || _viPhraseMap.ContainsKey(current.Trim())) || TranslateUiText(current) == current)) continue;
                    tag = textComp.gameObject.AddComponent<RensarenLocalizedTextTag>();
                    tag.originalVi = current;
                }
                else
                {
                    // Adopts a new source when the shown text matches neither the last output nor
                    // the stored source. For example, if the last output was "Close" for source
                    // "Đóng" and game code sets "Mở", then "Mở" becomes the source.
                    if (_currentLangId == LangVI && current != tag.originalVi && tag.lastApplied != current)
                        tag.originalVi = current;
                    else if (tag.lastApplied != null && current != tag.lastApplied && current != tag.originalVi)
                        tag.originalVi = current;
                }
                string translated = TranslateUiText(tag.originalVi);
                // Assigns only when the value differs, so Texts that already show the result are
                // not written again.
                if (textComp.text != translated) textComp.text = translated;
                // Recording the output and language lets the early skip recognize this Text on the
                // next pass.
                tag.lastApplied = translated;
                tag.lastLangId = _currentLangId;
            }
            _tmpTextBuf.Clear();
        }


    }

    /// <summary>
    /// Per-Text state for ApplyToHierarchy: the Vietnamese source, the last written output, and its
    /// language. The initial -1 never equals a real id, so a fresh tag is always processed.
    /// </summary>
    public class RensarenLocalizedTextTag : MonoBehaviour
    {
        public string originalVi;
        public string lastApplied;
        public int lastLangId = -1;
    }

    /// <summary>
    /// Marker only: any Text under an object carrying it is excluded from ApplyToHierarchy.
    /// </summary>
    public class RensarenSkipLocalizationTag : MonoBehaviour
    {
    }

    /// <summary>
    /// The high execution order makes LateUpdate run after ordinary scripts, so text they set and
    /// dirty marks made this frame are seen in the same frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class RensarenAutoLocalizeWatcher : MonoBehaviour
    {
        /// <summary>
        /// Translates this subtree as soon as it becomes active, unless Vietnamese is current, and
        /// records the language so the next LateUpdate does not count it as a change.
        /// </summary>
        private void OnEnable()
        {
            int cur = RensarenLocalization.CurrentLanguageId;
            _lastLang = cur;
            if (cur != RensarenLocalization.LangVI) RensarenLocalization.ApplyToHierarchy(transform, includeInactive: false);
        }

        private int _lastLang = -1;
        /// <summary>
        /// Unscaled time before which no periodic sweep runs when there is no other trigger.
        /// </summary>
        private float _nextSweepAt;

        private void LateUpdate()
        {
            int cur = RensarenLocalization.CurrentLanguageId;
            // Stays idle only while Vietnamese was and still is active; switching back to
            // Vietnamese still triggers one pass to restore source text.
            if (cur == RensarenLocalization.LangVI && _lastLang == RensarenLocalization.LangVI) return;
            bool langChanged = cur != _lastLang;
            bool markedDirty = RensarenLocalization.UiDirtyFrame == Time.frameCount;
            bool interacted = false;
            // Input System devices are polled only when neither a language change nor a dirty mark
            // already forces a sweep.
            if (!langChanged && !markedDirty)
            {
                var p = UnityEngine.InputSystem.Pointer.current;
                if (p != null && (p.press.wasPressedThisFrame || p.press.wasReleasedThisFrame)) interacted = true;
                if (!interacted)
                {
                    var m = UnityEngine.InputSystem.Mouse.current;
                    if (m != null && (m.leftButton.wasPressedThisFrame || m.leftButton.wasReleasedThisFrame || m.rightButton.wasPressedThisFrame || m.rightButton.wasReleasedThisFrame)) interacted = true;
                }
                if (!interacted)
                {
                    var k = UnityEngine.InputSystem.Keyboard.current;
                    if (k != null && k.anyKey.wasPressedThisFrame) interacted = true;
                }
            }
            // Without a trigger, sweeps are throttled to one per 0.18 s of unscaled time, so they
            // continue while timeScale is 0.
            if (!langChanged && !markedDirty && !interacted && Time.unscaledTime < _nextSweepAt) return;
            _lastLang = cur;
            // Every sweep, triggered or not, restarts the 0.18 s window.
            _nextSweepAt = Time.unscaledTime + 0.18f;
            RensarenLocalization.ApplyToHierarchy(transform, includeInactive: false);
        }
    }
}
