/*
 * Builds the NPC teleport board inside the NPC window body and lists a shop's distinct tab groups.
 * The board is redrawn from scratch on every call. Every button that changes something (save
 * recall city, page arrows) calls the renderer again, so the only state kept between draws is
 * _teleportPage and the world's own data. Destinations are gathered into one list: configured
 * teleport links first, then every other city as a fallback entry. The list is shown five rows per
 * page, and the move button hands the fee and level requirement to the world's teleport call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// Window/panel system: NPC teleport board and shop groups.
    /// </summary>
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Clears _npcBody before anything else, so a failed lookup below leaves the window empty
        /// rather than showing stale rows.
        /// </summary>
        private void RenderTeleportBoardContent(RensarenCityDef currentCity)
        {
            if (_npcBody == null) return;
            ClearChildren(_npcBody);
            // A null argument falls back to the world's current city; if that is also null the
            // method returns with the body already cleared.
            if (currentCity == null) currentCity = _hud.World?.CurrentCity;
            if (currentCity == null) return;

            RensarenSavedCharacter charData = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;

            // The recall label falls back to the current city when the world reports no resurrect
            // city. recallIsSaved compares ids, so the button reads as already saved only while
            // the current city is the recall point.
            RensarenCityDef savedRecall = _hud.World?.GetResurrectCity() ?? currentCity;
            bool recallIsSaved = (charData != null && charData.resurrectCityId == currentCity.id);

            // Backdrop
            var frameBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (frameBg != null)
            {
                RectTransform bgBox = _hud.MakeBox(_npcBody, "TpBg", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, 0f), Color.white, 1f, false);
                Image bgImg = bgBox.GetComponent<Image>();
                bgImg.sprite = frameBg;
                bgImg.type = Image.Type.Tiled;
                bgImg.raycastTarget = false;
            }

            // Header with saved city
            RectTransform header = _hud.MakeBox(_npcBody, "TpHdr", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -6f), new Vector2(-16f, 52f), new Color(0.05f, 0.055f, 0.07f, 0.9f), 1f, true);
            // These offsets replace the position and size passed to MakeBox: the header stretches
            // across the top with 8px side margins and runs from -6 to -58, 52px tall.
            header.offsetMin = new Vector2(8f, -58f);
            header.offsetMax = new Vector2(-8f, -6f);
            _hud.AddGoldBorder(header, new Color(0.62f, 0.54f, 0.3f, 0.85f));
            Text titleLbl = _hud.MakeText(header, "TpTitle", new Vector2(8f, -4f), new Vector2(210f, 18f), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.58f, 1f), true);
            titleLbl.fontStyle = FontStyle.Bold;
            titleLbl.text = currentCity.name + " — Điểm Dịch Chuyển";

            Text recallLbl = _hud.MakeText(header, "TpRecall", new Vector2(8f, -26f), new Vector2(210f, 20f), 9, TextAnchor.MiddleLeft, new Color(0.76f, 0.94f, 1f, 1f), false);
            recallLbl.text = "Điểm hồi thành: <b>" + savedRecall.name + "</b>";
            recallLbl.supportRichText = true;

            MakePk2ComButton(header, "BtnSetRecall", new Vector2(214f, -12f), new Vector2(106f, 26f), recallIsSaved ? "Đã lưu hồi thành" : "Lưu điểm hồi thành", () =>
            {
                // Re-rendering right after designating updates both the recall label and this
                // button's caption.
                _hud.World?.DesignateResurrectCity(currentCity);
                RenderTeleportBoardContent(currentCity);
            }, 9);

            // Build connected row description
            List<(RensarenCityDef city, int fee, int minLevel, bool isConfigured)> buffer = new List<(RensarenCityDef city, int fee, int minLevel, bool isConfigured)>();
            // Configured links come first, in the database's order; a link whose destination gate
            // maps to no city is dropped.
            List<RensarenTeleportLinkDef> exists = wdb.GetTeleportDestinations(currentCity.gateId);
            foreach (var link in exists)
            {
                RensarenCityDef dest = wdb.GetCityByGate(link.dstGateId);
                if (dest != null) buffer.Add((dest, link.fee, link.minLevel, true));
            }
            // Any other city not reached by a configured link is appended with a flat 5000 fee, no
            // level requirement and isConfigured false.
            foreach (var dst in wdb.Cities)
            {
                if (dst.id != currentCity.id && !exists.Exists(l => l.dstGateId == dst.gateId))
                {
                    buffer.Add((dst, 5000, 0, false));
                }
            }

            // Five entries per page, for example 12 entries give ceil(2.4) = 3 pages (indices 0 to
            // 2). An empty list still counts as one page, and the clamp pulls a stored page back
            // in range when the list has shrunk.
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(buffer.Count / 5f));
            _teleportPage = Mathf.Clamp(_teleportPage, 0, totalPages - 1);
            int startIdx = _teleportPage * 5;

            // All five row frames are drawn even past the end of the list so the panel keeps a
            // fixed layout; surplus rows stay blank.
            for (int i = 0; i < 5; i++)
            {
                int currentIndex = startIdx + i;
                // Rows are 64px apart and 58px tall, leaving 6px gaps: row 0 spans -66 to -124,
                // row 4 spans -322 to -380.
                float rowY = -66f - i * 64f;
                RectTransform row = _hud.MakeBox(_npcBody, $"GDR_TB_TASLOT{i + 1}", new Vector2(0.0f, 1f), new Vector2(1f, 1f), new Vector2(0, rowY), new Vector2(0, 58f), new Color(0.06f, 0.065f, 0.08f, 0.88f), 1f, true);
                row.offsetMin = new Vector2(8f, rowY - 58f);
                row.offsetMax = new Vector2(-8f, rowY);
                AddEdgeFrame(row, "interface/inventory/int_window_", 5f, 5f);

                if (currentIndex < buffer.Count)
                {
                    var buff = buffer[currentIndex];
                    int dstId = buff.city.id;
                    int fee = buff.fee;
                    int minLv = buff.minLevel;

                    // With no character data both checks pass. These flags only pick the cost text
                    // colour; the fee and level are enforced by TeleportToCity.
                    bool meetsLevel = charData == null || minLv <= 0 || charData.level >= minLv;
                    bool meetsGold = charData == null || charData.gold >= fee;

                    RectTransform thumbSlot = _hud.MakeBox(row, "GDR_TAS_STATIC_ICON", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(46f, 46f), new Color(0.03f, 0.035f, 0.045f, 0.96f), 0.5f, false);
                    _hud.AddGoldBorder(thumbSlot, new Color(0.68f, 0.58f, 0.3f, 0.9f));
                    RectTransform imgRect = _hud.MakeBox(thumbSlot, "Img", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, 0), Color.white, 1f, false);
                    imgRect.offsetMin = new Vector2(2f, 2f);
                    imgRect.offsetMax = new Vector2(-2f, -2f);
                    Image img = imgRect.GetComponent<Image>();
                    img.sprite = GetTeleportCityPortrait(buff.city);
                    img.preserveAspect = false;
                    img.raycastTarget = false;

                    Text cityName = _hud.MakeText(row, "GDR_TAS_STATIC_PLACE", new Vector2(58f, -7f), new Vector2(174f, 20f), 11, TextAnchor.MiddleLeft, buff.isConfigured ? new Color(1f, 0.94f, 0.64f, 1f) : new Color(0.84f, 0.92f, 1f, 1f), true);
                    cityName.fontStyle = FontStyle.Bold;
                    // The suffix marks fallback entries that have no configured link.
                    cityName.text = buff.isConfigured ? buff.city.name : buff.city.name + " (Liên tuyến)";

                    Text costInfo = _hud.MakeText(row, "GDR_TAS_STATIC_PRICE", new Vector2(58f, -31f), new Vector2(174f, 18f), 10, TextAnchor.MiddleLeft, (meetsLevel && meetsGold) ? new Color(0.92f, 0.88f, 0.72f, 1f) : new Color(1f, 0.48f, 0.44f, 1f), false);
                    string lvReq = minLv > 0 ? $"  •  Cấp {minLv}+" : "";
                    // N0 prints the fee with group separators and no decimals, and the level part
                    // appears only when a minimum above zero is set.
                    costInfo.text = $"Phí: {fee:N0} Vàng{lvReq}";

                    // dstId, fee and minLv are fresh locals each iteration, so every button
                    // captures its own row's values. The window closes only when TeleportToCity
                    // reports success.
                    MakePk2ComButton(row, "GDR_TAS_BTN_MOVE", new Vector2(236f, -15f), new Vector2(84f, 28f), "Di chuyển", () =>
                    {
                        if (_hud.World.TeleportToCity(dstId, fee, minLv))
                        {
                            _npcWin.SetActive(false);
                        }
                    }, 10);
                }
            }

            // The arrows are enabled by the page bounds; each handler clamps again against the
            // totalPages captured in this draw before re-rendering.
            BuildPk2SpinControl(_npcBody, new Vector2(138f, -394f), 1.35f, $"{_teleportPage + 1}/{totalPages}",
                _teleportPage > 0, _teleportPage < totalPages - 1,
                () =>
                {
                    _teleportPage = Mathf.Max(0, _teleportPage - 1);
                    RenderTeleportBoardContent(currentCity);
                },
                () =>
                {
                    _teleportPage = Mathf.Min(totalPages - 1, _teleportPage + 1);
                    RenderTeleportBoardContent(currentCity);
                });

            // The button back to the dialogue appears only while an NPC is active.
            if (_activeNpc != null)
            {
                MakePk2ComButton(_npcBody, "BtnTpBackTalk", new Vector2(8f, -418f), new Vector2(102f, 26f), "Đối thoại", () =>
                {
                    OpenNpcDialogue(_activeNpc);
                }, 10);
            }
            MakePk2ComButton(_npcBody, "BtnTpClose", new Vector2(246f, -418f), new Vector2(88f, 26f), "Đóng", () =>
            {
                _npcWin.SetActive(false);
            }, 10);
        }
        
        /// <summary>
        /// Returns one entry per distinct group name in order of first appearance; a null shop or
        /// tab array gives an empty list.
        /// </summary>
        private List<(string name, string menuLabel)> CollectShopGroups(RensarenShopDef shop)
        {
            List<(string name, string menuLabel)> results = new List<(string name, string menuLabel)>();
            if (shop == null || shop.tabs == null) return results;
            for (int ti = 0; ti < shop.tabs.Length; ti++)
            {
                // A missing group name falls under the default group, and a missing menu label is
                // built from the group name.
                string currentGroup = string.IsNullOrEmpty(shop.tabs[ti].groupName) ? "Cửa hàng" : shop.tabs[ti].groupName;
                string label = string.IsNullOrEmpty(shop.tabs[ti].groupMenuLabel) ? "Mua / Bán (" + currentGroup + ")" : shop.tabs[ti].groupMenuLabel;

                // The first tab seen for a group decides its menu label; labels on later tabs of
                // the same group are ignored.
                bool exists = false;
                for (int ei = 0; ei < results.Count; ei++)
                {
                    if (results[ei].name == currentGroup)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    results.Add((currentGroup, label));
                }
            }
            return results;
        }
    }
}
