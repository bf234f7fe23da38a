/*
 * Spawns and drives up to four companions for the player: an attack pet, a grab (loot) pet, a
 * transport pet and a ridden mount. Each one follows an item id stored on the saved character.
 * Update compares those ids with what is spawned and rebuilds through SyncFromSaved. It then steps
 * each PetActor through following, combat, loot pickup, wall sliding and ground snapping. The
 * mount is parented to the player, and LateUpdate places the rider on its saddle bone. Static
 * helpers turn item codes into model paths, icons, growth scale, speeds and a
 * ComputeAuthenticStats block, which also sets the HP bounds. Initialize must run first, and
 * nameplates are created per actor and positioned through SyncCompanionNameplates.
 */
using System;
using RENSAREN.Outer;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// COS.txt companions: BLUE/WHITE Wolf, Bear (permanent normal output).
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public partial class RensarenCompanionController : MonoBehaviour
    {
        /// <summary>
        /// Set only in Initialize. Read for SelectedMonster and IsCombatAssistActive when the
        /// attack pet picks a target.
        /// </summary>
        private RensarenPlayerController _player;
        /// <summary>
        /// Source of CharData. Every public command and Update returns early while this or its
        /// CharData is null, so nothing happens before Initialize.
        /// </summary>
        private RensarenPlayerStats _stats;
        /// <summary>
        /// Player model assembler. The mount code uses it to offset the rider onto the saddle, hide
        /// weapons and switch between idle and ride_idle action states.
        /// </summary>
        private RensarenCharacterAssembler _playerAsm;

        /// <summary>
        /// The three actors differ only by their two flags. Attack is isAttack, transport is
        /// isTransport, and the grab pet has both false. UpdatePetActor, SyncPetActor and the
        /// nameplate code branch on these flags for spawn side, scale, HP bar and AI.
        /// </summary>
        private readonly PetActor _atkPet = new PetActor { isAttack = true, isTransport = false };
        private readonly PetActor _grabPet = new PetActor { isAttack = false, isTransport = false };
        private readonly PetActor _transportPet = new PetActor { isAttack = false, isTransport = true };

        /// <summary>
        /// Player position from the previous Update. The per-frame delta gives the horizontal
        /// player speed used by the mount clip choice and pet follow logic.
        /// </summary>
        private Vector3 _lastPlayerPos;
        /// <summary>
        /// Smoothed horizontal heading of the player's actual movement. Follow, snap-back and
        /// formation spots are placed behind it, so camera-only turning does not swing the pets.
        /// Initialize resets it to the player's backward vector.
        /// </summary>
        private Vector3 _stableTrailDir = Vector3.back;
        /// <summary>
        /// Item id of the mount model currently built, or 0. Update compares it with
        /// ch.activeMountItemId to decide when SyncMount must rebuild.
        /// </summary>
        private int _spawnedMountId;
        private GameObject _mountGo;
        private Animation _mountAnim;
        /// <summary>
        /// Name of the clip last cross-faded on the mount. PlayCosClip reads and writes it through
        /// ref so that repeated calls with the same key only change playback speed.
        /// </summary>
        private string _mountCurClip = "";
        private RensarenModelMetadata _mountMeta;
        /// <summary>
        /// Bone the rider sits on: "saddle" when present, else a spine bone. SyncRiderToSaddleBone
        /// reads its world position each LateUpdate.
        /// </summary>
        private Transform _mountSaddleBone;
        /// <summary>
        /// Extra local offset added to the saddle bone position. It is small for a real saddle bone
        /// and larger for the spine fallbacks, which sit lower inside the body.
        /// </summary>
        private Vector3 _mountSaddlePad;
        /// <summary>
        /// Length in seconds of the arc the rider plays when a mount is newly summoned.
        /// </summary>
        private const float MountHopDuration = 0.24f;

        /// <summary>
        /// Time since the mount hop started. Any value at or above MountHopDuration, such as this
        /// 99, means no hop is running. SyncMount resets it to 0 only for a newly spawned mount.
        /// </summary>
        private float _mountHopElapsed = 99f;
        private RectTransform _mountPlateRt;
        private Text _mountNameLabel;
        /// <summary>
        /// Nameplate height for the mount, set per mount in SyncMount (17.5 for the ostrich, 18.2
        /// otherwise).
        /// </summary>
        private float _mountPlateYOffset = 18f;
        /// <summary>
        /// Unscaled time after which nameplate text may be rebuilt. It throttles
        /// RefreshActorNameplate to once per 0.35 s.
        /// </summary>
        private float _nextPetPlateTextAt;

        /// <summary>
        /// Requires both a live model and a positive id. A mount whose prefab failed to load keeps
        /// its id but reports false.
        /// </summary>
        public bool IsMounted => _mountGo != null && _spawnedMountId > 0;
        /// <summary>
        /// The Has* flags need a spawned GameObject as well as the id. SyncPetActor stores the id
        /// even when no prefab is found, so a missing model reads as not summoned.
        /// </summary>
        public bool HasAttackPet => _atkPet.go != null && _atkPet.spawnedItemId > 0;
        public bool HasGrabPet => _grabPet.go != null && _grabPet.spawnedItemId > 0;
        public bool HasTransportPet => _transportPet.go != null && _transportPet.spawnedItemId > 0;

        /// <summary>
        /// These transforms return null while the pet is inactive in the hierarchy, not only when
        /// it is missing, so callers can't aim at a hidden pet.
        /// </summary>
        public Transform AttackPetTransform => (_atkPet.go != null && _atkPet.go.activeInHierarchy) ? _atkPet.go.transform : null;
        public Transform GrabPetTransform => (_grabPet.go != null && _grabPet.go.activeInHierarchy) ? _grabPet.go.transform : null;
        public Transform TransportPetTransform => (_transportPet.go != null && _transportPet.go.activeInHierarchy) ? _transportPet.go.transform : null;

        /// <summary>
        /// Converts the transport's run speed from metres per second into world units with the 6.8
        /// factor that UpdatePetActor also uses, with a floor of 16. For example, a horse transport
        /// at 4.8 m/s gives 32.64 and a donkey at 3.6 gives 24.48. The method returns 34 when no
        /// transport is active or its item def can't be found.
        /// </summary>
        public float GetActiveTransportRunSpeedUnits()
        {
            var ch = _stats?.CharData;
            if (ch == null || ch.activeTransportItemId <= 0)
                return 34f; // default legacy

            var def = RensarenWorldDatabase.Instance?.GetItem(ch.activeTransportItemId);
            if (def == null)
                return 34f;

            // HGP is passed as 1000, but the transport branch of ComputeAuthenticStats returns
            // before the HGP penalty, so the value has no effect here.
            var stats = ComputeAuthenticStats(def, ch.level, 1000, 28, ch);
            return Mathf.Max(16f, stats.runSpeedMs * 6.8f);
        }
        public bool HasSummonedPet => HasAttackPet || HasGrabPet || HasTransportPet;
        public int SummonedAttackPetId => _atkPet.spawnedItemId;
        public int SummonedGrabPetId => _grabPet.spawnedItemId;
        public int SummonedTransportPetId => _transportPet.spawnedItemId;
        /// <summary>
        /// Priority is attack, then grab, then transport. With nothing summoned this returns the
        /// transport's id, which is 0 when no transport was ever set.
        /// </summary>
        public int SummonedPetId => HasAttackPet ? _atkPet.spawnedItemId : (HasGrabPet ? _grabPet.spawnedItemId : _transportPet.spawnedItemId);
        public int SummonedMountId => _spawnedMountId;
        /// <summary>
        /// Reads the attack pet's flag, just as AttackPetHoldPosition does. Only the grab pet's
        /// flag has a public setter.
        /// </summary>
        public bool PetHoldPosition => _atkPet.holdPosition;
        public bool AttackPetHoldPosition => _atkPet.holdPosition;
        public bool GrabPetHoldPosition { get => _grabPet.holdPosition; set => _grabPet.holdPosition = value; }
        public bool TransportHoldPosition => _transportPet.holdPosition;

        // ==========================================
        // COS Attack Pet Runtime HP & Combat Engine
        // ==========================================
        public int AttackPetCurrentHp { get; private set; }
        /// <summary>
        /// Attack pet HP lives only in these properties; the save data gets no write of it in this
        /// class. Transport HP, by contrast, is mirrored into ch.activeTransportHp.
        /// </summary>
        public int AttackPetMaxHp { get; private set; }
        public int TransportCurrentHp { get; private set; }
        public int TransportMaxHp { get; private set; }
        /// <summary>
        /// MaxHp must be above 0, so a pet whose bounds were never synced, or that is not summoned,
        /// is never reported dead.
        /// </summary>
        public bool AttackPetDead => HasAttackPet && AttackPetMaxHp > 0 && AttackPetCurrentHp <= 0;

        /// <summary>
        /// A transport is recognised either by subType or by code prefix. The code is upper-cased
        /// first, so prefixes match regardless of case, and a null code counts as empty.
        /// </summary>
        public static bool IsTransportPetItem(RensarenGameItemDef def)
        {
            if (def == null) return false;
            if (string.Equals(def.subType, "transport_pet", StringComparison.OrdinalIgnoreCase)) return true;
            string u = (def.code ?? "").ToUpperInvariant();
            return u.StartsWith("ITEM_COS_T_", StringComparison.Ordinal) || u.StartsWith("COS_T_", StringComparison.Ordinal);
        }
        /// <summary>
        /// The transport test runs first, so an item that qualifies as both, for example subType
        /// "mount" with a COS_T_ code, is treated as a transport and not a mount.
        /// </summary>
        public static bool IsMountPetItem(RensarenGameItemDef def)
        {
            if (def == null || IsTransportPetItem(def)) return false;
            if (string.Equals(def.subType, "mount_pet", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.subType, "mount", StringComparison.OrdinalIgnoreCase)) return true;
            string u = (def.code ?? "").ToUpperInvariant();
            return u.StartsWith("ITEM_COS_C_", StringComparison.Ordinal) || u.StartsWith("COS_C_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns Vector3.zero when no transport exists, which callers can't tell apart from a
        /// transport standing at the world origin.
        /// </summary>
        public Vector3 TransportWorldPos
        {
            get
            {
                if (_transportPet == null || _transportPet.go == null) return Vector3.zero;
                return _transportPet.go.transform.position;
            }
        }

        /// <summary>
        /// Sets TransportMaxHp from the table stats at the owner's level and repairs the saved HP.
        /// A saved value of 0 or one above the new max is reset to full; for example, a saved 0 on
        /// a 13141-HP camel becomes 13141. If the item def is missing, the properties keep their
        /// previous values.
        /// </summary>
        public void SyncTransportHpBounds(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.activeTransportItemId <= 0)
            {
                TransportMaxHp = 0;
                TransportCurrentHp = 0;
                return;
            }

            RensarenGameItemDef def = RensarenWorldDatabase.Instance?.GetItem(ch.activeTransportItemId);
            if (def == null) return;

            RensarenCosAuthenticStats stats = ComputeAuthenticStats(def, ch.level, 1000, 28, ch);
            TransportMaxHp = Mathf.Max(1, stats.maxHp);
            // Because 0 is treated as unset, a transport is refilled rather than kept at 0 HP
            // whenever this sync runs.
            if (ch.activeTransportHp <= 0 || ch.activeTransportHp > TransportMaxHp)
                ch.activeTransportHp = TransportMaxHp;

            TransportCurrentHp = ch.activeTransportHp;
            // hpFill exists only after EnsurePetNameplate has built the bar, so the fill update is
            // skipped while no plate is present.
            if (_transportPet.hpFill != null)
                _transportPet.hpFill.fillAmount = Mathf.Clamp01((float)TransportCurrentHp / Mathf.Max(1, TransportMaxHp));
        }

        /// <summary>
        /// Returns false when no transport is active or HP is already full. Otherwise it heals at
        /// least 1 point, caps at max, and writes the result back to the save data.
        /// </summary>
        public bool HealTransportPet(int amount)
        {
            var ch = _stats?.CharData;
            if (ch == null || ch.activeTransportItemId <= 0) return false;

            // Re-syncs first so the cap reflects the current level and a stale or zero saved value
            // is normalised before healing.
            SyncTransportHpBounds(ch);
            if (TransportCurrentHp >= TransportMaxHp) return false;

            TransportCurrentHp = Mathf.Min(TransportMaxHp, TransportCurrentHp + Mathf.Max(1, amount));
            ch.activeTransportHp = TransportCurrentHp;
            if (_transportPet.hpFill != null)
                _transportPet.hpFill.fillAmount = Mathf.Clamp01((float)TransportCurrentHp / Mathf.Max(1, TransportMaxHp));
            return true;
        }

        /// <summary>
        /// The saved transportFollowEnabled flag is the source of truth. holdPosition is set to its
        /// inverse here, and UpdatePetActor re-derives it every frame, so writing holdPosition
        /// directly would not last. The profile is saved right away.
        /// </summary>
        public void ToggleTransportFollow()
        {
            var ch = _stats?.CharData;
            if (ch == null) return;

            ch.transportFollowEnabled = !ch.transportFollowEnabled;
            _transportPet.holdPosition = !ch.transportFollowEnabled; // Follow meaning we are NOT holding position

            RensarenSaveProfileStore.Save();
            RensarenWorldManager.Instance?.Hud?.ShowToast(
                ch.transportFollowEnabled
                    ? "Thú Thồ Hàng: Đã chuyển sang chế độ Đi theo (Follow)."
                    : "Thú Thồ Hàng: Đã chuyển sang chế độ Đứng yên tại chỗ (Fix).", true);
            RensarenWorldManager.Instance?.Hud?.RefreshCosHud();
        }

        /// <summary>
        /// Maps an item code to a portrait icon by substring tests in order, so longer codes must
        /// come before their prefixes; for example COS_T_CAMEL3 is tested before the bare
        /// COS_T_CAMEL. If nothing matches, it falls back to the def's icon with ".ddj", then to an
        /// empty string.
        /// </summary>
        public static string ResolveCosPortraitIconPath(RensarenGameItemDef def, int petLevel = 1)
        {
            if (def == null) return "";
            string u = (def.code ?? "").ToUpperInvariant();

            // Transports
            if (u.Contains("COS_T_CAMEL3")) return "icon/cos/cos_t_camel3.png";
            if (u.Contains("COS_T_CAMEL2")) return "icon/cos/cos_t_camel2.png"; // Shansew / Dubaao tiers
            if (u.Contains("COS_T_CAMEL1")) return "icon/cos/cos_t_camel1.png";
            if (u.Contains("COS_T_CAMEL")) return "icon/cos/cos_t_camel1.png";
            if (u.Contains("COS_T_DHORSE")) return "icon/cos/cos_t_dhorse1.png";
            if (u.Contains("COS_T_HORSE3")) return "icon/cos/cos_t_horse3.png";
            if (u.Contains("COS_T_HORSE2")) return "icon/cos/cos_t_horse2.png";
            if (u.Contains("COS_T_HORSE1")) return "icon/cos/cos_t_horse1.png";
            if (u.Contains("COS_T_HORSE")) return "icon/cos/cos_t_horse1.png";
            if (u.Contains("COS_T_COW")) return "icon/cos/cos_t_cow1.png";
            if (u.Contains("COS_T_DONKEY")) return "icon/cos/cos_t_donkey.png";
            if (u.Contains("COS_T_BUFFALO")) return "icon/cos/cos_t_buffalo.png";
            if (u.Contains("COS_T_RHINOCEROS")) return "icon/cos/cos_t_rhinoceros.png";
            if (u.Contains("COS_T_WHITEELEPHANT")) return "icon/cos/cos_t_whiteelephant.png";
            if (u.Contains("COS_T_BEHEMOTH")) return "icon/cos/cos_t_behemoth.png";
            if (u.Contains("COS_T_LIZARD")) return "icon/cos/cos_t_lizard.png";

            // Mounts
            if (u.Contains("COS_C_DHORSE")) return "icon/cos/cos_c_dhorse1.png";
            if (u.Contains("COS_C_HORSE3")) return "icon/cos/cos_c_horse3.png";
            if (u.Contains("COS_C_HORSE2")) return "icon/cos/cos_c_horse2.png";
            if (u.Contains("COS_C_HORSE1")) return "icon/cos/cos_c_horse1.png";
            if (u.Contains("COS_C_OSTRICH")) return "icon/cos/cos_c_ostrich.png";
            if (u.Contains("COS_C_PEGASUS")) return "icon/cos/cos_c_pegasus.png";
            if (u.Contains("COS_C_TIGER")) return "icon/cos/cos_c_tiger.png";
            if (u.Contains("COS_C_UNICORN")) return "icon/cos/cos_c_unicorn.png";
            if (u.Contains("COS_C_WILDPIG")) return "icon/cos/cos_c_wildpig.png";
            if (u.Contains("COS_C_SCARABAEUS")) return "icon/cos/cos_c_scarabaeus.png";
            if (u.Contains("COS_C_DRACO")) return "icon/cos/cos_c_draco.png";
            if (u.Contains("COS_C_RUDOLPH")) return "icon/cos/cos_c_rudolph.png";

            // Attack Pets
            bool growth2 = petLevel >= 40 && !u.Contains("WOLF_WHITE_SMALL");
            // White wolf checks run before the generic wolf because codes such as COS_P_WOLF_WHITE
            // also contain COS_P_WOLF and FLUTE_WHITE contains FLUTE.
            if (u.Contains("WOLF_WHITE") || u.Contains("WHITEWOLF") || u.Contains("FLUTE_WHITE"))
                return growth2 ? "icon/cos/cos_p_wolf_white_02.png" : "icon/cos/cos_p_wolf_white_01.png";
            if (u.Contains("COS_P_WOLF") || u.Contains("FLUTE"))
                return growth2 ? "icon/cos/cos_p_wolf_02.png" : "icon/cos/cos_p_wolf_01.png";
            if (u.Contains("COS_P_BEAR")) return "icon/cos/cos_p_bear.png";
            if (u.Contains("COS_P_FOX")) return "icon/cos/cos_p_fox.png";
            if (u.Contains("COS_P_KANGAROO")) return "icon/cos/cos_p_kangaroo.png";
            if (u.Contains("COS_P_PENGUIN")) return "icon/cos/cos_p_penguin.png";
            if (u.Contains("COS_P_RAVEN")) return "icon/cos/cos_p_raven.png";
            if (u.Contains("COS_P_MYOWON")) return "icon/cos/cos_p_myowon.png";
            // SPOT_RABBIT is tested before COS_P_RABBIT so that spotted rabbit codes get their own
            // icon.
            if (u.Contains("SPOT_RABBIT")) return "icon/cos/cos_p_spot_rabbit.png";
            if (u.Contains("COS_P_RABBIT")) return "icon/cos/cos_p_rabbit.png";
            if (u.Contains("COS_P_CAT")) return "icon/cos/cos_p_cat.png";
            if (u.Contains("COS_P_BROWNIE")) return "icon/cos/cos_p_brownie.png";
            if (u.Contains("COS_P_GGLIDER")) return "icon/cos/cos_p_gglider.png";
            if (u.Contains("COS_P_RACCOONDOG")) return "icon/cos/cos_p_raccoondog.png";
            if (u.Contains("COS_P_SEOWON")) return "icon/cos/cos_p_seowon.png";
            if (u.Contains("COS_P_PINKPIG")) return "icon/cos/cos_p_pinkpig.png";
            if (u.Contains("COS_P_GOLDPIG")) return "icon/cos/cos_p_goldpig.png";
            if (u.Contains("COS_P_JINN")) return "icon/cos/cos_p_jinn.png";
            if (u.Contains("SNOWMAN")) return "icon/cos/cos_p_winter_snowman.png";

            if (!string.IsNullOrEmpty(def.icon)) return def.icon + ".ddj";
            return "";
        }

        /// <summary>
        /// Computes max HP from the pet's own level (GetEffectiveAttackPetLevel) and HGP clamped to
        /// 0..1000; HGP only halves attack and defence, not HP. Current HP is set to max when it is
        /// 0 or above max. Calling this on a dead pet therefore refills it, and SyncFromSaved calls
        /// it on every sync.
        /// </summary>
        public void SyncAttackPetHpBounds(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.activeAttackPetItemId <= 0)
            {
                AttackPetMaxHp = 0;
                AttackPetCurrentHp = 0;
                return;
            }
            RensarenGameItemDef def = RensarenWorldDatabase.Instance?.GetItem(ch.activeAttackPetItemId);
            if (def == null) return;

            int ownerLevel = GetEffectiveAttackPetLevel(ch);
            int pHgp = Mathf.Clamp(ch.petHgp, 0, 1000);
            RensarenCosAuthenticStats stats = ComputeAuthenticStats(def, ownerLevel, pHgp, 28, ch);
            AttackPetMaxHp = Mathf.Max(1, stats.maxHp);
            if (AttackPetCurrentHp <= 0 || AttackPetCurrentHp > AttackPetMaxHp)
                AttackPetCurrentHp = AttackPetMaxHp;
        }

        /// <summary>
        /// Returns false when no attack pet is active, it is dead, or HP is already full. The
        /// AttackPetDead check comes before SyncAttackPetHpBounds because that sync would refill a
        /// 0-HP pet.
        /// </summary>
        public bool HealAttackPet(int amount)
        {
            var ch = _stats?.CharData;
            if (ch == null || ch.activeAttackPetItemId <= 0) return false;
            if (AttackPetDead) return false;
            SyncAttackPetHpBounds(ch);
            if (AttackPetCurrentHp >= AttackPetMaxHp) return false;
            // Heals at least 1 point even when amount is 0 or negative, and never goes past max.
            AttackPetCurrentHp = Mathf.Min(AttackPetMaxHp, AttackPetCurrentHp + Mathf.Max(1, amount));
            if (_atkPet.hpFill != null)
                _atkPet.hpFill.fillAmount = Mathf.Clamp01((float)AttackPetCurrentHp / Mathf.Max(1, AttackPetMaxHp));
            return true;
        }

        /// <summary>
        /// Full revive. The sync first refreshes max for the current level, then current HP is set
        /// to max and the bar is shown full.
        /// </summary>
        public void ReviveAttackPetFull()
        {
            var ch = _stats?.CharData;
            if (ch == null || ch.activeAttackPetItemId <= 0) return;
            SyncAttackPetHpBounds(ch);
            AttackPetCurrentHp = AttackPetMaxHp;
            if (_atkPet.hpFill != null)
                _atkPet.hpFill.fillAmount = 1f;
        }

        // ==========================================
        // COS Loot Auto-Pickup Runtime Logic
        // ==========================================
        public bool HasActiveLootTask => (_grabPet.activeLootDrop != null && !_grabPet.activeLootDrop.IsPickedUp) || 
                                         (_grabPet.pendingPickupDrop != null && !_grabPet.pendingPickupDrop.IsPickedUp);

        // ==========================================
        // COS Unified Core Commands API
        // ==========================================
        public void TogglePetFollowHold(int specificItemId = 0)
        {
            // With an id that matches the spawned attack or grab pet, only that pet toggles. Any
            // other id, the transport's included, or 0 toggles both pets together. The new shared
            // value comes from the attack pet's flag, so two pets in different modes end up in the
            // same mode.
            if (!HasSummonedPet) return;

            PetActor target = null;
            if (specificItemId > 0)
            {
                if (_atkPet.spawnedItemId == specificItemId && _atkPet.go != null) target = _atkPet;
                else if (_grabPet.spawnedItemId == specificItemId && _grabPet.go != null) target = _grabPet;
            }

            if (target != null)
            {
                target.holdPosition = !target.holdPosition;
                // Entering hold clears the chase and loot targets so the pet stops where it stands
                // instead of finishing the old task.
                if (target.holdPosition)
                {
                    target.forcedTarget = null;
                    target.activeLootDrop = null;
                }
                string typeLabel = target.isAttack ? "Thú chiến đấu" : "Thú nhặt đồ";
                RensarenWorldManager.Instance?.Hud?.ShowToast(target.holdPosition ? typeLabel + " chuyển sang chế độ Đứng yên (Fix)." : typeLabel + " chuyển sang chế độ Đi theo (Follow).", true);
            }
            else
            {
                bool nextHold = !_atkPet.holdPosition;
                _atkPet.holdPosition = nextHold;
                _grabPet.holdPosition = nextHold;
                if (nextHold)
                {
                    _atkPet.forcedTarget = null;
                    _grabPet.activeLootDrop = null;
                }
                RensarenWorldManager.Instance?.Hud?.ShowToast(nextHold ? "Thú nuôi chuyển sang chế độ Đứng yên (Fix)." : "Thú nuôi chuyển sang chế độ Đi theo (Follow).", true);
            }
            RensarenWorldManager.Instance?.Hud?.RefreshCosHud();
        }

        /// <summary>
        /// Normalises save data and can run repeatedly: Initialize, SyncFromSaved and every Update
        /// call it. It defaults the grab pet rental to 28 days and backfills an absolute expiry
        /// from now. It moves a transport item out of the mount slot and sorts the old single
        /// activePetItemId into the typed slot that matches its def. Custom names are copied across
        /// only into an empty typed name.
        /// </summary>
        public static void EnsureCosSlotsMigrated(RensarenSavedCharacter ch)
        {
            if (ch == null) return;
            var db = RensarenWorldDatabase.Instance;

            // Ensure 28 ngày Nhặt Đồ rental days and absolute expire-time ticks backfill
            if (ch.grabPetRentalDays <= 0) ch.grabPetRentalDays = 28;
            // The expiry is stamped only while it is unset, so later calls keep the first
            // deadline. A rental of 0 days is already raised to 28 above, and Max keeps at least 1
            // day.
            if (ch.activeGrabPetItemId > 0 && ch.grabPetExpireUtcTicks <= 0)
            {
                ch.grabPetExpireUtcTicks = DateTime.UtcNow.AddDays(Mathf.Max(1, ch.grabPetRentalDays)).Ticks;
            }

            // Needs the database to classify the item. Without it the mount slot is left untouched
            // until a later call.
            if (ch.activeMountItemId > 0 && db != null)
            {
                var legacyDef = db.GetItem(ch.activeMountItemId);
                if (IsTransportPetItem(legacyDef))
                {
                    ch.activeTransportItemId = ch.activeMountItemId;
                    ch.activeMountItemId = 0;
                }
            }

            // activePetItemId is cleared even when its def is missing or the matching typed slot
            // is already taken; in those cases the legacy id is dropped.
            if (ch.activePetItemId > 0)
            {
                var def = db?.GetItem(ch.activePetItemId);
                if (def != null)
                {
                    if (IsTransportPetItem(def) && ch.activeTransportItemId <= 0)
                    {
                        ch.activeTransportItemId = ch.activePetItemId;
                    }
                    else if (def.subType == "attack_pet" && ch.activeAttackPetItemId <= 0)
                    {
                        ch.activeAttackPetItemId = ch.activePetItemId;
                        if (string.IsNullOrWhiteSpace(ch.attackPetCustomName) && !string.IsNullOrWhiteSpace(ch.petCustomName))
                            ch.attackPetCustomName = ch.petCustomName;
                    }
                    else if (def.subType == "grab_pet" && ch.activeGrabPetItemId <= 0)
                    {
                        ch.activeGrabPetItemId = ch.activePetItemId;
                        if (string.IsNullOrWhiteSpace(ch.grabPetCustomName) && !string.IsNullOrWhiteSpace(ch.petCustomName))
                            ch.grabPetCustomName = ch.petCustomName;
                    }
                }
                ch.activePetItemId = 0;
            }
        }

        /// <summary>
        /// With no save, this returns 28 days. With no expiry stamped, it returns the rental days,
        /// or 28 when those are unset. Otherwise it returns the time left, clamped at zero; for
        /// example, an expiry 36 hours ahead gives 1 day 12 hours.
        /// </summary>
        public static TimeSpan GetGrabPetRemainingTime(RensarenSavedCharacter ch)
        {
            if (ch == null) return TimeSpan.FromDays(28);
            
            // Legacy backfill compatibility: if expire ticks is 0 but rental days are preserved, return custom days remaining
            if (ch.grabPetExpireUtcTicks <= 0)
            {
                return TimeSpan.FromDays(Mathf.Max(1, ch.grabPetRentalDays > 0 ? ch.grabPetRentalDays : 28));
            }

            long remainingTicks = ch.grabPetExpireUtcTicks - DateTime.UtcNow.Ticks;
            return remainingTicks > 0 ? new TimeSpan(remainingTicks) : TimeSpan.Zero;
        }

        /// <summary>
        /// Output is in days, hours and minutes, shortened as units reach zero. Any remainder under
        /// a minute but above zero still shows as 1 minute because of the Max.
        /// </summary>
        public static string FormatGrabPetRemainingTime(RensarenSavedCharacter ch)
        {
            TimeSpan rem = GetGrabPetRemainingTime(ch);
            if (rem.TotalSeconds <= 0) return "Đã hết hạn";
            if (rem.Days > 0) return $"{rem.Days} ngày {rem.Hours} giờ {rem.Minutes} phút";
            if (rem.Hours > 0) return $"{rem.Hours} giờ {rem.Minutes} phút";
            return $"{Mathf.Max(1, rem.Minutes)} phút";
        }

        /// <summary>
        /// Mounts, transports and a missing save always use the item name. Attack and grab pets
        /// prefer their own custom name, then the shared legacy custom name, then the item name.
        /// </summary>
        public static string GetPetDisplayName(RensarenSavedCharacter ch, RensarenGameItemDef def)
        {
            if (def == null) return "Thú nuôi";
            if (ch == null || IsMountPetItem(def) || IsTransportPetItem(def)) return def.name;
            if (def.subType == "attack_pet" && !string.IsNullOrWhiteSpace(ch.attackPetCustomName)) return ch.attackPetCustomName;
            if (def.subType == "grab_pet" && !string.IsNullOrWhiteSpace(ch.grabPetCustomName)) return ch.grabPetCustomName;
            if (!string.IsNullOrWhiteSpace(ch.petCustomName)) return ch.petCustomName;
            return def.name;
        }

        /// <summary>
        /// Speeds are in metres per second; UpdatePetActor and GetActiveTransportRunSpeedUnits
        /// multiply them by 6.8 to get world units. Branches of ComputeAuthenticStats leave fields
        /// they don't set at zero. For example, transports and mounts have no attack values, and
        /// grab pets have only speeds and rental days.
        /// </summary>
        public struct RensarenCosAuthenticStats
        {
            public bool isAttackPet;
            public bool isGrabPet;
            public bool isMountPet;
            public bool isTransportPet;
            public bool isHgpLowPenalty;
            public int level;
            public int maxHp;
            public int phyAtkMin;
            public int phyAtkMax;
            public int magAtkMin;
            public int magAtkMax;
            public int phyDef;
            public int magDef;
            public int hitRate;
            public int parryRate;
            public float walkSpeedMs;
            public float runSpeedMs;
            public int rentalDays;
            public int cargoSlots;
            public int cargoMaxUnits;
        }

        /// <summary>
        /// Classifies the item, then fills stats by kind. Grab pets return speeds and remaining
        /// rental days. Transports and mounts use fixed tables chosen by code and, for some codes,
        /// the clamped charLevel. Attack pets use piecewise curves over a 1..80 level, then gear
        /// bonuses from chOpt, then the HGP penalty. A null def returns all zeros.
        /// </summary>
        public static RensarenCosAuthenticStats ComputeAuthenticStats(RensarenGameItemDef def, int charLevel, int petHgp, int rentalDays = 28, RensarenSavedCharacter chOpt = null)
        {
            RensarenCosAuthenticStats s = default;
            if (def == null) return s;

            // Clamped to 1..140 so the table tiers below always have a matching row.
            int lvl = Mathf.Clamp(charLevel, 1, 140);
            string u = (def.code ?? "").ToUpperInvariant();

            s.isTransportPet = IsTransportPetItem(def);
            s.isMountPet = !s.isTransportPet && IsMountPetItem(def);
            s.isAttackPet = !s.isTransportPet && !s.isMountPet && def.subType == "attack_pet";
            // Anything that is not transport, mount or attack pet is treated as a grab pet,
            // including unknown subTypes.
            s.isGrabPet = !s.isTransportPet && !s.isMountPet && !s.isAttackPet;

            if (s.isGrabPet)
            {
                s.level = 1;
                s.maxHp = 0;
                s.walkSpeedMs = 5.0f;
                s.runSpeedMs = 12.0f;
                // With a save, rental days come from the real remaining time, rounded up; for
                // example, 2.1 days left reports 3 and an expired rental reports 0. Without a
                // save, the supplied rentalDays is used, with a minimum of 1 and 28 when it is not
                // positive.
                s.rentalDays = chOpt != null ? Mathf.Max(0, (int)Math.Ceiling(GetGrabPetRemainingTime(chOpt).TotalDays)) : Mathf.Max(1, (rentalDays > 0 ? rentalDays : 28));
                return s;
            }

            // Transports get walk speed, cargo from the trade system, and a level/HP/parry row by
            // code. Only buffalo, rhinoceros and elephant scale with the owner's level. The code
            // checks run in order, so each more specific code must precede any code it contains.
            if (s.isTransportPet)
            {
                // COS.txt 1:1 Absolute Authentic Transport (테스트) Stats Matrix
                s.walkSpeedMs = u.Contains("DONKEY") ? 1.9f : 2.4f;
                s.cargoSlots = RensarenJobTradeSystem.GetTransportItemSlots(u);
                s.cargoMaxUnits = RensarenJobTradeSystem.GetTransportItemCapacity(u);
                // For example, an owner at level 50 falls into the lvl <= 60 row and the transport
                // gets level 80 with 83169 HP and parry 145.
                if (u.Contains("BUFFALO") || u.Contains("RHINOCEROS") || u.Contains("ELEPHANT"))
                {
                    s.runSpeedMs = 5.0f;
                    if (lvl <= 20) { s.level = 35; s.maxHp = 16470; s.parryRate = 85; }
                    else if (lvl <= 30) { s.level = 50; s.maxHp = 30082; s.parryRate = 105; }
                    else if (lvl <= 45) { s.level = 65; s.maxHp = 51142; s.parryRate = 125; }
                    else if (lvl <= 60) { s.level = 80; s.maxHp = 83169; s.parryRate = 145; }
                    else if (lvl <= 75) { s.level = 95; s.maxHp = 131234; s.parryRate = 160; }
                    else if (lvl <= 90) { s.level = 110; s.maxHp = 202598; s.parryRate = 175; }
                    else if (lvl <= 105) { s.level = 125; s.maxHp = 307628; s.parryRate = 190; }
                    else { s.level = 140; s.maxHp = 461075; s.parryRate = 205; }
                }
                else if (u.Contains("BEHEMOTH"))
                {
                    s.level = 90; s.maxHp = 141295; s.runSpeedMs = 3.6f; s.parryRate = 175;
                }
                else if (u.Contains("COW3"))
                {
                    s.level = 105; s.maxHp = 175657; s.runSpeedMs = 3.6f; s.parryRate = 190;
                }
                else if (u.Contains("COW2"))
                {
                    s.level = 90; s.maxHp = 113036; s.runSpeedMs = 3.6f; s.parryRate = 175;
                }
                else if (u.Contains("COW1"))
                {
                    s.level = 75; s.maxHp = 71000; s.runSpeedMs = 3.6f; s.parryRate = 152;
                }
                else if (u.Contains("CAMEL3"))
                {
                    s.level = 60; s.maxHp = 43104; s.runSpeedMs = 3.6f; s.parryRate = 130;
                }
                else if (u.Contains("CAMEL2"))
                {
                    s.level = 45; s.maxHp = 24857; s.runSpeedMs = 3.6f; s.parryRate = 108;
                }
                else if (u.Contains("CAMEL1"))
                {
                    s.level = 30; s.maxHp = 13141; s.runSpeedMs = 3.6f; s.parryRate = 85;
                }
                else if (u.Contains("DONKEY"))
                {
                    s.level = 20; s.maxHp = 3933; s.runSpeedMs = 3.6f; s.parryRate = 70;
                }
                else if (u.Contains("DHORSE3"))
                {
                    s.level = 105; s.maxHp = 87829; s.runSpeedMs = 4.8f; s.parryRate = 190;
                }
                else if (u.Contains("LIZARD"))
                {
                    s.level = 90; s.maxHp = 70648; s.runSpeedMs = 4.8f; s.parryRate = 175;
                }
                else if (u.Contains("DHORSE2"))
                {
                    s.level = 90; s.maxHp = 56518; s.runSpeedMs = 4.8f; s.parryRate = 175;
                }
                else if (u.Contains("DHORSE1"))
                {
                    s.level = 75; s.maxHp = 35500; s.runSpeedMs = 4.8f; s.parryRate = 152;
                }
                else if (u.Contains("HORSE3"))
                {
                    s.level = 60; s.maxHp = 21552; s.runSpeedMs = 4.8f; s.parryRate = 130;
                }
                else if (u.Contains("HORSE2"))
                {
                    s.level = 45; s.maxHp = 12428; s.runSpeedMs = 4.8f; s.parryRate = 108;
                }
                else
                {
                    s.level = 30; s.maxHp = 6571; s.runSpeedMs = 4.8f; s.parryRate = 85;
                }
                return s;
            }
            else if (s.isMountPet)
            {
                // Mounts walk at 4.5 m/s. The listed horse, dark horse and unicorn codes have
                // fixed rows. All other mounts run at 15 and take level/HP/parry from the owner's
                // level; for example, owner level 8 gives level 25 with 1287 HP.
                s.walkSpeedMs = 4.5f;
                if (u.Contains("C_HORSE1"))
                {
                    s.level = 20; s.maxHp = 983; s.parryRate = 65; s.runSpeedMs = 9.0f;
                }
                else if (u.Contains("C_HORSE2"))
                {
                    s.level = 40; s.maxHp = 2544; s.parryRate = 95; s.runSpeedMs = 9.5f;
                }
                else if (u.Contains("C_HORSE3"))
                {
                    s.level = 60; s.maxHp = 5388; s.parryRate = 130; s.runSpeedMs = 10.5f;
                }
                else if (u.Contains("C_DHORSE1"))
                {
                    s.level = 75; s.maxHp = 8875; s.parryRate = 152; s.runSpeedMs = 12.0f;
                }
                else if (u.Contains("UNICORN"))
                {
                    s.level = 75; s.maxHp = 8875; s.parryRate = 152; s.runSpeedMs = 12.0f;
                }
                else
                {
                    s.runSpeedMs = 15.0f;
                    if (lvl <= 5) { s.level = 15; s.maxHp = 726; s.parryRate = 55; }
                    else if (lvl <= 10) { s.level = 25; s.maxHp = 1287; s.parryRate = 75; }
                    else if (lvl <= 20) { s.level = 35; s.maxHp = 2059; s.parryRate = 95; }
                    else if (lvl <= 30) { s.level = 50; s.maxHp = 3760; s.parryRate = 125; }
                    else if (lvl <= 45) { s.level = 65; s.maxHp = 6393; s.parryRate = 142; }
                    else if (lvl <= 60) { s.level = 80; s.maxHp = 10396; s.parryRate = 157; }
                    else if (lvl <= 75) { s.level = 95; s.maxHp = 16404; s.parryRate = 172; }
                    else if (lvl <= 90) { s.level = 110; s.maxHp = 25325; s.parryRate = 188; }
                    else if (lvl <= 105) { s.level = 125; s.maxHp = 38453; s.parryRate = 204; }
                    else { s.level = 140; s.maxHp = 57634; s.parryRate = 220; }
                }
                return s;
            }

            // Attack pet stats cap at level 80: charLevel is already the pet level from
            // GetEffectiveAttackPetLevel, and any value above 80 uses the level-80 values.
            int petLvl = Mathf.Clamp(lvl, 1, 80);
            s.level = petLvl;

            // t runs from 0 at level 1 to 1 at level 80 and drives speed and attack.
            float t = (petLvl - 1) / 79f;

            // HP Curve (scaled with growth stages)
            if (petLvl <= 40)
            {
                // The first segment eases HP from 360 up to 6858 at level 40, blending a square
                // term with a linear one. For example, at level 20, unified is about 0.487, the
                // blend is about 0.375 and HP is about 2795. Defence and hit rate are linear over
                // the same range, and parry copies hit rate.
                float unified = (petLvl - 1) / 39f;
                s.maxHp = Mathf.RoundToInt(Mathf.Lerp(360f, 6858f, (unified * unified) * 0.45f + unified * 0.55f));
                s.phyDef = Mathf.RoundToInt(Mathf.Lerp(8f, 199f, unified));
                s.magDef = Mathf.RoundToInt(Mathf.Lerp(13f, 318f, unified));
                s.hitRate = Mathf.RoundToInt(Mathf.Lerp(27f, 105f, unified));
                s.parryRate = s.hitRate;
            }
            else if (petLvl <= 60)
            {
                // The segments join at 6858 HP on level 40 and at 14823 on level 60, so there is
                // no jump between them. For example, at level 45, p is 0.25 and HP is about 8849.
                float p = (petLvl - 40f) / 20f;
                s.maxHp = Mathf.RoundToInt(Mathf.Lerp(6858f, 14823f, p));
                s.phyDef = Mathf.RoundToInt(Mathf.Lerp(199f, 421f, p));
                s.magDef = Mathf.RoundToInt(Mathf.Lerp(318f, 673f, p));
                s.hitRate = Mathf.RoundToInt(Mathf.Lerp(105f, 137f, p));
                s.parryRate = s.hitRate;
            }
            else
            {
                float p = (petLvl - 60f) / 20f;
                s.maxHp = Mathf.RoundToInt(Mathf.Lerp(14823f, 28908f, p));
                s.phyDef = Mathf.RoundToInt(Mathf.Lerp(421f, 812f, p));
                s.magDef = Mathf.RoundToInt(Mathf.Lerp(673f, 1300f, p));
                s.hitRate = Mathf.RoundToInt(Mathf.Lerp(137f, 157f, p));
                s.parryRate = s.hitRate;
            }

            // Bear and white wolf are matched only by the codes BEAR and WHITEWOLF. A WOLF_WHITE
            // code gets no white-wolf attack bonus here.
            bool bear = u.Contains("BEAR");
            bool whiteWolf = u.Contains("WHITEWOLF");
            
            // The bear has fixed speeds; other pets go from 5/7.5 at level 1 to 9.6/14.4 at level
            // 80. Movement in UpdatePetActor reads ComputeAttackPetPk2Speeds instead, so these
            // values feed only the returned stats.
            s.walkSpeedMs = bear ? 4.5f : Mathf.Lerp(5f, 9.6f, t);
            s.runSpeedMs = bear ? 6.8f : Mathf.Lerp(7.5f, 14.4f, t);

            // Physical attack scaled to match PK2 WolfWhite properties (DmgMinPhy / DmgMaxPhy 14~460)
            float baseMin = Mathf.Lerp(14f, 460f, (t * t) * 0.35f + t * 0.65f);
            float wkc = whiteWolf ? 1.12f : (bear ? 0.94f : 1.0f);
            s.phyAtkMin = Mathf.Max(8, Mathf.RoundToInt(baseMin * 0.88f * wkc));
            // The max is kept at least 4 above the min so the damage roll always has a spread.
            s.phyAtkMax = Mathf.Max(s.phyAtkMin + 4, Mathf.RoundToInt(baseMin * 1.16f * wkc));
            s.magAtkMin = 0;
            s.magAtkMax = 0;

            // Aggregate equipment refinements (Claw, Scale, Harness, Tatto)
            if (chOpt != null)
            {
                var db = RensarenWorldDatabase.Instance;
                int[] gears = { chOpt.petEquipClawId, chOpt.petEquipScaleId, chOpt.petEquipSaddleId, chOpt.petEquipTattoId };
                for (int g = 0; g < 4; g++)
                {
                    if (gears[g] > 0)
                    {
                        var gd = db?.GetItem(gears[g]);
                        if (gd != null)
                        {
                            s.phyAtkMin += gd.phyAtkMin;
                            s.phyAtkMax += gd.phyAtkMax;
                            s.magAtkMin += gd.magAtkMin;
                            s.magAtkMax += gd.magAtkMax;
                            s.phyDef += gd.phyDef;
                            s.magDef += gd.magDef;
                            s.hitRate += gd.hitRate;
                            s.parryRate += gd.parryRate;
                            if (gd.hpRestore > 0) s.maxHp += gd.hpRestore;
                            if (gd.speedBonusPct > 0) s.runSpeedMs += gd.speedBonusPct * 0.1f;
                        }
                    }
                }
            }

            // HGP (Pet Satiety/Spirit) below 300: combat power halved
            if (petHgp < 300)
            {
                s.isHgpLowPenalty = true;
                s.phyAtkMin = Mathf.Max(1, s.phyAtkMin / 2);
                s.phyAtkMax = Mathf.Max(1, s.phyAtkMax / 2);
                s.phyDef = Mathf.Max(1, s.phyDef / 2);
                s.magDef = Mathf.Max(1, s.magDef / 2);
                s.hitRate = Mathf.Max(1, s.hitRate / 2);
                s.parryRate = Mathf.Max(1, s.parryRate / 2);
            }

            return s;
        }

        // ==========================================
        // COS Combat Commands & EXP Assist
        // ==========================================
        public void SetAttackPetCombatEnabled(bool enabled)
        {
            var wm = RensarenWorldManager.Instance;
            var ch = _stats?.CharData;
            if (ch == null) return;

            ch.petCombatEnabled = enabled;
            if (enabled)
            {
                _atkPet.holdPosition = false;
                ch.petAggressive = true; 
            }
            else
            {
                _atkPet.forcedTarget = null;
                _atkPet.pendingHitMob = null;
            }
            RensarenSaveProfileStore.Save();
            wm?.Hud?.RefreshCosHud();
            wm?.Hud?.ShowToast(enabled ? "Thú chiến đấu: ĐÃ BẬT chế độ chiến đấu (Tự động tấn công quái)!" : "Thú chiến đấu: ĐÃ TẮT chiến đấu (chỉ đi theo bảo vệ bên cạnh).", true);
        }

        /// <summary>
        /// Three guards come first, each with its own toast: the pet must exist, combat must be
        /// enabled, and a live monster must be selected. The forced target then takes precedence
        /// over selected or auto targets in UpdatePetActor. That method drops it once the monster
        /// dies, deactivates or moves more than 220 units from the player.
        /// </summary>
        public void CommandPetAttackCurrentTarget()
        {
            var wm = RensarenWorldManager.Instance;
            if (!HasAttackPet)
            {
                wm?.Hud?.ShowToast("Hãy triệu hồi Thú chiến đấu (Sói, Gấu) trước khi ra lệnh Tấn công!", true);
                return;
            }
            var ch = _stats?.CharData;
            if (ch != null && !ch.petCombatEnabled)
            {
                wm?.Hud?.ShowToast("Thú chiến đấu đang TẮT chiến đấu — hãy bật nút [Chiến đấu] trước!", true);
                return;
            }
            var target = _player != null ? _player.SelectedMonster : null;
            if (target == null || target.IsDead)
            {
                wm?.Hud?.ShowToast("Hãy chọn một quái vật mục tiêu trước khi ra lệnh Tấn công!", true);
                return;
            }

            _atkPet.holdPosition = false;
            _atkPet.forcedTarget = target;
            wm?.Hud?.ShowToast(string.Concat("Đã ra lệnh Thú chiến đấu tấn công [", target.Def.name, "]!"), true);
        }

        /// <summary>
        /// Picks the pet matching the id, otherwise the attack pet when one has a model, otherwise
        /// the grab pet. actionLockUntil is set 1.25 s ahead so UpdatePetActor neither moves the
        /// pet nor replaces the clip mid-emote. The first charm-like clip found is played, falling
        /// back to "pick".
        /// </summary>
        public void CommandPetCharm(int specificItemId = 0)
        {
            PetActor target = null;
            if (specificItemId > 0)
            {
                if (_atkPet.spawnedItemId == specificItemId && _atkPet.go != null) target = _atkPet;
                else if (_grabPet.spawnedItemId == specificItemId && _grabPet.go != null) target = _grabPet;
            }
            if (target == null) target = (_atkPet.go != null) ? _atkPet : _grabPet;
            if (target == null || target.go == null) return;

            target.actionLockUntil = Time.time + 1.25f;
            target.currentSpeed = 0f;
            target.locoState = 0;
            
            string charmClip = null;
            if (target.meta != null)
            {
                // Authentic named animation found inside COS model metadata!
                if (target.meta.FindClip("emoticon") != null) charmClip = "emoticon";
                else if (target.meta.FindClip("imotion") != null) charmClip = "imotion";
                else if (target.meta.FindClip("attractive") != null) charmClip = "attractive";
                else if (target.meta.FindClip("charm") != null) charmClip = "charm";
            }
            PlayCosClip(target.anim, target.meta, ref target.curClip, charmClip ?? "pick", false, 1.0f);
            
            RensarenVfxPlayer.SpawnHitBurst(target.go.transform.position + Vector3.up * 8f, new Color(1f, 0.86f, 0.45f), 4.6f);
            RensarenWorldManager.Instance?.Hud?.ShowToast("Thú nuôi đang làm nũng vui vẻ!", true);
        }

        /// <summary>
        /// Does nothing without an attack pet model. Otherwise it plays the level-up pillar on the
        /// pet and the level-up sound.
        /// </summary>
        public void SpawnAttackPetLevelUpVfx()
        {
            if (_atkPet.go == null) return;
            RensarenVfxPlayer.SpawnLevelUpPillar(_atkPet.go.transform, 0.72f);
            RENSAREN.Core.RensarenAudioManager.Instance?.PlayLevelUp();
        }

        /// <summary>
        /// Returns false when there is no grab pet, the drop is gone, the pet is holding, or
        /// another pickup is still running. An accepted drop gets a 7.5 s window, after which
        /// UpdatePetActor discards it as stale.
        /// </summary>
        public bool AssignGrabLootTarget(RensarenWorldLootDrop drop)
        {
            if (_grabPet.go == null || drop == null || drop.IsPickedUp || _grabPet.holdPosition) return false;
            if ((_grabPet.activeLootDrop != null && !_grabPet.activeLootDrop.IsPickedUp) ||
                (_grabPet.pendingPickupDrop != null && !_grabPet.pendingPickupDrop.IsPickedUp))
            {
                // Already processing another pickup animation/facing, do not interrupt
                return false;
            }
            _grabPet.activeLootDrop = drop;
            _grabPet.lootAssignedAt = Time.time;
            _grabPet.lootTarget = drop.transform.position;
            _grabPet.lootTargetUntil = Time.time + 7.5f;
            return true;
        }

        /// <summary>
        /// Returns the matching drop nearest to the pet, or null when auto grab is off or no drop
        /// qualifies. Drops more than 175 units from the player are skipped. With autoLootSyncPet
        /// on, the player's auto-loot filter decides. Otherwise gold, consumables, alchemy/talisman
        /// and every other slot map to the pet's four loot flags.
        /// </summary>
        private RensarenWorldLootDrop FindNextNearestGrabLoot(RensarenWorldManager wm, RensarenSavedCharacter ch, Vector3 petPos, Vector3 playerPos)
        {
            if (wm == null || ch == null || !ch.petAutoGrabEnabled || wm.ActiveLootDrops == null || wm.ActiveLootDrops.Count == 0) return null;
            RensarenWorldLootDrop nextTarget = null;
            float bestDist = float.MaxValue;
            for (int i = wm.ActiveLootDrops.Count - 1; i >= 0; i--)
            {
                var d = wm.ActiveLootDrops[i];
                if (d == null || d.IsPickedUp) continue;
                Vector3 dPos = d.transform.position;
                if (Vector3.Distance(playerPos, dPos) > 175f) continue; // Ignore drops far away from player

                // Filter match based on player filter / autoLootSyncPet
                bool match = false;
                if (ch.autoLootSyncPet)
                    match = RensarenPlayerController.MatchesAutoLootFilter(ch, d);
                else
                {
                    if (d.GoldAmount > 0) match = ch.petLootGold;
                    else if (d.ItemDef != null)
                    {
                        // The category is read from the item's slot field. Any slot value other
                        // than the three named ones counts as equipment.
                        string subType = d.ItemDef.slot;
                        if (subType == "consumable") match = ch.petLootPotion;
                        else if (subType == "alchemy" || subType == "talisman") match = ch.petLootMisc;
                        else match = ch.petLootEquip;
                    }
                }
                if (!match) continue;

                float dist = Vector3.Distance(petPos, dPos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nextTarget = d;
                }
            }
            return nextTarget;
        }

        /// <summary>
        /// Turns the grab pet toward a pickup the world has already made, plays "pick" at 1.15×
        /// speed, and locks further actions for 0.72 s.
        /// </summary>
        public void NotifyGrabPetPicked(Vector3 lootPos)
        {
            if (_grabPet.go == null) return;
            _grabPet.lootTarget = lootPos;
            _grabPet.lootTargetUntil = Time.time + 1.15f;
            PlayCosClip(_grabPet.anim, _grabPet.meta, ref _grabPet.curClip, "pick", false, 1.15f);
            _grabPet.actionLockUntil = Time.time + 0.72f;
        }

        /// <summary>
        /// Order matters: references must be stored before the sync reads CharData. _lastPlayerPos
        /// starts at the current position so the first Update measures zero speed. The save is
        /// migrated before the forced sync, which builds every companion without summon effects.
        /// </summary>
        public void Initialize(RensarenPlayerController player, RensarenPlayerStats stats, RensarenCharacterAssembler asm)
        {
            _player = player; _stats = stats; _playerAsm = asm;
            _lastPlayerPos = transform.position;
            _stableTrailDir = -transform.forward;
            EnsureCosSlotsMigrated(_stats?.CharData);
            SyncFromSaved(force: true, playSummonFx: false);
        }

        /// <summary>
        /// Writes 1 back into the save when the stored level is 0 or less, then caps the result at
        /// 80. Every growth, model and stat lookup in this class goes through this.
        /// </summary>
        public static int GetEffectiveAttackPetLevel(RensarenSavedCharacter ch)
        {
            if (ch == null) return 1;
            if (ch.attackPetLevel <= 0) ch.attackPetLevel = 1;
            return Mathf.Clamp(ch.attackPetLevel, 1, 80);
        }

        /// <summary>
        /// The pet lines (wolf, bear, fox, kangaroo, penguin, raven, jinn) pick their 02 model at
        /// level 40 or higher, except the small white wolf, which always uses the 01 model. These
        /// checks run before def.bsr, so a configured path is ignored for those lines. Every other
        /// code uses def.bsr when set, then keyword guesses, then a category default, and finally
        /// the myowon model.
        /// </summary>
        public static string ResolveCosBsrPath(RensarenGameItemDef def, int petLevel = 1)
        {
            if (def == null) return null;
            string u = (def.code ?? "").ToUpperInvariant();
            bool isGrowth2 = petLevel >= 40;

            if (u.Contains("WOLF_WHITE_SMALL")) return "res/cos/p_wolf_white_01.bsr";
            if (u.Contains("WHITEWOLF") || u.Contains("WOLF_WHITE") || u.Contains("FLUTE_WHITE"))
                return isGrowth2 ? "res/cos/p_wolf_white_02.bsr" : "res/cos/p_wolf_white_01.bsr";
            if (u.Contains("WOLF") || u.Contains("FLUTE"))
                return isGrowth2 ? "res/cos/p_wolf_02.bsr" : "res/cos/p_wolf_01.bsr";
            if (u.Contains("BEAR"))
                return isGrowth2 ? "res/cos/p_bear02.bsr" : "res/cos/p_bear01.bsr";
            if (u.Contains("FOX"))
                return isGrowth2 ? "res/cos/p_fox02.bsr" : "res/cos/p_fox01.bsr";
            if (u.Contains("KANGAROO"))
                return isGrowth2 ? "res/cos/p_kangaroo02.bsr" : "res/cos/p_kangaroo01.bsr";
            if (u.Contains("PENGUIN"))
                return isGrowth2 ? "res/cos/p_penguin02.bsr" : "res/cos/p_penguin01.bsr";
            if (u.Contains("RAVEN"))
                return isGrowth2 ? "res/cos/p_raven02.bsr" : "res/cos/p_raven01.bsr";
            if (u.Contains("JINN"))
                return isGrowth2 ? "res/cos/p_jinn02.bsr" : "res/cos/p_jinn01.bsr";

            // From here on, a non-empty def.bsr overrides all the keyword guesses below.
            if (!string.IsNullOrEmpty(def.bsr)) return def.bsr;
            if (u.Contains("MONKEY") || u.Contains("MYOWON")) return "res/cos/p_myowon.bsr";
            if (u.Contains("SEOWON")) return "res/cos/p_seowon.bsr";
            if (u.Contains("RABBIT")) return "res/cos/p_rabbit.bsr";
            if (u.Contains("CAT")) return "res/cos/p_cat.bsr";
            if (u.Contains("BROWNIE")) return "res/cos/p_brownie.bsr";
            if (u.Contains("GGLIDER")) return "res/cos/p_gglider.bsr";
            if (u.Contains("RACCOON")) return "res/cos/p_raccoondog.bsr";
            if (u.Contains("C_DHORSE1")) return "res/cos/c_dhorse1.bsr";
            if (u.Contains("C_HORSE3")) return "res/cos/c_horse3.bsr";
            if (u.Contains("C_HORSE2")) return "res/cos/c_horse2.bsr";
            if (u.Contains("C_HORSE1")) return "res/cos/c_horse1.bsr";
            if (u.Contains("UNICORN")) return "res/cos/c_unicorn.bsr";
            if (u.Contains("OSTRICH")) return "res/cos/c_ostrich.bsr";
            if (u.Contains("PEGASUS")) return "res/cos/c_pegasus.bsr";
            if (u.Contains("TIGER")) return "res/cos/c_tiger.bsr";
            if (u.Contains("WILDPIG")) return "res/cos/c_wildpig.bsr";
            if (u.Contains("SCARABAEUS")) return "res/cos/c_scarabaeus.bsr";
            if (u.Contains("T_CAMEL3")) return "res/cos/t_camel3.bsr";
            if (u.Contains("T_CAMEL2")) return "res/cos/t_camel2.bsr";
            if (u.Contains("T_CAMEL1")) return "res/cos/t_camel1.bsr";
            if (u.Contains("T_DHORSE1")) return "res/cos/t_dhorse1.bsr";
            if (u.Contains("T_HORSE3")) return "res/cos/t_horse3.bsr";
            if (u.Contains("T_HORSE2")) return "res/cos/t_horse2.bsr";
            if (u.Contains("T_HORSE1")) return "res/cos/t_horse1.bsr";
            if (u.Contains("T_COW1")) return "res/cos/t_cow1.bsr";
            if (u.Contains("BUFFALO")) return "res/cos/t_buffalo.bsr";
            if (u.Contains("RHINOCEROS")) return "res/cos/t_rhinoceros.bsr";
            if (u.Contains("ELEPHANT")) return "res/cos/t_whiteelephant.bsr";
            // Category fallbacks apply to codes that matched no keyword: any transport gets the
            // first camel, any mount the first horse, and any attack pet the wolf model for its
            // growth stage.
            if (IsTransportPetItem(def)) return "res/cos/t_camel1.bsr";
            if (IsMountPetItem(def)) return "res/cos/c_horse1.bsr";
            if (def.subType == "attack_pet")
                return isGrowth2 ? "res/cos/p_wolf_02.bsr" : "res/cos/p_wolf_01.bsr";
            return "res/cos/p_myowon.bsr";
        }

        // Growth scale for the wolf line:
        // Lv1–9: normal, 10–19: +10%, 20–29: +20%, 30–39: +35%,
        // 40–59: GROWTH2 normal (model swap),
        // 60–79: +10%, 80–99: +20%, 100–119: +26%, 120–140: +40%.
        public static float ComputeAttackPetGrowthScale(string upperCode, int petLevel, out float plateYOffset)
        {
            // Callers in this class pass a pet level already capped at 80, so only the rows up to
            // 80–99 are reached from here. The small white wolf is checked first, at a fixed 1.0
            // scale.
            int lvl = Mathf.Clamp(petLevel, 1, 140);
            string u = upperCode ?? "";
            bool isWolfLine = u.Contains("WOLF_WHITE_SMALL")
                || u.Contains("WOLF") || u.Contains("FLUTE");

            float scale;
            float plate;
            if (u.Contains("WOLF_WHITE_SMALL"))
            {
                scale = 1f;
                plate = 15.8f;
            }
            else if (isWolfLine)
            {
                if (lvl < 10) scale = 1.0f;
                else if (lvl < 20) scale = 1.10f;
                else if (lvl < 30) scale = 1.20f;
                else if (lvl < 40) scale = 1.35f;
                else if (lvl < 60) scale = 1.0f;
                else if (lvl < 80) scale = 1.10f;
                else if (lvl < 100) scale = 1.20f;
                else if (lvl < 120) scale = 1.26f;
                else scale = 1.40f;
                plate = lvl >= 40 ? 18.8f : 15.2f;
            }
            else if (u.Contains("BEAR"))
            {
                // PK2 Bear CosRatio 55*16/100=8.8, other races base ratio 16.
                scale = lvl >= 40 ? 0.9f : 0.6f;
                plate = 24.0f;
            }
            else if (u.Contains("FOX"))
            {
                scale = lvl >= 40 ? 1.3f : 1.0f;
                plate = 14.5f;
            }
            else if (u.Contains("RAVEN"))
            {
                scale = 1.3f;
                plate = 17.5f;
            }
            else if (u.Contains("KANGAROO") || u.Contains("PENGUIN") || u.Contains("JINN"))
            {
                scale = 1.0f;
                plate = lvl >= 40 ? 18.0f : 15.5f;
            }
            else
            {
                if (lvl < 10) scale = 1.0f;
                else if (lvl < 20) scale = 1.10f;
                else if (lvl < 30) scale = 1.20f;
                else if (lvl < 40) scale = 1.35f;
                else if (lvl < 60) scale = 1.0f;
                else if (lvl < 80) scale = 1.10f;
                else if (lvl < 100) scale = 1.20f;
                else if (lvl < 120) scale = 1.26f;
                else scale = 1.40f;
                plate = lvl >= 40 ? 18.2f : 15.2f;
            }

            // The returned plate height is the base height times the scale. For example, a
            // level-35 wolf gives 1.35 × 15.2 = 20.52, a level-45 wolf 18.8, and a level-50 bear
            // 0.9 × 24 = 21.6.
            plateYOffset = plate * scale;
            return scale;
        }

        // WalkSpeed/RunSpeed per level in metres/sec.
        public static void ComputeAttackPetPk2Speeds(string upperCode, int petLevel,
            out float walkMs, out float runMs)
        {
            // Wolf and flute codes step up by level band; the bear and fox have two bands split at
            // 40; all other codes use 5/7.5. UpdatePetActor multiplies by 6.8, so a level-50 wolf
            // runs at 12 × 6.8 = 81.6 units per second.
            int lvl = Mathf.Clamp(petLevel, 1, 140);
            string u = upperCode ?? "";

            if (u.Contains("WOLF_WHITE_SMALL"))
            {
                walkMs = 5.0f;
                runMs = 7.5f;
                return;
            }
            if (u.Contains("WOLF") || u.Contains("FLUTE"))
            {
                if (lvl < 10)
                {
                    walkMs = 5.0f;
                    runMs = 7.5f;
                    return;
                }
                if (lvl < 20)
                {
                    walkMs = 5.5f;
                    runMs = 8.3f;
                    return;
                }
                if (lvl < 30)
                {
                    walkMs = 6.0f;
                    runMs = 9.0f;
                    return;
                }
                if (lvl < 40)
                {
                    walkMs = 6.7f;
                    runMs = 10.1f;
                    return;
                }
                if (lvl < 60)
                {
                    walkMs = 8.0f;
                    runMs = 12.0f;
                    return;
                }
                if (lvl < 80)
                {
                    walkMs = 8.8f;
                    runMs = 13.2f;
                    return;
                }
                if (lvl < 100)
                {
                    walkMs = 9.6f;
                    runMs = 14.4f;
                    return;
                }
                if (lvl < 120)
                {
                    walkMs = 10.0f;
                    runMs = 15.0f;
                    return;
                }
                walkMs = 11.2f;
                runMs = 16.8f;
                return;
            }
            if (u.Contains("BEAR"))
            {
                if (lvl >= 40)
                {
                    walkMs = 4.5f;
                    runMs = 6.8f;
                    return;
                }
                walkMs = 3.0f;
                runMs = 4.5f;
                return;
            }
            if (u.Contains("FOX"))
            {
                if (lvl >= 40)
                {
                    walkMs = 6.5f;
                    runMs = 9.8f;
                    return;
                }
                walkMs = 5.0f;
                runMs = 7.5f;
                return;
            }
            walkMs = 5.0f;
            runMs = 7.5f;
        }

        /// <summary>
        /// Used only to decide whether a level change deserves a "grew" toast. The small white wolf
        /// has a single tier, the listed species have two tiers split at 40, and wolves and
        /// everything else have nine.
        /// </summary>
        private static int GetAttackPetGrowthTier(string upperCode, int lv)
        {
            string u = upperCode ?? "";
            if (u.Contains("WOLF_WHITE_SMALL")) return 0;
            if (u.Contains("BEAR") || u.Contains("FOX") || u.Contains("KANGAROO") ||
                u.Contains("PENGUIN") || u.Contains("RAVEN") || u.Contains("JINN"))
                return lv >= 40 ? 1 : 0;
            if (lv < 10) return 0;
            if (lv < 20) return 1;
            if (lv < 30) return 2;
            if (lv < 40) return 3;
            if (lv < 60) return 4;
            if (lv < 80) return 5;
            if (lv < 100) return 6;
            if (lv < 120) return 7;
            return 8;
        }

        /// <summary>
        /// Reaching level 40 from below, for any code other than the small white wolf, respawns the
        /// model because ResolveCosBsrPath then returns the 02 model. The old position and rotation
        /// are kept so the pet doesn't jump to its spawn spot. Other changes rescale the existing
        /// model and toast only when the growth tier rises.
        /// </summary>
        public void OnAttackPetLevelChanged(int oldLevel, int newLevel)
        {
            var ch = _stats?.CharData;
            if (ch == null || ch.activeAttackPetItemId <= 0 || _atkPet.go == null) return;

            var def = RensarenWorldDatabase.Instance?.GetItem(ch.activeAttackPetItemId);
            if (def == null) return;
            // HP bounds are refreshed before any rebuild so the nameplate bar created during the
            // respawn starts from the new max.
            SyncAttackPetHpBounds(ch);

            string upper = (def.code ?? "").ToUpperInvariant();
            if (!upper.Contains("WOLF_WHITE_SMALL") && oldLevel < 40 && newLevel >= 40)
            {
                Vector3 keepPos = _atkPet.go.transform.position;
                Quaternion keepRot = _atkPet.go.transform.rotation;
                // A forced sync destroys the old model and plate and rebuilds both for the same
                // item id.
                SyncPetActor(_atkPet, ch.activeAttackPetItemId, force: true, playSummonFx: true);
                if (_atkPet.go != null)
                {
                    _atkPet.go.transform.position = keepPos;
                    _atkPet.go.transform.rotation = keepRot;
                }
                RensarenWorldManager.Instance?.Hud?.ShowToast($"★ Thú chiến đấu {GetPetDisplayName(ch, def)} đã TIẾN HÓA trưởng thành (Cấp 40)!", true);
            }
            else
            {
                float newScale = ComputeAttackPetGrowthScale(upper, newLevel, out float yOff);
                _atkPet.go.transform.localScale = Vector3.one * newScale;
                _atkPet.plateYOffset = yOff;
                RefreshActorNameplate(_atkPet);
                int oldTier = GetAttackPetGrowthTier(upper, oldLevel);
                int newTier = GetAttackPetGrowthTier(upper, newLevel);
                if (newTier > oldTier)
                {
                    RensarenWorldManager.Instance?.Hud?.ShowToast($"★ {GetPetDisplayName(ch, def)} đã tăng trưởng vóc dáng mới (Cấp {newLevel}, {Mathf.RoundToInt(newScale * 100f)}%)!", true);
                }
            }
            RensarenWorldManager.Instance?.Hud?.RefreshCosHud();
        }

        /// <summary>
        /// Syncs in a fixed order: migrate, then the attack pet and its HP, then the grab pet, then
        /// the transport with its hold flag and HP, then the mount. Without force, each actor whose
        /// spawned id already matches is left as it is.
        /// </summary>
        public void SyncFromSaved(bool force = false, bool playSummonFx = true)
        {
            var ch = _stats?.CharData;
            if (ch == null) return;
            EnsureCosSlotsMigrated(ch);
            SyncPetActor(_atkPet, ch.activeAttackPetItemId, force, playSummonFx);
            SyncAttackPetHpBounds(ch);
            SyncPetActor(_grabPet, ch.activeGrabPetItemId, force, playSummonFx);
            SyncPetActor(_transportPet, ch.activeTransportItemId, force, playSummonFx);
            if (ch.activeTransportItemId > 0)
            {
                _transportPet.holdPosition = !ch.transportFollowEnabled;
                SyncTransportHpBounds(ch);
            }
            SyncMount(ch.activeMountItemId, force, playSummonFx);
        }

        private void SyncPetActor(PetActor actor, int petItemId, bool force, bool playSummonFx)
        {
            // The spawned id is stored before the prefab is looked up. A missing model therefore
            // still counts as synced, and Update doesn't retry the spawn every frame.
            if (!force && petItemId == actor.spawnedItemId) return;
            bool newSpawn = petItemId > 0 && petItemId != actor.spawnedItemId;

            if (actor.go != null)
            {
                Destroy(actor.go);
                actor.go = null;
                actor.anim = null;
                actor.meta = null;
                actor.curClip = "";
            }
            DestroyPetNameplate(actor);
            actor.spawnedItemId = petItemId;
            actor.activeLootDrop = null;
            actor.forcedTarget = null;
            if (petItemId <= 0) return;

            var db = RensarenWorldDatabase.Instance;
            var def = db?.GetItem(petItemId);
            // Only attack pets choose a model by pet level. Grab and transport pets always resolve
            // as level 1.
            int ownerLevel = actor.isAttack ? GetEffectiveAttackPetLevel(_stats?.CharData) : 1;
            string bsrPath = ResolveCosBsrPath(def, ownerLevel);
            var prefab = !string.IsNullOrEmpty(bsrPath) ? RensarenDatabase.Instance?.Catalog?.GetModelPrefab(bsrPath) : null;
            if (prefab == null) return;

            actor.go = Instantiate(prefab);
            EnhanceCosModelClarity(actor.go);
            var actorEnh = actor.go.GetComponent<RensarenMobGraphicsEnhancer>();
            if (actorEnh == null) actorEnh = actor.go.AddComponent<RensarenMobGraphicsEnhancer>();
            actorEnh.Initialize(def.code ?? actor.go.name, false,
                RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(def.code) || RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(bsrPath),
                (actor.go.GetHashCode() & 255) * 0.02454f, 15f);
            actor.go.AddComponent<RensarenCompanionActorMarker>();
            actor.go.name = actor.isTransport ? "LiveTransport_" + def.code : (actor.isAttack ? "LiveAttackPet_" + def.code : "LiveGrabPet_" + def.code);

            string petCode = (def.code ?? "").ToUpperInvariant();
            float petRad = GetPetCollisionRadius(actor, petCode);
            // side is +1 for the attack pet (right of the player), -1 for the grab pet (left) and
            // 0 for the transport, which trails straight behind. The same convention is used in
            // UpdatePetActor.
            float side = actor.isTransport ? 0f : (actor.isAttack ? 1f : -1f);
            // The transport appears 22 units behind the player. The other pets appear 12.5 units
            // to their side and 7.5 units ahead, before wall clamping.
            Vector3 rawSpawn = actor.isTransport
                ? transform.position - transform.forward * 22.0f
                : transform.position + transform.right * (12.5f * side) + transform.forward * 7.5f;
            // The spawn point is pushed out of walls and placed on sampled ground near the
            // player's height, so pets don't appear inside geometry or under a bridge deck.
            Vector3 spawnPos = FindClearPetSpawnNear(transform.position, rawSpawn, petRad, actor.isTransport ? 22.0f : 14.0f);
            spawnPos.y = SamplePetGroundY(spawnPos, refY: transform.position.y);
            actor.go.transform.position = spawnPos;
            actor.go.transform.rotation = transform.rotation;
            // Transports scale by species and set a taller plate for big animals. Attack pets take
            // the growth scale and plate height from the level table. Grab pets are normal size,
            // except rabbits at 0.62.
            float scale = 0.94f;
            if (actor.isTransport)
            {
                if (petCode.Contains("ELEPHANT")) { scale = 0.86f; actor.plateYOffset = 28.0f; }
                else if (petCode.Contains("RHINOCEROS")) { scale = 0.90f; actor.plateYOffset = 23.0f; }
                else if (petCode.Contains("BUFFALO") || petCode.Contains("COW")) { scale = 0.95f; actor.plateYOffset = 22.5f; }
                else if (petCode.Contains("CAMEL")) { scale = 0.96f; actor.plateYOffset = 24.5f; }
                else { scale = 0.96f; actor.plateYOffset = 21.5f; }
            }
            else if (actor.isAttack)
            {
                scale = ComputeAttackPetGrowthScale(petCode, ownerLevel, out actor.plateYOffset);
            }
            else
            {
                scale = petCode.Contains("RABBIT") ? 0.62f : 0.94f; // Grab pet normal
                actor.plateYOffset = petCode.Contains("RABBIT") ? 11.2f : 13.0f;
            }
            actor.go.transform.localScale = Vector3.one * scale;
            actor.meta = actor.go.GetComponent<RensarenModelMetadata>();
            actor.anim = SetupCosAnimation(actor.go, actor.meta);
            actor.currentSpeed = 0f;
            actor.isFollowing = false;
            actor.locoState = 0;
            // The first random idle variant is scheduled 4.5–8.5 s out so that newly spawned pets
            // don't fidget at once.
            actor.nextIdleVariantAt = Time.time + UnityEngine.Random.Range(4.5f, 8.5f);
            PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "stand", true, 1.0f);

            EnsurePetNameplate(actor, def);
            // Summon effects play only for a newly chosen item, not for forced rebuilds of the
            // same item. If the effect file can't be spawned, a coloured hit burst is shown
            // instead.
            if (playSummonFx && newSpawn)
            {
                Color accent = actor.isAttack ? new Color(1f, 0.85f, 0.42f) : new Color(0.55f, 0.95f, 1f);
                if (!RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", spawnPos, actor.go.transform.rotation,
                        accent, 1.8f, actor.go.transform))
                    RensarenVfxPlayer.SpawnHitBurst(spawnPos + Vector3.up * 6f, accent, 6.5f);
            }
        }

        /// <summary>2.5D clarity pass for the player-owned COS models.</summary>
        private static void EnhanceCosModelClarity(GameObject root)
        {
            if (root == null) return;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var mpb = new MaterialPropertyBlock();
            float seed = (root.GetHashCode() & 255) * 0.02454f;
            for (int r = 0; r < renderers.Length; r++)
            {
                var rend = renderers[r];
                if (rend == null) continue;
                var mats = rend.sharedMaterials;
                if (mats == null) continue;
                bool needsAlphaCut = false;
                bool hasFurShell = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (mat == null) continue;
                    var tex = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") as Texture2D : null;
                    if (tex == null && mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex") as Texture2D;
                    if (tex != null)
                    {
                        tex.anisoLevel = 16;
                        tex.mipMapBias = -0.65f;
                        tex.filterMode = FilterMode.Trilinear;
                    }
                    // A material counts as fur shell when it exposes _FurParams. Alpha-tested or
                    // double-sided (_Cull below 0.5) fur gets a non-zero cutoff in the third
                    // component of the vector below.
                    if (mat.HasProperty(PropCosFurParams))
                    {
                        hasFurShell = true;
                        if (mat.IsKeywordEnabled("_ALPHATEST_ON") ||
                            (mat.HasProperty("_Cull") && mat.GetFloat("_Cull") < 0.5f))
                            needsAlphaCut = true;
                    }
                }
                if (hasFurShell)
                {
                    // The renderer's current block is read first so properties set elsewhere
                    // survive. The single mpb object is reused, and GetPropertyBlock overwrites
                    // its contents per renderer.
                    rend.GetPropertyBlock(mpb);
                    mpb.SetFloat(PropCosDetailSharp, 0.5f);
                    mpb.SetFloat(PropCosMicroBump, 0.58f);
                    mpb.SetFloat(PropCosRimStrength, 0.22f);
                    mpb.SetVector(PropCosFurParams,
                        new Vector4(0.42f, 0.60f, needsAlphaCut ? 0.20f : 0f, 3.6f));
                    mpb.SetVector(PropCosBreathParams, new Vector4(0.014f, 2.35f, 14f, seed));
                    rend.SetPropertyBlock(mpb);
                }
            }
        }

        /// <summary>
        /// Shader property ids are resolved once and shared by all instances.
        /// </summary>
        private static readonly int PropCosDetailSharp = Shader.PropertyToID("_DetailSharpness");
        private static readonly int PropCosMicroBump = Shader.PropertyToID("_MicroBump");
        private static readonly int PropCosRimStrength = Shader.PropertyToID("_RimStrength");
        private static readonly int PropCosFurParams = Shader.PropertyToID("_FurParams");
        private static readonly int PropCosBreathParams = Shader.PropertyToID("_BreathParams");

        /// <summary>
        /// Like SyncPetActor: it returns early when the id is unchanged and force is off, and
        /// otherwise tears down the old mount. With no mount, the rider offset is reset, weapons
        /// are shown again unless the player is in a personal stall, and the player returns to
        /// idle. The mount is created as a child of the player, so it moves with the player;
        /// UpdateMount only picks clips.
        /// </summary>
        private void SyncMount(int mountItemId, bool force, bool playSummonFx)
        {
            if (!force && mountItemId == _spawnedMountId) return;
            bool newSpawn = mountItemId > 0 && mountItemId != _spawnedMountId;

            if (_mountGo != null)
            {
                Destroy(_mountGo);
                _mountGo = null;
                _mountAnim = null;
                _mountMeta = null;
                _mountSaddleBone = null;
                _mountCurClip = "";
            }
            DestroyMountNameplate();
            _spawnedMountId = mountItemId;

            if (mountItemId <= 0)
            {
                _mountSaddleBone = null;
                _mountHopElapsed = 99f;
                _playerAsm?.SetMountedVisualOffset(Vector3.zero);
                var ply = RensarenWorldManager.Instance?.PlayerCtrl;
                if (ply == null || !ply.IsInPersonalStall)
                    _playerAsm?.SetWeaponsTemporarilyHidden(false);
                _playerAsm?.PlayActionState("idle", _stats?.CharData?.weaponId ?? 0, true, 0.12f);
                return;
            }

            var db = RensarenWorldDatabase.Instance;
            var def = db?.GetItem(mountItemId);
            string bsrPath = ResolveCosBsrPath(def);
            var prefab = !string.IsNullOrEmpty(bsrPath) ? RensarenDatabase.Instance?.Catalog?.GetModelPrefab(bsrPath) : null;
            // When no model is found, the id stays recorded as spawned, but the player is put back
            // into unmounted visuals.
            if (prefab == null)
            {
                _playerAsm?.SetMountedVisualOffset(Vector3.zero);
                var ply = RensarenWorldManager.Instance?.PlayerCtrl;
                if (ply == null || !ply.IsInPersonalStall)
                    _playerAsm?.SetWeaponsTemporarilyHidden(false);
                return;
            }

            _mountGo = Instantiate(prefab, transform);
            EnhanceCosModelClarity(_mountGo);
            var mountEnh = _mountGo.GetComponent<RensarenMobGraphicsEnhancer>();
            if (mountEnh == null) mountEnh = _mountGo.AddComponent<RensarenMobGraphicsEnhancer>();
            mountEnh.Initialize(def.code ?? _mountGo.name, false,
                RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(def.code) || RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(bsrPath),
                (_mountGo.GetHashCode() & 255) * 0.02454f, 18f);
            _mountGo.AddComponent<RensarenCompanionActorMarker>();
            _mountGo.name = "LiveMount_" + def.code;
            _mountGo.transform.localPosition = Vector3.zero;
            // The ostrich model is turned 180° and scaled slightly smaller, and its plate and
            // saddle pad values differ from the other mounts.
            bool mountIsOstrich = (def.code ?? "").ToUpperInvariant().Contains("OSTRICH");
            _mountGo.transform.localRotation = mountIsOstrich ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
            float scale = mountIsOstrich ? 0.90f : 0.98f;
            _mountGo.transform.localScale = Vector3.one * scale;

            _mountPlateYOffset = mountIsOstrich ? 17.5f : 18.2f;
            _mountMeta = _mountGo.GetComponent<RensarenModelMetadata>();
            // Looks for the "saddle" bone first. Without it, ostriches try Bip01, then Bip01
            // Spine; other mounts try Bip01 Spine1, then Bip01 Spine.
            _mountSaddleBone = _mountMeta?.FindBone("saddle")
                ?? (mountIsOstrich
                    ? (_mountMeta?.FindBone("Bip01") ?? _mountMeta?.FindBone("Bip01 Spine"))
                    : (_mountMeta?.FindBone("Bip01 Spine1") ?? _mountMeta?.FindBone("Bip01 Spine")));
            bool authenticSaddleBone = _mountSaddleBone != null &&
                string.Equals(_mountSaddleBone.name, "saddle", StringComparison.OrdinalIgnoreCase);
            // A real saddle bone needs only a small lift. Spine fallbacks sit inside the body, so
            // the rider is raised 3.85–5.4 units.
            _mountSaddlePad = authenticSaddleBone
                ? (mountIsOstrich ? new Vector3(0f, 0.35f, -0.2f) : new Vector3(0f, 0.25f, -0.1f))
                : (mountIsOstrich ? new Vector3(0f, 5.4f, -0.55f) : new Vector3(0f, 3.85f, 0.25f));
            // Only a newly chosen mount plays the rider's jump-on arc; forced rebuilds seat the
            // rider directly.
            _mountHopElapsed = newSpawn ? 0f : 99f;
            _mountAnim = SetupCosAnimation(_mountGo, _mountMeta);
            PlayCosClip(_mountAnim, _mountMeta, ref _mountCurClip, "stand", true, 1.0f);
            // Sampling the first stand pose places the bones before the rider is seated. Without
            // it, the saddle bone would still be in its bind pose on this frame.
            _mountAnim?.Sample();
            _playerAsm?.SetWeaponsTemporarilyHidden(true);
            SyncRiderToSaddleBone();
            _playerAsm?.PlayActionState("ride_idle", 0, true, 0.08f);

            EnsureMountNameplate(def);
            if (playSummonFx && newSpawn)
                if (!RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", transform.position,
                        transform.rotation, new Color(1f, 0.88f, 0.45f), 1.8f, transform, 1.15f))
                    RensarenVfxPlayer.SpawnHitBurst(transform.position + Vector3.up * 8f, new Color(1f, 0.88f, 0.45f), 7.5f);
        }

        /// <summary>
        /// Converts the saddle position into the player's local space and passes it to the
        /// assembler as the rider offset; 17.3 units up is used when no bone was found. During a
        /// hop, the offset moves with smoothstep from a low spot behind the saddle, plus a sine arc
        /// peaking at 3.8. At u = 0.5 that is halfway, 3.8 units higher.
        /// </summary>
        private void SyncRiderToSaddleBone()
        {
            if (_mountGo == null || _playerAsm == null) return;
            Vector3 mountSaddleOffset = _mountSaddleBone != null
                ? transform.InverseTransformPoint(_mountSaddleBone.position) + _mountSaddlePad
                : new Vector3(0f, 17.3f, 0.25f);

            if (_mountHopElapsed < MountHopDuration)
            {
                _mountHopElapsed += Time.deltaTime;
                float u = Mathf.Clamp01(_mountHopElapsed / MountHopDuration);
                float eased = u * u * (3f - 2f * u);
                Vector3 fromOff = new Vector3(mountSaddleOffset.x, 4.5f, mountSaddleOffset.z - 2f);
                Vector3 off = Vector3.Lerp(fromOff, mountSaddleOffset, eased);
                off.y += Mathf.Sin(u * Mathf.PI) * 3.8f;
                _playerAsm.SetMountedVisualOffset(off);
                return;
            }

            _playerAsm.SetMountedVisualOffset(mountSaddleOffset);
        }

        /// <summary>
        /// Legacy Animation with AlwaysAnimate keeps bones posed off-screen, which the saddle bone
        /// read depends on. Each metadata clip is registered once under its own name.
        /// </summary>
        private static Animation SetupCosAnimation(GameObject go, RensarenModelMetadata meta)
        {
            var anim = go.GetComponent<Animation>();
            if (anim == null) anim = go.AddComponent<Animation>();
            anim.playAutomatically = false;
            anim.animatePhysics = false;
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            if (meta != null && meta.clips != null)
            {
                for (int c = 0; c < meta.clips.Count; c++)
                {
                    var clip = meta.clips[c];
                    if (clip != null && anim.GetClip(clip.name) == null) anim.AddClip(clip, clip.name);
                }
            }
            return anim;
        }

        /// <summary>
        /// Finds a clip by key, with fallbacks: run and walk stand in for each other, and stand
        /// falls back to wait and then the first clip. When no clip matches, nothing plays.
        /// Re-requesting the clip already playing only updates its speed, so callers can call this
        /// every frame without restarting the animation. A new clip cross-fades over 0.14 s.
        /// </summary>
        private static void PlayCosClip(Animation anim, RensarenModelMetadata meta, ref string curClip, string partialKey, bool loop, float speed = 1f)
        {
            if (anim == null || meta == null || meta.clips == null || meta.clips.Count == 0) return;
            var clip = meta.FindClip(partialKey);
            if (clip == null && partialKey == "run") clip = meta.FindClip("walk");
            if (clip == null && partialKey == "walk") clip = meta.FindClip("run");
            if (clip == null && partialKey == "stand") clip = meta.FindClip("wait") ?? meta.clips[0];
            if (clip == null) return;
            if (string.Equals(curClip, clip.name, StringComparison.Ordinal) && anim.IsPlaying(clip.name))
            {
                var curState = anim[clip.name];
                if (curState != null) curState.speed = speed;
                return;
            }

            // The wrap mode is written both on the clip asset and on the animation state, because
            // a clip registered earlier keeps the state's old mode otherwise.
            clip.wrapMode = loop ? WrapMode.Loop : WrapMode.Once;
            if (anim.GetClip(clip.name) == null) anim.AddClip(clip, clip.name);
            var st = anim[clip.name];
            if (st != null) { st.wrapMode = loop ? WrapMode.Loop : WrapMode.Once; st.speed = speed; }
            anim.CrossFade(clip.name, 0.14f);
            curClip = clip.name;
        }

        /// <summary>
        /// Runs each frame. It migrates the save, rebuilds if any companion id changed in the UI,
        /// measures the player's horizontal speed, updates the trail heading, then drives the mount
        /// and each pet in turn. Nothing runs while the world manager or save data is missing.
        /// </summary>
        private void Update()
        {
            var wm = RensarenWorldManager.Instance;
            var ch = _stats?.CharData;
            if (wm == null || ch == null) return;

            EnsureCosSlotsMigrated(ch);

            // Resync if player changed pet choice from UI
            if (ch.activeAttackPetItemId != _atkPet.spawnedItemId || ch.activeGrabPetItemId != _grabPet.spawnedItemId ||
                ch.activeTransportItemId != _transportPet.spawnedItemId || ch.activeMountItemId != _spawnedMountId)
            {
                SyncFromSaved(force: false, playSummonFx: true);
            }

            float dt = Time.deltaTime;
            Vector3 pp = transform.position;

            // Stable straight-line trail velocity for mount/train follow (camera-only yaw excluded by
            // tracking world position delta; corners still smooth toward new heading over ~0.5 s).
            float playerMoveSpeed = 0f;
            {
                Vector3 dPos = new Vector3(pp.x - _lastPlayerPos.x, 0f, pp.z - _lastPlayerPos.z);
                // Speed is horizontal distance over frame time; for example, 0.5 units in 0.016 s
                // is 31.25 units per second. Frames with no elapsed time report 0.
                playerMoveSpeed = dt > 0.0001f ? dPos.magnitude / dt : 0f;
                // The heading turns only when the player is really moving (above 4 units per
                // second and more than 0.02 units this frame), at about 4.5 per second toward the
                // new step direction. Pets therefore don't swing around on jitter or while the
                // player stands still.
                if (playerMoveSpeed > 4f && dPos.sqrMagnitude > 0.0004f)
                {
                    Vector3 stepDir = dPos.normalized;
                    _stableTrailDir = Vector3.Slerp(_stableTrailDir, stepDir, Mathf.Clamp01(4.5f * dt)).normalized;
                }
            }
            _lastPlayerPos = pp;

            UpdateMount(playerMoveSpeed);

            // Update both active pet actors individually
            UpdatePetActor(_atkPet, wm, dt, pp, playerMoveSpeed);
            UpdatePetActor(_grabPet, wm, dt, pp, playerMoveSpeed);
            UpdatePetActor(_transportPet, wm, dt, pp, playerMoveSpeed);
        }

        /// <summary>
        /// Runs after animation so the rider follows this frame's saddle pose. Plates are
        /// positioned here only when the world camera is missing; otherwise
        /// SyncCompanionNameplates, which is public and takes the camera, must be called with it.
        /// </summary>
        private void LateUpdate()
        {
            // 2.5D: projections belong to the second-pass nameplate camera.
            // Only fall back to the main post-stack camera when that camera
            // cannot provide a real screen rect during scene transitions.
            if (_mountGo != null && _spawnedMountId > 0)
                SyncRiderToSaddleBone();
            if (RensarenWorldManager.Instance?.WorldCam == null)
                UpdateCompanionNameplates();
        }

        /// <summary>
        /// Text is built at double size (480×38) and scaled to 0.5, which keeps glyph edges crisp
        /// at the rendered size.
        /// </summary>
        private static Text CreateSharpPlateText(Transform parent, string goName,
            Vector2 anchoredPosition, int fontSize, Color color)
        {
            var go = new GameObject(goName);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = new Vector2(480f, 38f);
            rt.localScale = new Vector3(0.5f, 0.5f, 1f);
            var txt = go.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(txt, fontSize, color);
            return txt;
        }

        /// <summary>
        /// Built once per actor under the world nameplate layer, and skipped when that layer is
        /// missing. The plate has an owner line above a row holding an icon and the name. Attack
        /// and transport pets also get a small HP bar below.
        /// </summary>
        private void EnsurePetNameplate(PetActor actor, RensarenGameItemDef def)
        {
            if (actor.plateRt != null || actor.go == null || def == null) return;
            var wm = RensarenWorldManager.Instance;
            Transform uiRoot = wm?.WorldNameplateLayer;
            if (uiRoot == null) return;

            var go = new GameObject("PetPlate_" + def.code);
            go.transform.SetParent(uiRoot, false);
            actor.plateRt = go.AddComponent<RectTransform>();
            actor.plateRt.sizeDelta = new Vector2(480f, 48f);
            Color col = actor.isTransport ? new Color(1f, 0.86f, 0.52f, 1f) :
                        (actor.isAttack ? RensarenUiFactory.RensarenPlayerNameColor : RensarenUiFactory.RensarenGrabPetColor);

            actor.ownerLabel = CreateSharpPlateText(go.transform, "Owner",
                new Vector2(0f, 14f), 20, RensarenUiFactory.RensarenOwnerGuildColor);

            var nameRow = new GameObject("PetNameRow");
            nameRow.transform.SetParent(go.transform, false);
            var nameRowRt = nameRow.AddComponent<RectTransform>();
            nameRowRt.anchoredPosition = Vector2.zero;
            nameRowRt.sizeDelta = new Vector2(480f, 18f);
            var nameLayout = nameRow.AddComponent<HorizontalLayoutGroup>();
            nameLayout.childAlignment = TextAnchor.MiddleCenter;
            nameLayout.spacing = 4f;
            nameLayout.childControlWidth = false;
            nameLayout.childControlHeight = false;
            nameLayout.childForceExpandWidth = false;
            nameLayout.childForceExpandHeight = false;

            var iconGo = new GameObject("PetIcon");
            iconGo.transform.SetParent(nameRowRt, false);
            iconGo.AddComponent<RectTransform>().sizeDelta = new Vector2(15f, 15f);
            var iconLayout = iconGo.AddComponent<LayoutElement>();
            iconLayout.minWidth = 15f;
            iconLayout.minHeight = 15f;
            iconLayout.preferredWidth = 15f;
            iconLayout.preferredHeight = 15f;
            actor.petIconImg = iconGo.AddComponent<Image>();

            var catalog = RensarenDatabase.Instance?.Catalog;
            int ownerLvl = actor.isAttack ? GetEffectiveAttackPetLevel(_stats?.CharData) : 1;
            string cpPath = ResolveCosPortraitIconPath(def, ownerLvl);
            // Icon lookup order: the portrait for the item code and level, then the item's own
            // icon, then a generic icon for attack or other pets.
            var iconSp = (!string.IsNullOrEmpty(cpPath) ? catalog?.GetUiSprite(cpPath) : null)
                ?? (!string.IsNullOrEmpty(def.icon) ? catalog?.GetUiSprite(def.icon + ".ddj") : null)
                ?? catalog?.GetUiSprite(actor.isAttack ? "interface/ifcommon/com_ranking_icon_02.png" : "interface/ifcommon/com_silkmark.png");
            
            actor.petIconImg.sprite = iconSp;
            actor.petIconImg.preserveAspect = true;
            actor.petIconImg.raycastTarget = false;
            // Hiding the icon object lets the horizontal layout centre the name alone when no
            // sprite was found.
            iconGo.SetActive(iconSp != null);

            var nameLabelGo = new GameObject("NameWrap");
            nameLabelGo.transform.SetParent(nameRowRt, false);
            var nameLabelRt = nameLabelGo.AddComponent<RectTransform>();
            nameLabelRt.sizeDelta = new Vector2(120f, 18f);
            actor.nameLabel = CreateSharpPlateText(nameLabelRt, "PetName",
                Vector2.zero, 22, col);
            actor.nameLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (actor.isAttack || actor.isTransport)
            {
                actor.hpBgGo = new GameObject("PetHpBg");
                actor.hpBgGo.transform.SetParent(go.transform, false);
                var bgRt = actor.hpBgGo.AddComponent<RectTransform>();
                bgRt.anchoredPosition = new Vector2(0f, -11f);
                bgRt.sizeDelta = new Vector2(68, 6);
                var bg = actor.hpBgGo.AddComponent<Image>();
                bg.color = new Color(0.04f, 0.04f, 0.05f, 0.94f);
                bg.raycastTarget = false;
                var bgOutline = actor.hpBgGo.AddComponent<Outline>();
                bgOutline.effectColor = new Color(0.18f, 0.18f, 0.2f, 0.92f);
                bgOutline.effectDistance = new Vector2(0.85f, -0.85f);

                var fillGo = new GameObject("Fill");
                fillGo.transform.SetParent(actor.hpBgGo.transform, false);
                var fillRt = fillGo.AddComponent<RectTransform>();
                fillRt.anchorMin = Vector2.zero;
                fillRt.anchorMax = Vector2.one;
                fillRt.offsetMin = new Vector2(1, 1);
                fillRt.offsetMax = new Vector2(-1, -1);
                actor.hpFill = fillGo.AddComponent<Image>();
                actor.hpFill.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_hp_208") ?? RensarenDatabase.Instance?.Catalog?.GetUiSprite("interface/targetwindow/tw_hp.png");
                actor.hpFill.type = Image.Type.Filled;
                actor.hpFill.fillMethod = Image.FillMethod.Horizontal;
                actor.hpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
                // The fill is tinted white when a bar sprite loaded, and otherwise drawn as a flat
                // red bar.
                actor.hpFill.color = actor.hpFill.sprite != null ? Color.white : new Color(0.88f, 0.22f, 0.18f, 1f);
                actor.hpFill.fillAmount = 1f;
                actor.hpFill.raycastTarget = false;
            }
            RefreshPetNameplateText();
        }

        /// <summary>
        /// Mounts show no nameplate: this only removes any plate left from earlier.
        /// </summary>
        private void EnsureMountNameplate(RensarenGameItemDef def)
        {
            DestroyMountNameplate();
        }

        /// <summary>
        /// The name line depends on the kind of companion. Transports show cargo, capacity and a
        /// trade star rating when there is one. Attack pets show their level, with a different
        /// prefix for language id 5. Grab pets get a loot tag. Text and layout are rewritten only
        /// when the string changes.
        /// </summary>
        private void RefreshActorNameplate(PetActor actor)
        {
            var ch = _stats?.CharData;
            if (ch == null || actor == null) return;

            if (actor.nameLabel != null && actor.spawnedItemId > 0)
            {
                var db = RensarenWorldDatabase.Instance;
                var def = db?.GetItem(actor.spawnedItemId);
                string displayNm = GetPetDisplayName(ch, def);
                string fullNm;
                if (actor.isTransport)
                {
                    int cargo = RensarenJobTradeSystem.GetTotalCargoUnits(ch);
                    int cap = RensarenJobTradeSystem.GetTransportItemCapacity(def != null ? def.code : null);
                    int cs = RensarenJobTradeSystem.GetTradeStarRating(cargo);
                    string tt = RensarenLocalization.TranslateUiText("Thồ hàng");
                    fullNm = cs > 0 ? $"{displayNm} [{tt} {RensarenJobTradeSystem.FormatStars(cs)} • {cargo:N0}/{cap:N0}]" : $"{displayNm} [{tt} • {cargo:N0}/{cap:N0}]";
                }
                else if (actor.isAttack)
                {
                    int lv = GetEffectiveAttackPetLevel(ch);
                    fullNm = RensarenLocalization.CurrentLanguageId == 5 ? $"{displayNm} (C.{lv})" : $"{displayNm} (Lv.{lv})";
                }
                else
                {
                    fullNm = displayNm + " " + RensarenLocalization.TranslateUiText("[Nhặt đồ]");
                }

                if (actor.nameLabel.text != fullNm)
                {
                    actor.nameLabel.text = fullNm;
                    var row = actor.nameLabel.transform.parent as RectTransform;
                    if (row != null)
                    {
                        // The row width is half the label's preferred width, because the label is
                        // scaled by 0.5, plus 8 padding, clamped to 40..440. For example, a
                        // preferred width of 200 gives 108.
                        float rw = Mathf.Clamp(actor.nameLabel.preferredWidth * 0.5f + 8f, 40f, 440f);
                        row.sizeDelta = new Vector2(rw, 18f);
                        if (row.parent is RectTransform stack)
                            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
                    }
                }
            }

            if (actor.ownerLabel != null)
            {
                // The owner line uses the job alias while a job suit is equipped and an alias
                // exists, otherwise the character name, prefixed with "*". It is empty when
                // neither exists.
                bool showAuthenticJob = RensarenJobTradeSystem.GetEquippedJobSuitType(ch) != RensarenJobTradeSystem.JobNone &&
                                        !string.IsNullOrWhiteSpace(ch.jobAlias);
                string ownerNm = showAuthenticJob ? ch.jobAlias : ch.characterName;
                string ownerLine = string.IsNullOrWhiteSpace(ownerNm) ? "" : "*" + ownerNm;
                if (actor.ownerLabel.text != ownerLine) actor.ownerLabel.text = ownerLine;
            }
        }

        /// <summary>
        /// Pushes the throttle 0.35 s ahead, since the text is already fresh.
        /// </summary>
        public void RefreshPetNameplateText()
        {
            _nextPetPlateTextAt = Time.unscaledTime + 0.35f;
            RefreshActorNameplate(_atkPet);
            RefreshActorNameplate(_grabPet);
            RefreshActorNameplate(_transportPet);
        }

        /// <summary>
        /// Creates a missing plate on demand. It projects a point plateYOffset above the pet, hides
        /// the plate when names are off or the point is behind the camera, and rounds to whole
        /// pixels. Position is written only after a move of more than 0.1 pixel, so the plate
        /// doesn't shimmer.
        /// </summary>
        private void UpdateActorPlatePosition(PetActor actor, Camera cam, bool showNames, bool refreshText)
        {
            if (actor.go == null || actor.spawnedItemId <= 0) return;
            if (actor.plateRt == null)
            {
                var def = RensarenWorldDatabase.Instance?.GetItem(actor.spawnedItemId);
                if (def != null) EnsurePetNameplate(actor, def);
            }
            if (actor.plateRt == null) return;

            Vector3 sp = cam.WorldToScreenPoint(actor.go.transform.position + Vector3.up * actor.plateYOffset);
            bool onScreen = showNames && sp.z > 0.5f;
            if (actor.plateRt.gameObject.activeSelf != onScreen) actor.plateRt.gameObject.SetActive(onScreen);
            if (onScreen)
            {
                float qx = Mathf.Round(sp.x), qy = Mathf.Round(sp.y);
                Vector3 curPos = actor.plateRt.position;
                if (Mathf.Abs(curPos.x - qx) > 0.1f || Mathf.Abs(curPos.y - qy) > 0.1f)
                    actor.plateRt.position = new Vector3(qx, qy, 0f);
                if (refreshText)
                    RefreshActorNameplate(actor);
            }
        }

        /// <summary>
        /// Shared by all three actors: text is refreshed at most every 0.35 s of unscaled time,
        /// while positions update every call. Any mount plate is removed.
        /// </summary>
        public void SyncCompanionNameplates(Camera cam)
        {
            if (cam == null) return;
            bool showNames = RensarenWorldWindowsUI.OptShowSelfName;
            bool refreshText = Time.unscaledTime >= _nextPetPlateTextAt;
            if (refreshText)
                _nextPetPlateTextAt = Time.unscaledTime + 0.35f;
            UpdateActorPlatePosition(_atkPet, cam, showNames, refreshText);
            UpdateActorPlatePosition(_grabPet, cam, showNames, refreshText);
            UpdateActorPlatePosition(_transportPet, cam, showNames, refreshText);
            if (_mountPlateRt != null) DestroyMountNameplate();
        }

        private void UpdateCompanionNameplates()
        {
            var cam = RensarenGameFlowManager.GetCachedMainCamera();
            SyncCompanionNameplates(cam);
        }

        /// <summary>
        /// Destroys the plate root and clears the references, so later checks on hpFill and the
        /// labels skip a destroyed plate.
        /// </summary>
        private static void DestroyPetNameplate(PetActor actor)
        {
            if (actor.plateRt != null) Destroy(actor.plateRt.gameObject);
            actor.plateRt = null;
            actor.nameLabel = null;
            actor.ownerLabel = null;
            actor.hpBgGo = null;
            actor.hpFill = null;
        }

        private void DestroyMountNameplate()
        {
            if (_mountPlateRt != null) Destroy(_mountPlateRt.gameObject);
            _mountPlateRt = null;
            _mountNameLabel = null;
        }

        /// <summary>
        /// Above 3.5 units per second, the mount plays walk at 1.05 in walk mode, or run at player
        /// speed / 78 clamped to 0.95–1.5; for example, 100 units per second gives about 1.28.
        /// Slower movement plays stand.
        /// </summary>
        private void UpdateMount(float playerSpeed)
        {
            if (_mountGo == null) return;
            if (playerSpeed > 3.5f)
            {
                bool walking = _stats != null && _stats.IsWalkMode;
                float rate = walking ? 1.05f : Mathf.Clamp(playerSpeed / 78f, 0.95f, 1.5f);
                PlayCosClip(_mountAnim, _mountMeta, ref _mountCurClip, walking ? "walk" : "run", true, rate);
                return;
            }
            PlayCosClip(_mountAnim, _mountMeta, ref _mountCurClip, "stand", true, 1.0f);
        }

        /// <summary>
        /// Forces every companion to rebuild, without summon effects, so model, scale and plate
        /// reflect the current save.
        /// </summary>
        public void RefreshEquipment() { SyncFromSaved(force: true, playSummonFx: false); }

        /// <summary>
        /// Per-companion state, kept from frame to frame. actionLockUntil blocks movement and clip
        /// changes during emotes, attacks and pickups. locoState is 0 idle, 1 walk, 2 run. The
        /// pending fields hold hits and pickups scheduled for a later frame. stuckAnchor and
        /// stuckSec detect a pet pinned in place.
        /// </summary>
        private class PetActor
        {
            public bool isAttack;
            public bool isTransport;
            public int spawnedItemId;
            public GameObject go;
            public Animation anim;
            public RensarenModelMetadata meta;
            public string curClip = "";

            public float actionLockUntil;
            public float nextAttackAt;
            public Vector3 lootTarget;
            public float lootTargetUntil;
            public RensarenWorldLootDrop activeLootDrop;
            public float lootAssignedAt;
            public float currentSpeed;
            public Vector3 velocity;
            public bool isFollowing;
            public int locoState;
            public float locoHoldUntil;
            public float nextIdleVariantAt;
            public float plateYOffset = 13.5f;
            public bool holdPosition;
            public RensarenMonsterAI forcedTarget;
            public float stuckSec;
            public Vector3 stuckAnchor;

            public RensarenMonsterAI pendingHitMob;
            public float pendingHitAt;
            public RensarenWorldLootDrop pendingPickupDrop;
            public float pendingPickupAt;
            public float nextLootAutoScanAt;

            public RectTransform plateRt;
            public Text nameLabel;
            public Text ownerLabel;
            public Image petIconImg;
            public GameObject hpBgGo;
            public Image hpFill;
        }

        /// <summary>
        /// Shared result buffer for the ground sampling and wall casts. Hits beyond 32 are dropped.
        /// Each caller reads its results before making the next cast into the same buffer.
        /// </summary>
        private static readonly RaycastHit[] _petHitBuf = new RaycastHit[32];

        /// <summary>
        /// Large transports (elephant, rhino) use 4.95, other transports 4.35, bears 2.85 and every
        /// other pet 2.25.
        /// </summary>
        private static float GetPetCollisionRadius(PetActor actor, string petCode)
        {
            if (actor != null && actor.isTransport)
            {
                return (!string.IsNullOrEmpty(petCode) && (petCode.Contains("ELEPHANT") || petCode.Contains("RHINO"))) ? 4.95f : 4.35f;
            }
            return (!string.IsNullOrEmpty(petCode) && petCode.IndexOf("BEAR", StringComparison.OrdinalIgnoreCase) >= 0) ? 2.85f : 2.25f;
        }

        /// <summary>
        /// Insertion sort by hit distance, because the non-allocating casts return hits in no
        /// particular order and the wall slide must handle the nearest wall first.
        /// </summary>
        private static void SortPetHitsByDistance(RaycastHit[] arr, int count)
        {
            for (int i = 1; i < count; i++)
            {
                var key = arr[i];
                float kd = key.distance;
                int j = i - 1;
                for (; j >= 0 && arr[j].distance > kd; j--)
                    arr[j + 1] = arr[j];
                arr[j + 1] = key;
            }
        }

        /// <summary>
        /// Casts down from 13.5 above the reference height for 65 units and skips triggers, steep
        /// faces and any actor. A hit is kept only if it lies between 35 below and 9.6 above the
        /// reference, and generic geometry is kept only up to 4.2 above. Score is the height
        /// difference, plus 12 for anything that is neither a region collider nor a bridge. For
        /// example, a floor 3 below scores 15 and a bridge 6 above scores 6, so the bridge wins.
        /// </summary>
        private static float SamplePetGroundY(Vector3 worldPos, float refY)
        {
            float fromY = refY + 13.5f;
            int nHits = Physics.RaycastNonAlloc(
                new Vector3(worldPos.x, fromY, worldPos.z),
                Vector3.down, _petHitBuf, 65f);
            float bestGroundY = float.NaN;
            float bestScore = float.MaxValue;
            float bestRegionY = float.NaN;
            if (nHits > 0)
            {
                for (int hi = 0; hi < nHits; hi++)
                {
                    RaycastHit h = _petHitBuf[hi];
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (h.normal.y < 0.5f) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                    bool isRegion = h.collider.name.StartsWith("Region_", StringComparison.Ordinal);
                    bool isBridge = RensarenWorldManager.IsBridgeOrWalkwayCollider(h.collider);
                    // Region colliders are tracked separately as the one closest to the reference
                    // height. That hit is used when no candidate passes the height window.
                    if (isRegion)
                    {
                        if (float.IsNaN(bestRegionY) ||
                            Mathf.Abs(h.point.y - refY) < Mathf.Abs(bestRegionY - refY))
                            bestRegionY = h.point.y;
                    }
                    float dy = h.point.y - refY;
                    if (dy > 9.6f || dy < -35f) continue;
                    if (!(isRegion || isBridge || dy <= 4.2f)) continue;
                    float layerBonus = isRegion || isBridge ? 0f : 12f;
                    float score = Mathf.Abs(dy) + layerBonus;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestGroundY = h.point.y;
                    }
                }
            }
            if (!float.IsNaN(bestGroundY)) return bestGroundY;
            if (!float.IsNaN(bestRegionY)) return bestRegionY;

            // Falls back to baked navigation-grid height when it lies within 40 of the reference,
            // and finally to the reference height itself.
            if (RensarenWorldManager.Instance?.ActiveNavGrid != null &&
                RensarenWorldManager.Instance.ActiveNavGrid.TryGetBakedTerrainY(
                    worldPos.x, worldPos.z, out float navY) &&
                Mathf.Abs(navY - refY) < 40f)
                return navY;
            return refY;
        }

        private static readonly Collider[] _petOvBuf = new Collider[24];

        /// <summary>Static geometry the pet should avoid (skip actors, floors, Region_ triggers).</summary>
        private static bool IsPetSolidObstacleCollider(Collider col, Vector3 refPos, bool allowBridgeFloorSkip = true)
        {
            if (col == null || col.isTrigger) return false;
            if (col.GetComponentInParent<RensarenCompanionController>() != null) return false;
            if (col.GetComponentInParent<RensarenCompanionActorMarker>() != null) return false;
            if (col.GetComponentInParent<RensarenPlayerController>() != null) return false;
            if (col.GetComponentInParent<RensarenMonsterAI>() != null) return false;
            if (col.GetComponentInParent<RensarenNpcInteractable>() != null) return false;
            if (col.GetComponentInParent<RensarenWorldLootDrop>() != null) return false;
            if (col.gameObject.name.StartsWith("Region_", StringComparison.Ordinal)) return false;
            // Always honor builtin zone trunk walls (Henren tower etc.) for pets,
            // so summoned COS don't walk through tower collision.
            if (col.gameObject.name == "RensarenTrunkCollider") return true;
            if (allowBridgeFloorSkip && RensarenWorldManager.IsBridgeOrWalkwayCollider(col)) return false;
            if (col.bounds.max.y <= refPos.y + 1.6f) return false;
            return true;
        }

        /// <summary>
        /// A hit whose distance is about 0 means the cast started inside the collider, and such
        /// faces are judged as wall-like. Other hits are ignored when their face points mostly up
        /// (normal.y of at least 0.56) or when they strike at step height.
        /// </summary>
        private static bool IsPetSolidWallHit(RaycastHit h, Vector3 refPos)
        {
            if (h.collider == null || h.collider.isTrigger) return false;
            // Walkable bridge / hall floor (normal up). For overlap contacts
            // (distance ~0) raycasts often return a jagged face normal — still
            // skip walkable floors or mesh-bridge-0001 repels the pet on spawn.
            // Actual room-border trunk walls are vertical and still block.
            bool overlapContact = h.distance <= 0.001f;
            if (!overlapContact && h.normal.y >= 0.56f) return false;
            if (!overlapContact && h.point.y <= refPos.y + 1.6f) return false;
            bool wallLike = overlapContact || h.normal.y < 0.56f;
            if (!IsPetSolidObstacleCollider(h.collider, refPos, allowBridgeFloorSkip: !wallLike)) return false;
            if (h.distance <= 0.001f && RensarenWorldManager.IsBridgeOrWalkwayCollider(h.collider) &&
                h.normal.y >= 0.50f)
                return false;
            return true;
        }

        /// <summary>
        /// Sums horizontal unit directions away from each overlapping obstacle, using a capsule
        /// 3.8–11.2 above the feet at 94% radius, and moves a fixed maxPush along the result rather
        /// than by the overlap depth. For example, walls to the west and south push the pet
        /// diagonally north-east by maxPush.
        /// </summary>
        private static Vector3 DepenetratePetFromWalls(Vector3 pos, float radius, float maxPush = 2.6f,
            Vector3? safeFallback = null)
        {
            int nOv = Physics.OverlapCapsuleNonAlloc(
                pos + Vector3.up * 3.8f, pos + Vector3.up * 11.2f, radius * 0.94f, _petOvBuf);
            if (nOv <= 0) return pos;
            var push = Vector3.zero;
            Vector3 overlapRef = pos + Vector3.up * 7f;
            bool sawMeshFailOpen = false;

            for (int i = 0; i < nOv; i++)
            {
                var col = _petOvBuf[i];
                if (!IsPetSolidObstacleCollider(col, pos)) continue;

                Vector3 away;
                // Non-convex hall/bridge MeshColliders have no exact closest point;
                // fall back to their bounds and probe for open directions.
                if (col is MeshCollider mc && !mc.convex)
                {
                    var cp = col.bounds.ClosestPoint(overlapRef);
                    away = overlapRef - cp;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.001f)
                    {
                        sawMeshFailOpen = true;
                        const int dirs = 8;
                        var open = Vector3.zero;
                        for (int di = 0; di < dirs; di++)
                        {
                            float ang = di * (Mathf.PI * 2f / dirs);
                            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                            if (!Physics.Raycast(overlapRef, dir, radius + 3.5f))
                                open += dir;
                        }
                        if (open.sqrMagnitude > 0.01f)
                            away = open;
                        else if (safeFallback.HasValue)
                        {
                            away = safeFallback.Value - pos;
                            away.y = 0f;
                        }
                        else
                        {
                            // Last resort: push away from mesh volume center, never
                            // "straight down" (that looked like the scene launch bug).
                            away = overlapRef - col.bounds.center;
                            away.y = 0f;
                        }
                    }
                }
                else
                {
                    var cp = col.ClosestPoint(overlapRef);
                    away = overlapRef - cp;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.001f)
                    {
                        away = overlapRef - col.bounds.center;
                        away.y = 0f;
                    }
                }

                if (away.sqrMagnitude > 0.0001f)
                    push += away.normalized;
            }

            if (push.sqrMagnitude > 0.001f)
                return pos + push.normalized * (sawMeshFailOpen ? Mathf.Min(maxPush * 1.25f, 3.2f) : maxPush);
            return pos;
        }

        /// <summary>
        /// Keeps the wall-clamped preferred spot if it is at least min(0.55 × idealDist, 8.5) from
        /// the player, which is 8.5 for a transport's 22 and 7.7 for a pet's 14. Otherwise it tries
        /// eight compass points at idealDist and keeps the farthest clamped result that improves by
        /// more than 1 unit.
        /// </summary>
        private static Vector3 FindClearPetSpawnNear(
            Vector3 playerPos, Vector3 preferredPos, float petRad, float idealDist)
        {
            Vector3 best = ClampPetPointAgainstWalls(playerPos, preferredPos, petRad);
            float bestDist = Vector2.Distance(new Vector2(best.x, best.z), new Vector2(playerPos.x, playerPos.z));
            if (bestDist >= Mathf.Min(idealDist * 0.55f, 8.5f)) return best;

            Vector3 farBest = best; float farDist = bestDist;
            for (int i = 0; i < 8; i++)
            {
                float ang = i * (Mathf.PI * 2f / 8f);
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 cand = playerPos + dir * idealDist;
                Vector3 resolved = ClampPetPointAgainstWalls(playerPos, cand, petRad);
                float d = Vector2.Distance(new Vector2(resolved.x, resolved.z), new Vector2(playerPos.x, playerPos.z));
                if (d > farDist + 1.0f) { farDist = d; farBest = resolved; }
            }
            return farBest;
        }

        /// <summary>
        /// Limits a point to what is reachable from origin. A body capsule cast stops 1.5 short of
        /// any wall, and then a ray at mid height stops radius + 0.5 short. For example, with a
        /// target 20 away, a capsule hit at 12 allows 10.5 and a ray hit at 11 with radius 2.25
        /// cuts that to 8.25. The target's height is kept, and the result is pushed out of walls
        /// with origin as the fallback.
        /// </summary>
        private static Vector3 ClampPetPointAgainstWalls(Vector3 origin, Vector3 target, float radius = 2.25f)
        {
            Vector3 offset = new Vector3(target.x - origin.x, 0f, target.z - origin.z);
            float dist = offset.magnitude;
            if (dist < 0.2f)
                return DepenetratePetFromWalls(target, radius, maxPush: 1.5f, safeFallback: origin);

            Vector3 dir = offset / dist;
            Vector3 p1 = origin + Vector3.up * 3.8f;
            Vector3 p2 = origin + Vector3.up * 11.2f;
            int castN = Physics.CapsuleCastNonAlloc(p1, p2, radius, dir, _petHitBuf, dist + 1.0f);
            float allowedDist = dist;
            if (castN > 0)
            {
                for (int hi = 0; hi < castN; hi++)
                {
                    RaycastHit h = _petHitBuf[hi];
                    if (!IsPetSolidWallHit(h, origin)) continue;
                    float safeDist = Mathf.Max(0f, h.distance - 1.5f);
                    if (safeDist < allowedDist) allowedDist = safeDist;
                }
            }
            if (allowedDist > 0.5f)
            {
                int rayN = Physics.RaycastNonAlloc(origin + Vector3.up * 6.8f, dir, _petHitBuf, allowedDist);
                for (int hi = 0; hi < rayN; hi++)
                {
                    RaycastHit h = _petHitBuf[hi];
                    if (!IsPetSolidWallHit(h, origin)) continue;
                    float safeDist = Mathf.Max(0f, h.distance - radius - 0.5f);
                    if (safeDist < allowedDist) allowedDist = safeDist;
                }
            }

            Vector3 result = allowedDist < dist - 0.1f
                ? new Vector3(origin.x + dir.x * allowedDist, target.y, origin.z + dir.z * allowedDist)
                : target;
            return DepenetratePetFromWalls(result, radius, maxPush: 1.85f, safeFallback: origin);
        }

        /// <summary>Slide along hall walls when the direct goal step would clip (formation snap guard).</summary>
        private static Vector3 ApplyPetWallSlide(
            Vector3 startPos, Vector3 moveDir, float stepDist, float petRad = 2.25f,
            Vector3? playerPosRef = null)
        {
            if (stepDist <= 0.001f || moveDir.sqrMagnitude < 0.0001f)
                return DepenetratePetFromWalls(startPos, petRad, maxPush: 0.85f, safeFallback: playerPosRef);

            Vector3 basePos = DepenetratePetFromWalls(startPos, petRad,
                Mathf.Min(stepDist * 0.9f + 0.35f, 2.2f), safeFallback: playerPosRef);
            Vector3 remain = new Vector3(moveDir.x, 0f, moveDir.z).normalized * stepDist;

            bool savedBackface = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                for (int iter = 0; iter < 3; iter++)
                {
                    float segLen = remain.magnitude;
                    if (segLen < 0.002f) break;

                    Vector3 segDir = remain / segLen;
                    Vector3 p1 = basePos + Vector3.up * 3.8f;
                    Vector3 p2 = basePos + Vector3.up * 11.2f;
                    int hitCnt = Physics.CapsuleCastNonAlloc(p1, p2, petRad, segDir, _petHitBuf, segLen + 1.0f);
                    // When the capsule reports nothing, a mid-height ray is tried as well; only if
                    // both are clear is the full step taken.
                    if (hitCnt <= 0)
                    {
                        int rayN = Physics.RaycastNonAlloc(basePos + Vector3.up * 6.5f, segDir, _petHitBuf, segLen + petRad + 0.5f);
                        if (rayN <= 0)
                        {
                            basePos += remain;
                            break;
                        }
                        hitCnt = rayN;
                    }
                    SortPetHitsByDistance(_petHitBuf, hitCnt);

                    bool didSlide = false;
                    for (int hi = 0; hi < hitCnt; hi++)
                    {
                        RaycastHit h = _petHitBuf[hi];
                        if (!IsPetSolidWallHit(h, basePos)) continue;

                        Vector3 rawN = new Vector3(h.normal.x, 0f, h.normal.z);
                        bool overlapContact = h.distance <= 0.001f;
                        if (overlapContact)
                        {
                            // Mesh normals often point sideways when jammed — resolve the
                            // closest point instead so the pet is pushed out the right way.
                            Vector3 contactRef = basePos + Vector3.up * 7f;
                            if (h.collider is MeshCollider contactMesh && !contactMesh.convex)
                            {
                                var cp = h.collider.bounds.ClosestPoint(contactRef);
                                rawN = contactRef - cp;
                                rawN.y = 0f;
                                if (rawN.sqrMagnitude < 0.0004f)
                                {
                                    // While jammed inside a mesh's bounds and moving toward the
                                    // owner, the hit is skipped so the pet can walk out toward the
                                    // player instead of being pushed back.
                                    if (playerPosRef.HasValue)
                                    {
                                        var toPlayer = playerPosRef.Value - basePos;
                                        toPlayer.y = 0f;
                                        if (toPlayer.sqrMagnitude > 0.01f &&
                                            Vector3.Dot(segDir, toPlayer.normalized) > 0.25f)
                                            continue;
                                    }
                                    rawN = -segDir;
                                }
                            }
                            else
                            {
                                var cp = h.collider.ClosestPoint(contactRef);
                                rawN = contactRef - cp;
                                rawN.y = 0f;
                                if (rawN.sqrMagnitude < 0.0004f)
                                {
                                    rawN = contactRef - h.collider.bounds.center;
                                    rawN.y = 0f;
                                }
                            }
                            if (rawN.sqrMagnitude < 0.0004f) rawN = -segDir;
                        }
                        if (rawN.sqrMagnitude < 0.0001f) continue;
                        Vector3 n = rawN.normalized;
                        // Normals of ordinary hits are flipped to face against the motion. Hits
                        // that don't oppose the motion are ignored, so the pet can move along or
                        // away from a wall.
                        if (!overlapContact && Vector3.Dot(segDir, n) > 0f) n = -n;

                        if (overlapContact && Vector3.Dot(segDir, n) >= -0.05f) continue;
                        if (Vector3.Dot(segDir, n) >= -0.02f) continue;

                        // Advances to 0.35 short of the hit and slides the rest. For example, with
                        // a 2-unit step and a wall 1.2 away, the pet moves 0.85 and the remaining
                        // 1.15 is projected along the wall.
                        float safeD = Mathf.Max(0f, h.distance - 0.35f);
                        if (safeD > 0.004f)
                            basePos += segDir * Mathf.Min(safeD, segLen);

                        float rem = Mathf.Max(0f, segLen - safeD);
                        Vector3 slideDir = Vector3.ProjectOnPlane(segDir * rem, n);
                        slideDir.y = 0f;
                        remain = slideDir;
                        didSlide = true;
                        break;
                    }
                    // If every hit was skipped, the segment is taken in full.
                    if (!didSlide)
                    {
                        basePos += remain;
                        break;
                    }
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = savedBackface;
            }

            return basePos;
        }

        /// <summary>
        /// Per-frame brain for one companion. It first delivers any scheduled hit or pickup and
        /// teleports the pet back when it is far off. It then chooses a destination: combat
        /// stand-off, loot drop or formation spot. It sets speed from the follow hysteresis, moves
        /// with wall sliding and ground snapping, and picks the locomotion clip. Reaching a loot
        /// drop or attack range schedules the action, which is delivered on a later frame.
        /// </summary>
        private void UpdatePetActor(PetActor actor, RensarenWorldManager wm, float dt, Vector3 playerPos, float playerSpeed)
        {
            if (actor.go == null || actor.spawnedItemId <= 0) return;
            var ch = _stats?.CharData;
            var def = RensarenWorldDatabase.Instance?.GetItem(actor.spawnedItemId);
            string u = (def?.code ?? "").ToUpperInvariant();
            float petRad = GetPetCollisionRadius(actor, u);
            float side = actor.isTransport ? 0f : (actor.isAttack ? 1f : -1f);
            PetActor otherPet = actor.isTransport ? null : (actor.isAttack ? _grabPet : _atkPet);

            // The transport's hold is re-derived from the saved follow flag every frame, so direct
            // writes to holdPosition are overwritten.
            if (actor.isTransport && ch != null)
            {
                actor.holdPosition = !ch.transportFollowEnabled; // True means freeze position at target fixed spot
            }

            Vector3 pPos = actor.go.transform.position;
            float pDist = Vector3.Distance(new Vector3(pPos.x, 0, pPos.z), new Vector3(playerPos.x, 0, playerPos.z));

            // Deliver the timed attack hit
            if (actor.isAttack && actor.pendingHitMob != null && Time.time >= actor.pendingHitAt)
            {
                var hitMob = actor.pendingHitMob;
                actor.pendingHitMob = null;
                if (!hitMob.IsDead && _stats != null && !_stats.IsDead && Vector3.Distance(pPos, hitMob.transform.position) < 42f)
                {
                    bool whiteWolfHit = u.Contains("WHITEWOLF");
                    int hitLvl = GetEffectiveAttackPetLevel(ch);
                    int hitHgp = ch != null ? ch.petHgp : 1000;
                    RensarenCosAuthenticStats hitStats = ComputeAuthenticStats(def, hitLvl, hitHgp, 28, ch);
                    float baseDmg = UnityEngine.Random.Range(hitStats.phyAtkMin, Mathf.Max(hitStats.phyAtkMin + 1, hitStats.phyAtkMax + 1));
                    int dmg = Mathf.Max(10, Mathf.RoundToInt(baseDmg + _stats.PhyAtkMin * (hitStats.isHgpLowPenalty ? 0.11f : 0.22f)));
                    bool crit = whiteWolfHit && UnityEngine.Random.value < 0.18f;
                    if (crit) dmg = Mathf.RoundToInt(dmg * 1.45f);
                    hitMob.TakeDamage(dmg, false, transform);
                    RensarenVfxPlayer.SpawnHitBurst(hitMob.transform.position + Vector3.up * 8.5f,
                        crit ? new Color(0.7f, 0.92f, 1f) : new Color(1f, 0.78f, 0.38f), crit ? 5.2f : 4.2f);
                }
            }

            // Process timed grab loot pickup events for actor
            if (!actor.isAttack && !actor.isTransport && actor.pendingPickupDrop != null && Time.time >= actor.pendingPickupAt)
            {
                var pickDrop = actor.pendingPickupDrop;
                actor.pendingPickupDrop = null;
                if (!pickDrop.IsPickedUp)
                {
                    RENSAREN.Core.RensarenAudioManager.Instance?.PlayGrabPetPickup();
                    wm.PickupLootDrop(pickDrop, true);
                }
                var nextDrop = FindNextNearestGrabLoot(wm, ch, pPos, playerPos);
                if (nextDrop != null)
                {
                    actor.activeLootDrop = nextDrop;
                    actor.lootAssignedAt = Time.time;
                    actor.lootTarget = nextDrop.transform.position;
                    actor.lootTargetUntil = Time.time + 7.5f;
                }
            }

            // 1. Teleport snap-back safeguard (prevents missing mobs/unreachable pet lag)
            bool isCrowded = pDist > 68f && actor.forcedTarget == null && actor.activeLootDrop == null &&
                             ClampPetPointAgainstWalls(playerPos, pPos, Mathf.Min(petRad, 2.2f)) != pPos;
            // Transports snap back only while following, when more than 1400 units away or more
            // than 95 units apart in height. Other pets snap back beyond 280 units, when crowded,
            // or with more than 28 units of height difference.
            bool snapBack = actor.isTransport ? (!actor.holdPosition && (pDist > 1400f || Mathf.Abs(pPos.y - playerPos.y) > 95f)) :
                            (pDist > 280f || isCrowded || Mathf.Abs(pPos.y - playerPos.y) > 28f);
            if (snapBack)
            {
                // The snap spot lies behind the trail heading, 13.5 back and 11.5 to the pet's
                // side (transport: 22 straight back). If walls pull it within 5.5 of the player,
                // the pet goes straight back 12.5 (attack) or 18 (grab). All motion and pending
                // actions are cleared, and the rest of this frame is skipped.
                Vector3 backDir = -_stableTrailDir;
                Vector3 backRight = Vector3.Cross(Vector3.up, _stableTrailDir);
                Vector3 side2 = backRight.normalized;
                if (side2.sqrMagnitude < 0.01f) side2 = transform.right;
                float bDist = actor.isTransport ? 22.0f : 13.5f;
                float sDist = actor.isTransport ? 0f : 11.5f;
                Vector3 snapPos = playerPos + backDir * bDist + side2 * (sDist * side);
                pPos = ClampPetPointAgainstWalls(playerPos, snapPos, petRad);
                if (Vector2.Distance(new Vector2(pPos.x, pPos.z), new Vector2(playerPos.x, playerPos.z)) < 5.5f)
                    pPos = ClampPetPointAgainstWalls(playerPos, playerPos + backDir * (12.5f + (actor.isAttack ? 0f : 5.5f)), petRad);
                pPos.y = SamplePetGroundY(pPos, playerPos.y);
                actor.go.transform.position = pPos;
                actor.velocity = Vector3.zero;
                actor.currentSpeed = 0f;
                actor.isFollowing = false;
                actor.activeLootDrop = null;
                actor.pendingPickupDrop = null;
                actor.pendingHitMob = null;
                return;
            }

            // 2. Drop stale loot targets
            if (actor.activeLootDrop != null)
            {
                if (actor.activeLootDrop.IsPickedUp || Time.time - actor.lootAssignedAt > 7.5f || Vector3.Distance(playerPos, actor.activeLootDrop.transform.position) > 190f)
                {
                    actor.activeLootDrop = null;
                }
            }

            // Auto Loot Scan (Pet searches nearby loot drops automatically if its individual filter matches!)
            if (!actor.isAttack && !actor.isTransport && actor.activeLootDrop == null && actor.pendingPickupDrop == null && !actor.holdPosition && Time.time >= actor.nextLootAutoScanAt)
            {
                actor.nextLootAutoScanAt = Time.time + 0.22f;
                var auto = FindNextNearestGrabLoot(wm, ch, pPos, playerPos);
                if (auto != null)
                {
                    actor.activeLootDrop = auto;
                    actor.lootAssignedAt = Time.time;
                    actor.lootTarget = auto.transform.position;
                    actor.lootTargetUntil = Time.time + 7.5f;
                }
            }

            if (actor.forcedTarget != null && actor.forcedTarget.IsDead)
                actor.forcedTarget = null;

            RensarenMonsterAI targetMob = null;
            bool hasLoot = false;

            Vector3 trailRight = Vector3.Cross(Vector3.up, _stableTrailDir);
            Vector3 overSide = trailRight.normalized;
            if (overSide.sqrMagnitude < 0.01f) overSide = transform.right;
            // Formation spots: the transport goes 23 straight behind the trail, other pets 13.5
            // behind and 11.5 to their side. If a wall pulls a pet's spot within 7 of the player,
            // a narrower backup spot is used.
            Vector3 idealPos = actor.isTransport
                ? playerPos - _stableTrailDir * 23.0f
                : playerPos - _stableTrailDir * 13.5f + overSide * (11.5f * side);
            Vector3 clampedIdeal = ClampPetPointAgainstWalls(playerPos, idealPos, petRad);
            if (!actor.isTransport && Vector2.Distance(new Vector2(clampedIdeal.x, clampedIdeal.z), new Vector2(playerPos.x, playerPos.z)) < 7f)
            {
                Vector3 backupPos = playerPos - _stableTrailDir * (12.5f + (actor.isAttack ? 0f : 5.5f)) + overSide * (3.2f * side);
                clampedIdeal = ClampPetPointAgainstWalls(playerPos, backupPos, petRad);
            }
            Vector3 destPos = clampedIdeal;
            float arriveThreshold = 2.8f;

            // The attack pet fights only with combat on, HGP above 0, no hold, not dead, and the
            // player outside a city safe zone. Target priority is the forced target within 220,
            // then the selected monster, then the nearest engaged mob within 185 of the player.
            // The nearest mob within 165 is taken only in aggressive mode.
            if (actor.isAttack)
            {
                var attackCh = _stats?.CharData;
                if (attackCh != null && !attackCh.petCombatEnabled)
                {
                    actor.forcedTarget = null;
                    actor.pendingHitMob = null;
                }
                else if (attackCh != null && attackCh.petHgp > 0 && !actor.holdPosition && !AttackPetDead &&
                         !(wm.CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, playerPos)))
                {
                    if (actor.forcedTarget != null)
                    {
                        bool far = Vector3.Distance(playerPos, actor.forcedTarget.transform.position) > 220f;
                        if (far || actor.forcedTarget.IsDead || !actor.forcedTarget.gameObject.activeInHierarchy)
                            actor.forcedTarget = null;
                    }

                    var attackTarget = actor.forcedTarget;
                    bool playerCombat = (wm.Combat != null && wm.Combat.IsInCombatStance) ||
                                        (_player != null && _player.IsCombatAssistActive);

                    if (attackTarget == null &&
                        _player != null && _player.SelectedMonster != null && !_player.SelectedMonster.IsDead &&
                        _player.SelectedMonster.gameObject.activeInHierarchy)
                    {
                        Vector3 selPos = _player.SelectedMonster.transform.position;
                        bool selNearSelf = Vector3.Distance(playerPos, selPos) <= 180f &&
                                           !(wm.CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, selPos));
                        // The selected monster is taken when it is within 180 and outside a safe
                        // zone, and the pet is aggressive, the player is in combat or assist, or
                        // the monster is already engaged.
                        bool selAggroedOnPlayer = (attackCh.petAggressive || playerCombat) ||
                                                  _player.SelectedMonster.IsEngaged;
                        if (selNearSelf && selAggroedOnPlayer)
                            attackTarget = _player.SelectedMonster;
                    }

                    // Auto-aggro: engaged mobs first, otherwise the nearest mob in aggressive mode.
                    if (attackTarget == null && wm.ActiveMobs != null && wm.ActiveMobs.Count > 0)
                    {
                        RensarenMonsterAI nearestEngaged = null;
                        float bestEngDist = 185f;
                        RensarenMonsterAI nearestAggro = null;
                        float bestAggDist = 165f;
                        for (int mi = 0; mi < wm.ActiveMobs.Count; mi++)
                        {
                            var mob = wm.ActiveMobs[mi];
                            if (mob == null || mob.IsDead || mob.IsAlliedJobNpc || !mob.gameObject.activeInHierarchy) continue;
                            Vector3 mp = mob.transform.position;
                            if (wm.CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, mp)) continue;
                            float dPlayer = Vector3.Distance(playerPos, mp);
                            if (dPlayer > 185f) continue;
                            float dPet = Vector3.Distance(pPos, mp);

                            if (mob.IsEngaged && dPlayer <= 185f && dPet < bestEngDist)
                            {
                                bestEngDist = dPet;
                                nearestEngaged = mob;
                            }

                            if (attackCh.petAggressive && dPlayer <= 165f && dPet < bestAggDist)
                            {
                                bestAggDist = dPet;
                                nearestAggro = mob;
                            }
                        }
                        attackTarget = nearestEngaged ?? nearestAggro;
                    }

                    if (attackTarget != null && !attackTarget.IsDead)
                    {
                        targetMob = attackTarget;
                        // The stand-off point is on the pet's side of the mob, 11.5 away (13.5 for
                        // bears), so the pet attacks without walking into it. If the pet is on top
                        // of the mob, the player's backward vector is used instead.
                        Vector3 fromMob = new Vector3(pPos.x - targetMob.transform.position.x, 0, pPos.z - targetMob.transform.position.z);
                        Vector3 attackDir = fromMob.sqrMagnitude > 0.25f ? fromMob.normalized : -transform.forward;
                        float attackStandOff = u.Contains("BEAR") ? 13.5f : 11.5f;
                        destPos = targetMob.transform.position + attackDir * attackStandOff;
                        arriveThreshold = 3.2f;
                    }
                }
            }
            else if (!actor.isTransport)
            {
                // The grab pet heads straight for its drop, with a looser 4.2 arrival radius.
                if (!actor.holdPosition && actor.activeLootDrop != null)
                {
                    hasLoot = true;
                    destPos = actor.activeLootDrop.transform.position;
                    arriveThreshold = 4.2f;
                }
            }

            // Escort push: if too close to owner or to the other pet, push sideways.
            if (targetMob == null && !hasLoot && !actor.holdPosition)
            {
                Vector3 ownerDelta = new Vector3(pPos.x - playerPos.x, 0, pPos.z - playerPos.z);
                float ownerDist = ownerDelta.magnitude;
                if (ownerDist < 9.0f)
                {
                    Vector3 push = ownerDelta.sqrMagnitude > 0.05f ? ownerDelta.normalized : overSide * side;
                    destPos = playerPos + push * 13.0f;
                }

                if (otherPet != null && otherPet.go != null && otherPet.spawnedItemId > 0)
                {
                    Vector3 oPos = otherPet.go.transform.position;
                    Vector3 otherDelta = new Vector3(destPos.x - oPos.x, 0, destPos.z - oPos.z);
                    float otherD = otherDelta.magnitude;
                    const float separateMin = 9.5f;
                    if (otherD < separateMin && otherD > 0.01f)
                        destPos += otherDelta / otherD * (separateMin - otherD) * 0.65f;
                }
            }

            Vector3 desiredVec = new Vector3(destPos.x - pPos.x, 0, destPos.z - pPos.z);
            float distToDest = desiredVec.magnitude;

            // Speeds are in world units, converted from metres per second by 6.8. Attack pets use
            // the level speed table with floors of 14 and 28. Transports use table speeds at the
            // owner's level (20 when unknown). The grab pet runs at a fixed 82.
            int effPetLvl = GetEffectiveAttackPetLevel(_stats?.CharData);
            float petPk2SpeedUnits = 6.8f;
            float targetWalk = 16.32f;
            float targetRun;
            if (actor.isAttack)
            {
                ComputeAttackPetPk2Speeds(u, effPetLvl, out float pw, out float pr);
                targetWalk = Mathf.Max(14f, pw * petPk2SpeedUnits);
                targetRun = Mathf.Max(28f, pr * petPk2SpeedUnits);
            }
            else if (actor.isTransport)
            {
                RensarenCosAuthenticStats transStats = ComputeAuthenticStats(def, _stats?.CharData?.level ?? 20, 1000, 28, _stats?.CharData);
                targetWalk = Mathf.Max(10f, transStats.walkSpeedMs * petPk2SpeedUnits);
                targetRun = Mathf.Max(16f, transStats.runSpeedMs * petPk2SpeedUnits);
            }
            else
            {
                targetRun = 82f;
            }
            bool ownerWalking = _stats != null && _stats.IsWalkMode;
            bool hasWalkClip = actor.meta != null && actor.meta.FindClip("walk") != null;

            // Chasing a target or loot only needs distance and no action lock. For following, a
            // moving player starts the pet once its spot is more than 10.5 away or the owner more
            // than 18 (transport: 8 and 15.5). With the player still, the pet starts when the
            // owner is beyond 24 or closer than 8.2 (transport 22 instead of 24). It stops within
            // 4.5 of its spot while 8.8–24 from the owner.
            bool needsMove;
            if (targetMob != null || hasLoot)
                needsMove = distToDest > arriveThreshold && Time.time >= actor.actionLockUntil;
            else if (actor.holdPosition)
            {
                needsMove = false;
                actor.isFollowing = false;
            }
            else
            {
                if (playerSpeed > 3.2f)
                {
                    float snapOut = actor.isTransport ? 8f : 10.5f;
                    float snapIn = actor.isTransport ? 15.5f : 18.0f;
                    if (!actor.isFollowing)
                    {
                        if (distToDest > snapOut || pDist > snapIn)
                            actor.isFollowing = true;
                    }
                }
                else
                {
                    float idleFarThreshold = actor.isTransport ? 22.0f : 24.0f;
                    if (!actor.isFollowing)
                    {
                        if (pDist > idleFarThreshold || pDist < 8.2f)
                            actor.isFollowing = true;
                    }
                    else if (distToDest <= 4.5f && pDist >= 8.8f && pDist <= idleFarThreshold)
                    {
                        actor.isFollowing = false;
                    }
                }
                needsMove = actor.isFollowing && distToDest > arriveThreshold && Time.time >= actor.actionLockUntil;
            }

            Vector3 desiredVelocity = Vector3.zero;
            if (needsMove && distToDest > 0.05f)
            {
                // Transports match a walking owner or ease in close behind, and otherwise catch up
                // at full run. Chasing pets run. Following pets add 1.8 per unit beyond 10 to the
                // player's speed, up to 48, within 31 (15.5 while walking) and the larger of run
                // or 1.38× player speed. For example, a player at 60 with the spot 20 away gives
                // 78.
                float desiredSpeed;
                if (actor.isTransport)
                {
                    if (ownerWalking && playerSpeed > 2.5f && distToDest < 24f)
                        desiredSpeed = Mathf.Clamp(playerSpeed, 10.5f, targetWalk);
                    else if (playerSpeed > 3.2f && distToDest <= 9f && playerSpeed < targetRun)
                        desiredSpeed = Mathf.Max(12f, playerSpeed);
                    else
                        desiredSpeed = targetRun; // Faster catch-up speed for combat trains
                }
                else if (targetMob != null || hasLoot)
                {
                    desiredSpeed = targetRun;
                }
                else if (playerSpeed > 3.2f)
                {
                    float distBonus = Mathf.Clamp(Mathf.Max(0f, distToDest - 10f) * 1.8f, 0f, 48f);
                    float maxFollowSpeed = Mathf.Max(targetRun, playerSpeed * 1.38f);
                    desiredSpeed = Mathf.Clamp(playerSpeed + distBonus, ownerWalking ? 15.5f : 31f, maxFollowSpeed);
                }
                else
                {
                    // With the player still, a pet far from its spot jogs back at 85% of run, a
                    // mid-range pet at 38 and a close one at 22.
                    desiredSpeed = distToDest > 26f ? targetRun * 0.85f : (distToDest > 14f ? 38f : 22f);
                }

                float lead = actor.isTransport ? 5.2f : 3.8f;
                float cap = actor.isTransport ? 11f : 10f;
                // Speed tapers near the goal: for example, an attack pet 5 away with arrival 2.8
                // is limited to (5 − 1.4) × 3.8 = 13.68, and never below 10.
                float approachSpeed = Mathf.Min(desiredSpeed, Mathf.Max(cap, (distToDest - arriveThreshold * 0.5f) * lead));
                desiredVelocity = desiredVec / distToDest * approachSpeed;
            }

            // Exponential smoothing that doesn't depend on frame rate, faster when slowing (12.5)
            // than when speeding up (8.5). Residual drift below 2.2 is zeroed once no move is
            // wanted.
            float accelLerp = desiredVelocity.sqrMagnitude > actor.velocity.sqrMagnitude ? 8.5f : 12.5f;
            actor.velocity = Vector3.Lerp(actor.velocity, desiredVelocity, 1f - Mathf.Exp(-accelLerp * dt));
            if (!needsMove && actor.velocity.magnitude < 2.2f)
                actor.velocity = Vector3.zero;
            actor.currentSpeed = actor.velocity.magnitude;

            if (actor.currentSpeed > 2.2f)
            {
                Vector3 moveDir = actor.velocity / actor.currentSpeed;
                float stepDist = actor.currentSpeed * dt;
                // The step is clamped to the remaining distance so the pet doesn't overshoot its
                // destination.
                if (needsMove && stepDist > distToDest) stepDist = distToDest;
                Vector3 outPos = ApplyPetWallSlide(pPos, moveDir, stepDist, petRad, playerPos);
                float outGroundY = pPos.y;
                float sampledStepY;
                // The wall-slid step is accepted only if the world reports it walkable. Otherwise
                // detours at ±35° and ±65° with 72% of the length are tried. If none works, the
                // pet stays put this frame at resampled ground height.
                if (wm != null &&
                    wm.TrySampleWalkableStep(pPos, outPos, out sampledStepY, out _))
                {
                    outGroundY = sampledStepY;
                }
                else
                {
                    const float sideAnglesDeg = 35f;
                    const float fallbackAnglesDeg = 65f;
                    bool foundSideStep = false;
                    float[] fallbackOffsets = { sideAnglesDeg, -sideAnglesDeg, fallbackAnglesDeg, -fallbackAnglesDeg };
                    for (int fi = 0; fi < fallbackOffsets.Length; fi++)
                    {
                        Vector3 altDir = Quaternion.Euler(0f, fallbackOffsets[fi], 0f) * moveDir;
                        Vector3 altOut = ApplyPetWallSlide(pPos, altDir, stepDist * 0.72f, petRad, playerPos);
                        float sampledAltY;
                        if (wm != null &&
                            wm.TrySampleWalkableStep(pPos, altOut, out sampledAltY, out _))
                        {
                            outPos = altOut;
                            outGroundY = sampledAltY;
                            foundSideStep = true;
                            break;
                        }
                    }
                    if (!foundSideStep)
                    {
                        outPos = pPos;
                        outGroundY = SamplePetGroundY(pPos, pPos.y);
                    }
                }
                // A step height more than 24 from the player is resampled around the player's
                // height, so a pet doesn't latch onto a roof or a lower floor.
                if (Mathf.Abs(outGroundY - playerPos.y) > 24f)
                    outGroundY = SamplePetGroundY(outPos, playerPos.y);
                outPos.y = Mathf.Lerp(pPos.y, outGroundY, 1f - Mathf.Exp(-18f * dt));
                actor.go.transform.position = outPos;

                // Stuck guard: companions occasionally get wedged between pads / against walls.
                // If the pos stayed within a tiny radius for too long while still trying to move,
                // teleport to safe flat ground beside the player.
                if (Vector2.Distance(new Vector2(outPos.x, outPos.z), new Vector2(actor.stuckAnchor.x, actor.stuckAnchor.z)) > 4f)
                {
                    actor.stuckAnchor = outPos;
                    actor.stuckSec = 0f;
                }
                else if (needsMove && (distToDest > arriveThreshold + 8f) && !actor.holdPosition)
                {
                    actor.stuckSec += dt;
                    if (actor.stuckSec >= 2.2f && wm != null)
                    {
                        actor.stuckSec = 0f;
                        Vector3 back = playerPos + overSide * (side * 14f);
                        Vector3 safe = wm.FindSafeFlatGroundNear(back, 32f, true, true);
                        actor.go.transform.position = safe;
                        actor.stuckAnchor = safe;
                        actor.velocity = Vector3.zero;
                    }
                }
                // Pitch follows the ground slope 4.5 units ahead, limited to ±14°. Models are
                // turned with their local −Z toward travel, as everywhere else in this class.
                float pitch = Mathf.Clamp(
                    Mathf.Atan2(SamplePetGroundY(outPos + moveDir * 4.5f, outGroundY) - outGroundY, 4.5f) * Mathf.Rad2Deg,
                    -14f, 14f);
                Quaternion lookRot = Quaternion.LookRotation(-moveDir, Vector3.up) * Quaternion.Euler(pitch, 0f, 0f);
                actor.go.transform.rotation = Quaternion.Slerp(actor.go.transform.rotation, lookRot, 1f - Mathf.Exp(-11f * dt));

                if (Time.time >= actor.actionLockUntil)
                {
                    // Hysteresis keeps pets from flickering between walk and run: run above 24.5
                    // and back to walk below 19 (transports use thresholds scaled from their own
                    // speeds). Any switch except from idle must wait 0.32 s after the previous
                    // one.
                    float cosRunThresh = actor.isTransport ? Mathf.Min(targetWalk * 1.15f, targetRun * 0.84f) : 24.5f;
                    float cosRunLagThresh = actor.isTransport ? Mathf.Min(targetWalk * 0.92f, targetRun * 0.68f) : 19f;

                    int nextLoco;
                    // Pets without a separate walk clip always use state 2 so the run clip drives
                    // motion, as do pets that are looting or chasing a mob.
                    if (!hasWalkClip || hasLoot || targetMob != null)
                        nextLoco = 2; // attacking / looting / or no separate walk clip
                    else if (ownerWalking && playerSpeed > 2.5f && distToDest < 24f)
                        nextLoco = 1; // vanilla walking - trot/creep even when world speed is high
                    else if (actor.locoState == 2)
                        nextLoco = actor.currentSpeed < cosRunLagThresh ? 1 : 2;
                    else
                        nextLoco = actor.currentSpeed > cosRunThresh ? 2 : 1;

                    if (nextLoco != actor.locoState)
                    {
                        if (actor.locoState == 0 || Time.time >= actor.locoHoldUntil)
                        {
                            actor.locoState = nextLoco;
                            actor.locoHoldUntil = Time.time + 0.32f;
                        }
                    }

                    if (actor.locoState == 2)
                    {
                        // Clip playback rate is current speed divided by a per-kind reference
                        // speed, clamped so that feet slide as little as possible within sensible
                        // animation speeds.
                        float runRef = actor.isTransport ? Mathf.Max(22f, targetRun) : (actor.isAttack ? (u.Contains("BEAR") ? 44f : 56f) : 52f);
                        float runRate = Mathf.Clamp(actor.currentSpeed / runRef, 0.82f, 1.48f);
                        PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "run", true, runRate);
                    }
                    else
                    {
                        float walkRef = actor.isTransport ? Mathf.Max(14f, targetWalk) : (actor.isAttack ? (u.Contains("BEAR") ? 20f : 22f) : 24f);
                        float walkRate = Mathf.Clamp(actor.currentSpeed / walkRef, 0.8f, 1.38f);
                        PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "walk", true, walkRate);
                    }
                }
            }
            else
            {
                // Stop and handle combat / looting events
                if (hasLoot && actor.activeLootDrop != null && !actor.activeLootDrop.IsPickedUp && distToDest <= arriveThreshold + 2.2f)
                {
                    Vector3 acLootFacing = actor.activeLootDrop.transform.position - pPos;
                    acLootFacing.y = 0f;
                    if (acLootFacing.sqrMagnitude > 0.02f)
                        actor.go.transform.rotation = Quaternion.Slerp(actor.go.transform.rotation, Quaternion.LookRotation(-acLootFacing.normalized, Vector3.up), 1f - Mathf.Exp(-16f * dt));

                    actor.pendingPickupDrop = actor.activeLootDrop;
                    actor.pendingPickupAt = Time.time + 0.14f;
                    actor.activeLootDrop = null;
                    actor.lootTargetUntil = 0f;
                    actor.velocity = Vector3.zero;
                    actor.currentSpeed = 0f;
                    actor.locoState = 0;
                    actor.actionLockUntil = Time.time + 0.28f;
                    PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "pick", false, 1.0f);
                    return;
                }

                if (targetMob != null && !targetMob.IsDead)
                {
                    actor.velocity = Vector3.zero;
                    actor.currentSpeed = 0f;
                    actor.locoState = 0;
                    Vector3 toMob = targetMob.transform.position - pPos;
                    toMob.y = 0f;
                    if (toMob.sqrMagnitude > 0.05f)
                        actor.go.transform.rotation = Quaternion.Slerp(actor.go.transform.rotation, Quaternion.LookRotation(-toMob.normalized, Vector3.up), 1f - Mathf.Exp(-13f * dt));

                    // Attack cadence is 1.38 s for white wolf codes, 1.52 for other pets and 1.85
                    // for bears. The hit lands 0.36 s into the swing, 0.46 for bears, through
                    // pendingHitMob, so damage matches the animation.
                    if (Time.time >= actor.nextAttackAt && _stats != null && !_stats.IsDead)
                    {
                        bool isBear = u.Contains("BEAR");
                        bool isWhiteWolf = u.Contains("WHITEWOLF");
                        // Attack cadence: WhiteWolf fastest, Bear slowest.
                        actor.nextAttackAt = Time.time + (isBear ? 1.85f : (isWhiteWolf ? 1.38f : 1.52f));
                        actor.actionLockUntil = Time.time + (isBear ? 0.95f : 0.78f);
                        actor.pendingHitMob = targetMob;
                        actor.pendingHitAt = Time.time + (isBear ? 0.46f : 0.36f);
                        PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "attack", false, 1.15f);
                        RENSAREN.Core.RensarenAudioManager.Instance?.PlayCosAttack(u);
                        return;
                    }
                    if (Time.time >= actor.actionLockUntil)
                        PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "stand", true, 1.0f);
                }
                else
                {
                    // Idle party formation: face foward in sync with owner, gracefully lerp ground Y tracking
                    actor.velocity = Vector3.zero;
                    actor.currentSpeed = 0f;
                    actor.locoState = 0;
                    float tgtGroundY = SamplePetGroundY(pPos, playerPos.y);
                    if (Mathf.Abs(tgtGroundY - playerPos.y) > 22f) tgtGroundY = playerPos.y;
                    pPos.y = Mathf.Lerp(pPos.y, tgtGroundY, 1f - Mathf.Exp(-14f * dt));
                    actor.go.transform.position = pPos;

                    Vector3 curRot = actor.go.transform.eulerAngles;
                    Quaternion rotIdle = Quaternion.Euler(0f, curRot.y, 0f);
                    if (!actor.holdPosition && pDist < 26f && playerSpeed < 1.5f)
                    {
                        Quaternion tgtRot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                        rotIdle = Quaternion.Slerp(rotIdle, tgtRot, 1f - Mathf.Exp(-1.8f * dt));
                    }
                    actor.go.transform.rotation = Quaternion.Slerp(actor.go.transform.rotation, rotIdle, 1f - Mathf.Exp(-6f * dt));

                    if (Time.time >= actor.actionLockUntil)
                    {
                        if (Time.time >= actor.nextIdleVariantAt &&
                            actor.meta != null && actor.meta.FindClip("stand02") != null)
                        {
                            actor.nextIdleVariantAt = Time.time + UnityEngine.Random.Range(6.5f, 12f);
                            actor.actionLockUntil = Time.time + 2.2f;
                            string idleClip = actor.meta.FindClip("stand03") != null && UnityEngine.Random.value < 0.45f
                                ? "stand03" : "stand02";
                            PlayCosClip(actor.anim, actor.meta, ref actor.curClip, idleClip, false, 1f);
                            return;
                        }
                        PlayCosClip(actor.anim, actor.meta, ref actor.curClip, "stand", true, 1.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Pet models are created without a parent, so they are destroyed here together with their
        /// nameplates. The mount is also destroyed, although it is a child of this object.
        /// </summary>
        private void OnDestroy()
        {
            DestroyPetNameplate(_atkPet);
            DestroyPetNameplate(_grabPet);
            DestroyPetNameplate(_transportPet);
            DestroyMountNameplate();
            if (_atkPet.go != null) Destroy(_atkPet.go);
            if (_grabPet.go != null) Destroy(_grabPet.go);
            if (_transportPet.go != null) Destroy(_transportPet.go);
            if (_mountGo != null) Destroy(_mountGo);
        }
    }
}
