/*
 * Handles the local player character's movement planning, reactions to being hit, knockback and
 * bad statuses, personal stall mode, and the overhead chat bubble. PlanMovePathTo joins a coarse
 * nav-grid route to a short physics-checked local path, then stores the result in _navWaypoints
 * and the first target in _moveDest. The ground samplers, bridge samplers and blocking tests feed
 * that planning and share the _navHitBuf and _navOverlapBuf buffers. The hit and status handlers
 * play animations through Assembler and set Time.time deadlines such as _hitFlinchUntil. Those
 * handlers return early until Initialize has supplied Stats.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    [DefaultExecutionOrder(-20)]
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Waypoint currently steered toward. PlanMovePathTo sets it to the first entry of
        /// _navWaypoints, or to the destination if that list is empty.
        /// </summary>
        private Vector3? _moveDest;
        private int _navWaypointIdx;
        private int _navMacroNextIdx;
        /// <summary>
        /// Index of the last waypoint in the local (physics-checked) leg. It starts at -1 on each
        /// plan and is 0 when the destination is within 8 units.
        /// </summary>
        private int _navLocalLegEndIdx;
        /// <summary>
        /// Counts failed escape attempts. PlanMovePathTo resets it only when resetEscapeCount is
        /// true, so replans made during an escape keep the running count.
        /// </summary>
        private int _navEscapeFails;
        private bool _navUsesLocalPath;
        private Vector3 _navFinalDest;
        private float _navStuckTimer;
        private float _navReplanCooldownAt;
        /// <summary>
        /// Progress-check state. Planning records the start position as the anchor, schedules a
        /// check 1.45 s later and seeds the best distance with the horizontal distance to the first
        /// waypoint.
        /// </summary>
        private Vector3 _navProgressAnchorPos;
        private float _navProgressCheckAt;
        private float _navProgressBestDist;
        private RensarenMonsterAI _approachTargetMob;
        private RensarenNpcInteractable _approachTargetNpc;
        private Action _onArriveAction;
        private bool _hasDestination;
        private float _approachStuckTimer;
        private float _manualStuckTimer;
        private Vector3 _manualStuckAnchor;
        private float _lastAutoUnstuckAt;
        private bool _mouseSteerHeld;
        private RensarenMonsterAI _autoAttackTarget;
        private float _footstepDistAccum;
        private float _lastLocomotionNormTime;
        private float _autoAssistPollAt;
        private float _autoPotionPollAt;
        private float _autoBuyPollAt;
        private float _autoRepairPollAt;
        private float _equipWearPollAt;
        private float _autoResurrectAt;
        private float _autoPetTransferPollAt;
        private float _autoReturnCheckAt;
        private float _autoScrollPollAt;
        private float _grabPetPollAt;
        private float _autoSkillCastAt;
        private int _autoAtkSkillCursor;
        private Vector3 _autoHuntAnchorPos;
        private bool _hasAutoHuntAnchor;
        private float _autoPatrolNextAt;
        private bool _isAutoPatrolWalk;
        private float _autoPatrolScanAt;
        /// <summary>
        /// These "Until" fields are Time.time deadlines. The hit, knockdown and get-up handlers
        /// below set them.
        /// </summary>
        private float _pickupLockUntil;
        private float _hitFlinchUntil;
        private float _knockdownEnterUntil;
        private float _getupUntil;
        /// <summary>
        /// Set by ApplyKnockback: a flat velocity spread over a 0.24 s timer, so the total push
        /// equals the clamped distance.
        /// </summary>
        private Vector3 _knockbackVel;
        private float _knockbackTimer;
        /// <summary>
        /// Fear flee source. If no source position is given, it is placed 20 units ahead of the
        /// visual forward and _hasFearSource stays false.
        /// </summary>
        private Vector3 _fearSourcePos;
        private bool _hasFearSource;
        private float _fearRetargetAt;
        private float _lastRootToastAt;
        private float _idleGroundSettleAt;
        private RectTransform _playerPlateRt;
        private RectTransform _playerNameRowRt;
        private LayoutElement _playerNameWrapLe;
        private RectTransform _playerGuildRowRt;
        private LayoutElement _playerGuildWrapLe;
        private Text _playerNameLabel;
        private Text _playerGuildLabel;
        private Image _playerMainIconImg;
        private LayoutElement _playerMainIconLe;
        private Image _playerSubIconImg;
        private Image _playerGuildEmblemImg;
        private Image _playerUnionEmblemImg;
        private Image _playerHonorMedalImg;
        private LayoutElement _playerHonorMedalLe;
        private Image _playerBeginnerBadgeImg;
        private GameObject _stallSignGo;
        private Image _stallSignBgImg;
        private Text _stallSignText;
        private GameObject _chatBubbleGo;
        private RectTransform _chatBubbleRt;
        private Image _chatBubbleLeftImg;
        private Image _chatBubbleMidImg;
        private Image _chatBubbleRightImg;
        private RectTransform _chatBubbleTextRt;
        private Text _chatBubbleText;
        /// <summary>
        /// Time.time after which the chat bubble should hide. It is set 2.8 to 7 seconds ahead by
        /// ShowChatBubble.
        /// </summary>
        private float _chatBubbleHideAt;
        private GameObject _stallBoothGo;
        /// <summary>
        /// Always clamped into the index range of AuthenticStallSignColors.
        /// </summary>
        private int _stallBannerColorIdx;
        /// <summary>
        /// Despite the name, this holds the earliest time the next stall-movement warning may show,
        /// not when the last one showed.
        /// </summary>
        private float _lastStallMoveWarnAt;
        private GameObject _targetRingGo;
        private MeshRenderer _targetRingMr;
        private Material _targetRingMat;
        private Transform _lastRingTargetTf;
        private Color _lastRingColor;
        private RensarenWorldLootDrop _hoveredLootDrop;
        private float _nextPlayerPlateContentAt;

        public RensarenCharacterAssembler Assembler { get; private set; }
        public RensarenPlayerStats Stats { get; private set; }
        public RensarenCombatSystem Combat { get; private set; }
        public RensarenMonsterAI SelectedMonster { get; private set; }
        public RensarenNpcInteractable SelectedNpc { get; private set; }
        public Vector2 MobileMoveInput { get; set; }
        /// <summary>
        /// Read-only views of the planner state, so other code can draw or inspect the current
        /// route without changing it.
        /// </summary>
        public bool HasActiveDestination => _hasDestination;
        public Vector3 ActiveFinalDestination => _navFinalDest;
        public IReadOnlyList<Vector3> ActiveNavWaypoints => _navWaypoints;
        public bool IsAutoRunning { get; private set; }
        public bool IsFollowingTarget { get; private set; }
        public bool IsCombatAssistActive { get; private set; }
        public bool IsAutoPotionActive { get; private set; }
        public bool IsFreePvpActive { get; private set; }
        /// <summary>
        /// Starts in Peace. IsMurderModeActive is true only while the mode is Murder.
        /// </summary>
        public RensarenPkCombatMode PkCombatMode { get; private set; } = RensarenPkCombatMode.Peace;
        public bool IsMurderModeActive => PkCombatMode == RensarenPkCombatMode.Murder;

        /// <summary>
        /// Records the current position as the auto-hunt anchor and marks the anchor as set.
        /// </summary>
        public void SetAutoHuntPartyAnchorHere()
        {
            _autoHuntAnchorPos = transform.position;
            _hasAutoHuntAnchor = true;
        }

        public bool IsInPersonalStall { get; private set; }
        public bool IsPersonalStallSelling { get; private set; }

        /// <summary>
        /// Sizes the bubble from the measured text width. Text above 184 px wide, or with a
        /// newline, uses the taller two-line layout. Example: a tight width of 100 gives a single
        /// line, 120 px wide (100 + 20, within 44 to 206). A width of 300 gives multi-line: 300 *
        /// 0.56 + 26 = 194 px, kept between 118 and 224.
        /// </summary>
        public void ShowChatBubble(string msg, float duration = 4.5f)
        {
            // Blank messages are ignored. EnsurePlayerNameplate must build the bubble objects
            // first, and without them nothing shows.
            if (string.IsNullOrWhiteSpace(msg)) return;
            EnsurePlayerNameplate();
            if (_chatBubbleGo == null || _chatBubbleText == null || _chatBubbleRt == null) return;

            string trimmed = msg.Trim();
            // Messages longer than 76 characters are cut to 76 and given an ellipsis.
            if (trimmed.Length > 76) trimmed = trimmed.Substring(0, 76) + "...";

            _chatBubbleText.text = trimmed;
            float tightWidth = MeasureTightOverheadWidth(_chatBubbleText, trimmed, 12f, 420f);
            bool multiLine = tightWidth > 184f || trimmed.Contains("\n");
            float bubbleH = multiLine ? 48f : 28f;
            float bubbleW = multiLine
                ? Mathf.Clamp(Mathf.Min(tightWidth * 0.56f + 26f, 224f), 118f, 224f)
                : Mathf.Clamp(tightWidth + 20f, 44f, 206f);
            _chatBubbleRt.sizeDelta = new Vector2(bubbleW, bubbleH);
            _chatBubbleRt.anchoredPosition = new Vector2(0f, multiLine ? 62f : 52f);

            // Each sprite is looked up in the authored HUD set first, then in the database catalog
            // by file path. Either can be null, which triggers the dark tint below.
            Sprite leftSp = RensarenWorldHudUI.AuthUiSp(multiLine ? "chatwindow_big_side" : "chatwindow_small_side")
                ?? RensarenDatabase.Instance?.Catalog?.GetUiSprite(multiLine ? "interface/chat/chatwindow_big_side.png" : "interface/chat/chatwindow_small_side.png");
            Sprite midSp = RensarenWorldHudUI.AuthUiSp(multiLine ? "chatwindow_big_middle" : "chatwindow_small_middle")
                ?? RensarenDatabase.Instance?.Catalog?.GetUiSprite(multiLine ? "interface/chat/chatwindow_big_middle.png" : "interface/chat/chatwindow_small_middle.png");

            if (_chatBubbleLeftImg != null)
            {
                _chatBubbleLeftImg.sprite = leftSp;
                // If no sprite is found, a translucent dark colour is used so the bubble still
                // reads as a box.
                _chatBubbleLeftImg.color = leftSp != null ? Color.white : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            }
            if (_chatBubbleMidImg != null)
            {
                _chatBubbleMidImg.sprite = midSp;
                _chatBubbleMidImg.color = midSp != null ? Color.white : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            }
            if (_chatBubbleRightImg != null)
            {
                // The right cap reuses the left side sprite, and so follows the same fallback.
                _chatBubbleRightImg.sprite = leftSp;
                _chatBubbleRightImg.color = leftSp != null ? Color.white : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            }

            if (_chatBubbleTextRt != null)
            {
                // The text rect is twice the bubble's inner size (8 px side margins, 3 px top and
                // bottom), with a width of at least 32.
                _chatBubbleTextRt.sizeDelta = new Vector2(
                    Mathf.Max(32f, (bubbleW - 16f) * 2f),
                    (bubbleH - 6f) * 2f);
            }

            _chatBubbleGo.SetActive(true);
            // The requested duration is clamped, so very short or very long requests still show
            // for 2.8 to 7 seconds.
            _chatBubbleHideAt = Time.time + Mathf.Clamp(duration, 2.8f, 7f);
        }

        /// <summary>
        /// Applies stall state coming from outside. Entering a stall stops movement and combat,
        /// dismounts, hides weapons and spawns a booth model as a child. Leaving destroys the booth
        /// and restores idle. wasInStall lets sound and the idle reset fire only on a real change.
        /// </summary>
        public void SyncPersonalStallVisuals(bool stallActive, bool isSelling, string stallTitle, int boothItemId, int colorIndex)
        {
            var wm = RensarenWorldManager.Instance;
            bool wasInStall = IsInPersonalStall;
            IsInPersonalStall = stallActive;
            IsPersonalStallSelling = stallActive && isSelling;
            // The stall title falls back to a default built from the character name, or a generic
            // name if CharData is missing.
            _stallBannerColorIdx = Mathf.Clamp(colorIndex, 0, AuthenticStallSignColors.Length - 1);
            _stallSignTitleCache = string.IsNullOrWhiteSpace(stallTitle)
                ? "Gian hàng của " + (Stats?.CharData?.characterName ?? "Lữ Khách")
                : stallTitle;

            if (stallActive)
            {
                // Clears movement, the queued basic attack, sitting and combat assist, so nothing
                // moves the character while it is vending.
                CancelMovement();
                Combat?.CancelNormalAttack();
                _autoAttackTarget = null;

                if (Stats != null)
                    Stats.IsSitting = false;
                if (IsCombatAssistActive)
                    SetCombatAssistActive(false);
                // An active mount is cleared in the save data first. The companion controller and
                // HUD are then synced from that saved state.
                if (Stats?.CharData != null && Stats.CharData.activeMountItemId > 0)
                {
                    Stats.CharData.activeMountItemId = 0;
                    wm?.CompanionCtrl?.SyncFromSaved(false, false);
                    wm?.Hud?.RefreshCosHud();
                }

                Assembler?.SetWeaponsTemporarilyHidden(true);
                Assembler?.SyncAvatarWingLocomotion(false);
                Assembler?.SyncNasrunRunVfx(false);

                // The booth is rebuilt only when none exists or the requested booth item changed.
                // Repeated syncs with the same id keep the existing model.
                if (_stallBoothGo == null || _spawnedStallBoothId != boothItemId)
                {
                    if (_stallBoothGo != null)
                        Destroy(_stallBoothGo);
                    _stallBoothGo = null;
                    _spawnedStallBoothId = boothItemId;

                    // Uses the default booth model unless the item definition has a non-empty bsr
                    // name. If the item's prefab cannot be found, it falls back to the default
                    // again.
                    string bsrName = "res/avatar/booth_default.bsr";
                    if (boothItemId > 0)
                    {
                        var itemDef = RensarenWorldDatabase.Instance?.GetItem(boothItemId);
                        if (itemDef != null && !string.IsNullOrEmpty(itemDef.bsr))
                            bsrName = itemDef.bsr;
                    }

                    GameObject prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(bsrName)
                        ?? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/avatar/booth_default.bsr");
                    if (prefab != null)
                    {
                        // Parented to the player with an identity local transform, so the booth
                        // sits exactly at the player's position.
                        _stallBoothGo = Instantiate(prefab, transform);
                        _stallBoothGo.name = $"PersonalStallBooth_{boothItemId}";
                        _stallBoothGo.transform.localPosition = Vector3.zero;
                        _stallBoothGo.transform.localRotation = Quaternion.identity;
                        _stallBoothGo.transform.localScale = Vector3.one;

                        var meta = _stallBoothGo.GetComponent<RensarenModelMetadata>();
                        // If the model has metadata clips, the first clip is added to a legacy
                        // Animation component and looped continuously, even when off screen.
                        if (meta != null && meta.clips != null && meta.clips.Count > 0)
                        {
                            var anim = _stallBoothGo.GetComponent<Animation>();
                            if (anim == null) anim = _stallBoothGo.AddComponent<Animation>();
                            anim.playAutomatically = false;
                            anim.animatePhysics = false;
                            anim.cullingType = AnimationCullingType.AlwaysAnimate;
                            AnimationClip clip = meta.clips[0];
                            if (clip != null)
                            {
                                clip.wrapMode = WrapMode.Loop;
                                if (anim.GetClip(clip.name) == null) anim.AddClip(clip, clip.name);
                                anim[clip.name].wrapMode = WrapMode.Loop;
                                anim.Play(clip.name);
                            }
                        }
                    }
                }

                // The vendor pose is replayed on every sync while in a stall, not only on entry.
                Assembler?.PlayActionState("vendor", 0, true, 0.12f);

                if (!wasInStall)
                {
                    RensarenAudioManager.Instance?.PlayStallOpen();
                }
            }
            else
            {
                // The booth id is reset to -1 so the next stall entry always spawns a fresh booth.
                if (_stallBoothGo != null)
                {
                    Destroy(_stallBoothGo);
                    _stallBoothGo = null;
                }
                _spawnedStallBoothId = -1;

                // Weapons and the idle pose are restored only if the player was actually in a
                // stall. The awakened form uses its own idle state.
                if (wasInStall)
                {
                    Assembler?.SetWeaponsTemporarilyHidden(false);
                    Assembler?.PlayActionState(
                        Stats != null && Stats.IsNasrunAwakened ? "nasrun_idle" : "idle",
                        Stats?.CharData?.weaponId ?? 0, true, 0.14f);
                }
            }
        }

        /// <summary>
        /// Returns true while a stall is open so movement requests can be dropped. The toast is
        /// throttled to at most once every 1.8 seconds.
        /// </summary>
        private bool BlockIfInStall()
        {
            if (!IsInPersonalStall) return false;
            if (Time.time >= _lastStallMoveWarnAt)
            {
                _lastStallMoveWarnAt = Time.time + 1.8f;
                RensarenWorldManager.Instance?.Hud?.ShowToast("Không thể di chuyển khi đang mở Gian hàng! Hãy đóng Gian hàng trước.", true);
            }
            return true;
        }

        /// <summary>
        /// Hit feedback (flash and portrait) always plays. The flinch animation is then skipped in
        /// order: frozen or stoned, knocked down (plays the ground-hit pose instead), stunned or
        /// asleep, and casting or attacking.
        /// </summary>
        public void OnPlayerStruck(Transform attacker, int dmg, bool isCrit, bool isHeavyHit)
        {
            if (Stats == null || Stats.IsDead || Stats.CharData == null)
                return;

            // Critical or heavy hits use stronger flash and portrait intensities than normal hits.
            Assembler?.TriggerHitFlash(isCrit || isHeavyHit ? 1.0f : 0.72f);
            RensarenWorldManager.Instance?.Hud?.TriggerPortraitHurt(isCrit || isHeavyHit ? 0.9f : 0.6f);

            if (Stats.IsFrozenOrStoned)
                return;

            int weaponType = Stats.CharData.weaponId;
            // While knocked down, a short ground-damage pose and a 0.34 s flinch window replace
            // the standing hit reaction.
            if (Stats.IsKnockedDown)
            {
                Assembler?.PlayActionState("downdamage", weaponType, false, 0.04f);
                _hitFlinchUntil = Time.time + 0.34f;
                return;
            }
            if (Stats.IsStunned || Stats.IsSleeping)
                return;

            // Không ngắt hành động tung chiêu đang diễn ra
            if (Combat != null && (Combat.IsCasting || Combat.IsNormalAttacking))
                return;

            Assembler?.PlayActionState(isCrit || isHeavyHit ? "hard_hit" : "hit", weaponType, false, 0.04f);
            // The flinch window lasts 0.42 s for critical or heavy hits and 0.28 s otherwise.
            _hitFlinchUntil = Time.time + (isCrit || isHeavyHit ? 0.42f : 0.28f);
        }

        /// <summary>
        /// Pushes the player away horizontally. The push distance is clamped to 8 to 36 and spread
        /// over 0.24 s. Example: a distance of 20 gives 20 / 0.24 ≈ 83.3 units per second, and a
        /// distance of 100 is clamped to 36, giving 150 units per second.
        /// </summary>
        public void ApplyKnockback(Vector3 awayDir, float dist)
        {
            if (Stats == null || Stats.IsDead || Stats.CharData == null || Stats.IsFrozenOrStoned)
                return;

            awayDir.y = 0f;
            // A zero or vertical direction would not normalise, so the push falls back to straight
            // backward from the visual facing.
            if (awayDir.sqrMagnitude < 0.001f) awayDir = -VisualForward;
            awayDir.Normalize();

            CancelMovement();
            Combat?.CancelNormalAttack();
            _knockbackTimer = 0.24f;
            _knockbackVel = awayDir * (Mathf.Clamp(dist, 8f, 36f) / _knockbackTimer);

            // A knocked-down player keeps the down pose. Only a standing player plays the hard-hit
            // pose and a 0.4 s flinch.
            if (!Stats.IsKnockedDown)
            {
                Assembler?.PlayActionState("hard_hit", Stats.CharData.weaponId, false, 0.04f);
                _hitFlinchUntil = Time.time + 0.4f;
            }
        }

        /// <summary>
        /// Reacts to a newly applied status by key. Every listed key except root also drops the
        /// basic attack and the auto-attack target. Unknown keys change nothing except the visual
        /// state refresh at the end.
        /// </summary>
        public void OnBadStatusApplied(string statusKey, float dur, Vector3? sourcePos = null)
        {
            if (Stats == null || Stats.IsDead || Stats.CharData == null)
                return;

            int weaponType = Stats.CharData.weaponId;
            switch (statusKey)
            {
                case "knockdown":
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    // Gives the knockdown entry animation a 0.62 s window.
                    _knockdownEnterUntil = Time.time + 0.62f;
                    Assembler?.PlayActionState("down", weaponType, false, 0.05f);
                    break;
                case "freeze":
                case "stone":
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    // Freeze and stone pause the animator instead of playing a pose.
                    // OnPlayerStruck and ApplyKnockback also skip their reactions while in this
                    // state.
                    Assembler?.SetAnimFrozen(true);
                    break;
                case "sleep":
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    // Sleep and stun use the same stun loop, but do not override a frozen, stoned
                    // or knocked-down pose.
                    if (Stats.IsFrozenOrStoned || Stats.IsKnockedDown)
                        break;
                    Assembler?.PlayActionState("stun", weaponType, true, 0.08f);
                    break;
                case "stun":
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    if (Stats.IsFrozenOrStoned || Stats.IsKnockedDown)
                        break;
                    Assembler?.PlayActionState("stun", weaponType, true, 0.08f);
                    break;
                case "fear":
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    _hasFearSource = sourcePos.HasValue;
                    _fearSourcePos = sourcePos ?? (transform.position + VisualForward * 20f);
                    // Resetting the retarget time to 0 makes the next fear update pick a flee
                    // target right away.
                    _fearRetargetAt = 0f;
                    break;
                case "root":
                    // Root only stops current movement. It keeps attacks and the target.
                    CancelMovement();
                    break;
            }
            // Runs for every key so the status visuals follow whichever bad status Stats reports
            // as primary.
            Assembler?.SetStatusVisualState(Stats.GetPrimaryVisualBadStatus());
        }

        /// <summary>
        /// Starts the get-up pose with a 0.56 s window. It is ignored while dead, frozen or stoned.
        /// </summary>
        public void TriggerGetupFromKnockdown()
        {
            if (Stats == null || Stats.IsDead || Stats.CharData == null || Stats.IsFrozenOrStoned)
                return;
            _getupUntil = Time.time + 0.56f;
            Assembler?.PlayActionState("downup", Stats.CharData.weaponId, false, 0.06f);
        }

        public event Action OnTargetChanged;

        /// <summary>
        /// Must be called before the combat handlers do anything, since they all return early while
        /// Stats is null. It also clears leftover targets and starts the idle loop.
        /// </summary>
        public void Initialize(RensarenCharacterAssembler assembler, RensarenPlayerStats stats, RensarenCombatSystem combat)
        {
            Assembler = assembler;
            Stats = stats;
            Combat = combat;

            _autoAttackTarget = null;
            _approachTargetMob = null;

            Assembler?.PlayActionState("idle", stats?.CharData?.weaponId ?? 0, true, -1f);
        }

        /// <summary>
        /// Builds the route in three steps. First, snap an unwalkable destination to the nearest
        /// walkable cell. Next, pick a nearby local target along the coarse grid path. Then build a
        /// physics-checked local path to that target and append the remaining grid nodes. The first
        /// waypoint becomes _moveDest.
        /// </summary>
        private void PlanMovePathTo(Vector3 dest, bool resetEscapeCount = true)
        {
            _navWaypoints.Clear();
            _navMacroWaypoints.Clear();
            _navWaypointIdx = 0;
            _navMacroNextIdx = 0;
            _navLocalLegEndIdx = -1;
            _navUsesLocalPath = false;
            _navStuckTimer = 0f;
            _navProgressAnchorPos = transform.position;
            _navProgressCheckAt = Time.time + 1.45f;
            if (resetEscapeCount)
                _navEscapeFails = 0;

            var wm = RensarenWorldManager.Instance;
            Vector3 from = transform.position;

            // Only destinations whose grid cell flag is 0 are snapped, searching up to 22 cells.
            // The snapped point's height is re-sampled near the requested height.
            if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.GetCellFlag(dest.x, dest.z) == 0 &&
                wm.ActiveNavGrid.TryFindNearestWalkableWorldPos(dest, out Vector3 snappedWalk, 22))
            {
                snappedWalk.y = SampleLocalNavGroundY(snappedWalk.x, snappedWalk.z, dest.y, wm);
                dest = snappedWalk;
            }

            _navFinalDest = dest;

            float destDist = HorizontalDist(from, dest);
            // The grid pathfinder is used only for destinations more than 20 units away.
            // Otherwise, or when it returns nothing, the destination alone is the single macro
            // node.
            if (wm?.ActiveNavGrid != null && destDist > 20f)
            {
                wm.ActiveNavGrid.FindPath(from, dest, _navMacroWaypoints);
            }

            if (_navMacroWaypoints.Count == 0)
                _navMacroWaypoints.Add(dest);

            Vector3 localTarget = _navMacroWaypoints[0];
            _navMacroNextIdx = 1;
            // Walks the grid nodes in order, advancing the local target while each node is within
            // 760 units of the start. Example: nodes at 100, 400 and 900 units give local target
            // node 1, and nodes from index 2 on are appended later. A bridge node at 70 units or
            // more stops the walk, stepping one node further only if that node is off the bridge
            // and also within 760.
            for (int m = 0; m < _navMacroWaypoints.Count; m++)
            {
                Vector3 node = _navMacroWaypoints[m];
                float d = HorizontalDist(from, node);
                bool bridgeNode = wm?.ActiveNavGrid != null && wm.ActiveNavGrid.IsBridgeArea(node.x, node.z);
                if (d <= 760f)
                {
                    localTarget = node;
                    _navMacroNextIdx = m + 1;
                    if (!bridgeNode || d < 70f)
                        continue;
                    if (m + 1 < _navMacroWaypoints.Count)
                    {
                        Vector3 nextNode = _navMacroWaypoints[m + 1];
                        bool nextBridge = wm?.ActiveNavGrid != null && wm.ActiveNavGrid.IsBridgeArea(nextNode.x, nextNode.z);
                        if (!nextBridge && HorizontalDist(from, nextNode) <= 760f)
                        {
                            localTarget = nextNode;
                            _navMacroNextIdx = m + 2;
                        }
                    }
                    break;
                }
                // If even the first node is beyond 760 units, a point 560 units toward it becomes
                // the local target. _navMacroNextIdx is set to 0 so the whole grid path is
                // appended afterwards.
                if (m == 0)
                {
                    Vector3 fwd = node - from;
                    fwd.y = 0f;
                    if (fwd.sqrMagnitude > 1f)
                    {
                        localTarget = from + fwd.normalized * 560f;
                        localTarget.y = SampleLocalNavGroundY(localTarget.x, localTarget.z, from.y, wm);
                    }
                    _navMacroNextIdx = 0;
                }
                break;
            }

            // A local target on a bridge area is moved onto the bridge deck collider, so the local
            // path aims at the deck and not the ground below.
            if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.IsBridgeArea(localTarget.x, localTarget.z) &&
                TrySnapToBridgeDeck(localTarget, from.y, out Vector3 bridgeSnap))
            {
                localTarget = bridgeSnap;
            }

            // Destinations within 8 units skip local planning and walk straight to the
            // destination.
            if (destDist > 8f)
            {
                bool localOk = TryBuildLocalPhysicsPath(from, localTarget, wm, _navWaypoints, out bool localReachesFinal, false);
                // Tries an escape-mode detour when the normal local path fails, or when it stops
                // short of a target more than 65 units away.
                if (!localOk || (!localReachesFinal && HorizontalDist(from, localTarget) > 65f))
                {
                    var escapeDetour = new List<Vector3>(128);
                    if (TryBuildLocalPhysicsPath(from, localTarget, wm, escapeDetour, out bool detourReaches, true))
                    {
                        // The detour replaces the normal path if it reaches the target, if the
                        // normal path failed, or if it ends at least 25 units closer to the
                        // target. An empty normal path counts as infinitely far.
                        if (detourReaches ||
                            !localOk ||
                            (escapeDetour.Count > 0 && HorizontalDist(escapeDetour[^1], localTarget) + 25f <
                                (_navWaypoints.Count > 0 ? HorizontalDist(_navWaypoints[^1], localTarget) : 1e9f)))
                        {
                            _navWaypoints.Clear();
                            _navWaypoints.AddRange(escapeDetour);
                            localOk = true;
                            localReachesFinal = detourReaches;
                        }
                    }
                }

                if (localOk && _navWaypoints.Count > 0)
                {
                    // Marked as a true local path only if it has several points, or if its single
                    // point is more than 6 units closer than the destination.
                    _navUsesLocalPath = _navWaypoints.Count > 1 ||
                                        HorizontalDist(from, _navWaypoints[0]) < destDist - 6f;
                    _navLocalLegEndIdx = _navWaypoints.Count - 1;
                }
                else
                {
                    // With no usable local path, an open side point (if one is found) is tried
                    // before heading straight at the local target.
                    if (TryFindOpenEscapePoint(from, localTarget, wm, out Vector3 open))
                        _navWaypoints.Add(open);
                    _navWaypoints.Add(localTarget);
                    _navLocalLegEndIdx = _navWaypoints.Count - 1;
                }
            }
            else
            {
                _navWaypoints.Add(dest);
                _navLocalLegEndIdx = 0;
            }

            // Grid nodes beyond the chosen local target follow the local leg, so arriving at the
            // end of the local leg continues along the coarse route.
            for (int m = _navMacroNextIdx; m < _navMacroWaypoints.Count; m++)
                _navWaypoints.Add(_navMacroWaypoints[m]);

            _moveDest = _navWaypoints.Count > 0 ? _navWaypoints[0] : dest;
            _navProgressBestDist = _moveDest.HasValue ? HorizontalDist(from, _moveDest.Value) : 0f;
        }

        /// <summary>
        /// Casts down from 26 above refY for 78 units and accepts only non-trigger bridge or
        /// walkway hits that slope less than about 70 degrees. Hits must also lie between 32 below
        /// and 24 above refY. The hit nearest refY wins, and on failure bridgeY stays at refY.
        /// </summary>
        private bool TrySampleBridgeGroundY(float wx, float wz, float refY, out float bridgeY)
        {
            bridgeY = refY;
            int n = Physics.RaycastNonAlloc(
                new Vector3(wx, refY + 26f, wz), Vector3.down, _navHitBuf, 78f);
            float bestY = float.NaN;
            float bestScore = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var hit = _navHitBuf[i];
                if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.34f)
                    continue;
                if (!RensarenWorldManager.IsBridgeOrWalkwayCollider(hit.collider))
                    continue;
                if (hit.point.y > refY + 24f || hit.point.y < refY - 32f)
                    continue;
                float score = Mathf.Abs(hit.point.y - refY);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestY = hit.point.y;
                }
            }
            if (!float.IsNaN(bestY))
            {
                bridgeY = bestY;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the exact point first, then rings of radius 8 to 64 in steps of 8, with 12 points
        /// each (up to 96 probes). The first deck hit wins, so nearer rings take priority.
        /// </summary>
        private bool TrySnapToBridgeDeck(Vector3 pos, float refY, out Vector3 snapped)
        {
            snapped = pos;
            if (TrySampleBridgeGroundY(pos.x, pos.z, refY, out float exactY))
            {
                snapped = new Vector3(pos.x, exactY, pos.z);
                return true;
            }
            for (float r = 8f; r <= 64f; r += 8f)
            {
                const int samples = 12;
                for (int k = 0; k < samples; k++)
                {
                    float ang = k * (Mathf.PI * 2f / samples);
                    float sx = pos.x + Mathf.Cos(ang) * r;
                    float sz = pos.z + Mathf.Sin(ang) * r;
                    if (TrySampleBridgeGroundY(sx, sz, refY, out float ry))
                    {
                        snapped = new Vector3(sx, ry, sz);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Casts down from 14 above refY for 55 units, skipping triggers, steep faces and any
        /// actor, companion, monster, NPC or loot collider. Hits from 32 below to 10 above refY are
        /// scored by height gap, and non-region floors get a 3.5 penalty. Example: a region floor 4
        /// below (score 4) beats a prop 1 below (score 4.5). Falls back to baked terrain within 40
        /// units, then to refY.
        /// </summary>
        private float SampleLocalNavGroundY(float wx, float wz, float refY, RensarenWorldManager wm)
        {
            int n = Physics.RaycastNonAlloc(
                new Vector3(wx, refY + 14f, wz), Vector3.down, _navHitBuf, 55f);
            float bestY = float.NaN;
            float bestScore = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var hit = _navHitBuf[i];
                if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.48f)
                    continue;
                if (hit.collider.GetComponentInParent<RensarenPlayerController>() ||
                    hit.collider.GetComponentInParent<RensarenCompanionController>() ||
                    hit.collider.GetComponentInParent<RensarenCompanionActorMarker>() ||
                    hit.collider.GetComponentInParent<RensarenMonsterAI>() ||
                    hit.collider.GetComponentInParent<RensarenNpcInteractable>() ||
                    hit.collider.GetComponentInParent<RensarenWorldLootDrop>())
                    continue;
                float delta = hit.point.y - refY;
                if (delta > 10f || delta < -32f)
                    continue;
                bool regionFloor = hit.collider.name.StartsWith("Region_", StringComparison.Ordinal) ||
                                   RensarenWorldManager.IsBridgeOrWalkwayCollider(hit.collider);
                float score = Mathf.Abs(delta) + (regionFloor ? 0f : 3.5f);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestY = hit.point.y;
                }
            }
            if (!float.IsNaN(bestY))
                return bestY;
            if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.TryGetBakedTerrainY(wx, wz, out float terrainY))
            {
                if (Mathf.Abs(terrainY - refY) < 40f)
                    return terrainY;
            }
            return refY;
        }

        /// <summary>
        /// Tests a capsule from 5.8 to 13 units above the point, so low ground clutter under that
        /// band does not count as blocking.
        /// </summary>
        private bool IsLocalPointBlocked(Vector3 pos, float radius)
        {
            int n = Physics.OverlapCapsuleNonAlloc(
                pos + Vector3.up * 5.8f, pos + Vector3.up * 13f, radius, _navOverlapBuf);
            for (int i = 0; i < n; i++)
            {
                if (IsSolidObstacleCollider(_navOverlapBuf[i], pos))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Casts two horizontal rays at 9.4 and 12.8 above baseY across the horizontal gap. Gaps
        /// under 0.2 units are treated as open, and any solid hit on either ray counts as blocked.
        /// </summary>
        private bool IsRayPairBlocked(Vector3 fromPos, Vector3 toPos, float baseY)
        {
            Vector3 horiz = new Vector3(toPos.x - fromPos.x, 0f, toPos.z - fromPos.z);
            float span = horiz.magnitude;
            if (span < 0.2f)
                return false;

            Vector3 dir = horiz / span;
            Vector3 from = new Vector3(fromPos.x, baseY, fromPos.z);
            float[] heights = { 9.4f, 12.8f };
            for (int hi = 0; hi < 2; hi++)
            {
                Vector3 origin = new Vector3(fromPos.x, baseY + heights[hi], fromPos.z);
                int n = Physics.RaycastNonAlloc(origin, dir, _navHitBuf, span);
                for (int i = 0; i < n; i++)
                {
                    if (IsSolidObstacleHit(_navHitBuf[i], from, default))
                        return true;
                }
            }
            return false;
        }
    }
}
