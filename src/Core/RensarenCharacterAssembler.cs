/*
 * Assembles a character model at runtime under this component and re-dresses it in place.
 * ApplyCharacter, ApplyCharacterWithGear and ApplyCharacterFromSaved first resolve a character
 * definition. They instantiate its model prefab only when no model exists or its source BSR
 * differs, then apply body scale, armor, weapons and an idle pose in that order. Armor, avatar and
 * job-suit pieces go into named hidden SkinnedMeshRenderer slots that share the model's skeleton,
 * and base body parts are switched on or off by name substrings so armor stands in for them. Body
 * scale is a base height/volume vector times a multiplier taken from the berserk and Nasrun flags,
 * eased every frame. Clear helpers remove avatar extras and restore materials saved for berserk.
 */
using UnityEngine;
using RENSAREN.Data;

namespace RENSAREN.Core
{
    /// <summary>
    /// Runtime character assembler.
    /// </summary>
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        // ── Fields ─────────────────────────────────────────────────────────
        private GameObject _charRoot;
        /// <summary>
        /// Metadata component of the instantiated root. Its sourceBsr decides whether a later call
        /// can reuse the model, and its skeletonBones are bound to every slot renderer.
        /// </summary>
        private RensarenModelMetadata _meta;

        /// <summary>
        /// Armor slot renderers, one per equipment slot. They are created inactive under the
        /// character root and rebuilt whenever the model is re-instantiated.
        /// </summary>
        private SkinnedMeshRenderer _headSlotSmr, _shoulderSlotSmr, _chestSlotSmr, _legsSlotSmr, _handsSlotSmr, _feetSlotSmr;
        /// <summary>
        /// Avatar item slots, made by the same CreateOrGetArmorSlot path as the armor slots.
        /// </summary>
        private SkinnedMeshRenderer _avatarDressSmr, _avatarHatSmr, _avatarAttachSmr, _avatarSpiritSmr, _avatarFlagSmr;
        private SkinnedMeshRenderer _jobSuitSmr;

        private GameObject _mainWeaponGo, _offhandWeaponGo, _shieldGo;

        private GameObject _avatarVisualRoot, _avatarWingGo;
        private Animation _avatarWingAnim;
        private RensarenModelMetadata _avatarWingMeta;
        /// <summary>
        /// Berserk and Nasrun flags feed GetDesiredBodyScaleMult, so changing them alters the eased
        /// body scale.
        /// </summary>
        private bool _isBerserkVisualActive;
        private bool _activeBerserkIsLink;
        private bool _nasrunRunVfxActive, _nasrunIsYellow, _isNasrunAwakenedVisual;
        /// <summary>
        /// Set by SetMountedVisualOffset. ClearAvatarExtras checks it so it does not snap a mounted
        /// character's root back to zero.
        /// </summary>
        private bool _isMountedOffsetActive;
        private bool _isPreviewStudio;
        /// <summary>
        /// Zeroed on mounting and in ClearAvatarExtras, so no leftover hover height carries over.
        /// </summary>
        private float _flightHoverCurY;

        // Weapon anchor state
        private bool _hasRightWeapon, _hasLeftWeapon, _mainWeaponIsLeft, _mainWeaponAllows2H;
        private Transform _mainAnchorHand, _mainOtherHand;
        private Vector3 _mainAnchorLocalInHand, _otherPalmLocalInHand, _mainWeaponBaseLocalPos;
        private bool _mainWeaponIsPolearm;
        private Vector2 _mainWeaponRawCenterXY, _mainWeaponPoleSlantDelta;
        private float _mainWeaponPoleRadiusDelta;
        private Vector2 _mainWeaponPocketXZ;
        private Transform _rHandMid, _lHandMid2;
        private Vector3 _rHandMidBindLocalPos, _lHandMid2BindLocalPos;
        private bool _hasRHandMidBind, _hasLHandMid2Bind, _isFemaleHand;
        private Transform _lUpperArm, _lForearm, _lHand;

        private HandBones _rightHand = new(), _leftHand = new();
        private Animation _legacyAnim;
        private int _lastEquippedWeaponId;

        private bool _isDeletePendingPose;
        private int _deleteTransitionStage;
        private float _deleteTransitionTimer, _deleteKneelBlend;
        private int _deleteRestoreWeaponId;
        public bool IsDeleteKneeling => _isDeletePendingPose;
        public float DeleteKneelBlend => _deleteKneelBlend;

        private bool _weaponsHiddenForStall;

        private SkinnedMeshRenderer _faceSmr;
        private Mesh _faceRuntimeMesh;
        private Vector3[] _faceBaseVerts, _faceWorkVerts;
        private int[] _mouthMorphIndices;
        private float[] _mouthMorphWeights;
        private Material _faceMat;
        private float _faceMirrorU;
        private bool _blinkDoublePending;
        private float _blinkAmount, _mouthOpen, _mouthActionImpulse, _mouthActionTimer;
        private bool _animFrozen, _eyesForcedClosed;
        private float _hitFlashTimer, _hitFlashStrength;
        private bool _portraitExprOverride;
        private float _portraitBlinkOverride, _portraitMouthOverride;
        private MaterialPropertyBlock _statusMpb;
        /// <summary>
        /// Raised after armor renderers change, so the status property block is known to be out of
        /// date.
        /// </summary>
        private bool _statusMpbDirty;
        private RensarenRace _race;
        private RensarenGender _gender;
        private float _curLocomotionWalkSpeed;
        /// <summary>
        /// Static, so one base material is shared by every assembler instance.
        /// </summary>
        private static Material _equipAuraShellBaseMat;

        // ── Public API ─────────────────────────────────────────────────────
        public void ApplyCharacter(int charRefId, RensarenRace race, RensarenGender gender,
            int armorIndex, int weaponId, int shieldId, int heightIndex, int volumeIndex)
        {
            // Race and gender are stored before any early return. They stay updated even when no
            // model can be built.
            _race = race; _gender = gender;
            var db  = RensarenDatabase.Instance;
            // An unknown id falls back to the first create-screen character for this race and
            // gender. If that list is empty, def stays null.
            var def = db.GetCharById(charRefId);
            if (def == null)
            {
                var createChars = db.GetCreateChars(race, gender);
                if (createChars.Count > 0) def = createChars[0];
            }
            // Missing definition, catalog or prefab leaves the current model untouched and skips
            // all later steps.
            if (def == null || db.Catalog == null) return;
            var prefab = db.Catalog.GetModelPrefab(def.bsr);
            if (prefab == null) return;

            // The model is rebuilt only when there is no root, the prefab carries no metadata, or
            // the BSR differs ignoring case. Otherwise the same instance is re-dressed, which
            // keeps cached renderers and bones valid.
            if (_charRoot == null || _meta == null || !string.Equals(_meta.sourceBsr, def.bsr, System.StringComparison.OrdinalIgnoreCase))
            {
                ClearAll();
                _charRoot = Instantiate(prefab, transform);
                _charRoot.transform.localPosition = Vector3.zero;
                _charRoot.transform.localRotation = Quaternion.identity;
                _meta = _charRoot.GetComponent<RensarenModelMetadata>();
                // Base renderers are cached before the slots are created. This keeps the slot
                // renderers out of _bodyRenderers, so the name-based hiding in ApplyEquippedArmor
                // touches only body parts.
                CacheBaseRenderers();
                EnsureArmorSlotRenderers();
                CacheFingerBones();
                SetupCharacterMaterialsAndFace();
            }

            // Scale runs before armor and weapons, and the idle is chosen last from the weapon id
            // just applied.
            ApplyBodyScale(heightIndex, volumeIndex);
            ApplyArmor(race, gender, armorIndex);
            ApplyWeaponAndShield(gender, weaponId, shieldId, 0, 0);
            PlayWeaponOrPoseIdle(weaponId);
        }

        public void ApplyCharacterFromSaved(RensarenSavedCharacter ch, int overrideWeaponId = -1,
            int overrideShieldId = -1, bool hideWeapons = false,
            bool nasrunAwakened = false, bool previewStudio = false)
        {
            if (ch == null) return;
            var race = (RensarenRace)ch.race;
            var gender = (RensarenGender)ch.gender;
            // hideWeapons forces 0. Otherwise any override of 0 or more wins over the saved id.
            // For example, override -1 with saved 12 gives 12, and override 0 gives 0.
            int weaponId = hideWeapons ? 0 : (overrideWeaponId >= 0 ? overrideWeaponId : ch.weaponId);
            int shieldId = hideWeapons ? 0 : (overrideShieldId >= 0 ? overrideShieldId : ch.shieldId);

            int wOpt = 0, sOpt = 0;
            // Option levels are read from the saved equipment only for slots that were not
            // overridden, so an override weapon or shield gets level 0. Find takes the first
            // matching slot key.
            if (!hideWeapons && ch.equippedMeta != null)
            {
                if (overrideWeaponId < 0)
                {
                    var weaponMeta = ch.equippedMeta.Find(m => string.Equals(m.slotKey, "weapon", System.StringComparison.OrdinalIgnoreCase));
                    if (weaponMeta != null) wOpt = weaponMeta.optLevel;
                }

                if (overrideShieldId < 0)
                {
                    var shieldMeta = ch.equippedMeta.Find(m => string.Equals(m.slotKey, "shield", System.StringComparison.OrdinalIgnoreCase));
                    if (shieldMeta != null) sOpt = shieldMeta.optLevel;
                }
            }

            // If any of the six armor slots holds an item, the fallback index becomes 0. The
            // starter preset then never mixes with equipped pieces.
            bool hasEquippedArmor = ch.headItemId > 0 || ch.shoulderItemId > 0 || ch.chestItemId > 0 ||
                                    ch.legsItemId > 0 || ch.handsItemId > 0 || ch.feetItemId > 0;
            ApplyCharacterWithGear(ch.charRefId, race, gender, ch.headItemId, ch.shoulderItemId,
                ch.chestItemId, ch.legsItemId, ch.handsItemId, ch.feetItemId,
                hasEquippedArmor ? 0 : ch.armorIndex, weaponId, shieldId, ch.heightIndex, ch.volumeIndex,
                wOpt, sOpt);
            // Avatar visuals and the job suit are applied after the gear, with the same Nasrun
            // flag.
            ApplyAvatarVisuals(ch.avatarHatId, ch.avatarDressId, ch.avatarAttachId,
                ch.avatarSpiritId, ch.avatarFlagId, nasrunAwakened, previewStudio);
            ApplyJobSuitVisual(ch.jobSuitId, nasrunAwakened);
        }

        /// <summary>
        /// Same model resolution and reuse rule as ApplyCharacter. Armor comes from per-slot item
        /// ids, with the preset index used only as a fallback.
        /// </summary>
        public void ApplyCharacterWithGear(int charRefId, RensarenRace race, RensarenGender gender,
            int headItemId, int shoulderItemId, int chestItemId, int legsItemId,
            int handsItemId, int feetItemId, int fallbackArmorIndex,
            int weaponId, int shieldId, int heightIndex, int volumeIndex,
            int weaponOptLevel = 0, int shieldOptLevel = 0)
        {
            _race = race; _gender = gender;
            var db  = RensarenDatabase.Instance;
            var def = db.GetCharById(charRefId);
            if (def == null)
            {
                var createChars = db.GetCreateChars(race, gender);
                if (createChars.Count > 0) def = createChars[0];
            }
            if (def == null || db.Catalog == null) return;
            var prefab = db.Catalog.GetModelPrefab(def.bsr);
            if (prefab == null) return;

            if (_charRoot == null || _meta == null || !string.Equals(_meta.sourceBsr, def.bsr, System.StringComparison.OrdinalIgnoreCase))
            {
                ClearAll();
                _charRoot = Instantiate(prefab, transform);
                _charRoot.transform.localPosition = Vector3.zero;
                _charRoot.transform.localRotation = Quaternion.identity;
                _meta = _charRoot.GetComponent<RensarenModelMetadata>();
                CacheBaseRenderers();
                EnsureArmorSlotRenderers();
                CacheFingerBones();
                SetupCharacterMaterialsAndFace();
            }
            ApplyBodyScale(heightIndex, volumeIndex);
            ApplyEquippedArmor(race, gender, headItemId, shoulderItemId, chestItemId,
                legsItemId, handsItemId, feetItemId, fallbackArmorIndex);
            ApplyWeaponAndShield(gender, weaponId, shieldId, weaponOptLevel, shieldOptLevel);
            _curActionKey = "";
            PlayWeaponOrPoseIdle(weaponId);
        }

        /// <summary>
        /// Records every skinned renderer under the root, inactive ones included, together with its
        /// mesh and materials at the time of caching.
        /// </summary>
        private void CacheBaseRenderers()
        {
            _bodyRenderers.Clear();
            foreach (var smr in _charRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                _bodyRenderers.Add((smr, smr.sharedMesh, smr.sharedMaterials));
        }

        /// <summary>Creates or reuses the hidden slot renderers for armor, avatar items and the job suit.</summary>
        private void EnsureArmorSlotRenderers()
        {
            // Each slot is found by its fixed child name or created, so calling this again on the
            // same root reuses the children.
            _headSlotSmr = CreateOrGetArmorSlot("__Armor_HA");
            _shoulderSlotSmr = CreateOrGetArmorSlot("__Armor_SA");
            _chestSlotSmr = CreateOrGetArmorSlot("__Armor_BA");
            _legsSlotSmr = CreateOrGetArmorSlot("__Armor_LA");
            _handsSlotSmr = CreateOrGetArmorSlot("__Armor_AA");
            _feetSlotSmr = CreateOrGetArmorSlot("__Armor_FA");
            _avatarDressSmr = CreateOrGetArmorSlot("__Avatar_Dress");
            _avatarHatSmr = CreateOrGetArmorSlot("__Avatar_Hat");
            _avatarAttachSmr = CreateOrGetArmorSlot("__Avatar_Attach");
            _avatarSpiritSmr = CreateOrGetArmorSlot("__Avatar_Spirit");
            _avatarFlagSmr = CreateOrGetArmorSlot("__Avatar_Flag");
            _jobSuitSmr = CreateOrGetArmorSlot("__Job_Suit");
        }

        /// <summary>
        /// Moves the assembled character root to the given local offset while mounted;
        /// a zero offset means not mounted.
        /// </summary>
        public void SetMountedVisualOffset(Vector3 localPos)
        {
            // A squared length above 0.0001, that is, more than 0.01 units, counts as mounted.
            _isMountedOffsetActive = localPos.sqrMagnitude > 0.0001f;
            if (_isMountedOffsetActive)
            {
                // Avoid residual hover accumulation from earlier actions.
                _flightHoverCurY = 0f;
                // Female character on a mount needs a bit more height.
                if (_gender == RensarenGender.Female) localPos.y += 0.35f;
            }
            // The flag and hover reset still take effect when no model exists yet.
            if (_charRoot == null) return;
            // The position is written only when it moves more than 0.01 units.
            if ((_charRoot.transform.localPosition - localPos).sqrMagnitude > 0.0001f)
                _charRoot.transform.localPosition = localPos;
        }

        /// <summary>
        /// With mounted false the offset is cleared whatever localY is.
        /// </summary>
        public void SetMountedVisualOffset(float localY, bool mounted = false)
        {
            SetMountedVisualOffset(mounted ? new Vector3(0f, localY, 0f) : Vector3.zero);
        }

        /// <summary>
        /// Reuses a child with this name or creates one parented without keeping world position.
        /// Each call copies the root layer, rebinds the metadata skeleton with Bip01 as root bone
        /// when found, and leaves the slot inactive, even one that was visible before.
        /// </summary>
        private SkinnedMeshRenderer CreateOrGetArmorSlot(string slotName)
        {
            var existing = _charRoot.transform.Find(slotName);
            GameObject go = existing != null ? existing.gameObject : new GameObject(slotName);
            if (existing == null) go.transform.SetParent(_charRoot.transform, false);
            go.layer = _charRoot.layer;
            var smr  = go.GetComponent<SkinnedMeshRenderer>();
            if (smr == null) smr = go.AddComponent<SkinnedMeshRenderer>();
            if (_meta != null && _meta.skeletonBones != null)
            {
                smr.bones    = _meta.skeletonBones;
                smr.rootBone = _meta.FindBone("Bip01") ?? _charRoot.transform;
            }
            smr.updateWhenOffscreen = true;
            go.SetActive(false);
            return smr;
        }

        /// <summary>Scales the body by height and volume index.</summary>
        public void ApplyBodyScale(int heightIndex, int volumeIndex)
        {
            if (_charRoot == null) return;
            float hScale = RensarenDatabase.Instance.GetHeightScale(heightIndex);
            // volumeIndex is clamped to 0–4 around a neutral 2, giving 0.92 to 1.08. Example:
            // height scale 1.0 with volume 4 gives (1.08, 1.0, 1.08); only width and depth change.
            float wFactor = 1f + (Mathf.Clamp(volumeIndex, 0, 4) - 2) * 0.04f;
            // The multiplier is set straight to its target here, skipping the easing in
            // UpdateBodyScaleTransition.
            _curBodyScaleMult = GetDesiredBodyScaleMult(); // instant at character creation
            _baseBodyScale = new Vector3(hScale * wFactor, hScale, hScale * wFactor);
            _charRoot.transform.localScale = _baseBodyScale * _curBodyScaleMult;
        }

        private float GetDesiredBodyScaleMult()
        {
            // Nasrun plus berserk gives 1.28, Nasrun alone 1.20, and berserk 1.10 below Hwan level
            // 1 or 1.20 from level 1 up.
            if (_isNasrunAwakenedVisual && _isBerserkVisualActive) return 1.28f; // both combined
            if (_isNasrunAwakenedVisual) return 1.20f;
            if (_isBerserkVisualActive) return _activeBerserkHwanLevel < 1 ? 1.10f : 1.20f;
            return 1.0f;
        }

        /// <summary>Smooth body scale transition every Update frame.</summary>
        private void UpdateBodyScaleTransition()
        {
            // Skipped until ApplyBodyScale has set a base scale whose squared length is above
            // 0.01.
            if (_charRoot == null || _baseBodyScale.sqrMagnitude <= 0.01f) return;
            float desired = GetDesiredBodyScaleMult();
            if (Mathf.Abs(_curBodyScaleMult - desired) > 0.001f)
            {
                // The frame time is capped at 0.1 s and replaced by 0.016 when zero. At 0.2 per
                // second, easing from 1.0 to 1.20 takes about one second.
                float dt = Time.deltaTime > 0f ? Mathf.Min(Time.deltaTime, 0.10f) : 0.016f;
                _curBodyScaleMult = Mathf.MoveTowards(_curBodyScaleMult, desired, dt * 0.20f);
                _charRoot.transform.localScale = _baseBodyScale * _curBodyScaleMult;
            }
        }

        /// <summary>Resolves an item's model BSR, code and armor style, preferring the world item database.</summary>
        private static void ResolveArmorItemBsr(int itemId, out string bsr, out string code, out int style)
        {
            // Outputs start empty. Ids of 0 or below resolve to nothing, which the caller treats
            // as an empty slot.
            bsr = null; code = null; style = 0;
            if (itemId <= 0) return;
            var world = RensarenWorldDatabase.Instance;
            // A world-database entry is used only when it has a BSR, and then its own armor style
            // is taken.
            var gide = world?.GetItem(itemId);
            if (gide != null && !string.IsNullOrEmpty(gide.bsr))
            {
                bsr = gide.bsr;
                code = gide.code;
                style = gide.armorStyle;
                return;
            }
            var def = RensarenDatabase.Instance?.GetItemById(itemId);
            if (def != null && !string.IsNullOrEmpty(def.bsr))
            {
                bsr = def.bsr;
                code = def.code;
                string cl = (def.code ?? "").ToLowerInvariant();
                // Style is read from the lowercase code, with heavy checked first. For example,
                // "Light_Boots" gives 2, while a null or unmatched code gives 3.
                style = cl.Contains("heavy") ? 1 : cl.Contains("light") ? 2 : 3;
            }
        }

        public void ApplyArmor(RensarenRace race, RensarenGender gender, int armorIndex)
        {
            // All item ids are 0, so only the starter preset for armorIndex can show; index 0
            // leaves the bare body.
            ApplyEquippedArmor(race, gender, 0, 0, 0, 0, 0, 0, armorIndex);
        }

        /// <summary>
        /// Per slot: prefers the equipped item BSR from the item DB, otherwise the starter set of the fallback preset.
        /// </summary>
        public void ApplyEquippedArmor(RensarenRace race, RensarenGender gender,
            int headItemId, int shoulderItemId, int chestItemId, int legsItemId, int handsItemId, int feetItemId,
            int fallbackArmorIndex = 0)
        {
            _race = race; _gender = gender;

            // Only the chest and legs styles are kept, because only they steer the hide rules
            // below.
            ResolveArmorItemBsr(headItemId, out string haBsr, out string haCode, out _);
            ResolveArmorItemBsr(shoulderItemId, out string saBsr, out string saCode, out _);
            ResolveArmorItemBsr(chestItemId, out string baBsr, out string baCode, out int baStyle);
            ResolveArmorItemBsr(legsItemId, out string laBsr, out string laCode, out int laStyle);
            ResolveArmorItemBsr(handsItemId, out string aaBsr, out string aaCode, out _);
            ResolveArmorItemBsr(feetItemId, out string faBsr, out string faCode, out _);

            // If no armor piece resolved at all, fill in the starter items of the selected preset instead.
            if (string.IsNullOrEmpty(haBsr) && string.IsNullOrEmpty(saBsr)
                && string.IsNullOrEmpty(baBsr) && string.IsNullOrEmpty(laBsr) && string.IsNullOrEmpty(aaBsr) && string.IsNullOrEmpty(faBsr)
                && fallbackArmorIndex > 0)
            {
                var (starterChest, starterLegs, starterFeet) = RensarenDatabase.Instance.GetStarterArmorSet(race, gender, fallbackArmorIndex);
                if (starterChest != null) { baBsr = starterChest.bsr; baCode = starterChest.code; baStyle = fallbackArmorIndex; }
                if (starterLegs  != null) { laBsr = starterLegs.bsr;  laCode = starterLegs.code;  laStyle = fallbackArmorIndex; }
                if (starterFeet  != null) { faBsr = starterFeet.bsr;  faCode = starterFeet.code; }
            }

            bool hasHead = !string.IsNullOrEmpty(haBsr);
            bool hasAA   = !string.IsNullOrEmpty(aaBsr);
            bool hasFa   = !string.IsNullOrEmpty(faBsr);
            bool hasChest = !string.IsNullOrEmpty(baBsr);
            bool hasLegs  = !string.IsNullOrEmpty(laBsr);
            // Loads the chest prefab, with a degree fallback, and reads coversUpperArms. A prefab
            // without metadata counts as covering.
            bool chestCoversUpperArms = false;
            if (hasChest && RensarenDatabase.Instance.Catalog != null)
            {
                var baGo   = ResolveModelPrefabWithDegreeFallback(baBsr, gender, false);
                var baMeta = baGo != null ? baGo.GetComponent<RensarenModelMetadata>() : null;
                chestCoversUpperArms = baMeta == null || baMeta.coversUpperArms;
            }
            bool isMale = gender == RensarenGender.Male;
            // An item style of 0 falls back to the preset index.
            int effChestStyle = baStyle > 0 ? baStyle : fallbackArmorIndex;
            int effLegsStyle  = laStyle > 0 ? laStyle : fallbackArmorIndex;
            GetChestArmorHideParts(baBsr, race, gender, effChestStyle, chestCoversUpperArms, out bool hideUpperArm, out bool hideLowerTorso);
            // Both hide results are masked by hasChest, so no chest means no torso or arm part is
            // hidden for the chest.
            hideUpperArm = hasChest && hideUpperArm;
            hideLowerTorso = hasChest && hideLowerTorso;
            // Thighs are tucked under the legs armor for males, or for females when the legs style
            // is 1.
            bool tuckTop      = hasLegs && (isMale || effLegsStyle == 1);

            // Every base part is re-decided on each call from its lowercase name. A part that
            // matches no rule is reactivated, so removing armor brings the body part back.
            foreach (var (smr, _, _) in _bodyRenderers)
            {
                if (smr == null) continue;
                string nm = smr.name.ToLowerInvariant();
                bool hide = false;

                if (hasHead && (nm.Contains("hair") || nm.Contains("ponytail") || nm.Contains("bang")))
                    hide = true;
                if (hasChest && (nm.Contains("torso_upper") ||
                                 (hideUpperArm && nm.Contains("arm_upper")) ||
                                 (hideLowerTorso && nm.Contains("torso_lower"))))
                    hide = true;
                if (hasLegs  && (nm.Contains("pelvis") || (tuckTop && nm.Contains("thigh"))))
                    hide = true;
                // Forearms come from the gauntlet → hide plain "arm_lower" when hand armor is present.
                if (hasAA    && (nm.Contains("arm_lower") || nm.Contains("arm_fore")))
                    hide = true;
                if (hasFa    && (nm.Contains("calf") || nm.Contains("foot") || nm.Contains("feet")))
                    hide = true;

                smr.gameObject.SetActive(!hide);
            }

            // Slots are bound only after the base parts are toggled, each with its own constant
            // passed to BindArmorBsr.
            BindArmorBsr(_headSlotSmr,    haBsr, haCode, 0.025f);
            BindArmorBsr(_shoulderSlotSmr, saBsr, saCode, 0.035f);
            BindArmorBsr(_chestSlotSmr,   baBsr, baCode, 0.030f);
            BindArmorBsr(_legsSlotSmr,    laBsr, laCode, 0.015f);
            BindArmorBsr(_handsSlotSmr,   aaBsr, aaCode, 0.028f);
            BindArmorBsr(_feetSlotSmr,    faBsr, faCode, 0.030f);
            _statusMpbDirty = true;
        }

        /// <summary>
        /// Chooses which base parts a chest piece replaces, from race, gender and substrings of the
        /// normalized BSR. Example: a non-Europe male with "Item\Heavy_02_BA" normalizes to
        /// "item/heavy_02_ba", which hides both the upper arm and the lower torso.
        /// </summary>
        private static void GetChestArmorHideParts(string baBsr, RensarenRace race, RensarenGender gender,
            int effChestStyle, bool coversUpperArms, out bool hideUpperArm, out bool hideLowerTorso)
        {
            // Backslashes become slashes and case is dropped, so path separators and casing do not
            // affect matching. A null BSR becomes an empty string.
            string cl = (baBsr ?? "").Replace('\\', '/').ToLowerInvariant();

            if (race == RensarenRace.Europe)
            {
                // Europe hides the upper arm in every case. Males also always hide the lower
                // torso, and females keep it only for the listed chest models.
                hideUpperArm = true;
                if (gender == RensarenGender.Male)
                {
                    hideLowerTorso = true;
                    return;
                }

                hideLowerTorso = !(
                       cl.Contains("heavy_01_ba") || cl.Contains("heavy_07_ba") || cl.Contains("heavy_08_ba") ||
                       cl.Contains("light_01_ba") || cl.Contains("light_02_ba") || cl.Contains("light_04_ba") ||
                       cl.Contains("light_07_ba") || cl.Contains("light_09_ba"));
                return;
            }

            // Non-Europe female: the listed clothes and heavy 05/06 pieces hide the lower torso
            // and the upper arm, and any heavy or light_09 piece hides the upper arm.
            if (gender == RensarenGender.Female)
            {
                bool lower = cl.Contains("clothes_05_ba") || cl.Contains("clothes_06_ba") || cl.Contains("clothes_07_ba") || cl.Contains("clothes_08_ba") ||
                             cl.Contains("heavy_05_ba") || cl.Contains("heavy_06_ba");
                bool upper = cl.Contains("heavy_") || cl.Contains("light_09_ba");
                hideLowerTorso = lower;
                hideUpperArm = lower || upper;
                return;
            }

            bool upper2 = cl.Contains("heavy_") || cl.Contains("clothes_06_ba") || cl.Contains("clothes_07_ba") || cl.Contains("clothes_08_ba") || cl.Contains("light_09_ba");
            bool lower2 = cl.Contains("clothes_03_ba") || cl.Contains("light_09_ba");
            // Non-Europe male: the style and coverage test applies only to an empty BSR. The lower
            // torso stays visible only for clothes_03 or light_09.
            hideUpperArm = upper2 || (string.IsNullOrEmpty(cl) && (effChestStyle == 1 || coversUpperArms));
            hideLowerTorso = !lower2;
        }

        /// <summary>
        /// Destroys the avatar root, wing and Nasrun effect objects, then clears the berserk loop
        /// effects. The Nasrun flag is reset before the scale is rewritten, so the new scale leaves
        /// out the Nasrun multiplier.
        /// </summary>
        private void ClearAvatarExtras()
        {
            if (_avatarVisualRoot != null)
            {
                Destroy(_avatarVisualRoot);
                _avatarVisualRoot = null;
            }
            if (_avatarWingGo != null)
            {
                Destroy(_avatarWingGo);
                _avatarWingGo = null;
            }
            _avatarWingAnim = null;
            _avatarWingMeta = null;
            _avatarWingClipName = "";
            for (int i = 0; i < _nasrunLoopEfxs.Count; i++)
                if (_nasrunLoopEfxs[i] != null) Destroy(_nasrunLoopEfxs[i]);
            _nasrunLoopEfxs.Clear();
            ClearNasrunRunEfxs();
            ClearBerserkLoopEfxs();
            _isNasrunAwakenedVisual = false;
            _flightHoverCurY = 0f;
            // Keep the mounted offset while mounted.
            if (_charRoot != null && !_isMountedOffsetActive)
                _charRoot.transform.localPosition = Vector3.zero;
            // The scale is set at once to base times the current multiplier, without easing. It is
            // skipped when no base scale exists.
            if (_charRoot != null && _baseBodyScale.sqrMagnitude > 0.01f)
                _charRoot.transform.localScale = _baseBodyScale * GetDesiredBodyScaleMult();
        }
        /// <summary>
        /// Destroys each berserk aura shell object and empties the list, so a later call finds
        /// nothing to destroy.
        /// </summary>
        private void ClearBerserkAuraShells()
        {
            for (int i = 0; i < _berserkAuraShells.Count; i++)
                if (_berserkAuraShells[i] != null) UnityEngine.Object.Destroy(_berserkAuraShells[i]);
            _berserkAuraShells.Clear();
        }

        /// <summary>Restore body shader to the original look of the base-body materials.</summary>
        private void RestoreBerserkMaterials()
        {
            // Only properties recorded as present are written back. The base colour goes to
            // whichever colour property the shader has, and the emission keyword returns to its
            // saved state. Clearing the map makes a repeated call do nothing.
            if (_berserkOrigMats.Count == 0) return;
            foreach (var kv in _berserkOrigMats)
            {
                var mat = kv.Key;
                if (mat == null) continue;
                var ov = kv.Value;
                if (ov.hasBaseColor)
                {
                    if (mat.HasProperty(PropBaseColor)) mat.SetColor(PropBaseColor, ov.baseColor);
                    else if (mat.HasProperty(PropColorLegacy)) mat.SetColor(PropColorLegacy, ov.baseColor);
                }
                if (ov.hasEmissionColor && mat.HasProperty(PropEmissionColor)) mat.SetColor(PropEmissionColor, ov.emissionColor);
                if (ov.hasEmissionMap && mat.HasProperty(PropEmissionMap)) mat.SetTexture(PropEmissionMap, ov.emissionMap);
                if (ov.hadEmissionKeyword) mat.EnableKeyword("_EMISSION"); else mat.DisableKeyword("_EMISSION");
            }
            _berserkOrigMats.Clear();
        }
    }
}
