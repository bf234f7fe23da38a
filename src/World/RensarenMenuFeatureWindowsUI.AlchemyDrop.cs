/*
 * Builds part of the feature menu window: social-channel cards for the fanpage and website,
 * routing of inventory items dropped onto the alchemy window, and the data shapes and fixed tables
 * used by the market, party, academy and stall views. Both social refreshes pass their text,
 * colour, link and icon to one shared card renderer, which clears the target container and
 * rebuilds every element through the HUD factory helpers. The drop handler reads the character's
 * inventory and the item database, classifies the item by its subType and code, and picks a branch
 * by the active alchemy module and tab. Each accepting branch stores state in the class's _alch
 * fields, plays a click, and redraws the alchemy view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

// =====================================================================
// GIAO DIỆN HIỂN THỊ MENU CHỨC NĂNG (PHONG VÂN, HỌC VIỆN, ALCHEMY, CHỢ, HẠ MỘC SOCIAL, RANKING MECHANIC)
// =====================================================================
namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // Cấu trúc dữ liệu Chợ máy chủ Rensaren Mobi
        private class MarketOffer
        {
            public int offerId;
            public string seller;
            public string city;
            public string classKey;
            public string typeKey;
            public int itemId;
            public int degree;
            public int reqLevel;
            public int count;
            /// <summary>
            /// Stored as long, so a price can go past int's limit of about 2.1 billion.
            /// </summary>
            public long goldPrice;
            public int optLevel;
            public bool isPlayerStall;
            public bool sold;
            /// <summary>A quest that buying this offer unlocks; none of the seeded offers has one.</summary>
            public string buffedQuestName;
        }

        /// <summary>
        /// Fills _fanpageContent with a card whose icon comes from UiSp and whose link is
        /// OfficialFanpageUrl.
        /// </summary>
        private void RefreshFanpage()
        {
            RenderSocialChannelCard(
                _fanpageContent,
                UiSp("icon/etc/hud_facebook_fanpage.png"),
                "Fanpage Facebook Chính Thức",
                new Color(0.54f, 0.84f, 1f, 1f),
                "Cập nhật sự kiện, lịch Công Thành Chiến, giftcode Tân Thủ và giao lưu cộng đồng Con Đường Tơ Lụa 3D.",
                OfficialFanpageUrl,
                "Mở Fanpage ngay"
            );
        }

        private void RefreshWebsite()
        {
            // Unlike the fanpage card, the icon comes from
            // RensarenWorldHudUI.LoadSocialIconSprite, which is given two paths, and the link is
            // OfficialWebsiteUrl.
            RenderSocialChannelCard(
                _websiteContent,
                RensarenWorldHudUI.LoadSocialIconSprite("RENSAREN/UI/hud_website_globe", "icon/etc/hud_website_globe.png"),
                "Trang chủ Rensaren Mobi 3D",
                new Color(0.46f, 0.92f, 1f, 1f),
                "Cổng thông tin chính thức Rensaren Mobi 3D — Máy chủ Thiên Bình: Tin tức, hướng dẫn tân thủ, bảng xếp hạng & tải game.",
                OfficialWebsiteUrl,
                "Mở Website ngay"
            );
        }

        /// <summary>
        /// Does nothing if the container is null. Otherwise it clears the container first, so
        /// calling it again swaps the old card for a new one and cards never stack. It then lays
        /// out a fixed 376x184 card anchored to the top-left, with an emblem, a title, a
        /// description, a read-only URL box and two buttons.
        /// </summary>
        private void RenderSocialChannelCard(Transform targetContent, Sprite emblemSp, string heading, Color headingCol, string bodyDesc, string url, string openBtnLabel)
        {
            if (targetContent == null) return;
            Clear(targetContent);
            Sprite dlgBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");

            // The background tile is inset 6 px on every side: 376 − 12 = 364 wide and 184 − 12 =
            // 172 tall.
            RectTransform cardPanel = _hud.MakeBox(targetContent, "SocialPanel", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -4), new Vector2(376, 184), new Color(0.055f, 0.06f, 0.075f, 0.98f));
            // If the tile sprite does not load, the card keeps only the plain dark colour of the
            // box.
            if (dlgBg != null)
            {
                Image bgImg = _hud.MakeBox(cardPanel, "Bg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -6), new Vector2(364, 172), Color.white).GetComponent<Image>();
                bgImg.sprite = dlgBg;
                bgImg.type = Image.Type.Tiled;
                // Decorative layers have raycasting turned off, so they take no pointer events.
                bgImg.raycastTarget = false;
            }
            AddInnerFrame(cardPanel, "interface/frame/frameg01_wnd_");

            // Icon Emblem bên trái
            RectTransform emblemObj = _hud.MakeBox(cardPanel, "SocialEmblem", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -18), new Vector2(64, 64), Color.white);
            emblemObj.GetComponent<Image>().sprite = emblemSp;
            emblemObj.GetComponent<Image>().preserveAspect = true;
            emblemObj.GetComponent<Image>().raycastTarget = false;

            // Tiêu đề tên Kênh
            Text titleTxt = _hud.MakeText(cardPanel, "SocialTitle", new Vector2(92, -18), new Vector2(268, 24), 12, TextAnchor.MiddleLeft, headingCol, true);
            titleTxt.fontStyle = FontStyle.Bold;
            titleTxt.text = heading;

            // Mô tả nội dung hỗ trợ hai chiều chữ dài
            Text bodyTxt = _hud.MakeText(cardPanel, "SocialDesc", new Vector2(92, -44), new Vector2(268, 52), 10, TextAnchor.UpperLeft, new Color(0.92f, 0.93f, 0.9f, 1f), true);
            // Wrapping keeps long descriptions inside the 268 px column and lets them flow down
            // through the 52 px area.
            bodyTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
            bodyTxt.lineSpacing = 1.18f;
            bodyTxt.text = bodyDesc;

            // Hộp đường dẫn URL chỉ đọc
            RectTransform urlBox = _hud.MakeBox(cardPanel, "UrlBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -104), new Vector2(340, 26), new Color(0.04f, 0.045f, 0.06f, 0.96f));
            AddInnerFrame(urlBox, "interface/ifcommon/com_blacksquare_");
            // Placed at x = 10 and 320 wide inside the 340 px box, which leaves a 10 px margin on
            // each side.
            Text urlTxt = _hud.MakeText(urlBox, "UrlTxt", new Vector2(10, -3), new Vector2(320, 20), 10, TextAnchor.MiddleCenter, new Color(0.65f, 0.88f, 1f, 1f), true);
            urlTxt.text = url;

            // Nút Truy cập Social (Mở trình duyệt mặc định của máy)
            MakePk2Btn(cardPanel, "BtnOpenSocial", new Vector2(30, -142), new Vector2(148, 28), openBtnLabel, () => {
                // The lambda captures this call's url and heading, so each card's button opens its
                // own link.
                Application.OpenURL(url);
                _hud.ShowToast("Đang mở " + heading + " trên trình duyệt...", true);
            }, headingCol, 10);

            // Nút Sao chép Liên kết (lưu tổ hợp ký tự vào bộ nhớ tạm máy hệ thống)
            MakePk2Btn(cardPanel, "BtnCopySocial", new Vector2(198, -142), new Vector2(148, 28), "Sao chép liên kết", () => {
                // Writes the link to the system clipboard through Unity's GUIUtility.
                GUIUtility.systemCopyBuffer = url;
                _hud.ShowToast("Đã sao chép: " + url, true);
            }, new Color(1f, 0.92f, 0.62f, 1f), 10);
        }

        /// <summary>
        /// Returns true when the item is accepted into an alchemy slot and false when it is
        /// refused. Refusals happen silently for invalid input or an active fusion, and with a
        /// toast when the item does not fit the current slot. The socket module is checked before
        /// any tab. Within a tab, the branches are tried in order and the first match wins. Every
        /// accepting branch ends by calling RefreshAlchemy, so the window redraws from the updated
        /// fields.
        /// </summary>
        public bool HandleInventoryDropOnAlchemySlot(int invIdx, int targetRole = 0)
        {
            // While _alchFusing is set, every drop is refused and no slot field changes.
            if (_alchFusing) return false;
            var ch = _hud?.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            // The index must fall within the inventory: for 10 entries, only 0 to 9 are accepted.
            if (ch == null || wdb == null || invIdx < 0 || invIdx >= ch.inventory.Count) return false;

            var ent = ch.inventory[invIdx];
            // A null entry or an item id missing from the database both end in a false return.
            var d = ent != null ? wdb.GetItem(ent.itemId) : null;
            if (d == null) return false;

            // A null code becomes an empty string, so the Contains checks simply come back false.
            // ToUpperInvariant makes the matching case-insensitive, whatever the current culture.
            string upperCode = (d.code ?? "").ToUpperInvariant();
            // Codes containing UPPER_REINFORCE_RECIPE_ also contain REINFORCE_RECIPE_, so both
            // isStoneItem and isRecipeItem are true for them. The stone branch is tested first in
            // the upgrade tab, so such an item goes to the stone slot.
            bool isStoneItem = (!string.IsNullOrEmpty(d.subType) &&
                (d.subType.StartsWith("stone_") || d.subType.StartsWith("attr_") || d.subType.StartsWith("adv_elixir_"))) ||
                upperCode.Contains("MAGICSTONE_") || upperCode.Contains("ATTRSTONE_") ||
                upperCode.Contains("UPPER_REINFORCE_RECIPE_");
            // Matching this flag records no inventory index. The recipe branch only turns stone
            // mode off and resets the picker and result fields.
            bool isRecipeItem = upperCode.Contains("REINFORCE_RECIPE_") || upperCode.Contains("ARCHEMY_ENHANCER_") || upperCode.Contains("SABAKUN");
            bool isPowderItem = upperCode.Contains("REINFORCE_PROB_UP");
            bool isRatio100Item = upperCode.Contains("REINFORCE_RATIO_100");

            // NẠP VÀO KHẢM KIM THUẬT (SOCKET TAB) — Vũ khí/Giáp trụ đặt vào ô gốc, Đá Khảm đặt vào ô tấm/trống
            if (_alchModule == ALCHEMY_MODULE_SOCKET)
            {
                // Here _alchTab is not consulted. An item that can hold sockets goes to the equip
                // slot even if IsSocketStoneItem would also accept it.
                if (RensarenWorldManager.CanEquipHaveSockets(d))
                {
                    // The equip slot field is shared by the socket module, the equip tab and the
                    // upgrade tab.
                    _alchEquipInvIdx = invIdx;
                    _alchKeepEquipSlotEmpty = false;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                if (RensarenWorldManager.IsSocketStoneItem(d))
                {
                    _alchSocketStoneInvIdx = invIdx;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                // The toast is shown only if the HUD exists; the refusal is returned either way.
                _hud?.ShowToast("Chỉ có thể đặt Vũ khí / Giáp trụ hoặc Đá Khảm vào Khảm Kim Thuật!", true);
                return false;
            }

            // NỘI DUNG THEO TAB ĐANG CHỌN (MODULE: ALCHEMY)
            if (_alchTab == ALCHEMY_TAB_MATERIAL)
            {
                // TAB 1: ĐỖ BỎ — CHỈ NHẬN PHỤ PHẨM GIẢ KIM (tách lại thành Nguyên Tố)
                if (RensarenWorldManager.IsDisjointableMaterial(d))
                {
                    // The material tab accepts only items that IsDisjointableMaterial approves and
                    // writes them to _alchMatInvIdx.
                    _alchMatInvIdx = invIdx;
                    _alchKeepMatSlotEmpty = false;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else
                {
                    _hud?.ShowToast("Ô Dỡ bỏ chỉ nhận phụ phẩm Giả Kim có thể tách thành Nguyên Tố!", true);
                    return false;
                }
            }
            else if (_alchTab == ALCHEMY_TAB_EQUIP)
            {
                // TAB 3: THÁO RỜI TRANG BỊ — CHỈ NHẬN TRANG BỊ (mọi slot có thể mặc)
                if (IsEquippableForAlchemy(d))
                {
                    // Same field updates as the upgrade tab's equipment branch; only the message
                    // for refused items differs.
                    _alchEquipInvIdx = invIdx;
                    _alchKeepEquipSlotEmpty = false;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else
                {
                    _hud?.ShowToast("Ô Tháo rời chỉ nhận trang bị (Vũ khí, Khiên, Giáp, Trang sức)!", true);
                    return false;
                }
            }
            else if (_alchTab == ALCHEMY_TAB_TABLET)
            {
                // TAB 4: SẢN XUẤT & CHUYỂN HÓA — chỉ nhận tấm lót
                if (RensarenWorldManager.IsManufactureTablet(d))
                {
                    // Placing a tablet also clears _alchCraftRecipeMode.
                    _alchTabletInvIdx = invIdx;
                    _alchCraftRecipeMode = false;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else
                {
                    _hud?.ShowToast("Ô Sản xuất chỉ nhận Tấm Lót Bích Ngọc / Hồng Ngọc!", true);
                    return false;
                }
            }
            else
            {
                // TAB 0: NÂNG CẤP — ĐÁ THỨC TỈNH (EQ2), MÃ / CÔNG THỨC, THUỐC NHỎ VÀO EQ3
                if (IsEquippableForAlchemy(d))
                {
                    // Any tab not matched above falls through to the upgrade branches. The tests
                    // run in order: equipment, then stone, recipe, powder, and ratio-100 items.
                    _alchEquipInvIdx = invIdx;
                    _alchKeepEquipSlotEmpty = false;
                    _alchPickerMode = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else if (isStoneItem)
                {
                    _alchStoneInvIdx = invIdx;
                    // Stone mode is set here and cleared by the recipe, powder and ratio-100
                    // branches. The last of these drops decides the mode.
                    _alchUseStoneMode = true;
                    _alchPickerMode = 0; // Close selection to reveal primary display
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else if (isRecipeItem)
                {
                    _alchUseStoneMode = false;
                    _alchPickerMode = 0; // Close selection to reveal primary display
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else if (isPowderItem)
                {
                    // The powder and ratio-100 branches only set their flag and clear stone mode.
                    // They leave _alchPickerMode, _alchLastOutcome and _alchLastResult as they
                    // were.
                    _alchUsePowder = true;
                    _alchUseStoneMode = false;
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else if (isRatio100Item)
                {
                    _alchUseRatio100 = true;
                    _alchUseStoneMode = false;
                    RensarenAudioManager.Instance?.PlayUiClick();
                    RefreshAlchemy();
                    return true;
                }
                else
                {
                    // The item's name is put into the refusal message between brackets.
                    _hud?.ShowToast($"Không thể đặt [{d.name}] vào thẻ Giả Kim Thuật hiện tại!", true);
                    return false;
                }
            }
        }

        /// <summary>
        /// Eight fixed tuples, each giving name, race, gender, portrait, classType and guild in
        /// that order.
        /// </summary>
        private static readonly (string name, int race, int gender, int portrait, string classType, string guild)[] _recruitTemplates = new (string, int, int, int, string, string)[]
        {
            ("LăngVân_CH", 0, 0, 2, "Kiếm Khiên Băng", "Thiên Long Minh"),
            ("Ares_EU", 1, 0, 3, "Pháp Sư (Wizard)", "Valhalla"),
            ("BăngNhi_VN", 0, 1, 4, "Cung Thủ Lôi", "Hoàng Kim Các"),
            ("SeraCleric", 1, 1, 2, "Mục Sư (Cleric)", "Valhalla"),
            ("ThanhKiếm", 0, 0, 5, "Đại Đao Hỏa", "Thiên Long Minh"),
            ("ZephyrBard", 1, 0, 6, "Nhạc Công (Bard)", "Olympus"),
            ("HỏaLong_VN", 0, 0, 7, "Thương Pháp Hỏa", "Huyết Sát Bang"),
            ("Valeria_EU", 1, 1, 5, "Chiến Binh Khiên", "Olympus")
        };

        // Stall Net class keys: weapon/armor/acc by race + magic
        private static readonly (string key, string label)[] StallNetClasses = new (string, string)[]
        {
            ("all", "Tất cả"),
            ("ch_weapon", "Vũ khí Trung Hoa"),
            ("ch_armor", "Giáp trụ Trung Hoa"),
            ("ch_acc", "Trang sức Trung Hoa"),
            ("eu_weapon", "Vũ khí Châu Âu"),
            ("eu_armor", "Giáp trụ Châu Âu"),
            ("eu_acc", "Trang sức Châu Âu"),
            ("alchemy", "Giả kim thuật"),
            ("articles", "Vật phẩm tiêu hao"),
            ("cos", "Thú nuôi (COS)"),
            ("costume", "Thời trang & Nghề"),
            ("etc", "Bùa Sưu Tập & Khác")
        };

        // ====================== MENU WINDOWS MECHANICS IMPLEMENTATION ======================
        public class RensarenPartyMemberInfo
        {
            public string name;
            public int level;
            public int race;
            public int gender;
            /// <summary>
            /// New members start with portraitIndex 1, hpPct and mpPct at 1, an empty guild and
            /// city name, and isNear true.
            /// </summary>
            public int portraitIndex = 1;
            public string role;
            public string guild = "";
            public float hpPct = 1f;
            public float mpPct = 1f;
            public Vector3 worldPos;
            public Vector3 patrolHomePos;
            /// <summary>
            /// Vector3 is a struct and cannot be null, so this separate flag records whether
            /// worldPos holds a real position.
            /// </summary>
            public bool hasWorldPos;
            public float patrolAngle;
            public float distanceToPlayer;
            public float farawayRatio;
            public string cityName = "";
            public bool isNear = true;
        }

        private class PartyRoom
        {
            public int roomId;
            public string title;
            public string leader;
            public int leaderRace;
            public string city;
            public string purpose;
            public int minLv;
            public int maxLv;
            public bool expShare;
            public bool itemShare;
            public bool allowMemberInvite = true;
            public int maxMembers = 8;
            /// <summary>
            /// The list is created with the room, so members is not null on a new room. maxMembers
            /// defaults to 8.
            /// </summary>
            public List<RensarenPartyMemberInfo> members = new List<RensarenPartyMemberInfo>();
        }

        private class AcademyApprentice
        {
            public string name;
            public int level;
            /// <summary>
            /// The accumulated experience is kept as an int.
            /// </summary>
            public int expAccum;
        }

        private class StallListing
        {
            /// <summary>
            /// slotIdx is the listing's stall position, while invIdx is the bag index of the item
            /// being sold.
            /// </summary>
            public int slotIdx;
            public int invIdx; // Bag inventory index
            public int itemId;
            public int count;
            /// <summary>
            /// Price is a long, matching MarketOffer.goldPrice.
            /// </summary>
            public long price;
            public string name;
        }
    }
}
