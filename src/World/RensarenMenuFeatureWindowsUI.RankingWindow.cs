/*
 * Rebuilds the ranking window's content under _rankContent: a strip of category tabs, a framed
 * panel with a sub-tab bar or a legend line, a table showing ten rows per page, a summary bar for
 * the player and paging buttons. Tab, sub-tab, page and donation totals live in fields shared with
 * the rest of the partial class. The tab, sub-tab, donate and paging handlers each change one of
 * them and call RefreshRanking again, so the view follows that state. Each category fills a list
 * from fixed in-code entries plus one row computed from the current character. It then sorts the
 * list by a numeric key in descending order and numbers the ranks. The page slice, the player's
 * summary and the paging controls are all drawn from that sorted list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine.InputSystem;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Reads _rankTab, _rankJobSub, _rankTopSub and _rankPage as they stand; a _rankTab value
        /// other than 0 to 3 goes to the last category branch, which draws the top and arena lists.
        /// </summary>
        private void RefreshRanking()
        {
            // Without a content root nothing is built, and the method returns before Clear is
            // called.
            if (_rankContent == null) return;
            // Clear is called on the root first and every element below is then created anew, so
            // each call is a full rebuild rather than an update of existing objects.
            Clear(_rankContent);

            // Lấy dữ liệu người chơi hiện tại
            RensarenPlayerStats stats = _hud?.World?.Stats;
            // stats is reached through null-conditional steps from _hud, so a missing HUD, world
            // or stats object also yields null here.
            RensarenSavedCharacter ch = stats?.CharData;
            // This return guards every later direct _hud call as well, because ch can only be
            // non-null when _hud was present.
            if (ch == null) return;

            // Backgrounds PK2 tiêu chuẩn
            Sprite bgTile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            // chinaRT and europeRT are the per-row race markers: race 1 picks europeRT and any
            // other value picks chinaRT.
            Sprite chinaRT = UiSp("interface/ifcommon/com_kindred_china16.png");
            Sprite europeRT = UiSp("interface/ifcommon/com_kindred_europe16.png");
            Sprite wantedRT = UiSp("interface/ifcommon/com_job_wanted_rank.png");
            // jobIcons is indexed by the job sub-tab (0, 1, 2), both for the sub-tab button icons
            // and for the badges of rows ranked below 5 on the job tab.
            string[] jobIcons = new string[] {
                "interface/ifcommon/com_job_merchant.png",
                "interface/ifcommon/com_job_hunter.png",
                "interface/ifcommon/com_job_thief.png"
            };

            // 1. Dải Tab Ngang phân loại danh hiệu
            string[] tabLabels = new string[] {
                "Danh Dự",
                "Nghề Nghiệp",
                "Cống Hiến",
                "Công Thành",
                "Cao Thủ / Đấu Trường"
            };
            // tw holds one width per label in the same order; with a 3px gap starting from tx 6,
            // the tabs sit at x 6, 113, 230, 341 and 458, and the last one ends at 648.
            float[] tw = new float[] { 104f, 114f, 108f, 114f, 190f };
            float tx = 6f;
            for (int i = 0; i < tabLabels.Length; i++)
            {
                // The index is copied because a C# for loop shares one variable across iterations;
                // capturing i directly would make every handler see the final value 5.
                int capTi = i;
                // The tab whose index equals _rankTab gets the on sprite; clicking any tab stores
                // its index, resets the page and rebuilds the view.
                MakeTabBtn(_rankContent, $"RankTab_{i}", new Vector2(tx, -2f), new Vector2(tw[i], 24f), tabLabels[i], _rankTab == i, () =>
                {
                    _rankTab = capTi;
                    // Resetting to page 0 keeps the new category from opening on a page number
                    // carried over from the previous list.
                    _rankPage = 0;
                    RefreshRanking();
                }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
                tx += tw[i] + 3f;
            }

            // 2. Main Frame Box màu trầm sạch sẽ
            RectTransform mainFrame = _hud.MakeBox(_rankContent, "RankMainPanel", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(4f, -28f), new Vector2(642f, 446f), Color.white);
            Image mfBg = mainFrame.GetComponent<Image>();
            if (bgTile != null)
            {
                mfBg.sprite = bgTile;
                // Tiled repeats the sprite across the frame instead of stretching it, and a white
                // colour leaves the sprite's own colours unchanged.
                mfBg.type = Image.Type.Tiled;
                mfBg.color = Color.white;
            }
            else
            {
                // Without the tile sprite, the frame falls back to a near-black, almost opaque
                // fill.
                mfBg.color = new Color(0.08f, 0.085f, 0.10f, 0.98f);
            }
            AddInnerFrame(mainFrame, "interface/inventory/int_window_");

            // 3. Thanh mini dải thanh sub-tabs cho Nghề Nghiệp & Cống Hiến
            float panelY = -10f;
            // panelY is the table's vertical offset inside the frame. Tabs 1, 2 and 4 draw a
            // sub-bar and move it to -38, and tabs 0 and 3 draw a legend and move it to -36. It
            // stays -10 only for a tab value that none of these branches matches.
            if (_rankTab == 1 || _rankTab == 2)
            {
                string[] subJobLabels = new string[] { "Thương Nhân", "Bảo Tiêu", "Đạo Tặc" };
                for (int i = 0; i < 3; i++)
                {
                    // capJi copies i for the same closure reason as capTi.
                    int capJi = i;
                    bool act = _rankJobSub == i;
                    // Sub-buttons are 156px wide on a 162px stride, which places them at x 12, 174
                    // and 336. The label is prefixed with spaces to leave room for the job icon
                    // drawn over its left edge. The active sub-tab is tinted warm yellow and the
                    // others grey.
                    UnityEngine.UI.Button sb = MakePk2Btn(mainFrame, $"RankJobSub_{i}", new Vector2(12f + i * 162f, -8f), new Vector2(156f, 24f), "    " + subJobLabels[i], () =>
                    {
                        _rankJobSub = capJi;
                        _rankPage = 0;
                        RefreshRanking();
                    }, act ? new Color(1f, 0.9f, 0.56f, 1f) : new Color(0.76f, 0.78f, 0.82f, 1f));
                    Sprite ji = UiSp(jobIcons[i]);
                    // The icon is skipped if its sprite is missing or the button came back null.
                    // It is parented to the button at its left middle with a centred pivot, so the
                    // 18px icon spans x 3 to 21.
                    if (ji != null && sb != null)
                    {
                        RectTransform iconRt = _hud.MakeBox(sb.transform, "JIcon", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(18f, 18f), Color.white);
                        iconRt.pivot = new Vector2(0.5f, 0.5f);
                        Image iImg = iconRt.GetComponent<Image>();
                        iImg.sprite = ji;
                        iImg.preserveAspect = true;
                        // Raycasts are turned off so that clicks on the icon fall through to the
                        // button underneath.
                        iImg.raycastTarget = false;
                    }
                }

                // Only the donation tab adds this button, to the right of the three sub-tabs at x
                // 506.
                if (_rankTab == 2)
                {
                    // The handler closes over ch, so it changes the same character object that was
                    // read when this view was built.
                    MakePk2Btn(mainFrame, "BtnDonateRank", new Vector2(506f, -8f), new Vector2(124f, 24f), "Cống hiến 100K", () =>
                    {
                        // The gold check comes before any change; with less than 100,000 gold,
                        // only an error toast is shown and nothing is changed or saved.
                        if (ch.gold < 100000)
                        {
                            _hud.ShowToast("Không đủ 100,000 Vàng để cống hiến hiệp hội nghề!", true);
                            return;
                        }
                        // For example, 350,000 gold and 20 honor become 250,000 gold and 25 honor,
                        // and the selected association's donated total grows by 100,000.
                        ch.gold -= 100000;
                        // _rankPlayerDonations is indexed by the job sub-tab 0 to 2 and supplies
                        // the player's row in the donation table.
                        _rankPlayerDonations[_rankJobSub] += 100000;
                        ch.honorPoints += 5;
                        RensarenSaveProfileStore.Save();
                        RensarenAudioManager.Instance?.PlayUiClick();
                        // This mapping from sub-tab to association name is the same as gTag in the
                        // donation branch, so the toast and the table name the same group.
                        string guildTag = _rankJobSub == 0 ? "Thương Hội" : (_rankJobSub == 1 ? "Hiệp Hội Bảo Tiêu" : "Hội Đạo Tặc");
                        _hud.ShowToast($"Đã cống hiến 100,000 Vàng cho {guildTag} (+5 Điểm Danh Dự)!", true);
                        // The owner's open windows are refreshed first, then this view is rebuilt
                        // so the player row and summary bar show the new total.
                        _owner.RefreshOpenWindows();
                        RefreshRanking();
                    }, new Color(1f, 0.86f, 0.42f, 1f));
                }
                panelY = -38f;
            }
            else if (_rankTab == 4)
            {
                // Sub-tab 0 ranks by level and experience, 1 by boss points and 2 by arena points;
                // see the last category branch below.
                string[] topSubLabels = new string[] { "Cao thủ Cấp độ", "Săn Boss Độc Nhất", "Đấu trường GNGWC" };
                for (int i = 0; i < 3; i++)
                {
                    int capSi = i;
                    bool act = _rankTopSub == i;
                    // These buttons are 158px wide on a 164px stride, at x 12, 176 and 340;
                    // clicking one stores _rankTopSub, resets the page and rebuilds the view.
                    MakePk2Btn(mainFrame, $"RankTopSub_{i}", new Vector2(12f + i * 164f, -8f), new Vector2(158f, 24f), topSubLabels[i], () =>
                    {
                        _rankTopSub = capSi;
                        _rankPage = 0;
                        RefreshRanking();
                    }, act ? new Color(1f, 0.9f, 0.56f, 1f) : new Color(0.76f, 0.78f, 0.82f, 1f));
                }
                panelY = -38f;
            }
            else if (_rankTab == 0)
            {
                // Tabs 0 and 3 show a single legend line instead of sub-buttons; rich text is
                // enabled so the colour and bold tags render.
                Text legendTxt = _hud.MakeText(mainFrame, "HonorLegend", new Vector2(12f, -8f), new Vector2(618f, 22f), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1f), true);
                legendTxt.supportRichText = true;
                legendTxt.text = "<b>Cấp Danh Dự PK2:</b> <color=#ffd859>Vua (1~5)</color> • <color=#ffb84d>Vàng (6~15)</color> • <color=#d8e4f0>Bạc (16~30)</color> • <color=#e09866>Đồng (31~40)</color> • <color=#b0a898>Sắt (41~50)</color>";
                panelY = -36f;
            }
            else if (_rankTab == 3)
            {
                Text legendTxt = _hud.MakeText(mainFrame, "FortLegend", new Vector2(12f, -8f), new Vector2(618f, 22f), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.88f, 0.7f, 1f), true);
                legendTxt.supportRichText = true;
                // The numbers in the legend are display text only; the tiers in the table come
                // from GetFortressBattleRankInfo.
                legendTxt.text = "<b>6 Quân Hàm Công Thành (siegefortressbattlerank.txt):</b> 45 • 75 • 135 • 210 • 300 • <color=#ffd859>450+ Hạ gục</color>";
                panelY = -36f;
            }

            // 5. Khởi tạo mảng số liệu đa chế độ
            List<RankRowData> rows = new List<RankRowData>();
            // Blank values fall back to fixed labels; pName and gName feed the player row on the
            // honor, fort, top and arena lists.
            string pName = string.IsNullOrWhiteSpace(ch.characterName) ? "Lữ Khách" : ch.characterName;
            string gName = string.IsNullOrWhiteSpace(ch.guildName) ? "Chưa có Bang" : ch.guildName;
            // jName is used on the job and donation tabs: the job alias when it is set, otherwise
            // the resolved character name.
            string jName = !string.IsNullOrWhiteSpace(ch.jobAlias) ? ch.jobAlias : pName;

            // hdr2 to hdr6 caption the five table columns: rank, name, column three, column four
            // and the right-aligned score column.
            string hdr2 = "Hạng";
            string hdr3 = "Nhân vật";
            string hdr4 = "Cấp";
            string hdr5 = "Thông tin";
            string hdr6 = "Điểm";

            if (_rankTab == 0)
            {
                hdr2 = "Hạng"; hdr3 = "Người hướng dẫn"; hdr4 = "Cấp"; hdr5 = "Tốt nghiệp / Bang"; hdr6 = "Điểm Danh Dự";
                // Each entry holds name, race (0 or 1), level, pupil count, guild and honor score;
                // the score is both the shown value and the sort key.
                var honorRows = new[]
                {
                    ("BạchLongVương", 0, 100, 48, "ThiênLongBang", 4280),
                    ("HuyếtKiếmTôn", 0, 99, 41, "HuyếtLongHội", 3860),
                    ("AureliusRex", 1, 98, 36, "ImperiumEU", 3410),
                    ("NgọcNữPhiYến", 0, 96, 32, "PhượngHoàngCốc", 2950),
                    ("ValkyrieRose", 1, 95, 28, "TemplarOrder", 2640),
                    ("HắcPhongĐao", 0, 93, 24, "LụcLâmQuán", 2210),
                    ("CửuVĩHồTiên", 0, 91, 20, "ThiênLongBang", 1890),
                    ("CaesarMagnus", 1, 90, 17, "ImperiumEU", 1540),
                    ("LôiThầnChiến", 0, 88, 14, "HuyếtLongHội", 1260),
                    ("Seraphina", 1, 86, 11, "TemplarOrder", 980),
                    ("TiêuDaoTử", 0, 84, 8, "PhongVânHội", 720),
                    ("DạƯngSátThủ", 1, 82, 6, "ShadowGuild", 510),
                    ("ThiênSơnKhách", 0, 80, 4, "TrườngAnHội", 340),
                    ("LạcDươngKiếm", 0, 76, 3, "HòaĐiềnBang", 180),
                    ("HồngNươngTử", 0, 72, 1, "ĐônHoàngQuán", 95),
                };
                foreach (var r in honorRows)
                {
                    rows.Add(new RankRowData
                    {
                        name = r.Item1,
                        race = r.Item2,
                        level = r.Item3,
                        col3 = r.Item3.ToString(),
                        col4 = string.Format("{0} đệ tử • {1}", r.Item4, r.Item5),
                        col5 = string.Format("{0:N0} điểm", r.Item6),
                        sortKey = r.Item6
                    });
                }
                // The player's pupil count is honorPoints / 60 with integer division, floored at
                // 0; for example, 250 honor gives 4 and a negative total gives 0.
                int hStudents = Mathf.Max(0, ch.honorPoints / 60);
                rows.Add(new RankRowData
                {
                    name = pName,
                    race = ch.race,
                    level = ch.level,
                    col3 = ch.level.ToString(),
                    col4 = string.Format("{0} đệ tử • {1}", hStudents, gName),
                    col5 = string.Format("{0:N0} điểm", ch.honorPoints),
                    sortKey = ch.honorPoints,
                    isPlayer = true
                });
                // The sort is descending by sortKey; List.Sort is not stable, so the player and an
                // entry with an equal score can come out in either order.
                rows.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));
                for (int i = 0; i < rows.Count; i++)
                {
                    // Each row is read, changed and stored back; for a value type the indexer
                    // returns a copy, so without the write-back the new rank would be lost.
                    RankRowData r = rows[i];
                    r.rank = i + 1;
                    // On the honor tab the badge depends only on rank, through GetHonorGradeBadge;
                    // with 15 fixed entries plus the player, ranks run from 1 to 16.
                    r.badgeSprite = GetHonorGradeBadge(r.rank);
                    rows[i] = r;
                }
            }
            else if (_rankTab == 1)
            {
                // The sub-tab maps to a different job code: 0 gives 1, 1 gives 3 and 2 gives 2.
                // The same code is used for every row, so all titles come from the selected job.
                int playerJobCode = (_rankJobSub == 0) ? 1 : (_rankJobSub == 1 ? 3 : 2);
                hdr2 = "Hạng"; hdr3 = "Biệt danh Nghề"; hdr4 = "Cấp Nghề"; hdr5 = "Danh hiệu Nghề"; hdr6 = "Kinh nghiệm";

                // One of three fixed lists is chosen by _rankJobSub; each entry is name, race, job
                // level and job experience, and the experience doubles as the sort key.
                var fallbackRows = (_rankJobSub == 0) ? new[]
                {
                    ("VạnKimThương", 0, 7, 18450000L),
                    ("TơLụaĐếVương", 0, 7, 15200000L),
                    ("MarcoPoloEU", 1, 7, 12800000L),
                    ("TrườngAnPhúHộ", 0, 6, 9450000L),
                    ("HòaĐiềnNgọcGia", 0, 6, 7820000L),
                    ("VeniceMerchant", 1, 5, 5600000L),
                    ("LạcĐàVàng", 0, 5, 4120000L),
                    ("ĐônHoàngThương", 0, 4, 2850000L),
                    ("SamarkandSilk", 1, 4, 1920000L),
                    ("PhúQuýĐoàn", 0, 3, 1180000L),
                    ("ThươngHảiKý", 0, 2, 540000L),
                    ("KimNgânKhách", 0, 1, 145000L)
                } : (_rankJobSub == 1) ? new[]
                {
                    ("ThiếtHuyếtTiêu", 0, 7, 17900000L),
                    ("ThiênƯngHộGiá", 0, 7, 14650000L),
                    ("PaladinLeon", 1, 7, 12100000L),
                    ("ĐịnhHảiThầnThương", 0, 6, 8950000L),
                    ("BắcĐẩuBảoTiêu", 0, 6, 7340000L),
                    ("CrusaderRex", 1, 5, 5120000L),
                    ("HắcHổHộTống", 0, 5, 3840000L),
                    ("PhongLôiTiêuCục", 0, 4, 2410000L),
                    ("GalahadEU", 1, 4, 1650000L),
                    ("TâyVựcHộVệ", 0, 3, 980000L),
                    ("KimGiápVệ", 0, 2, 420000L),
                    ("ThanhPhongTiêu", 0, 1, 95000L)
                } : new[]
                {
                    ("HuyếtSátTặcVương", 0, 7, 19100000L),
                    ("LụcLâmĐếQuân", 0, 7, 15800000L),
                    ("NightReaper", 1, 7, 13200000L),
                    ("ĐộcNhãnHắcĐạo", 0, 6, 9800000L),
                    ("SaMạcMaẢnh", 0, 6, 7900000L),
                    ("PhantomBlade", 1, 5, 5950000L),
                    ("BóngĐêmSơnTặc", 0, 5, 4200000L),
                    ("ThiếtCướcĐạoTặc", 0, 4, 2750000L),
                    ("CorsairVex", 1, 4, 1840000L),
                    ("HắcPhongTặc", 0, 3, 1050000L),
                    ("TửLinhĐao", 0, 2, 480000L),
                    ("ẢoẢnhCướp", 0, 1, 110000L)
                };
                // Fixed rows get their title from GetJobTitleVi with the shared job code and the
                // row's own level, just like the player row.
                foreach (var f in fallbackRows)
                {
                    rows.Add(new RankRowData
                    {
                        name = f.Item1,
                        race = f.Item2,
                        level = f.Item3,
                        col3 = string.Format("Cấp {0}", f.Item3),
                        col4 = RensarenJobTradeSystem.GetJobTitleVi(playerJobCode, f.Item3, 0),
                        col5 = string.Format("{0:N0} EXP", f.Item4),
                        sortKey = f.Item4
                    });
                }
                // The player's job level and experience come from the trader, hunter or thief
                // fields matching the sub-tab, in the same 0, 1, 2 order as the sub-tab labels.
                int myLvl = (_rankJobSub == 0) ? ch.traderLevel : (_rankJobSub == 1 ? ch.hunterLevel : ch.thiefLevel);
                long myExp = (_rankJobSub == 0) ? ch.traderExp : (_rankJobSub == 1 ? ch.hunterExp : ch.thiefExp);
                rows.Add(new RankRowData
                {
                    name = jName,
                    race = ch.race,
                    level = myLvl,
                    col3 = string.Format("Cấp {0}", myLvl),
                    col4 = RensarenJobTradeSystem.GetJobTitleVi(playerJobCode, myLvl, 0),
                    col5 = string.Format("{0:N0} EXP", myExp),
                    sortKey = myExp,
                    isPlayer = true
                });

                rows.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));
                for (int i = 0; i < rows.Count; i++)
                {
                    RankRowData r = rows[i];
                    r.rank = i + 1;
                    // Ranks 1 to 5 use the honor-level sprite numbered by rank, so rank 3 gives
                    // com_honor_level_3.png. Lower ranks show the current job's icon, and the
                    // clamp keeps the index within jobIcons.
                    r.badgeSprite = r.rank <= 5 ? string.Format("interface/ifcommon/com_honor_level_{0}.png", r.rank) : jobIcons[Mathf.Clamp(_rankJobSub, 0, 2)];
                    rows[i] = r;
                }
            }
            else if (_rankTab == 2)
            {
                hdr2 = "Hạng"; hdr3 = "Biệt danh Nghề"; hdr4 = "Cấp Nghề"; hdr5 = "Hiệp Hội"; hdr6 = "Vàng Cống Hiến";
                // gTag fills column four of every row, so the whole table is labelled with the
                // association chosen by the sub-tab.
                string gTag = _rankJobSub == 0 ? "Thương Hội" : (_rankJobSub == 1 ? "Hiệp Hội Bảo Tiêu" : "Hội Đạo Tặc");

                // The donor list is the same for all three sub-tabs; only the association label
                // and the player's own amount change.
                var donorRows = new[]
                {
                    ("VạnKimThương", 0, 7, 128500000L),
                    ("AureliusRex", 1, 7, 94200000L),
                    ("TơLụaĐếVương", 0, 7, 76800000L),
                    ("ThiếtHuyếtTiêu", 0, 6, 58400000L),
                    ("HuyếtSátTặcVương", 0, 6, 44900000L),
                    ("MarcoPoloEU", 1, 6, 32500000L),
                    ("TrườngAnPhúHộ", 0, 5, 21800000L),
                    ("PaladinLeon", 1, 5, 14600000L),
                    ("HòaĐiềnNgọcGia", 0, 4, 8900000L),
                    ("VeniceMerchant", 1, 4, 4200000L),
                    ("PhongLôiTiêuCục", 0, 3, 1850000L),
                    ("KimNgânKhách", 0, 2, 450000L)
                };
                foreach (var d in donorRows)
                {
                    rows.Add(new RankRowData
                    {
                        name = d.Item1,
                        race = d.Item2,
                        level = d.Item3,
                        col3 = string.Format("Cấp {0}", d.Item3),
                        col4 = gTag,
                        col5 = string.Format("{0:N0} Vàng", d.Item4),
                        sortKey = d.Item4
                    });
                }
                int myLvl2 = (_rankJobSub == 0) ? ch.traderLevel : (_rankJobSub == 1 ? ch.hunterLevel : ch.thiefLevel);
                // Each press of the donate button adds 100,000 here. Three donations to the
                // selected association show 300,000 and move the player above every fixed entry
                // below that amount.
                long myDonated = _rankPlayerDonations[_rankJobSub];
                rows.Add(new RankRowData
                {
                    name = jName,
                    race = ch.race,
                    level = myLvl2,
                    col3 = string.Format("Cấp {0}", myLvl2),
                    col4 = gTag,
                    col5 = string.Format("{0:N0} Vàng", myDonated),
                    sortKey = myDonated,
                    isPlayer = true
                });

                rows.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));
                for (int i = 0; i < rows.Count; i++)
                {
                    RankRowData r = rows[i];
                    r.rank = i + 1;
                    // Rows ranked below 5 get a fixed NPC icon instead of an honor-level sprite.
                    r.badgeSprite = r.rank <= 5 ? string.Format("interface/ifcommon/com_honor_level_{0}.png", r.rank) : "icon/npc/fortress_manager.png";
                    rows[i] = r;
                }
            }
            else if (_rankTab == 3)
            {
                hdr2 = "Hạng";
                hdr3 = "Chiến Tướng";
                hdr4 = "Bang Hội";
                hdr5 = "Quân Hàm Công Thành";
                hdr6 = "Hạ Gục";

                // Each entry is name, race, guild text and kill count; no level is set, so these
                // rows keep the default level.
                var fortRows = new[]
                {
                    ("BạchLongVương", 0, "ThiênLongBang (Trường An)", 512),
                    ("HuyếtKiếmTôn", 0, "HuyếtLongHội (Hòa Điền)", 468),
                    ("AureliusRex", 1, "ImperiumEU (Sơn Tặc)", 342),
                    ("ValkyrieRose", 1, "TemplarOrder", 295),
                    ("HắcPhongĐao", 0, "ThiênLongBang", 238),
                    ("NgọcNữPhiYến", 0, "PhượngHoàngCốc", 196),
                    ("CaesarMagnus", 1, "ImperiumEU", 154),
                    ("LôiThầnChiến", 0, "HuyếtLongHội", 118),
                    ("Seraphina", 1, "TemplarOrder", 86),
                    ("TiêuDaoTử", 0, "PhongVânHội", 62),
                    ("DạƯngSátThủ", 1, "ShadowGuild", 48),
                    ("ThiênSơnKhách", 0, "TrườngAnHội", 31)
                };
                // The tier name and badge come from GetFortressBattleRankInfo by kill count and
                // are set before sorting. The numbering pass below changes only the rank, so
                // badges stay tied to kills rather than position.
                foreach (var f in fortRows)
                {
                    (string tier, string badge) tier = GetFortressBattleRankInfo(f.Item4);
                    rows.Add(new RankRowData
                    {
                        name = f.Item1,
                        race = f.Item2,
                        col3 = f.Item3,
                        col4 = tier.tier,
                        col5 = string.Format("{0:N0} hạ gục", f.Item4),
                        sortKey = f.Item4,
                        badgeSprite = tier.badge
                    });
                }
                // The player's count adds this class's session kills to two counters on the
                // character; for example, 12 session kills, 20 thieves killed and 15 caravans
                // robbed give 47.
                int fortKills = _rankSessionFortKills + ch.jobThievesKilled + ch.jobCaravansRobbed;
                // Item1 and Item2 are the positional names of the same tier and badge fields used
                // for the fixed rows.
                var myTier = GetFortressBattleRankInfo(fortKills);
                rows.Add(new RankRowData
                {
                    name = pName,
                    race = ch.race,
                    col3 = gName,
                    col4 = myTier.Item1,
                    col5 = string.Format("{0:N0} hạ gục", fortKills),
                    sortKey = fortKills,
                    badgeSprite = myTier.Item2,
                    isPlayer = true
                });

                rows.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));
                for (int i = 0; i < rows.Count; i++)
                {
                    RankRowData r = rows[i];
                    r.rank = i + 1;
                    rows[i] = r;
                }
            }
            else
            {
                // _rankTopSub picks the list here: 0 for level and experience, 1 for boss points,
                // and any other value for arena points.
                if (_rankTopSub == 0)
                {
                    hdr2 = "Hạng"; hdr3 = "Cao Thủ"; hdr4 = "Cấp"; hdr5 = "Bang Hội"; hdr6 = "Kinh nghiệm";
                    int myLvl = 80;
                    var topRows = myLvl <= 80 ? new[]
                    {
                        ("BạchLongVương", 0, 80, "ThiênLongBang", 785000000L),
                        ("AureliusRex", 1, 80, "ImperiumEU", 712000000L),
                        ("HuyếtKiếmTôn", 0, 80, "HuyếtLongHội", 648000000L),
                        ("ValkyrieRose", 1, 79, "TemplarOrder", 590000000L),
                        ("NgọcNữPhiYến", 0, 78, "PhượngHoàngCốc", 480000000L),
                        ("HắcPhongĐao", 0, 77, "LụcLâmQuán", 395000000L),
                        ("CaesarMagnus", 1, 76, "ImperiumEU", 310000000L),
                        ("CửuVĩHồTiên", 0, 74, "ThiênLongBang", 240000000L),
                        ("LôiThầnChiến", 0, 72, "HuyếtLongHội", 185000000L),
                        ("Seraphina", 1, 70, "TemplarOrder", 135000000L),
                        ("TiêuDaoTử", 0, 66, "PhongVânHội", 88000000L),
                        ("ThiênSơnKhách", 0, 62, "TrườngAnHội", 52000000L)
                    } : new[]
                    {
                        ("BạchLongVương", 0, Mathf.Min(myLvl, 100), "ThiênLongBang", 998500000L),
                        ("AureliusRex", 1, Mathf.Min(myLvl, 100), "ImperiumEU", 942000000L),
                        ("HuyếtKiếmTôn", 0, Mathf.Min(myLvl, 99), "HuyếtLongHội", 825000000L),
                        ("ValkyrieRose", 1, Mathf.Min(myLvl, 98), "TemplarOrder", 710000000L),
                        ("NgọcNữPhiYến", 0, Mathf.Min(myLvl, 96), "PhượngHoàngCốc", 580000000L),
                        ("HắcPhongĐao", 0, Mathf.Min(myLvl, 94), "LụcLâmQuán", 460000000L),
                        ("CaesarMagnus", 1, Mathf.Min(myLvl, 92), "ImperiumEU", 350000000L),
                        ("CửuVĩHồTiên", 0, Mathf.Min(myLvl, 90), "ThiênLongBang", 260000000L),
                        ("LôiThầnChiến", 0, Mathf.Min(myLvl, 88), "HuyếtLongHội", 190000000L),
                        ("Seraphina", 1, Mathf.Min(myLvl, 85), "TemplarOrder", 135000000L),
                        ("TiêuDaoTử", 0, Mathf.Min(myLvl, 82), "PhongVânHội", 92000000L),
                        ("ThiênSơnKhách", 0, 78, "TrườngAnHội", 58000000L)
                    };
                    foreach (var tr in topRows)
                    {
                        // The sort key packs level above experience as level × 10,000,000,000 +
                        // experience, so level decides first while experience stays below that
                        // factor. For example, level 80 with 785,000,000 experience gives
                        // 800,785,000,000.
                        rows.Add(new RankRowData
                        {
                            name = tr.Item1,
                            race = tr.Item2,
                            level = tr.Item3,
                            col3 = string.Format("Cấp {0}", tr.Item3),
                            col4 = tr.Item4,
                            col5 = string.Format("{0:N0}", tr.Item5),
                            sortKey = tr.Item3 * 10000000000L + tr.Item5
                        });
                    }
                    // The player row uses the same packing with ch.level and ch.exp, so it sorts
                    // among the fixed rows on equal terms.
                    rows.Add(new RankRowData
                    {
                        name = pName,
                        race = ch.race,
                        level = ch.level,
                        col3 = string.Format("Cấp {0}", ch.level),
                        col4 = gName,
                        col5 = string.Format("{0:N0}", ch.exp),
                        sortKey = ch.level * 10000000000L + ch.exp,
                        isPlayer = true
                    });
                }
                else if (_rankTopSub == 1)
                {
                    // Each entry is name, race, level, boss text and boss score; only the score is
                    // used for sorting.
                    hdr2 = "Hạng"; hdr3 = "Thợ Săn Boss"; hdr4 = "Cấp"; hdr5 = "Boss Tiêu Biểu"; hdr6 = "Điểm Săn Boss";
                    int myLvl = 80;
                    var bossRows = myLvl <= 80 ? new[]
                    {
                        ("HuyếtKiếmTôn", 0, 80, "Chúa Tể Yarkan • Băng Chúa Nhi", 1180),
                        ("BạchLongVương", 0, 80, "Chúa Tể Yarkan • Ô Lổ Tề", 1040),
                        ("AureliusRex", 1, 80, "Băng Chúa Nhi • Thuyền Trưởng Ivy", 920),
                        ("ValkyrieRose", 1, 79, "Chúa Tể Yarkan", 810),
                        ("NgọcNữPhiYến", 0, 78, "Băng Chúa Nhi • Ô Lổ Tề", 690),
                        ("HắcPhongĐao", 0, 76, "Ô Lổ Tề • Hổ Tinh Nữ Chúa", 570),
                        ("CaesarMagnus", 1, 74, "Chó Ba Đầu • Thuyền Trưởng Ivy", 460),
                        ("CửuVĩHồTiên", 0, 72, "Hổ Tinh Nữ Chúa", 350),
                        ("LôiThầnChiến", 0, 70, "Chó Ba Đầu", 240),
                        ("Seraphina", 1, 68, "Thuyền Trưởng Ivy", 165),
                        ("TiêuDaoTử", 0, 64, "Hổ Tinh Nữ Chúa", 95)
                    } : new[]
                    {
                        ("HuyếtKiếmTôn", 0, Mathf.Min(myLvl, 99), "Thần Điểu Roc • Sa Y Thần", 1480),
                        ("BạchLongVương", 0, Mathf.Min(myLvl, 100), "Sa Y Thần • Chúa Tể Yarkan", 1320),
                        ("AureliusRex", 1, Mathf.Min(myLvl, 100), "Băng Chúa Nhi • Sa Y Thần", 1150),
                        ("ValkyrieRose", 1, Mathf.Min(myLvl, 98), "Chúa Tể Yarkan", 940),
                        ("NgọcNữPhiYến", 0, Mathf.Min(myLvl, 96), "Băng Chúa Nhi • Ô Lổ Tề", 810),
                        ("HắcPhongĐao", 0, Mathf.Min(myLvl, 94), "Ô Lổ Tề • Hổ Tinh Nữ Chúa", 670),
                        ("CaesarMagnus", 1, Mathf.Min(myLvl, 92), "Chó Ba Đầu • Ivy", 520),
                        ("CửuVĩHồTiên", 0, Mathf.Min(myLvl, 90), "Hổ Tinh Nữ Chúa", 390),
                        ("LôiThầnChiến", 0, Mathf.Min(myLvl, 88), "Chó Ba Đầu", 270),
                        ("Seraphina", 1, Mathf.Min(myLvl, 85), "Thuyền Trưởng Ivy", 180),
                        ("TiêuDaoTử", 0, Mathf.Min(myLvl, 82), "Hổ Tinh Nữ Chúa", 95)
                    };
                    foreach (var br in bossRows)
                    {
                        rows.Add(new RankRowData
                        {
                            name = br.Item1,
                            race = br.Item2,
                            level = br.Item3,
                            col3 = string.Format("Cấp {0}", br.Item3),
                            col4 = br.Item4,
                            col5 = string.Format("{0:N0} điểm", br.Item5),
                            sortKey = br.Item5
                        });
                    }
                    // The player's boss score is honorPoints / 2 with integer division, floored at
                    // 0, so 250 honor gives 125. Column four shows one fixed text when the score
                    // is above 0 and another otherwise.
                    int myBossPts = Mathf.Max(0, ch.honorPoints / 2);
                    rows.Add(new RankRowData
                    {
                        name = pName,
                        race = ch.race,
                        level = ch.level,
                        col3 = string.Format("Cấp {0}", ch.level),
                        col4 = myBossPts > 0 ? "Hổ Tinh Chúa • Uruchi" : "Chưa hạ Boss",
                        col5 = string.Format("{0:N0} điểm", myBossPts),
                        sortKey = myBossPts,
                        isPlayer = true
                    });
                }
                else
                {
                    // Each entry is name, race, team, guild and arena points; column three shows
                    // the team here, and no level is set.
                    hdr2 = "Hạng"; hdr3 = "Đấu Sĩ GNGWC"; hdr4 = "Đội"; hdr5 = "Bang Hội"; hdr6 = "Điểm Đấu Trường";
                    var pvpRows = new[]
                    {
                        ("AureliusRex", 1, "Đội A", "ImperiumEU", 2650),
                        ("BạchLongVương", 0, "Đội B", "ThiênLongBang", 2490),
                        ("ValkyrieRose", 1, "Đội A", "TemplarOrder", 2180),
                        ("HuyếtKiếmTôn", 0, "Đội B", "HuyếtLongHội", 1960),
                        ("NgọcNữPhiYến", 0, "Đội C", "PhượngHoàngCốc", 1740),
                        ("HắcPhongĐao", 0, "Đội C", "LụcLâmQuán", 1510),
                        ("CaesarMagnus", 1, "Đội D", "ImperiumEU", 1290),
                        ("LôiThầnChiến", 0, "Đội D", "HuyếtLongHội", 1040),
                        ("Seraphina", 1, "Đội A", "TemplarOrder", 820),
                        ("TiêuDaoTử", 0, "Đội B", "PhongVânHội", 590)
                    };
                    foreach (var pr in pvpRows)
                    {
                        rows.Add(new RankRowData
                        {
                            name = pr.Item1,
                            race = pr.Item2,
                            col3 = pr.Item3,
                            col4 = pr.Item4,
                            col5 = string.Format("{0:N0} điểm", pr.Item5),
                            sortKey = pr.Item5
                        });
                    }
                    // The player's arena score is twice the honor points plus ten per level. For
                    // example, 250 honor at level 50 gives 500 + 500 = 1,000, which places between
                    // the 1,040 and 820 entries.
                    int myPvpPts = ch.honorPoints * 2 + ch.level * 10;
                    rows.Add(new RankRowData
                    {
                        name = pName,
                        race = ch.race,
                        col3 = "Đội A",
                        col4 = gName,
                        col5 = string.Format("{0:N0} điểm", myPvpPts),
                        sortKey = myPvpPts,
                        isPlayer = true
                    });
                }
                // One sort and numbering pass covers all three lists in this branch. Ranks 1 to 5
                // get honor-level sprites and the rest an empty path, which makes the row drawing
                // skip the badge.
                rows.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));
                for (int i = 0; i < rows.Count; i++)
                {
                    RankRowData r = rows[i];
                    r.rank = i + 1;
                    r.badgeSprite = r.rank <= 5 ? string.Format("interface/ifcommon/com_honor_level_{0}.png", r.rank) : "";
                    rows[i] = r;
                }
            }

            // 4. Bảng dữ liệu danh sách - Danh sách đồng nhất trải rộng chuẩn độ rộng khít 622px
            float tableH = 312f; // Kích thước cao bảng khít
            // The 622x312 table sits 10px in from the frame's left at panelY; a 24px header plus
            // ten 28px row slots fit inside it, with the last row ending at -306.
            RectTransform table = _hud.MakeBox(mainFrame, "RankTableBox", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, panelY), new Vector2(622f, tableH), new Color(0.04f, 0.045f, 0.055f, 0.96f));
            _hud.AddGoldBorder(table, new Color(0.56f, 0.46f, 0.24f, 0.85f)); // Gold border trầm

            // Hàng Header
            RectTransform hdr = _hud.MakeBox(table, "TblHdr", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2f, -2f), new Vector2(618f, 24f), new Color(0.16f, 0.14f, 0.10f, 0.98f));
            Color hdrCol = new Color(1f, 0.9f, 0.56f, 1f);
            // Header cells share x positions and widths with the row cells below (rank at 6, name
            // from 76, column three at 248, column four at 344, score at 510), so the columns line
            // up.
            _hud.MakeText(hdr, "H1", new Vector2(6f, -2f), new Vector2(66f, 20f), 10, TextAnchor.MiddleCenter, hdrCol, true).text = hdr2;
            _hud.MakeText(hdr, "H2", new Vector2(76f, -2f), new Vector2(168f, 20f), 10, TextAnchor.MiddleLeft, hdrCol, true).text = hdr3;
            _hud.MakeText(hdr, "H3", new Vector2(248f, -2f), new Vector2(92f, 20f), 10, TextAnchor.MiddleCenter, hdrCol, true).text = hdr4;
            _hud.MakeText(hdr, "H4", new Vector2(344f, -2f), new Vector2(164f, 20f), 10, TextAnchor.MiddleLeft, hdrCol, true).text = hdr5;
            _hud.MakeText(hdr, "H5", new Vector2(510f, -2f), new Vector2(102f, 20f), 10, TextAnchor.MiddleRight, hdrCol, true).text = hdr6;

            // Cập nhật View Phân trang
            int totalPages = Mathf.Max(1, (rows.Count + 10 - 1) / 10);
            // totalPages is the ceiling of rows.Count / 10 with a minimum of 1, so 16 rows give 2
            // pages. The clamp pulls a stale page index back into range.
            _rankPage = Mathf.Clamp(_rankPage, 0, totalPages - 1);
            int startIndex = _rankPage * 10;
            // On page index 1 of 16 rows, the slice covers indices 10 to 15; endIndex stops at the
            // end of the list, so the last page can hold fewer than ten rows.
            int endIndex = Mathf.Min(rows.Count, startIndex + 10);

            for (int i = startIndex; i < endIndex; i++)
            {
                RankRowData r = rows[i];
                int localIdx = i - startIndex;
                // Rows step down by 28px starting just below the header: row 0 sits at -28 and row
                // 9 at -280.
                float ry = -28f - localIdx * 28f;

                // The player's row gets a green fill and a gold border; other rows alternate two
                // dark shades by their position on the page, not by their rank.
                Color rowBg = r.isPlayer ? new Color(0.24f, 0.3f, 0.14f, 0.95f) : (localIdx % 2 == 0 ? new Color(0.08f, 0.085f, 0.105f, 0.92f) : new Color(0.06f, 0.065f, 0.082f, 0.92f));
                RectTransform row = _hud.MakeBox(table, $"RankRow_{localIdx}", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2f, ry), new Vector2(618f, 26f), rowBg);
                if (r.isPlayer)
                {
                    _hud.AddGoldBorder(row, new Color(0.88f, 0.78f, 0.32f, 0.92f));
                }

                // Rank text is gold for rank 1, pale blue for 2, orange for 3 and grey for all
                // lower ranks.
                Color txtCol = r.rank == 1 ? new Color(1f, 0.86f, 0.24f, 1f) : (r.rank == 2 ? new Color(0.86f, 0.92f, 1f, 1f) : (r.rank == 3 ? new Color(1f, 0.68f, 0.38f, 1f) : new Color(0.86f, 0.86f, 0.88f, 1f)));
                _hud.MakeText(row, "Rk", new Vector2(6f, -3f), new Vector2(30f, 20f), 11, TextAnchor.MiddleCenter, txtCol, r.rank <= 3 || r.isPlayer).text = $"#{r.rank}";

                // An empty path, or one UiSp cannot resolve, leaves the row without a badge; the
                // fort tab sets badges per entry, while the other tabs set them in the numbering
                // pass.
                if (!string.IsNullOrEmpty(r.badgeSprite))
                {
                    Sprite bs = UiSp(r.badgeSprite);
                    if (bs != null)
                    {
                        RectTransform badgeRt = _hud.MakeBox(row, "Badge", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -4f), new Vector2(18f, 18f), Color.white);
                        Image bImg = badgeRt.GetComponent<Image>();
                        bImg.sprite = bs;
                        bImg.preserveAspect = true;
                        bImg.raycastTarget = false;
                    }
                }

                // The race marker sits at x 76, and the name text starts at 96 to clear it.
                Sprite rs = (r.race == 1) ? europeRT : chinaRT;
                if (rs != null)
                {
                    RectTransform rt = _hud.MakeBox(row, "Race", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(76f, -5f), new Vector2(16f, 16f), Color.white);
                    Image rImg = rt.GetComponent<Image>();
                    rImg.sprite = rs;
                    rImg.preserveAspect = true;
                    rImg.raycastTarget = false;
                }

                Color nameCol = r.isPlayer ? new Color(0.68f, 1f, 0.62f, 1f) : (r.rank <= 3 ? new Color(1f, 0.94f, 0.72f, 1f) : new Color(0.94f, 0.94f, 0.96f, 1f));
                // The player's name carries a fixed suffix in addition to its green colour.
                string finalName = r.isPlayer ? (r.name + " (Bạn)") : r.name;
                _hud.MakeText(row, "Nm", new Vector2(96f, -3f), new Vector2(150f, 20f), 10, TextAnchor.MiddleLeft, nameCol, r.isPlayer || r.rank <= 3).text = finalName;
                _hud.MakeText(row, "C3", new Vector2(248f, -3f), new Vector2(92f, 20f), 10, TextAnchor.MiddleCenter, new Color(0.88f, 0.92f, 0.96f, 1f)).text = r.col3;
                _hud.MakeText(row, "C4", new Vector2(344f, -3f), new Vector2(164f, 20f), 10, TextAnchor.MiddleLeft, new Color(0.84f, 0.88f, 0.92f, 1f)).text = r.col4;
                _hud.MakeText(row, "C5", new Vector2(510f, -3f), new Vector2(102f, 20f), 10, TextAnchor.MiddleRight, new Color(1f, 0.88f, 0.44f, 1f), true).text = r.col5;
            }

            // Every category branch adds exactly one isPlayer row, so Find returns it here. Its
            // rank is its position in the full sorted list, even when that row is on another page.
            RankRowData pData = rows.Find(x => x.isPlayer);
            // The summary bar sits 8px below the table; with panelY -38 that gives -358, and its
            // 34px height ends at -392.
            float barY = panelY - tableH - 8f;
            RectTransform rankingFooter = _hud.MakeBox(mainFrame, "MyRankBar", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, barY), new Vector2(622f, 34f), new Color(0.11f, 0.14f, 0.10f, 0.96f));
            _hud.AddGoldBorder(rankingFooter, new Color(0.72f, 0.64f, 0.30f, 0.9f));
            Text myTxt = _hud.MakeText(rankingFooter, "MyRankTxt", new Vector2(10f, -5f), new Vector2(466f, 24f), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.96f, 0.88f, 1f), true);
            myTxt.supportRichText = true;
            // The honor grade name is appended only on the honor tab, looked up from the player's
            // rank.
            string honorGradeText = _rankTab == 0 ? " • Cấp Danh Dự: <color=#ffd859>" + GetHonorGradeName(pData.rank) + "</color>" : "";
            myTxt.text = string.Format("Hạng hiện tại của bạn: <color=#7cff98><b>#{0}/{1}</b></color> • {2}{3}",
                pData.rank,
                rows.Count,
                pData.col5,
                honorGradeText);
            // This button only shows an informational toast; it changes no state and does not
            // rebuild the view.
            MakePk2Btn(rankingFooter, "BtnClaimRankReward", new Vector2(482f, -5f), new Vector2(132f, 24f), "Tổng kết tuần", () =>
            {
                _hud.ShowToast("Phần thưởng Bảng Xếp Hạng được máy chủ Thiên Bình tự động tổng kết mỗi Chủ Nhật.", true);
            }, new Color(0.85f, 0.85f, 0.9f, 1f), 9);

            // Pagination footer khu vực
            float footerY = barY - 40f;
            // The paging buttons sit at footerY = barY - 40, which is -398 when panelY is -38.
            // Previous does nothing on page 0, and next does nothing on the last page, judged by
            // the totalPages captured when this view was built.
            MakePk2Btn(mainFrame, "BtnRankPrev", new Vector2(218f, footerY), new Vector2(44f, 24f), "◀", () =>
            {
                if (_rankPage > 0) { _rankPage--; RefreshRanking(); }
            }, null, 11);

            // The label shows one-based numbers, so the second page of 16 rows reads Trang 2 / 2.
            _hud.MakeText(mainFrame, "RankPageLbl", new Vector2(266f, footerY - 2f), new Vector2(92f, 22f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.74f, 1f), true).text = $"Trang {_rankPage + 1} / {totalPages}";

            MakePk2Btn(mainFrame, "BtnRankNext", new Vector2(362f, footerY), new Vector2(44f, 24f), "▶", () =>
            {
                if (_rankPage + 1 < totalPages) { _rankPage++; RefreshRanking(); }
            }, null, 11);

            // Confirm closes the window through SetOpen with the ranking key and does not rebuild
            // the view.
            MakePk2Btn(mainFrame, "BtnRankConfirm", new Vector2(534f, footerY), new Vector2(96f, 24f), "Xác nhận", () => SetOpen("ranking", false));
        }
    }
}
