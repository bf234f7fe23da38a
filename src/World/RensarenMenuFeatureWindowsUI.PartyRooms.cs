/*
 * Builds a fixed set of party rooms for the party-matching window and lets the current character
 * join or leave one of them. The state these methods share is the room list `_partyRooms`, the id
 * counter `_nextPartyRoomId`, the room the player is in (`_joinedParty`) and the highlighted room
 * (`_ptmSelectedRoomId`). `SeedPartyRooms` must run before joining or leaving can find any rooms.
 * `JoinPartyRoomInternal` moves the character's member entry into a room. `LeaveCurrentParty`
 * takes that entry out, closes a room left empty and hands leadership on. Both end by refreshing
 * the HUD and whichever party windows need it.
 */
using System.Collections.Generic;
using System.Linq;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the room list from fixed data, so calling it again throws away any rooms that
        /// were changed by joining or leaving. Fourteen rooms are added in the order of the
        /// numbered blocks, and after the reset they get ids 1 to 14 in that order.
        /// </summary>
        private void SeedPartyRooms()
        {
            // Local helper that takes the current counter value as the new room's id and then
            // increments the counter. It appends the room to `_partyRooms` and returns it, though
            // none of the calls below use the return value. The list passed in becomes the room's
            // own `members` list, so later `Add` and `RemoveAll` calls change that same list.
            PartyRoom AddRoom(string title, string leader, int leaderRace, string city, string purpose, int minLv, int maxLv,
                bool expShare, bool itemShare, List<RensarenPartyMemberInfo> mems)
            {
                // Capacity comes only from exp share: true gives 8 slots and false gives 4,
                // whatever `itemShare` is. The leader string is not checked against the member
                // list.
                var r = new PartyRoom
                {
                    roomId = _nextPartyRoomId++,
                    title = title, leader = leader, leaderRace = leaderRace,
                    city = city, purpose = purpose, minLv = minLv, maxLv = maxLv,
                    expShare = expShare, itemShare = itemShare, maxMembers = expShare ? 8 : 4,
                    members = mems
                };
                _partyRooms.Add(r);
                return r;
            }

            // Clearing the list and resetting the counter together keep ids starting at 1 each
            // time. Without the reset, ids would keep climbing across repeated seedings.
            _partyRooms.Clear();
            _nextPartyRoomId = 1;

            // 1. Train Lăng Tần (Exp/item Share)
            string s1t = "Train Lăng Tần Thủy Hoàng — 8/8 Auto Share";
            string s1l = "LongKiếm_VN"; int s1lr = 0; string s1c = "Trường An"; string s1p = "Luyện cấp";
            int s1min = 70; int s1max = 85; bool s1es = true; bool s1is = true;
            var s1m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "LongKiếm_VN", level = 80, race = 0, gender = 0, portraitIndex = 1, role = "Đại Đao Hỏa", guild = "Thiên Long Minh", hpPct = 0.94f, mpPct = 0.82f },
                new RensarenPartyMemberInfo { name = "BăngTâm", level = 78, race = 0, gender = 1, portraitIndex = 3, role = "Kiếm Khiên Băng", guild = "Thiên Long Minh", hpPct = 0.88f, mpPct = 0.76f },
                new RensarenPartyMemberInfo { name = "HỏaVân", level = 79, race = 0, gender = 0, portraitIndex = 6, role = "Thương Pháp Hỏa", guild = "Hoàng Kim Các", hpPct = 0.96f, mpPct = 0.90f }
            };
            // Every block fills locals and passes them by position, so they must follow
            // `AddRoom`'s parameter order: title, leader, leader race, city, purpose, min level,
            // max level, exp share, item share, members. In each block the leader's entry is first
            // in the member list.
            AddRoom(s1t, s1l, s1lr, s1c, s1p, s1min, s1max, s1es, s1is, s1m);

            // 2. PT Châu Âu (Valhalla)
            string s2t = "PT Châu Âu 8/8 — Tuyển Chiến Binh / Pháp Sư / Bard";
            string s2l = "Valhalla"; int s2lr = 1; string s2c = "Constantinople"; string s2p = "Luyện cấp";
            int s2min = 70; int s2max = 88; bool s2es = true; bool s2is = true;
            var s2m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "Valhalla", level = 80, race = 1, gender = 0, portraitIndex = 1, role = "Chiến Binh", guild = "Valhalla", hpPct = 0.90f, mpPct = 0.84f },
                new RensarenPartyMemberInfo { name = "ArcaneWiz", level = 79, race = 1, gender = 0, portraitIndex = 4, role = "Pháp Sư", guild = "Valhalla", hpPct = 0.82f, mpPct = 0.65f },
                new RensarenPartyMemberInfo { name = "HolyPriest", level = 80, race = 1, gender = 1, portraitIndex = 2, role = "Mục Sư", guild = "Valhalla", hpPct = 0.96f, mpPct = 0.88f },
                new RensarenPartyMemberInfo { name = "ShadowRogue", level = 78, race = 1, gender = 0, portraitIndex = 7, role = "Đạo Tặc", guild = "Olympus", hpPct = 0.93f, mpPct = 0.90f }
            };
            AddRoom(s2t, s2l, s2lr, s2c, s2p, s2min, s2max, s2es, s2is, s2m);

            // 3. Săn Boss
            string s3t = "Săn Boss Ô Lỗ Tề & Isyutaru (Ngoại thành Hòa Điền)";
            string s3l = "ThiênSát_EU"; int s3lr = 1; string s3c = "Hòa Điền"; string s3p = "Săn Boss";
            int s3min = 40; int s3max = 90; bool s3es = true; bool s3is = true;
            var s3m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "ThiênSát_EU", level = 80, race = 1, gender = 0, portraitIndex = 2, role = "Chiến Binh", guild = "Olympus", hpPct = 0.91f, mpPct = 0.85f },
                new RensarenPartyMemberInfo { name = "ClericPro", level = 79, race = 1, gender = 1, portraitIndex = 5, role = "Mục Sư Buff", guild = "Olympus", hpPct = 1.00f, mpPct = 0.72f },
                new RensarenPartyMemberInfo { name = "BardBuff", level = 76, race = 1, gender = 1, portraitIndex = 8, role = "Nhạc Công", guild = "Olympus", hpPct = 0.98f, mpPct = 0.68f }
            };
            AddRoom(s3t, s3l, s3lr, s3c, s3p, s3min, s3max, s3es, s3is, s3m);

            // 4. Đôn Hoàng buôn tơ lụa (2/4)
            string s4t = "Đi Buôn 5 Sao Trường An ↔ Đôn Hoàng (Tuyển Bảo Tiêu)";
            string s4l = "HàoKiệt_RENSAREN"; int s4lr = 0; string s4c = "Đôn Hoàng"; string s4p = "Đi Buôn";
            // Both share flags are false here, so this room gets 4 slots and starts at 2 of 4.
            int s4min = 55; int s4max = 85; bool s4es = false; bool s4is = false;
            var s4m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "HàoKiệt_RENSAREN", level = 75, race = 0, gender = 0, portraitIndex = 4, role = "Thương Nhân", guild = "Tơ Lụa Hội", hpPct = 0.95f, mpPct = 0.91f },
                new RensarenPartyMemberInfo { name = "BảoTiêu99", level = 80, race = 0, gender = 0, portraitIndex = 8, role = "Bảo Tiêu", guild = "Tơ Lụa Hội", hpPct = 0.99f, mpPct = 0.88f }
            };
            AddRoom(s4t, s4l, s4lr, s4c, s4p, s4min, s4max, s4es, s4is, s4m);

            // 5. Bãi quái Đôn Hoàng nhiệm vụ (2/8)
            string s5t = "Làm Nhiệm Vụ Bãi Quái Đôn Hoàng (Cấp 20~40)";
            string s5l = "TiểuLongNữ"; int s5lr = 0; string s5c = "Đôn Hoàng"; string s5p = "Nhiệm vụ";
            int s5min = 15; int s5max = 45; bool s5es = true; bool s5is = true;
            var s5m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "TiểuLongNữ", level = 32, race = 0, gender = 1, portraitIndex = 1, role = "Kiếm Băng", guild = "Hiệp Khách", hpPct = 0.92f, mpPct = 0.84f },
                new RensarenPartyMemberInfo { name = "ĐaoKhách_28", level = 28, race = 0, gender = 0, portraitIndex = 9, role = "Đại Đao", guild = "Hiệp Khách", hpPct = 0.87f, mpPct = 0.90f }
            };
            AddRoom(s5t, s5l, s5lr, s5c, s5p, s5min, s5max, s5es, s5is, s5m);

            // 6. Cánh đồng Trường An tân thủ (2/8)
            string s6t = "Luyện Cấp Cánh Đồng Trường An (Tân thủ 1~25)";
            string s6l = "HuyềnVũ_VN"; int s6lr = 0; string s6c = "Trường An"; string s6p = "Luyện cấp";
            int s6min = 1; int s6max = 25; bool s6es = true; bool s6is = true;
            var s6m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "HuyềnVũ_VN", level = 18, race = 0, gender = 0, portraitIndex = 10, role = "Cung Thủ", guild = "", hpPct = 0.97f, mpPct = 0.91f },
                new RensarenPartyMemberInfo { name = "MỹNhân_16", level = 16, race = 0, gender = 1, portraitIndex = 6, role = "Nội Công", guild = "", hpPct = 0.95f, mpPct = 0.78f }
            };
            AddRoom(s6t, s6l, s6lr, s6c, s6p, s6min, s6max, s6es, s6is, s6m);

            // 7. Hang ổ quỷ Togui
            string s7t = "Phó bản Làng Quỷ Togui (Săn Bùa Thế Giới Lãng Quên)";
            string s7l = "DạƯng_EU"; int s7lr = 1; string s7c = "Samarkand"; string s7p = "Nhiệm vụ";
            int s7min = 65; int s7max = 85; bool s7es = true; bool s7is = true;
            var s7m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "DạƯng_EU", level = 76, race = 1, gender = 0, portraitIndex = 5, role = "Thuật Sĩ", guild = "Huyết Nguyệt", hpPct = 0.89f, mpPct = 0.74f },
                new RensarenPartyMemberInfo { name = "Valkyrie78", level = 78, race = 1, gender = 1, portraitIndex = 3, role = "Chiến Binh", guild = "Huyết Nguyệt", hpPct = 0.94f, mpPct = 0.86f },
                new RensarenPartyMemberInfo { name = "SeraBuff", level = 75, race = 1, gender = 1, portraitIndex = 7, role = "Mục Sư", guild = "Huyết Nguyệt", hpPct = 0.99f, mpPct = 0.81f }
            };
            AddRoom(s7t, s7l, s7lr, s7c, s7p, s7min, s7max, s7es, s7is, s7m);

            // 8. Bãi sơn tặc cấp 20~60 (Auto Share)
            string s8t = "Train Bãi Sơn Tặc & Hổ Tinh — 8/8 Auto Share";
            string s8l = "KiếmVũ_80"; int s8lr = 0; string s8c = "Trường An"; string s8p = "Luyện cấp";
            int s8min = 20; int s8max = 60; bool s8es = true; bool s8is = true;
            var s8m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "KiếmVũ_80", level = 42, race = 0, gender = 0, portraitIndex = 3, role = "Kiếm Khiên", guild = "Thiên Long Minh", hpPct = 0.91f, mpPct = 0.88f },
                new RensarenPartyMemberInfo { name = "HắcLong", level = 44, race = 0, gender = 0, portraitIndex = 11, role = "Thương Lôi", guild = "Thiên Long Minh", hpPct = 0.86f, mpPct = 0.77f }
            };
            AddRoom(s8t, s8l, s8lr, s8c, s8p, s8min, s8max, s8es, s8is, s8m);

            // 9. Hắc băng tuyết sơn
            string s9t = "Săn Boss Bạch Xà & Băng Nữ (Tuyết Sơn)";
            string s9l = "BăngHoàng"; int s9lr = 0; string s9c = "Hòa Điền"; string s9p = "Săn Boss";
            int s9min = MaxMailboxCapacity; int s9max = 90; bool s9es = true; bool s9is = true;
            var s9m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "BăngHoàng", level = 74, race = 0, gender = 1, portraitIndex = 9, role = "Băng Hỏa Kiếm", guild = "Hoàng Kim Các", hpPct = 0.93f, mpPct = 0.79f },
                new RensarenPartyMemberInfo { name = "LôiĐế_VN", level = 77, race = 0, gender = 0, portraitIndex = 12, role = "Cung Lôi", guild = "Hoàng Kim Các", hpPct = 0.90f, mpPct = 0.83f }
            };
            AddRoom(s9t, s9l, s9lr, s9c, s9p, s9min, s9max, s9es, s9is, s9m);

            // 10. Bãi ong Samarkand
            string s10t = "Bãi Ong & Bọ Cạp Samarkand — Chia đều 8/8";
            string s10l = "Leonidas"; int s10lr = 1; string s10c = "Samarkand"; string s10p = "Luyện cấp";
            int s10min = MaxMailboxCapacity; int s10max = 75; bool s10es = true; bool s10is = true;
            var s10m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "Leonidas", level = 64, race = 1, gender = 0, portraitIndex = 6, role = "Chiến Binh", guild = "Sparta", hpPct = 0.95f, mpPct = 0.87f },
                new RensarenPartyMemberInfo { name = "Athena_EU", level = 62, race = 1, gender = 1, portraitIndex = 4, role = "Pháp Sư", guild = "Sparta", hpPct = 0.85f, mpPct = 0.69f },
                new RensarenPartyMemberInfo { name = "ApolloBard", level = 63, race = 1, gender = 0, portraitIndex = 9, role = "Nhạc Công", guild = "Sparta", hpPct = 0.96f, mpPct = 0.82f }
            };
            AddRoom(s10t, s10l, s10lr, s10c, s10p, s10min, s10max, s10es, s10is, s10m);

            // 11. Bãi quái ngoại thành Constantinople cấp thấp
            string s11t = "Bãi Quái Ngoại Thành Constantinople (Cấp 10~35)";
            string s11l = "Arthur_EU"; int s11lr = 1; string s11c = "Constantinople"; string s11p = "Luyện cấp";
            int s11min = 10; int s11max = 35; bool s11es = true; bool s11is = true;
            var s11m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "Arthur_EU", level = 24, race = 1, gender = 0, portraitIndex = 8, role = "Chiến Binh", guild = "", hpPct = 0.93f, mpPct = 0.85f },
                new RensarenPartyMemberInfo { name = "ElenaWiz", level = 22, race = 1, gender = 1, portraitIndex = 1, role = "Pháp Sư", guild = "", hpPct = 0.89f, mpPct = 0.73f }
            };
            AddRoom(s11t, s11l, s11lr, s11c, s11p, s11min, s11max, s11es, s11is, s11m);

            // 12. Đoàn buôn tơ lụa
            string s12t = "Đoàn Buôn Tơ Lụa 5 Sao Hòa Điền ↔ Samarkand";
            string s12l = "KimPhúÔng"; int s12lr = 0; string s12c = "Hòa Điền"; string s12p = "Đi Buôn";
            // Item share is on but exp share is off, and capacity follows only exp share, so this
            // room still gets 4 slots.
            int s12min = 60; int s12max = 90; bool s12es = false; bool s12is = true;
            var s12m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "KimPhúÔng", level = 79, race = 0, gender = 0, portraitIndex = 13, role = "Thương Nhân", guild = "Tơ Lụa Hội", hpPct = 0.98f, mpPct = 0.92f },
                new RensarenPartyMemberInfo { name = "SátThủ_BG", level = 80, race = 0, gender = 0, portraitIndex = 5, role = "Bảo Tiêu", guild = "Tơ Lụa Hội", hpPct = 0.95f, mpPct = 0.86f }
            };
            AddRoom(s12t, s12l, s12lr, s12c, s12p, s12min, s12max, s12es, s12is, s12m);

            // 13. Nhiệm vụ săn ma vương
            string s13t = "Nhiệm vụ Săn Ma Vương & Chiến Trường Bãi Đá";
            string s13l = "Kratos_VN"; int s13lr = 1; string s13c = "Constantinople"; string s13p = "Nhiệm vụ";
            int s13min = 35; int s13max = 65; bool s13es = true; bool s13is = true;
            var s13m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "Kratos_VN", level = 52, race = 1, gender = 0, portraitIndex = 10, role = "Đạo Tặc", guild = "Olympus", hpPct = 0.91f, mpPct = 0.88f }
            };
            // This room is seeded with a single member, its leader.
            AddRoom(s13t, s13l, s13lr, s13c, s13p, s13min, s13max, s13es, s13is, s13m);

            // 14. Hòa Điền dã ngoại
            string s14t = "Train Đêm Hòa Điền 24/7 — Cần Mục Sư & Nhạc Công";
            string s14l = "ThiênĐế_80"; int s14lr = 0; string s14c = "Hòa Điền"; string s14p = "Luyện cấp";
            int s14min = 65; int s14max = 90; bool s14es = true; bool s14is = true;
            var s14m = new List<RensarenPartyMemberInfo> {
                new RensarenPartyMemberInfo { name = "ThiênĐế_80", level = 80, race = 0, gender = 0, portraitIndex = 2, role = "Đại Đao Hỏa", guild = "Thiên Long Minh", hpPct = 0.96f, mpPct = 0.89f },
                new RensarenPartyMemberInfo { name = "TuyếtNhi", level = 77, race = 0, gender = 1, portraitIndex = 10, role = "Cung Băng", guild = "Thiên Long Minh", hpPct = 0.92f, mpPct = 0.81f }
            };
            AddRoom(s14t, s14l, s14lr, s14c, s14p, s14min, s14max, s14es, s14is, s14m);

            // The first seeded room starts highlighted. If the list were empty the id would fall
            // back to -1.
            _ptmSelectedRoomId = _partyRooms.Count > 0 ? _partyRooms[0].roomId : -1;
        }

        /// <summary>
        /// Adds the character to `room` as a new member entry and makes that room the joined party.
        /// Null arguments, a room the player is already in and a full room each stop early, before
        /// anything changes. Otherwise the character's entry is removed from any previous room
        /// first, then the entry is added and the UI is refreshed.
        /// </summary>
        private void JoinPartyRoomInternal(PartyRoom room, RensarenSavedCharacter ch)
        {
            if (room == null || ch == null) return;
            // Rooms are compared by reference. Choosing the room the player is already in just
            // opens the player's own party window and adds no second entry.
            if (_joinedParty == room)
            {
                OpenMyPartyWindow();
                return;
            }

            // The capacity check runs before the old party is touched, so a rejected join leaves
            // the player where they were. For example, a 4-slot room holding 4 members is refused
            // and a toast shows "4/4".
            if (room.members.Count >= room.maxMembers)
            {
                _hud.ShowToast($"Tổ đội này đã đủ {room.maxMembers}/{room.maxMembers} thành viên!", true);
                return;
            }

            // Remove from old party if player was already in one
            if (_joinedParty != null)
            {
                // Entries are matched by `characterName`, so every entry in the old room with that
                // name is removed, not just the first.
                _joinedParty.members.RemoveAll(m => m.name == ch.characterName);
            }

            // Fills the new member entry from the saved character. The portrait is `bodyIndex + 1`
            // clamped to 1..13: `bodyIndex` 0 gives 1, and 20 gives 13. HP and MP ratios divide by
            // at least 1: hp 450 of maxHp 500 gives 0.9, and a maxHp of 0 divides by 1 rather than
            // by zero. These values are set once at join time and are not updated by this code.
            room.members.Add(new RensarenPartyMemberInfo
            {
                name = ch.characterName,
                level = ch.level,
                race = ch.race,
                gender = ch.gender,
                portraitIndex = Mathf.Clamp(ch.bodyIndex + 1, 1, 13),
                role = GetPlayerPartyRole(ch),
                guild = ch.guildName ?? "",
                hpPct = ch.hp / Mathf.Max(1f, ch.maxHp),
                mpPct = ch.mp / Mathf.Max(1f, ch.maxMp)
            });
            // After the entry is added, the room becomes the joined party and is highlighted in
            // the match list. `_ptmModal` is reset to 0, and `EnsurePartyMemberSpatialPositions`
            // is called with `false` for the room, which now includes the new member.
            _joinedParty = room;
            _ptmSelectedRoomId = room.roomId;
            _ptmModal = 0;
            EnsurePartyMemberSpatialPositions(room, false);

            // The count in the toast already includes the player just added. For example, joining
            // a 4-slot room that had 2 members shows 3/4.
            _hud.ShowToast($"Đã gia nhập Tổ đội [{room.title}] ({room.members.Count}/{room.maxMembers})!", true);
            _hud.RefreshQuickPartyHud();
            RefreshPartyMatch();

            // The party window is refreshed only if it is registered under "party" and currently
            // active. The match list and quick HUD above are refreshed every time.
            if (_wins.TryGetValue("party", out var w) && w != null && w.activeSelf)
            {
                RefreshPartyWindow();
            }
        }

        /// <summary>
        /// Takes the character out of the joined room and clears the joined-party state. It does
        /// nothing if no room is joined or the character is null.
        /// </summary>
        private void LeaveCurrentParty(RensarenSavedCharacter ch)
        {
            if (_joinedParty == null || ch == null) return;
            // The title and leader status are read before the entry is removed and before
            // `_joinedParty` is cleared. The toast and the leader hand-off below still need them
            // after the room may have been dropped.
            string title = _joinedParty.title;
            bool wasLeader = _joinedParty.leader == ch.characterName;

            _joinedParty.members.RemoveAll(m => m.name == ch.characterName);
            // A room left with no members is removed from `_partyRooms`. Otherwise, if the leaver
            // was the leader, leadership passes to `members[0]`, which is the earliest remaining
            // entry. For example, in a seeded room where the leader leaves, the second listed
            // member becomes leader.
            if (_joinedParty.members.Count == 0)
            {
                _partyRooms.Remove(_joinedParty); // Room closes
            }
            else if (wasLeader)
            {
                // Pass Leader to first member
                _joinedParty.leader = _joinedParty.members[0].name;
            }

            // Clears the joined room and the quick-party selection before refreshing, so the
            // refreshed views see no party.
            _joinedParty = null;
            SelectedQuickPartyMember = "";
            _hud.ShowToast($"Đã rời khỏi Tổ đội [{title}].", true);
            _hud.RefreshQuickPartyHud();
            RefreshPartyWindow();
            // The party window is refreshed every time, but the match list only when the "ptm"
            // window is registered and active.
            if (_wins.TryGetValue("ptm", out var w) && w != null && w.activeSelf)
            {
                RefreshPartyMatch();
            }
        }
    }
}
