/*
 * Holds the state of a large set of feature windows (alchemy, crafting, collection, item mall,
 * four pet windows, party, party matching, community, guild, academy, stall, stall search, Auto
 * Bot, fortress, trade, job, ranking, mail) and runs a small local simulation of party teammates.
 * Initialize must run first: it stores the HUD, owner and font, seeds sample data, registers every
 * window by key in one dictionary, builds the mall preview stage and closes all windows. Windows
 * open through SetOpen with their key, and ResolvePetWindowKey picks which of the four pet windows
 * fits an item or the character's state. Teammate positions are placed by
 * EnsurePartyMemberSpatialPositions and advanced by UpdatePartyMemberProximity, which fills the
 * distance, near flag and fade ratio of each member, while TickSimulatedPartyVitals nudges nearby
 * teammates' HP and MP. Stall drops from the inventory are checked here and left as a pending slot
 * for RefreshStall.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using static RENSAREN.Core.RensarenDatabase;


namespace RENSAREN.World
{
    /// <summary>
    /// Window system of menus & features.
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI : UnityEngine.MonoBehaviour
    {
        private RensarenWorldHudUI _hud;
        private RensarenWorldWindowsUI _owner;
        private UnityEngine.Font _font;

        /// <summary>
        /// Window roots keyed by the string given to RegisterWindow ("mall", "party", "stall" and
        /// so on); lookups here use TryGetValue, except that Initialize indexes "alchemy" and
        /// "mall" directly, so those two must already be registered at that point.
        /// </summary>
        private readonly Dictionary<string, GameObject> _wins = new Dictionary<string, GameObject>();

        // --- Alchemy State ---
        private int _alchModule /* 0 = Socket, 1 = Fusion, 2 = Alter */;
        private int _alchTab;
        private bool _alchCraftRecipeMode;
        private bool _alchShowGuidePopup;
        /// <summary>
        /// Inventory-index fields in this group start at -1, which matches no inventory position,
        /// so nothing is picked until a choice is made.
        /// </summary>
        private int _alchEquipInvIdx = -1;
        private bool _alchKeepEquipSlotEmpty;
        private int _alchMatInvIdx = -1;
        private bool _alchKeepMatSlotEmpty;
        private int _alchTabletInvIdx = -1;
        private int _alchStoneInvIdx = -1;
        private int _alchSocketStoneInvIdx = -1;
        private int _alchUpgradeStoneInvIdx = -1;
        private int _alchSelectedSocketSlot;
        private bool _alchDisjointAllMode;

        // --- Two-Step Execution & Animation State ---
        private int _alchPendingActionKind; // 0=None, 1=Socket, 2=Disjoint, 3=Fuse
        private string _alchRecipeCat = ""; // "all", "weapon", "defensive", etc.
        private int _alchRecipeSelectedId;
        private bool _alchUsePowder;
        private bool _alchUseRatio100;
        private bool _alchUseStoneMode;
        private int _alchPickerMode /* 0 = Equip, 1 = ResultMat, 2 = Tablet, 3 = Stone, 4 = SocketStone, 5 = UpgradeStone */;
        private int _alchConfirmActionKind;
        private string _alchConfirmTitle;
        private string _alchConfirmBody;
        private int _alchLastOutcome /* 0 = None, 1 = Success, 2 = Broken */;
        private string _alchLastResult;
        private bool _alchFusing;
        private float _alchFuseElapsed;
        private const float AlchFuseDuration = 1.25f;
        private float _alchOutcomeVfxUntil;
        private float _alchOutcomeVfxStart;
        private int _alchOutcomeVfxKind /* 1 = Success, 2 = Broken */;
        private bool _alchOutcomeIsSocket;
        private UnityEngine.UI.Image _alchProgressFill;
        private UnityEngine.UI.RawImage _alchAuraRaw;
        private UnityEngine.UI.RawImage _alchOutcomeRaw;
        private readonly List<UnityEngine.UI.RawImage> _alchStuffRaws = new List<UnityEngine.UI.RawImage>();
        /// <summary>
        /// Two parallel five-slot arrays: the same index pairs a side medallion image with a module
        /// number.
        /// </summary>
        private readonly UnityEngine.UI.Image[] _alchSideMedallionImgs = new UnityEngine.UI.Image[5];
        private readonly int[] _alchSideMedallionModules = new int[5];
        private UnityEngine.UI.Text _alchWinTitleText;
        private UnityEngine.UI.Text _alchFuseBtnLabel;
        private Transform _alchContent;


        // --- Crafting / Producing State ---
        private string _craftFilter = ""; // "" = All
        private int _craftSelectedRecipeId;
        /// <summary>
        /// Batch quantity starts at 1 rather than 0.
        /// </summary>
        private int _craftBatchQty = 1;
        private Transform _craftContent;

        // --- Collection / Lãng Quên State ---
        private int _collThemeIdx /* 0, 1, 2, 3 */;
        private Transform _collContent;

        // ═══════════════════════════════════════════════════════════════════
        // ITEM MALL
        // ═══════════════════════════════════════════════════════════════════
        private string _mallTab = "hot"; // hot, all, support, avatar, pet, alchemy
        private int _mallGenderFilter = -1; // -1 = all, 0 = Male, 1 = Female
        private string _mallSearch = "";
        private int _mallTryOnItemId = -1; // Preview selection
        private int _mallTryDressId = -1; // Preview shirt dress
        private int _mallTryHatId = -1; // Preview hat / cap graphic
        private int _mallTryAttachId = -1; // Preview shield / accessory line
        private int _mallTrySpiritId = -1;
        private int _mallTryFlagId = -1;
        private int _mallTryPetId = -1; // Pet ID previewed in mall (Attack, Grab, or Mount)
        private string _mallPetAnimMode = ""; // "", "atk", "run"
        private bool _mallWingFastFlap;
        private RensarenItemMallEntryDef _mallConfirmBuyEntry;
        private ScrollRect _mallScrollRect;
        /// <summary>Lưu vị trí cuộn dọc (verticalNormalizedPosition) giữa các lần refresh UI — chỉ reset khi đổi tab.</summary>
        private float _mallScrollNormPos = 1f;

        private Transform _mallContent;
        private InputField _mallSearchInput;
        private RensarenEquipmentPreviewStage _mallPreviewStage;

        // --- Pets State ---
        private int _petAttackTab;
        private int _petGrabTab;
        private int _petAttackSelectedId = -1;
        private int _petGrabSelectedId = -1;
        private int _petMountSelectedId = -1;
        private int _petTransportSelectedId = -1;
        /// <summary>
        /// Selected city for the job trade view; -1 means none, like the pet selection ids beside
        /// it.
        /// </summary>
        private int _jobTradeSelectedCityId = -1;
        private bool _petAttackRenaming;
        private bool _petGrabRenaming;
        private InputField _petAttackRenameInput;
        private InputField _petGrabRenameInput;
        /// <summary>
        /// Cleared by OpenPetWindowTab whenever the grab pet window is opened, together with the
        /// grab rename flag.
        /// </summary>
        private bool _petSetupDraftDirty;
        private bool _petDraftAutoGrab;
        private bool _petDraftGrabAll;
        private bool _petDraftLootGold;
        private bool _petDraftLootEquip;
        private bool _petDraftLootPotion;
        private bool _petDraftLootMisc;
        private Transform _petAttackContent;
        private Transform _petGrabContent;
        private Transform _petMountContent;
        private Transform _petTransportContent;

        /// <summary>RENSAREN_PET_RETARGET — egg heading Thú chiến đấu / Thú nhặt đồ / Thú cưỡi / Thồ hàng.</summary>
        public string ResolvePetWindowKey(int specificItemId = 0)
        {
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            RensarenSavedCharacter d = _hud?.World?.Stats?.CharData;

            // An explicit item id wins; otherwise the HUD's selected COS item is used, and 0 (no
            // HUD or nothing selected) skips the item checks below.
            int itemId = specificItemId > 0 ? specificItemId : (_hud != null ? _hud.SelectedCosHudItemId : 0);
            if (itemId > 0 && db != null)
            {
                RensarenGameItemDef def = db.GetItem(itemId);
                if (def != null)
                {
                    // Transport is tested before mount, and both before the subType strings, so an
                    // item that matches several rules gets the earliest key.
                    if (RensarenCompanionController.IsTransportPetItem(def)) return "pet_transport";
                    if (RensarenCompanionController.IsMountPetItem(def)) return "pet_mount";
                    if (def.subType == "grab_pet") return "pet_grab";
                    if (def.subType == "attack_pet") return "pet_attack";
                }
            }

            if (d != null)
            {
                // Migration runs before the active slot ids are read, so the checks below see the
                // migrated values.
                RensarenCompanionController.EnsureCosSlotsMigrated(d);
                // With no usable item, an active pet decides the window in the order attack, grab,
                // mount, transport.
                if (d.activeAttackPetItemId > 0) return "pet_attack";
                if (d.activeGrabPetItemId > 0) return "pet_grab";
                if (d.activeMountItemId > 0) return "pet_mount";
                if (d.activeTransportItemId > 0) return "pet_transport";

                if (db != null && d.inventory != null)
                {
                    // Last resort scans the inventory once per kind in the same priority; for
                    // example an inventory holding a mount item and a grab pet but no attack pet
                    // yields "pet_grab". Each pass resolves each entry through db.GetItem again.
                    if (d.inventory.Exists(x =>
                    {
                        RensarenGameItemDef def = db.GetItem(x.itemId);
                        return def != null && def.subType == "attack_pet";
                    })) return "pet_attack";
                    if (d.inventory.Exists(x =>
                    {
                        RensarenGameItemDef def = db.GetItem(x.itemId);
                        return def != null && def.subType == "grab_pet";
                    })) return "pet_grab";
                    if (d.inventory.Exists(x =>
                    {
                        RensarenGameItemDef def = db.GetItem(x.itemId);
                        return def != null && RensarenCompanionController.IsMountPetItem(def);
                    })) return "pet_mount";
                    if (d.inventory.Exists(x =>
                    {
                        RensarenGameItemDef def = db.GetItem(x.itemId);
                        return def != null && RensarenCompanionController.IsTransportPetItem(def);
                    })) return "pet_transport";
                }
            }

            // Fallback when nothing matched, including when there is no database and no character.
            return "pet_attack";
        }

        /// <summary>
        /// tabIdx is used only when the grab window is chosen, clamped to 0..2 (5 becomes 2); the
        /// other windows ignore it. A selectItemId of 0 keeps the previous selection for that
        /// window, while rename modes and the grab draft flag are reset on every call that resolves
        /// to them.
        /// </summary>
        public void OpenPetWindowTab(int tabIdx, int selectItemId = 0)
        {
            string winKey = ResolvePetWindowKey(selectItemId);

            if (winKey == "pet_grab")
            {
                _petGrabTab = Mathf.Clamp(tabIdx, 0, 2);
                if (selectItemId > 0) _petGrabSelectedId = selectItemId;
                _petGrabRenaming = false;
                _petSetupDraftDirty = false;
            }
            else if (winKey == "pet_mount")
            {
                if (selectItemId > 0) _petMountSelectedId = selectItemId;
            }
            else if (winKey == "pet_transport")
            {
                if (selectItemId > 0) _petTransportSelectedId = selectItemId;
            }
            else
            {
                if (selectItemId > 0) _petAttackSelectedId = selectItemId;
                _petAttackRenaming = false;
            }

            // The key decided above is the window opened, so a pet id of one kind always opens its
            // own window.
            SetOpen(winKey, true);
        }

        public void OpenJobTab(int tabIdx)
        {
            // Tab is clamped to 0..2 (for example -1 becomes 0) before the window opens;
            // RefreshJobTrade then rebuilds its content for that tab.
            _jobTab = Mathf.Clamp(tabIdx, 0, 2);
            SetOpen("job", true);
            RefreshJobTrade();
        }

        // --- Party Management State ---
        private readonly List<PartyRoom> _partyRooms = new List<PartyRoom>();
        /// <summary>
        /// Null means no party; every ActiveParty* property below falls back to a default in that
        /// case, such as 8 members and an empty member list.
        /// </summary>
        private PartyRoom _joinedParty;
        private bool _partySetupModalOpen;
        private bool _partySetupDraftExp = true;
        private bool _partySetupDraftItem;
        private bool _partySetupDraftAllowInv;
        /// <summary>
        /// Counter for new party room ids, starting at 1000.
        /// </summary>
        private int _nextPartyRoomId = 1000;
        private int _ptmSelectedRoomId = -1;
        private float _ptmRowClickTime;
        private int _ptmPage;
        private int _ptmModal; // 0 = Normal List, 1 = Search Modal, 2 = Register Modal
        private bool _ptmModalModifyMode;
        private string _ptmSearchName = "";
        private string _ptmPurposeFilter = "Tất cả";
        /// <summary>
        /// Default level bounds: 1 to 130 when searching, 1 to 140 when registering a room.
        /// </summary>
        private int _ptmSearchMinLv = 1;
        private int _ptmSearchMaxLv = 130;
        private string _ptmRegPurpose = "Luyện cấp";
        private int _ptmRegMinLv = 1;
        private int _ptmRegMaxLv = 140;
        private string _ptmRegTitle = "";
        private bool _ptmCreateExpShare = true;
        private bool _ptmCreateItemShare;
        private int _ptmAutoRace;

        private Transform _partyContent;
        private Transform _ptmContent;
        private InputField _ptmSearchNameInput;
        private InputField _ptmSearchMinInput;
        private InputField _ptmSearchMaxInput;
        private InputField _ptmRegTitleInput;
        private InputField _ptmRegMinInput;
        private InputField _ptmRegMaxInput;

        /// <summary>Khoảng cách bắt đầu làm mờ đồng đội.</summary>
        public const float PartyFadeStartUnits = 85f;
        /// <summary>Trong tầm này đồng đội được tính là ở gần.</summary>
        public const float PartyNearRangeUnits = 155f;

        // --- Community State ---
        private int _commuTab;
        private Transform _commuContent;
        private InputField _commuNameInput;

        // --- Guild State ---
        private int _guildTab;
        private Transform _guildContent;
        private InputField _guildInput;
        private readonly List<(string, string, int, int, bool)> _guildMembers = new List<(string, string, int, int, bool)>();
        private readonly List<string> _guildAllies = new List<string>();
        private readonly List<string> _guildEnemies = new List<string>();

        // --- Academy State ---
        private int _acadTab;
        private Transform _acadContent;
        private InputField _acadInput;
        private readonly List<AcademyApprentice> _apprentices = new List<AcademyApprentice>();
        private string _acadNoticeText;

        /// <summary>Có đang tham gia tổ đội hay không.</summary>
        public bool HasActiveParty => _joinedParty != null;

        /// <summary>Tiêu đề tổ đội.</summary>
        public string ActivePartyTitle => _joinedParty?.title ?? "";

        /// <summary>Trưởng nhóm.</summary>
        public string ActivePartyLeader => _joinedParty?.leader ?? "";

        /// <summary>Mục đích.</summary>
        public string ActivePartyPurpose => _joinedParty?.purpose ?? "Luyện cấp";

        /// <summary>EXP chung.</summary>
        public bool ActivePartyExpShare => _joinedParty != null && _joinedParty.expShare;

        /// <summary>Chia vật phẩm chung.</summary>
        public bool ActivePartyItemShare => _joinedParty != null && _joinedParty.itemShare;

        /// <summary>Sĩ số tối đa (mặc định 8).</summary>
        public int ActivePartyMaxMembers => _joinedParty == null ? 8 : _joinedParty.maxMembers;

        /// <summary>Danh sách đồng đội trong tổ (kể cả người chơi).</summary>
        public IReadOnlyList<RensarenPartyMemberInfo> ActivePartyMembers =>
            _joinedParty == null ? Array.Empty<RensarenPartyMemberInfo>() : _joinedParty.members;

        /// <summary>Người chơi bấm QUICK PARTY trên HUD → xem profile / HP-MP (một hồ sơ tại một thời điểm).</summary>
        public string SelectedQuickPartyMember { get; private set; }

        /// <summary>
        /// A null name is stored as an empty string. The quick-party HUD is refreshed on every
        /// call; the party window only when it is registered and currently active.
        /// </summary>
        public void SelectQuickPartyMember(string memberName)
        {
            SelectedQuickPartyMember = memberName ?? "";
            _hud?.RefreshQuickPartyHud();
            if (_wins.TryGetValue("party", out GameObject awin) && awin != null && awin.activeSelf)
                RefreshPartyWindow();
        }

        /// <summary>
        /// Case-insensitive match on member name, returning the first hit; blank names or no joined
        /// party give null.
        /// </summary>
        private RensarenPartyMemberInfo FindPartyMemberByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || _joinedParty == null || _joinedParty.members == null)
                return null;
            for (int i = 0; i < _joinedParty.members.Count; i++)
            {
                var m = _joinedParty.members[i];
                if (m != null && string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase))
                    return m;
            }
            return null;
        }

        /// <summary>Mở bảng Tổ đội.</summary>
        public void OpenMyPartyWindow()
        {
            SetOpen("party", true);
        }

        /// <summary>Mở cửa sổ Ghép tổ đội.</summary>
        public void OpenPartyMatchingWindow()
        {
            // Resets to modal 0 (the plain room list) so the window never reopens on a leftover
            // search or register modal.
            _ptmModal = 0;
            SetOpen("ptm", true);
        }
        
        /// <summary>
        /// Places every member that has no position yet, or all non-local members when
        /// forceResetAll is set, then recomputes proximity flags. Members that already have a
        /// position and city keep them but still advance the counter, so newly placed members get
        /// angles that continue the sequence.
        /// </summary>
        private void EnsurePartyMemberSpatialPositions(PartyRoom room, bool forceResetAll = false)
        {
            if (room == null || room.members == null)
                return;
            
            RensarenWorldManager wm = _hud?.World;
            RensarenSavedCharacter d = wm?.Stats?.CharData;
            // With no character loaded the local name is the empty string, and playerPos falls
            // back to Vector3.zero when there is no player controller.
            string localName = d?.characterName ?? "";
            // Fallback city name used when the world has no current city; the same fallback
            // appears in UpdatePartyMemberProximity so both compare against the same value.
            string playerCityName = wm?.CurrentCity?.name ?? "Hòa Điền";
            Vector3 playerPos = wm?.PlayerCtrl != null ? wm.PlayerCtrl.transform.position : Vector3.zero;
            
            // Unless gathering, a room bound to a city other than the player's is treated as a separate area.
            // Offsets there are stored raw, without playerPos, because the player is not in that
            // space.
            bool isDungeon = !forceResetAll && !string.IsNullOrEmpty(room.city) && !string.Equals(room.city, playerCityName, StringComparison.OrdinalIgnoreCase);
            
            int counter = 0;
            for (int i = 0; i < room.members.Count; i++)
            {
                var m = room.members[i];
                if (m == null) continue;
                
                // The local player is pinned to the player's position with zero distance and no
                // fade.
                if (m.name == localName)
                {
                    m.cityName = playerCityName;
                    m.worldPos = playerPos;
                    m.patrolHomePos = playerPos;
                    m.hasWorldPos = true;
                    m.distanceToPlayer = 0f;
                    m.isNear = true;
                    m.farawayRatio = 0f;
                    continue;
                }
                
                // Without forceResetAll, already placed members are left where they are.
                if (!forceResetAll && m.hasWorldPos && !string.IsNullOrEmpty(m.cityName))
                {
                    counter++;
                    continue;
                }

                // Angle advances 1.37 rad per placed member from 0.45: counter 0 gives 0.45, 1
                // gives 1.82, 2 gives 3.19, and 5 gives 7.30, which wraps to about 1.02 rad,
                // spreading members around the circle.
                float ang = (counter * 1.37f + 0.45f) % (Mathf.PI * 2f);
                m.patrolAngle = ang;
                
                if (isDungeon)
                {
                    m.cityName = room.city;
                    // Radius 25 to 75 units around the origin of that separate area.
                    float ox = UnityEngine.Random.Range(25f, 75f);
                    Vector3 patrolOff = new Vector3(Mathf.Cos(ang) * ox, 0f, Mathf.Sin(ang) * ox);
                    m.patrolHomePos = patrolOff;
                    m.worldPos = patrolOff;
                }
                else
                {
                    m.cityName = playerCityName;
                    // Unless gathering, some simulated teammates spawn outside both the 85 and 155 rings
                    // (178 to 235 units away); the rest spawn 20 to 56 units away.
                    bool isFar = !forceResetAll && counter >= 3 && (counter % 2 == 1);
                    // isFar holds for counters 3, 5, 7 and so on; the member placed with counter 3
                    // lands 178 to 235 units away, beyond the 155-unit near range, so its isNear
                    // is false. With forceResetAll no member is far.
                    float radialDist = isFar
                        ? UnityEngine.Random.Range(178f, 235f)
                        : UnityEngine.Random.Range(20f, 56f);
                    
                    Vector3 offsetDir = new Vector3(Mathf.Cos(ang) * radialDist, 0f, Mathf.Sin(ang) * radialDist);
                    m.patrolHomePos = playerPos + offsetDir;
                    m.worldPos = m.patrolHomePos;
                }
                m.hasWorldPos = true;
                counter++;
            }
            
            // A dt of 0 recomputes distances and flags without applying any drift.
            UpdatePartyMemberProximity(0f);
        }
        
        /// <summary>
        /// Per-frame step: with dt above 0 each remote member drifts around its patrol home, then
        /// distance, near flag and fade ratio are recomputed; with dt of 0 or less only the flags
        /// are recomputed. The local player also gets live HP and MP ratios here.
        /// </summary>
        public void UpdatePartyMemberProximity(float dt)
        {
            if (_joinedParty == null || _joinedParty.members == null) return;
            
            RensarenWorldManager wm = _hud?.World;
            RensarenSavedCharacter d = wm?.Stats?.CharData;
            string localName = d?.characterName ?? "";
            string playerCityName = wm?.CurrentCity?.name ?? "Hòa Điền";
            Vector3 playerPos = wm?.PlayerCtrl != null ? wm.PlayerCtrl.transform.position : Vector3.zero;
            
            for (int i = 0; i < _joinedParty.members.Count; i++)
            {
                var m = _joinedParty.members[i];
                if (m == null) continue;
                
                // Always sync player local character
                if (m.name == localName)
                {
                    m.cityName = playerCityName;
                    m.worldPos = playerPos;
                    m.patrolHomePos = playerPos;
                    m.hasWorldPos = true;
                    m.distanceToPlayer = 0f;
                    m.isNear = true;
                    m.farawayRatio = 0f;
                    
                    if (d != null)
                    {
                        // Max(1, maxHp) keeps the division defined: maxHp 0 gives hp divided by 1.
                        m.hpPct = d.hp / Mathf.Max(1f, d.maxHp);
                        m.mpPct = d.mp / Mathf.Max(1f, d.maxMp);
                    }
                    continue;
                }
                
                // Must have valid spatial identity
                if (!m.hasWorldPos || string.IsNullOrEmpty(m.cityName))
                {
                    // The first member found without a position triggers placement for the whole
                    // room; that call recomputes every flag with dt 0, and returning here skips
                    // this call's drift for the remaining members.
                    EnsurePartyMemberSpatialPositions(_joinedParty, false);
                    return;
                }
                
                // PATROL / DRIFT SIMULATION: slow circular wander around own patrolHomePos
                if (dt > 0f)
                {
                    // Speeds are 0.22, 0.30 and 0.38 rad per second for indices with remainder 0,
                    // 1 and 2 modulo 3.
                    m.patrolAngle += dt * (0.22f + (i % 3) * 0.08f); // unique slow drifting speeds
                    // The z axis uses 0.85 times the angle, so the path is a looping curve rather
                    // than a circle, always within 7.5 units of patrolHomePos on each axis.
                    Vector3 localDrift = new Vector3(Mathf.Cos(m.patrolAngle) * 7.5f, 0f, Mathf.Sin(m.patrolAngle * 0.85f) * 7.5f);
                    m.worldPos = m.patrolHomePos + localDrift;
                }
                
                // Calculate proximity flags (PartyNearRangeUnits / 155f)
                if (!string.Equals(m.cityName, playerCityName, StringComparison.OrdinalIgnoreCase))
                {
                    // Members in another city get the sentinel distance 9999, are never near, and
                    // are fully faded.
                    m.distanceToPlayer = 9999f;
                    m.isNear = false;
                    m.farawayRatio = 1f;
                }
                else
                {
                    // Distance is measured on the horizontal XZ plane; height differences are
                    // ignored.
                    Vector2 dXZ = new Vector2(m.worldPos.x - playerPos.x, m.worldPos.z - playerPos.z);
                    float dist = dXZ.magnitude;
                    m.distanceToPlayer = dist;
                    m.isNear = dist <= PartyNearRangeUnits; // distance <= 155f to get UI health panel
                    
                    // Fade runs over 70 units starting at 85: distance 120 gives 35/70 = 0.5, and
                    // 155 gives exactly 1, so a member reaches full fade at the edge of the near
                    // range and stays at 1 beyond it.
                    if (dist <= PartyFadeStartUnits) // started at distance <= 85f to start dimming
                        m.farawayRatio = 0f;
                    else
                        m.farawayRatio = Mathf.Clamp01((dist - PartyFadeStartUnits) / Mathf.Max(1f, 70f));
                }
            }
        }
        
        /// <summary>
        /// Forcing the reset turns off the separate-area case, so every non-local member, even of a
        /// room bound to another city, is moved 20 to 56 units around the player in the player's
        /// city. The toast and quick-party refresh follow, and the party window is rebuilt only if
        /// it is open.
        /// </summary>
        public void GatherPartyMembersNearPlayer()
        {
            if (_joinedParty == null || _joinedParty.members == null) return;
            EnsurePartyMemberSpatialPositions(_joinedParty, true); // Re-spawns each member near the player
            _hud?.ShowToast("Đã tập hợp toàn bộ đồng đội Tổ đội về gần vị trí của bạn!", true);
            _hud?.RefreshQuickPartyHud();
            
            if (_wins.TryGetValue("party", out GameObject gw) && gw != null && gw.activeSelf)
                RefreshPartyWindow();
        }
        
        /// <summary>
        /// Only near, non-local members change. HP moves by -0.045 to +0.055 per call (about +0.005
        /// on average) and is held within 0.3 to 1.0; MP moves by -0.050 to +0.055 within 0.28 to
        /// 1.0. Example: HP 0.32 with a roll of -0.045 gives 0.275, clamped up to 0.3.
        /// </summary>
        public void TickSimulatedPartyVitals()
        {
            if (_joinedParty == null || _joinedParty.members == null) return;
            RensarenSavedCharacter d = _hud?.World?.Stats?.CharData;
            string localName = d?.characterName ?? "";
            
            for (int i = 0; i < _joinedParty.members.Count; i++)
            {
                var m = _joinedParty.members[i];
                if (m == null || m.name == localName) continue;
                
                if (m.isNear)
                {
                    float dHp = UnityEngine.Random.Range(-0.045f, 0.055f);
                    float dMp = UnityEngine.Random.Range(-0.050f, 0.055f);
                    m.hpPct = Mathf.Clamp(m.hpPct + dHp, 0.3f, 1.0f);
                    m.mpPct = Mathf.Clamp(m.mpPct + dMp, 0.28f, 1.0f);
                }
            }
        }

        // --- Stall State ---
        private bool _stallOpen;
        private bool _stallEditingTitle;
        private bool _stallEditingGreeting;
        /// <summary>
        /// Edit index and pending drop values use -1 for none; the pending inventory index and slot
        /// are set together by HandleInventoryDropOnStallSlot.
        /// </summary>
        private int _stallEditListingIdx = -1;
        private int _stallPendingDropInvIdx = -1;
        private int _stallPendingDropSlot = -1;
        private string _stallTitle = "";
        private string _stallGreeting = "Xin mời ghé qua xem giá cả và vật phẩm giao dịch chợ Silkroad!";
        /// <summary>
        /// Each listing records an inventory index and a counter slot; the drop handler keeps at
        /// most 10 listings, slots 0 to 9, and one listing per inventory index.
        /// </summary>
        private readonly List<StallListing> _stallListings = new List<StallListing>();
        private readonly List<string> _stallChatLog = new List<string>();
        private readonly List<string> _stallVisitors = new List<string>();
        private Transform _stallContent;
        private InputField _stallTitleInput;
        private InputField _stallGreetInput;
        private InputField _stallPriceInput;
        private InputField _stallQtyInput;
        private InputField _stallChatInput;

        // --- Stall Network State ---
        private string _stallNetClass = "all";
        private string _stallNetType = "all";
        private int _stallNetDegree;
        private string _stallNetSearch;
        private int _stallNetSortCol;
        private bool _stallNetSortAsc;
        private int _stallNetPage;
        private int _stallNetSelectedOfferId;
        private int _stallNetOpenDropdown;
        private Transform _stallNetContent;
        private InputField _stallNetSearchInput;
        private readonly List<MarketOffer> _marketOffers = new List<MarketOffer>();

        // --- Auto Bot State ---
        private int _recoverTab;
        private int _recoverPickerKind;
        private int _recoverPickerSlotIdx;
        private int _recoverPickerMasteryId;
        private bool _recoverPickerDropdownOpen;
        private int _recoverShopCat;
        private int _recoverShopQty;
        private Transform _recoverContent;

        // --- Fortress State ---
        private Transform _fortContent;
        private int _fortTab;
        private int _fortSelectedIdx;
        private readonly HashSet<int> _fortRegisteredIds = new HashSet<int>();
        /// <summary>
        /// The tax rate and tax vault arrays have three entries each and share indices; the tax
        /// target flags have seven.
        /// </summary>
        private readonly int[] _fortCustomTaxRate = new int[3];
        private readonly long[] _fortTaxVault = new long[3];
        private readonly bool[] _fortTaxTargets = new bool[7];

        // --- Trade & Job State ---
        private Transform _tradeContent;
        private Transform _jobContent;
        private int _jobTab;
        private InputField _jobAliasInput;
        private string _jobLastMsg;

        // --- Ranking State ---
        private Transform _rankContent;
        private int _rankTab;
        private int _rankJobSub;
        private int _rankTopSub;
        private int _rankPage;
        /// <summary>
        /// One donation total per index, three in all.
        /// </summary>
        private readonly long[] _rankPlayerDonations = new long[3];
        private bool _rankWeeklyRewardClaimed;
        private int _rankSessionFortKills;

        // --- Mailbox State ---
        private Transform _mailboxContent;
        private Transform _fanpageContent;
        private Transform _websiteContent;
        private int _mailMode;
        private int _mailSelectedId;
        private bool _mailSortBySender;
        private bool _mailSortAsc;
        private bool _mailMultiIsUnion;
        private readonly HashSet<string> _mailMultiSelected = new HashSet<string>();
        private string _mailDraftTo;
        private string _mailDraftTitle;
        private string _mailDraftBody;
        private InputField _mailToInput;
        private InputField _mailTitleInput;
        private InputField _mailBodyInput;
        private const string OfficialFanpageUrl = "https://www.facebook.com/";
        private const string OfficialWebsiteUrl = "https://www.game-portal.example/";

        // --- Trade Offer State ---
        private long _tradeOfferGold;
        private int _tradePanelMode;
        private bool _tradeLocked;
        private InputField _tradeGoldInput;
        private readonly List<int> _tradeOfferInvIndices = new List<int>();
        private readonly List<string> _tradeLog = new List<string>();
        private const int MaxMailboxCapacity = 50;

        /// <summary>Gian hàng cá nhân đang mở bán.</summary>
        public bool IsPersonalStallOpen => _stallOpen;

        /// <summary>Tiêu đề gian hàng hiển thị.</summary>
        public string PersonalStallTitle
        {
            get
            {
                // A custom title wins when it holds any non-whitespace text; otherwise the title
                // is built from the character name, or a generic title when there is none.
                if (!string.IsNullOrWhiteSpace(_stallTitle))
                    return _stallTitle;
                string nm = _hud?.World?.Stats?.CharData?.characterName;
                return string.IsNullOrWhiteSpace(nm) ? "Gian hàng cá nhân" : ("Gian hàng của " + nm);
            }
        }

        /// <summary>Chuột đang nằm trên cửa sổ Gian hàng.</summary>
        public bool IsScreenPointOverStall(UnityEngine.Vector2 screenPos, UnityEngine.Camera cam)
        {
            // False when the stall window is not registered or hidden. The camera may be null,
            // which Unity's RectangleContainsScreenPoint accepts for screen-space overlay
            // canvases.
            if (!_wins.TryGetValue("stall", out GameObject sw) || sw == null || !sw.activeSelf)
                return false;
            UnityEngine.RectTransform rt = sw.GetComponent<UnityEngine.RectTransform>();
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screenPos, cam);
        }

        /// <summary>Kéo từ ô túi đồ → một ô trên quầy (tối đa 10 ô).</summary>
        public void HandleInventoryDropOnStallSlot(int invIdx, int targetSlot)
        {
            // A non-null character implies a non-null _hud, which the direct _hud calls below rely
            // on. An inventory index outside the list does nothing.
            RensarenSavedCharacter d = _hud?.World?.Stats?.CharData;
            if (d == null || invIdx < 0 || invIdx >= d.inventory.Count)
                return;
            
            // Items can only be placed while the stall is closed for editing.
            if (_stallOpen)
            {
                _hud.ShowToast("Hãy nhấn 'Sửa đổi' để tạm dừng Gian hàng trước khi thêm vật phẩm!", true);
                return;
            }
            
            // The same inventory entry cannot be listed twice, nor can more than 10 listings
            // exist.
            if (_stallListings.Exists(x => x.invIdx == invIdx))
            {
                _hud.ShowToast("Vật phẩm này đã được bày trên quầy rồi!", true);
                return;
            }
            if (_stallListings.Count >= 10)
            {
                _hud.ShowToast("Gian hàng đã đạt tối đa 10 vật phẩm!", true);
                return;
            }
            
            // FREE DRAG ANYWHERE ANCHOR: if targetSlot is free, use it! Otherwise auto-place into first free cell.
            int resolvedSlot = (targetSlot >= 0 && targetSlot < 10) && !_stallListings.Exists(x => x.slotIdx == targetSlot) 
                ? targetSlot 
                : FindFirstFreeStallSlot();
            // A free target slot is kept; otherwise the lowest free slot is used. Example:
            // listings in slots 0 and 4 and a drop on 4 resolves to slot 1. -1 comes back only
            // when slots 0 to 9 are all taken.
            if (resolvedSlot < 0) return;

            // No listing is created here: the drop is recorded as pending (any listing being
            // edited is dropped from edit mode) and RefreshStall rebuilds the window to act on it.
            _stallEditListingIdx = -1;
            _stallPendingDropInvIdx = invIdx;
            _stallPendingDropSlot = resolvedSlot;
            RensarenAudioManager.Instance?.PlayUiClick();
            RefreshStall();
        }

        /// <summary>
        /// Returns the lowest slot from 0 to 9 with no listing, or -1 when all ten are used.
        /// </summary>
        private int FindFirstFreeStallSlot()
        {
            for (int s = 0; s < 10; s++)
            {
                if (!_stallListings.Exists(x => x.slotIdx == s))
                    return s;
            }

            return -1;
        }

        // --- UI sprite lookup from the catalog ---
        private static Sprite UiSp(string key) => RensarenDatabase.Instance?.Catalog?.GetUiSprite(key);

        /// <summary>
        /// Must run before any window is used. Sample rooms, offers and guild data are seeded
        /// before the windows are registered, every window gets its content transform through
        /// RegisterWindow, and the mall preview stage is created last.
        /// </summary>
        public void Initialize(RensarenWorldHudUI hud, RensarenWorldWindowsUI owner, Font font)
        {
            _hud = hud;
            _owner = owner;
            _font = font;

            SeedPartyRooms();
            SeedMarketOffers();
            SeedGuildAndAcademySamples();

            // Item Mall
            RegisterWindow("mall", "Cửa hàng vật phẩm (Item Mall — F10)", new Vector2(0, 10), new Vector2(844, 576),
                out _mallContent);
            RegisterWindow("alchemy", "Giả Kim Thuật", new Vector2(-190, 14), new Vector2(389f, 421f),
                out _alchContent);
            // The side rail reads the "alchemy" root with a direct indexer, so it must stay after
            // that window's registration or the lookup throws.
            AttachAlchemyLeftSideRail(_wins["alchemy"]);

            RegisterWindow("making", "Chế tạo (Giả kim & Dược phẩm)", new Vector2(18, 14), new Vector2(636f, 472f),
                out _craftContent);
            RegisterWindow("collection", "Bộ sưu tập (Thế Giới Lãng Quên)", new Vector2(-10, 14),
                new Vector2(616f, 492f), out _collContent);

            // Pets — Separated into four distinct specific windows
            RegisterWindow("pet_attack", "Thú chiến đấu", new Vector2(-190, 14), new Vector2(364f, 512f),
                out _petAttackContent);
            RegisterWindow("pet_grab", "Thú nhặt đồ", new Vector2(190, 14), new Vector2(360f, 444f),
                out _petGrabContent);
            RegisterWindow("pet_mount", "Thú cưỡi", new Vector2(0, 14), new Vector2(356f, 366f),
                out _petMountContent);
            RegisterWindow("pet_transport", "Thú Thồ Hàng (Vận chuyển)", new Vector2(0, 14), new Vector2(360f, 404f),
                out _petTransportContent);

            // Party management
            RegisterWindow("party", "Tổ đội", new Vector2(-36, 12),
                new Vector2(422f, 476f), out _partyContent);
            RegisterWindow("ptm", "Ghép tổ đội", new Vector2(0, 10), new Vector2(784f, 482f),
                out _ptmContent);

            // Community & Social
            RegisterWindow("commu", "Cộng đồng (Bạn bè & Danh sách chặn)", new Vector2(-15, 16),
                new Vector2(486f, 428f), out _commuContent);

            // Guild & Academy
            RegisterWindow("guild", "Bang hội (U)", new Vector2(10, 14), new Vector2(596f, 484f), out _guildContent);
            RegisterWindow("academy", "Học viện (L)", new Vector2(-10, 14), new Vector2(548f, 476f),
                out _acadContent);

            // Market place
            RegisterWindow("stall", "Gian hàng cá nhân", new Vector2(-216, 12),
                new Vector2(474f, 506f), out _stallContent);
            RegisterWindow("stallnet", "Tìm gian hàng (F)", new Vector2(-10, 10), new Vector2(666f, 564f),
                out _stallNetContent);

            // Auto Bot
            RegisterWindow("recover", "Auto Bot", new Vector2(0, 6), new Vector2(616f, 694f), out _recoverContent);
            // The Auto Bot window keeps its 616 by 694 layout but is drawn at 88 percent, about
            // 542 by 611 on screen.
            if (_wins.TryGetValue("recover", out GameObject autoBotWin) && autoBotWin != null)
                autoBotWin.transform.localScale = new UnityEngine.Vector3(0.88f, 0.88f, 1f);

            // RVR & Trade
            RegisterWindow("fortress", "Quản lý Pháo Đài & Công Thành Chiến", new Vector2(0, 14),
                new Vector2(460f, 492f), out _fortContent);
            RegisterWindow("trade", "Giao dịch", new Vector2(0, 12), new Vector2(376, 514), out _tradeContent);
            RegisterWindow("job", "Nghề Nghiệp & Con Đường Tơ Lụa (J)", new Vector2(0, 12),
                new Vector2(612f, 504f), out _jobContent);

            // Leaderboard & Rankings
            RegisterWindow("ranking", "Bảng Xếp Hạng — Silkroad", new Vector2(0, 10), new Vector2(674f, 524f),
                out _rankContent);

            // Notifications / Offline Mailbox
            RegisterWindow("mailbox", "Hộp thư", new Vector2(0, 14), new Vector2(476f, 382f), out _mailboxContent);
            RegisterWindow("fanpage", "Fanpage Facebook — Con Đường Tơ Lụa", new Vector2(0, 16),
                new Vector2(404f, 246f), out _fanpageContent);
            RegisterWindow("website", "Trang chủ — Con Đường Tơ Lụa", new Vector2(0, 16),
                new Vector2(404f, 246f), out _websiteContent);

            // The preview stage lives on a child object of this component, uses a 416 by 444
            // viewport, is bound to the already registered mall window, and stays hidden until
            // shown.
            GameObject hostGo = new GameObject("MallPreviewStageHost");
            hostGo.transform.SetParent(transform, false);
            _mallPreviewStage = hostGo.AddComponent<RensarenEquipmentPreviewStage>();
            _mallPreviewStage.ConfigureViewportSize(416, 444);
            _mallPreviewStage.BindWindow(_wins["mall"]);
            _mallPreviewStage.SetVisible(false);
            // Closing everything last leaves every registered window hidden at start.
            CloseAll();
        }
    }
}
