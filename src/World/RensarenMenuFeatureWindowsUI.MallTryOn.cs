/*
 * Supports the Silk mall's try-on preview. It builds a bonus text line for each mall item, records
 * which item is being previewed in each avatar slot and in the pet slot, and connects the rotate
 * buttons to the preview stage. ToggleMallTryOnItem writes the shared _mallTry* id fields and
 * _mallPetAnimMode. IsMallItemActiveInTryOn reads those same fields to decide whether an item is
 * currently shown. ResetMallTryOn clears all of them and also resets the wing flap flag and the
 * stage rotation. An id of 0 in any of these fields means nothing is previewed in that slot.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Returns one display line from a single chain of checks, and the first check that matches
        /// wins. The five avatar slots are matched first by exact slot. Then substrings of the code
        /// are matched, with the "booth" slot check placed among them, and then the pet slot. If
        /// nothing matches, the item's own desc is used, and after that a generic sentence. Because
        /// of this order, a pet-slot item whose code contains, say, BALLOON_ gets the balloon text
        /// rather than a pet text.
        /// </summary>
        private static string GetMallItemBonusSummary(RENSAREN.Core.RensarenGameItemDef def)
        {
            if (def == null) return "";
            // A null code becomes an empty string and is upper-cased, so every Contains check
            // below ignores case and never throws. The slot comparisons are still exact and
            // case-sensitive.
            string c = (def.code ?? "").ToUpperInvariant();
            if (def.slot == "avatar_spirit")
                return "Bị động: +15% HP/MP • Giáng Thế (N): +20% Sát thương, +10% Tốc độ (28 ngày)";

            if (def.slot == "avatar_flag")
                return "+5 STR • +5 INT (Chiến Kỳ Rồng Vàng)";

            if (def.slot == "avatar_attach")
                return "+5% Tỷ lệ tấn công HitRate (Phụ kiện Avatar, tối đa 1 dòng Phép)";

            if (def.slot == "avatar_dress")
                return "+5% Sát thương • +150 HP • +1% May mắn • +1% Bỏ qua thủ (tối đa 4 dòng Phép)";

            if (def.slot == "avatar_hat")
                return "+5% Hấp thụ sát thương (Thủ) • +150 MP (Mũ Avatar, tối đa 2 dòng Phép)";

            if (c.Contains("REVERSE_RETURN_SCROLL"))
                return "Dịch chuyển ngược tức thì (1.0s) về vị trí tử trận hoặc điểm hồi thành gần nhất (PK2: 1,000ms)";

            if (c.Contains("RETURN_SCROLL_HIGH_SPEED"))
                return "Hồi thành siêu tốc chỉ trong 1.0 giây (PK2: 1,000ms)";

            if (c.Contains("DAMAGE_INC_20P"))
                return "+20% Sát thương Vật lý & Phép thuật trong 30 phút (EFP: item_charge_damage_up)";

            if (c.Contains("DAMAGE_ABS_20P"))
                return "+20% Hấp thụ sát thương (giảm 20% sát thương nhận vào) trong 30 phút";

            if (c.Contains("MALL_HP_INC"))
                return "Tăng Sinh lực tối đa trong 30 phút (PK2: 1,800,000ms • item_charge_hp)";

            if (c.Contains("MALL_MP_INC"))
                return "Tăng Nội lực tối đa trong 30 phút (PK2: 1,800,000ms • item_charge_mp)";

            if (c.Contains("MALL_RESURRECTION"))
                return "Hồi sinh tức thì 100% HP/MP 0% mất EXP hoặc kích hoạt Hộ Mệnh 30 phút";

            if (c.Contains("MOVE_SPEED_UP_100"))
                return "+100% Tốc độ di chuyển trong 60 phút (PK2: 3,600,000ms)";

            if (c.Contains("MOVE_SPEED_UP_50"))
                return "+50% Tốc độ di chuyển trong 60 phút (PK2: 3,600,000ms)";

            if (c.Contains("GLOBAL_CHATTING"))
                return "Loa Thế Giới: Gửi thông báo toàn máy chủ nổi bật trên màn hình";

            if (def.slot == "booth")
                return "Trang trí Gian hàng 3D sống động (Quầy trưng bày cá nhân PK2)";

            if (c.Contains("COS_P_REVIVAL"))
                return "Hồi sinh Thú chiến đấu & phục hồi đầy 1000/1000 HGP";

            if (c.Contains("COS_P_CURE_ALL"))
                return "Giải trừ toàn bộ dị trạng bất lợi cho Thú nuôi";

            if (c.Contains("COS_P_EXTENSION"))
                return "Gia hạn thêm +28 ngày sử dụng cho Thú nhặt đồ";

            if (c.Contains("BALLOON_"))
            {
                // The damage tags are tested before the stat suffixes. So a code like
                // BALLOON_DMG_UP_STR gets the damage line, not the +260 HP line.
                if (c.Contains("DMG_UP")) return "Khí cầu Buff 60p: +5% Sát thương Vật lý & Phép";
                if (c.Contains("DMG_ABS")) return "Khí cầu Buff 60p: +5% Hấp thụ Sát thương";
                if (c.EndsWith("_STR")) return "Khí cầu Buff 60p: +260 HP & +28 Công Vật lý";
                if (c.EndsWith("_INT")) return "Khí cầu Buff 60p: +260 MP & +28 Công Phép";
                return "Khí cầu Buff 60p: Cường hóa chỉ số chiến đấu";
            }

            if (c.Contains("PREMIUM_") || c.Contains("TIME_SERVICE_TICKET") || c.Contains("E091216_PINE"))
            {
                // Any code containing GOLD or PLUS is treated as the gold tier. Every other
                // premium or time-service ticket falls through to the silver line.
                bool gold = c.Contains("GOLD") || c.Contains("PLUS");
                bool pine = c.Contains("E091216_PINE");
                // The duration comes from both the code and the name, so the label can differ
                // between tickets that share a tier.
                float sec = RensarenWorldManager.ResolveTimedTicketDurationSec(def.code, def.name);
                // Durations of one day or more are shown in whole days, and shorter ones in whole
                // minutes. For example, 604800 s gives 604800/86400 = 7 and the label "7 ngày". A
                // value of 1800 s is below 86400, so it gives 1800/60 = 30 and the label "30p".
                string dLabel = sec >= 86400f ? $"{Mathf.RoundToInt(sec / 86400f)} ngày" : $"{Mathf.RoundToInt(sec / 60f)}p";
                // The event pine check comes before the tier check, so a pine code that also
                // contains GOLD still returns the pine line.
                if (pine) return "Lá Thông Sự Kiện 60p: +5% Công/Thủ • +270 HP/MP • +12 Phòng thủ • +10% Tốc chạy";
                if (!gold) return "VIP Bạc (" + dLabel + "): +5% Công/Thủ • +450 HP/MP • +20 Phòng thủ • +5% Tốc chạy • +60% EXP/SP";
                return "VIP Vàng (" + dLabel + "): +10% Công/Thủ • +900 HP/MP • +40 Phòng thủ • +5% Tốc chạy • +100% EXP/SP";
            }

            if (c.Contains("PET_GROWTH"))
                return "Thú chiến đấu +3 Cấp ngay lập tức & hồi đầy 1000/1000 HGP";

            if (c.Contains("HP_SUPERSET_"))
                return "Hồi 100% HP ngay lập tức + mở thêm x50 Bình Hồi Phục HP lớn";

            if (c.Contains("MP_SUPERSET_"))
                return "Hồi 100% MP ngay lập tức + mở thêm x50 Bình Hồi Phục MP lớn";

            if (c.Contains("REPAIR_HAMMER"))
                return "Sửa chữa từ xa 100% Độ bền toàn bộ trang bị đang mặc";

            if (c.Contains("NASRUN_EXTENSION") || c.Contains("NASRUN_UMDU"))
                return "Gia hạn Đá Quỷ & đặt lại tức thì thời gian hồi Ác Quỷ Giáng Thế";

            if (c.Contains("GACHA_CARD"))
                return "Thẻ Quay Thưởng Magic POP: Nhận Vàng, SP hoặc Silk thưởng";

            if (c.Contains("SKILL_RESTORATION"))
                return "+25,000 Điểm Kỹ Năng (SP) & hỗ trợ tẩy điểm kỹ năng";

            if (c.Contains("INVENTORY_ADDITION"))
                return "Mở rộng thêm ô chứa đồ trong Hành trang cá nhân";

            if (c.Contains("WAREHOUSE_ADDITION"))
                return "Mở rộng thêm ô lưu trữ trong Kho Đồ NPC";

            if (c.Contains("RONDO_03"))
                return "Đá Tách Khảm Giả Kim: Tháo bỏ Đá Phép/Lỗ khảm khỏi trang bị";

            if (def.slot == "pet")
            {
                // Both subtype spellings count as mounts. Within mounts, only UNICORN codes get
                // the Lv.75 stats; every other mount gets the Lv.80 line.
                if (def.subType == "mount_pet" || def.subType == "mount")
                {
                    if (c.Contains("UNICORN")) return "Thú cưỡi 3D Lv.75 • HP 8,875 • Chạy 12.0 m/s";
                    return "Thú cưỡi 3D theo Cấp • HP 10,396 (Lv.80) • Chạy 15.0 m/s";
                }
                if (def.subType == "grab_pet") return "Thú nhặt đồ 3D (28 ngày • 28 ô túi • Chạy 12.0 m/s) • Triệu hồi song song Thú chiến đấu!";
                // A combat pet with none of these animal names falls to the generic evolution
                // line. Because each check is a substring test, the earlier names take priority if
                // a code contains more than one.
                if (c.Contains("BEAR")) return "Thú chiến đấu 3D • Gấu Chiến (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                if (c.Contains("WHITEWOLF")) return "Thú chiến đấu 3D • Bạch Lang (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                if (c.Contains("FOX")) return "Thú chiến đấu 3D • Cửu Vĩ Hồ (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                if (c.Contains("PENGUIN")) return "Thú chiến đấu 3D • Chim Cánh Cụt (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                if (c.Contains("KANGAROO")) return "Thú chiến đấu 3D • Chuột Túi Chiến (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                if (c.Contains("RAVEN")) return "Thú chiến đấu 3D • Quạ Đen (Nuôi từ Cấp 1 → Tiến hóa Cấp 40)";
                return "Thú chiến đấu 3D (Nuôi từ Cấp 1 → Tiến hóa dạng Giáp Chiến ở Cấp 40)";
            }

            if (!string.IsNullOrEmpty(def.desc)) return def.desc;
            return "Vật phẩm hỗ trợ đặc biệt trong Cửa hàng Tơ Lụa.";
        }

        /// <summary>
        /// An item is active when its id is held in any avatar slot field or in the pet field. The
        /// general _mallTryOnItemId only counts for items that are neither pets nor avatar_ slots.
        /// This matters because Toggle writes _mallTryOnItemId on every click, even when it is
        /// turning an avatar item off. Without the filter, a dress that was just removed would
        /// still read as active.
        /// </summary>
        private bool IsMallItemActiveInTryOn(RENSAREN.Core.RensarenGameItemDef def)
        {
            if (def == null) return false;
            return def.id == _mallTryDressId || def.id == _mallTryHatId || def.id == _mallTryAttachId || def.id == _mallTrySpiritId || def.id == _mallTryFlagId || def.id == _mallTryPetId || (def.slot != "pet" && (def.slot == null || !def.slot.StartsWith("avatar_", StringComparison.OrdinalIgnoreCase)) && def.id == _mallTryOnItemId);
        }

        /// <summary>
        /// _mallTryOnItemId always records the last item clicked. The per-slot fields are what
        /// actually flip on and off.
        /// </summary>
        private void ToggleMallTryOnItem(RENSAREN.Core.RensarenGameItemDef def)
        {
            if (def == null) return;
            _mallTryOnItemId = def.id;
            if (def.slot == "pet")
            {
                // Clicking the pet already shown clears both the pet field and the general id.
                // Picking a new pet starts it in the "stand" animation.
                if (_mallTryPetId == def.id) { _mallTryPetId = 0; _mallTryOnItemId = 0; }
                else { _mallTryPetId = def.id; _mallPetAnimMode = "stand"; }
            }
            else
            {
                // Clicking any non-pet item hides the previewed pet. Choosing a pet, by contrast,
                // leaves the avatar slot fields as they were.
                _mallTryPetId = 0;
                // Each avatar slot flips independently: clicking the same id clears it, and
                // clicking another id replaces it. Slots not listed here, such as consumables,
                // only change _mallTryOnItemId. Clicking one of those again leaves it selected.
                switch (def.slot)
                {
                    case "avatar_dress":
                        _mallTryDressId = (_mallTryDressId == def.id) ? 0 : def.id;
                        break;
                    case "avatar_hat":
                        _mallTryHatId = (_mallTryHatId == def.id) ? 0 : def.id;
                        break;
                    case "avatar_attach":
                        _mallTryAttachId = (_mallTryAttachId == def.id) ? 0 : def.id;
                        break;
                    case "avatar_spirit":
                        _mallTrySpiritId = (_mallTrySpiritId == def.id) ? 0 : def.id;
                        break;
                    case "avatar_flag":
                        _mallTryFlagId = (_mallTryFlagId == def.id) ? 0 : def.id;
                        break;
                }
            }
        }

        private void ResetMallTryOn()
        {
            _mallTryOnItemId = 0;
            _mallTryDressId = 0;
            _mallTryHatId = 0;
            _mallTryAttachId = 0;
            _mallTrySpiritId = 0;
            _mallTryFlagId = 0;
            _mallTryPetId = 0;
            _mallPetAnimMode = "stand";
            _mallWingFastFlap = false;
            // The stage may not exist, hence the null-conditional call. Everything else is cleared
            // even when it is missing.
            _mallPreviewStage?.ResetRotation();
        }

        /// <summary>
        /// Makes a button rotate the preview while it is held down. isLeft picks the direction. An
        /// EventTrigger already on the button is reused, and one is added only when none is
        /// present. Nothing is attached if either the button or the stage is null.
        /// </summary>
        private static void AttachHoldRotateEvents(GameObject btnGo, RensarenEquipmentPreviewStage stage, bool isLeft)
        {
            if (btnGo == null || stage == null) return;
            var trig = btnGo.GetComponent<UnityEngine.EventSystems.EventTrigger>();
            if (trig == null) trig = btnGo.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            AddTriggerEvent(trig, UnityEngine.EventSystems.EventTriggerType.PointerDown, () => stage.StartHoldRotation(isLeft));
            // Rotation stops on release and also when the pointer leaves the button. Without the
            // exit handler, dragging off the button before releasing could leave the model
            // spinning.
            AddTriggerEvent(trig, UnityEngine.EventSystems.EventTriggerType.PointerUp, () => stage.StopHoldRotation());
            AddTriggerEvent(trig, UnityEngine.EventSystems.EventTriggerType.PointerExit, () => stage.StopHoldRotation());
        }
    }
}
