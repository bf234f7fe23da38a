/*
 * Renders a single character, pet or mount on a private turntable far from the main scene and
 * exposes the result as a RenderTexture for a UI image. The stage (root, camera, two lights,
 * turntable and a character assembler) is built lazily the first time the texture or a sync method
 * needs it, and it lives until this component is destroyed. The Sync methods rebuild the model
 * only when a hash of the inputs changes, then frame the camera and push the preview layer down
 * the turntable. Input methods only move a target yaw, which Update eases the turntable toward
 * every frame while the preview is visible. RensarenPreviewDragRotator turns pointer drags into
 * yaw changes on a bound stage.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// Off-scene 3D preview: separate root + camera + light drawing into a RenderTexture
    /// shown on a RawImage (no main-scene occlusion). Rotation on Y; no zoom input.
    /// </summary>
    public class RensarenEquipmentPreviewStage : MonoBehaviour
    {
        /// <summary>Dedicated render layer so backpack/main-scene raws cannot overdraw preview FX.</summary>
        public const int PreviewLayer = 29;
        /// <summary>
        /// Shared by every instance and incremented once per new stage, so each stage gets its own
        /// slot, which sets its world offset and object names.
        /// </summary>
        static int _nextStageSlot;
        /// <summary>
        /// Stays -1 until EnsureStage first runs, so a stage keeps the same slot once it has one.
        /// </summary>
        int _stageSlot = -1;
        /// <summary>Supersampled backing store; UI RawImage / holo panel downsamples (cleaner than 1:1 at 384×576).</summary>
        int _rtWidth = 768;
        /// <summary>
        /// Like _rtWidth, only a size request until the texture exists; ConfigureViewportSize may
        /// change both before EnsureStage reads them.
        /// </summary>
        int _rtHeight = 1152;
        GameObject _stageRoot;
        GameObject _turntableRoot;
        Camera _cam;
        RenderTexture _rt;
        GameObject _charGo;
        RensarenCharacterAssembler _asm;
        GameObject _petPreviewGo;
        Animation _petPreviewAnim;
        RensarenModelMetadata _petPreviewMeta;
        /// <summary>
        /// Starts at int.MinValue so the first sync call almost never matches it and builds the
        /// model.
        /// </summary>
        int _lastSig = int.MinValue;
        /// <summary>
        /// Animation key that ApplyPetPreviewAnimation resolves against the pet's clips; it is kept
        /// across pet rebuilds.
        /// </summary>
        string _petPreviewAction = "stand";

        /// <summary>
        /// When set, Update hides the preview as soon as this object is no longer active in the
        /// hierarchy.
        /// </summary>
        GameObject _boundWindow;
        bool _visible;
        bool _isShowingPet;

        /// <summary>Gameplay yaw (degrees around Y). Eased toward <see cref="_targetYawDeg"/> so nudges + drag stay cohesive.</summary>
        float _yawDeg;
        /// <summary>Target turntable yaw; UI buttons nudge this, then <see cref="Update"/> Lerps <see cref="_yawDeg"/> toward it.</summary>
        float _targetYawDeg;
        /// <summary>
        /// Set independently, so holding both directions at once adds and subtracts the same amount
        /// in Update and the turntable stays still.
        /// </summary>
        bool _holdLeft, _holdRight;
        /// <summary>
        /// At the 0.05 s frame cap in Update, one frame of holding adds 6.75 degrees to the target.
        /// </summary>
        const float RotationSpeedDegPerSec = 135f;

        public RenderTexture PreviewTexture
        {
            get
            {
                // Building the stage here means any caller that reads the texture gets a valid
                // render target, even before any character has been synced.
                EnsureStage();
                return _rt;
            }
        }

        /// <summary>Call when the hosting holo window rect changes; recreates RT at matching pixel resolution.</summary>
        public void ConfigureViewportSize(int width, int height)
        {
            // Doubles the requested size for supersampling, then clamps each side: a 384×576
            // window gives 768×1152, a 100×900 window gives 320×1280.
            int w = Mathf.Clamp(width * 2, 320, 1280);
            int h = Mathf.Clamp(height * 2, 320, 1280);
            // Unchanged sizes return early, so calling this on every layout pass does not
            // reallocate the texture.
            if (_rtWidth == w && _rtHeight == h)
            {
                return;
            }
            _rtWidth = w;
            _rtHeight = h;
            // With no texture yet, only the stored size changes and EnsureStage later creates the
            // texture at that size.
            if (_rt != null)
            {
                if (_cam != null)
                {
                    // The camera is detached before the old texture is released so it never
                    // renders into a released target.
                    _cam.targetTexture = null;
                }
                _rt.Release();
                Destroy(_rt);
                // The new texture keeps this stage's slot in its name but carries the new size.
                _rt = CreatePreviewRT();
                if (_cam != null)
                {
                    _cam.targetTexture = _rt;
                    // The aspect must follow the texture, for example 768/1152 ≈ 0.667; Mathf.Max
                    // guards a zero height.
                    _cam.aspect = _rtWidth / (float)Mathf.Max(1, _rtHeight);
                }
            }
        }

        /// <summary>
        /// Builds a 24-bit depth ARGB32 target at the current stored size; the caller owns it and
        /// must Release and Destroy it.
        /// </summary>
        RenderTexture CreatePreviewRT()
        {
            var r = new RenderTexture(_rtWidth, _rtHeight, 24, RenderTextureFormat.ARGB32);
            r.name = string.Format("RensarenEquipPreviewRT_{0}_{1}x{2}", _stageSlot, _rtWidth, _rtHeight);
            // 4x MSAA on the texture works with allowMSAA on the camera, and bilinear filtering
            // smooths the UI downsample of the doubled resolution.
            r.antiAliasing = 4;
            r.filterMode = FilterMode.Bilinear;
            r.Create();
            return r;
        }

        /// <summary>
        /// Stores the window whose hierarchy-active state Update watches to hide the preview
        /// automatically.
        /// </summary>
        public void BindWindow(GameObject win)
        {
            _boundWindow = win;
        }

        /// <summary>
        /// Toggles the stage root and camera together; before the stage exists only the flag is
        /// stored, and EnsureStage applies it when it builds.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _visible = visible;
            // Hold flags are cleared on hide so a button released while hidden cannot leave the
            // model spinning when it is shown again.
            if (!visible)
            {
                _holdLeft = false;
                _holdRight = false;
            }
            // Deactivating the root also hides the lights and models, so a hidden stage costs no
            // rendering.
            if (_stageRoot != null)
            {
                _stageRoot.SetActive(visible);
            }
            if (_cam != null)
            {
                _cam.enabled = visible;
            }
        }

        /// <summary>
        /// Sets one direction and leaves the other untouched; StartHoldRotation and
        /// StopHoldRotation set both flags.
        /// </summary>
        public void SetHoldRotateLeft(bool held)
        {
            _holdLeft = held;
        }

        public void SetHoldRotateRight(bool held)
        {
            _holdRight = held;
        }

        /// <summary>Adds degrees to turntable yaw target; easing happens in <see cref="Update"/>.</summary>
        public void NudgeYaw(float deltaDeg)
        {
            _targetYawDeg += deltaDeg;
        }

        /// <summary>Drag uses the same yaw target as button nudges so both feel identical; drag itself is 1:1 for direct tactile response.</summary>
        public void DragYaw(float deltaDeg)
        {
            // Unlike NudgeYaw, the current yaw jumps to the target, so a drag has no easing lag
            // and a later nudge eases from where the drag left off.
            _targetYawDeg += deltaDeg;
            // Assigning both values also keeps Update's Lerp from pulling the model back during
            // the drag.
            _yawDeg = _targetYawDeg;
            if (_turntableRoot != null)
            {
                // Applied at once instead of waiting for Update so the model follows the pointer
                // in the same frame.
                _turntableRoot.transform.localRotation = Quaternion.Euler(0f, _yawDeg, 0f);
            }
        }

        /// <summary>
        /// Only the target moves, so the model eases back over several frames instead of snapping.
        /// </summary>
        public void ResetRotation()
        {
            // 32 degrees matches the angle ShowPetOrMountPreview sets for pets, so a reset returns
            // a pet to its opening view.
            _targetYawDeg = _isShowingPet ? 32f : 0f;
        }

        /// <summary>The arrow buttons turn the model by a fixed step; holding one spins it.</summary>
        public void RotateLeft() => NudgeYaw(30f);

        /// <summary>
        /// Negative yaw turns the other way from RotateLeft; both move only the target.
        /// </summary>
        public void RotateRight() => NudgeYaw(-30f);

        /// <summary>
        /// Same as ResetRotation; it only resets the turntable and does not rebuild the model.
        /// </summary>
        public void ResetPreview() => ResetRotation();

        /// <summary>
        /// Makes the two directions mutually exclusive, unlike SetHoldRotateLeft and
        /// SetHoldRotateRight.
        /// </summary>
        public void StartHoldRotation(bool left)
        {
            _holdLeft = left;
            _holdRight = !left;
        }

        /// <summary>
        /// Stops the hold spin; the turntable still eases the rest of the way to the last target.
        /// </summary>
        public void StopHoldRotation()
        {
            _holdLeft = false;
            _holdRight = false;
        }

        /// <summary>
        /// Null or empty keys fall back to stand; the choice is applied at once, and it is a no-op
        /// when no pet with clips is loaded.
        /// </summary>
        public void PlayPetPreviewAction(string actionKey)
        {
            _petPreviewAction = string.IsNullOrEmpty(actionKey) ? "stand" : actionKey;
            ApplyPetPreviewAnimation();
        }

        /// <summary>Mall focus preview for avatar wings with optional fast-glide switch.</summary>
        public void PlayAvatarWingPreviewMode(bool fastFlap, bool isNasrun = false)
        {
            // Does nothing before EnsureStage has created the assembler.
            if (_asm == null)
            {
                return;
            }
            // The nasrun branch uses its own run and idle states and its own VFX sync instead of
            // the wing locomotion path.
            if (isNasrun)
            {
                _asm.PlayActionState(fastFlap ? "nasrun_run" : "nasrun_idle", 0, true);
                _asm.SyncNasrunRunVfx(fastFlap);
                // The layer is re-applied only in this branch, which can create new VFX objects
                // under the turntable.
                RensarenEfpRuntime.SetLayerAndCamRecursive(_turntableRoot, PreviewLayer, _cam);
                return;
            }
            // Wing locomotion is synced before the action state is played, the same order
            // SyncItemMallPreview uses.
            _asm.SyncAvatarWingLocomotion(fastFlap);
            _asm.PlayActionState(fastFlap ? "avatar_fly" : "idle", 0, true);
        }

        /// <summary>
        /// Rebuilds the preview from the saved character's real gear and returns to character mode
        /// if a pet was shown.
        /// </summary>
        public void SyncCharacter(RensarenSavedCharacter ch, bool force = false)
        {
            if (ch == null)
            {
                return;
            }
            EnsureStage();
            // Reads the global stats if present; a missing manager or stats counts as not
            // awakened.
            bool nasrun = RensarenWorldManager.Instance?.Stats?.IsNasrunAwakened ?? false;
            // XORs in a fixed constant when nasrun is on, so toggling it alone changes the
            // signature and forces a rebuild.
            int sig = ComputeGearSignature(ch) ^ (nasrun ? 0x6A510 : 0);
            // Skips the rebuild when nothing changed, unless forced or a pet is showing, since the
            // pet preview hides the character and must be replaced.
            if (!force && sig == _lastSig && !_isShowingPet)
            {
                return;
            }
            _lastSig = sig;
            // The pet is removed before the character is shown again, so only one model occupies
            // the turntable.
            ClearPetPreview();
            _isShowingPet = false;
            if (_charGo != null)
            {
                _charGo.SetActive(true);
            }
            _asm.ApplyCharacterFromSaved(ch, -1, -1, false, nasrun, true);
            if (nasrun)
            {
                _asm.PlayActionState("nasrun_idle", 0, true);
            }
            // Any dress, flag or job suit, or a spirit while nasrun is on, selects the wider
            // camera pose.
            bool hasEquippedAvatars = ch.avatarDressId > 0 || ch.avatarFlagId > 0 || ch.jobSuitId > 0 || (ch.avatarSpiritId > 0 && nasrun);
            // Uses the fixed non-mall pose, which is not based on the model's bounds.
            FrameCharacterCamera(hasEquippedAvatars, mallFramed:false);
            // Pushes PreviewLayer and the camera down the whole turntable after every rebuild; the
            // camera and both lights cull to PreviewLayer only, so anything left off it does not
            // appear.
            RensarenEfpRuntime.SetLayerAndCamRecursive(_turntableRoot, PreviewLayer, _cam);
        }

        /// <summary>Skills-style look preview with temporary armor / weapon / shield (server still uses real gear).</summary>
        public void SyncCharacterWithTryOn(
            RensarenSavedCharacter ch,
            int tryArmorStyle = -1,
            int tryWeaponId = -1,
            int tryShieldId = -1,
            bool force = false)
        {
            if (ch == null)
            {
                return;
            }
            EnsureStage();
            // Multiplication binds tighter than XOR, so each try id is scaled by its own factor
            // before mixing; the default -1 ids still change the value, e.g. a weapon of -1
            // contributes -104729.
            int sig = ComputeGearSignature(ch)
                ^ tryArmorStyle * 7919
                ^ tryWeaponId * 104729
                ^ tryShieldId * 15485863;
            if (!force && sig == _lastSig && !_isShowingPet)
            {
                return;
            }
            _lastSig = sig;
            ClearPetPreview();
            _isShowingPet = false;
            if (_charGo != null)
            {
                _charGo.SetActive(true);
            }
            // A positive armor style switches to the explicit gear call; zero or -1 keeps the
            // saved look.
            if (tryArmorStyle > 0)
            {
                // The explicit call passes 0 for the six values after gender and for the last two,
                // and uses the try weapon or shield when it is 0 or more, else the saved one.
                _asm.ApplyCharacterWithGear(
                    ch.charRefId,
                    (RensarenRace)ch.race,
                    (RensarenGender)ch.gender,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    tryArmorStyle,
                    tryWeaponId >= 0 ? tryWeaponId : ch.weaponId,
                    tryShieldId >= 0 ? tryShieldId : ch.shieldId,
                    ch.heightIndex,
                    ch.volumeIndex,
                    0,
                    0);
            }
            else
            {
                // The try weapon and shield ids are passed through unchanged, including -1.
                _asm.ApplyCharacterFromSaved(ch, tryWeaponId, tryShieldId, false, false, false);
            }
            // Try-on previews always use the narrow non-mall pose.
            FrameCharacterCamera(false, mallFramed:false);
            RensarenEfpRuntime.SetLayerAndCamRecursive(_turntableRoot, PreviewLayer, _cam);
        }

        /// <param name="tryDressId">Costume / Avatar body visual ID. Overrides ch.avatarDressId when &gt; 0.</param>
        /// <param name="tryHatId">Headgear id for preview only (not the equipped <paramref name="ch"/> hat). 0 = use ch.</param>
        /// <param name="tryAttachId">Weapon / shield avatar.</param>
        /// <param name="trySpiritId">Assimilation / spirit avatar.</param>
        /// <param name="tryFlagId">Flag cape avatar.</param>
        /// <param name="tryPetOrConsumable">Optional pet/mount or potion/consumable item def. Overrides CH display.</param>
        /// <param name="petAnimAction">Requested pet animation action (stand, walk, run, attack).</param>
        /// <param name="avatarWingFastFlap">When true, avatar wings use the fast flap.</param>
        public void SyncItemMallPreview(
            RensarenSavedCharacter ch,
            int tryDressId,
            int tryHatId,
            int tryAttachId,
            int trySpiritId,
            int tryFlagId,
            RensarenGameItemDef tryPetOrConsumable,
            string petAnimAction = "stand",
            bool force = false,
            bool avatarWingFastFlap = false)
        {
            if (ch == null)
            {
                return;
            }
            EnsureStage();
            // A null pet or consumable contributes 0 to the signature.
            int petKeyCache = tryPetOrConsumable != null ? tryPetOrConsumable.id : 0;
            // Every input is scaled and XORed, with the action name's hash and a fixed constant
            // folded in; unlike the other sync methods, this check ignores _isShowingPet.
            int sig = ComputeGearSignature(ch) ^ tryDressId * 7919 ^ tryHatId * 104729 ^ tryAttachId * 224737 ^ trySpiritId * 350377 ^ tryFlagId * 479909 ^ petKeyCache * 611953 ^ (petAnimAction ?? "stand").GetHashCode() * 17 ^ (avatarWingFastFlap ? 0x1F1A : 0) ^ 0x51A11;
            // Only force or a changed input bypasses the check, so the same pet with the same
            // action returns before reaching ShowPetOrMountPreview.
            if (!force && sig == _lastSig)
            {
                return;
            }
            _lastSig = sig;
            
            _petPreviewAction = string.IsNullOrEmpty(petAnimAction) ? "stand" : petAnimAction;
            // Pet detection compares the slot without regard to case and bypasses all character
            // assembly below.
            if (tryPetOrConsumable != null && string.Equals(tryPetOrConsumable.slot, "pet", System.StringComparison.OrdinalIgnoreCase))
            {
                ShowPetOrMountPreview(tryPetOrConsumable);
                return;
            }
            else
            {
                // Leaving pet mode resets both yaw values to 0 so the character does not keep the
                // 32-degree pet angle.
                bool wasShowingPet = _isShowingPet;
                ClearPetPreview();
                _isShowingPet = false;
                if (wasShowingPet)
                {
                    _yawDeg = 0f;
                    _targetYawDeg = 0f;
                }
            }
            if (_charGo != null)
            {
                _charGo.SetActive(true);
            }
            var db = RensarenWorldDatabase.Instance;
            int effectiveGender = ch.gender;

            // Order matters: dress, then spirit, hat and attach; the first item whose definition
            // resolves to a gender decides, and the flag is never checked.
            int[] visualIds = { tryDressId, trySpiritId, tryHatId, tryAttachId };
            for (int i = 0; i < visualIds.Length; i++)
            {
                if (visualIds[i] > 0)
                {
                    var vDef = db?.GetItem(visualIds[i]);
                    if (vDef != null)
                    {
                        string vCode = (vDef.code ?? "").ToUpperInvariant();
                        // Items with another reqGender and no _M_ or _W_ in their code are
                        // skipped, so the loop goes on to the next id.
                        if (vDef.reqGender == 0 || vCode.Contains("_M_"))
                        {
                            effectiveGender = 0; // Male
                            break;
                        }
                        else if (vDef.reqGender == 1 || vCode.Contains("_W_"))
                        {
                            effectiveGender = 1; // Female
                            break;
                        }
                    }
                }
            }

            // When the gender flips, the first creation template for the same race and new gender
            // replaces the character id; with none found, the saved id stays.
            int charId = ch.charRefId;
            if (effectiveGender != ch.gender)
            {
                var sameRace = RensarenDatabase.Instance?.GetCreateChars((RensarenRace)ch.race, (RensarenGender)effectiveGender);
                if (sameRace != null && sameRace.Count > 0)
                {
                    charId = sameRace[0].id;
                }
            }

            // A try id above 0 overrides the saved avatar slot; 0 or a negative keeps what the
            // character wears.
            int previewDress = tryDressId > 0 ? tryDressId : ch.avatarDressId;
            int previewHat = tryHatId > 0 ? tryHatId : ch.avatarHatId;
            int previewAttach = tryAttachId > 0 ? tryAttachId : ch.avatarAttachId;
            int previewSpirit = trySpiritId > 0 ? trySpiritId : ch.avatarSpiritId;
            int previewFlag = tryFlagId > 0 ? tryFlagId : ch.avatarFlagId;

            // A throwaway character, so the saved one is never modified; weapon and shield are
            // always cleared and armorIndex falls back to 3 when the saved value is 0 or less.
            var mallPreview = new RensarenSavedCharacter
            {
                charRefId = charId,
                race = ch.race,
                gender = effectiveGender,
                heightIndex = ch.heightIndex,
                volumeIndex = ch.volumeIndex,
                armorIndex = ch.armorIndex > 0 ? ch.armorIndex : 3,
                headItemId = previewHat > 0 || previewDress > 0 || previewSpirit > 0 || effectiveGender != ch.gender ? 0 : ch.headItemId,
                shoulderItemId = effectiveGender != ch.gender ? 0 : ch.shoulderItemId,
                chestItemId = effectiveGender != ch.gender ? 0 : ch.chestItemId,
                legsItemId = effectiveGender != ch.gender ? 0 : ch.legsItemId,
                handsItemId = effectiveGender != ch.gender ? 0 : ch.handsItemId,
                feetItemId = effectiveGender != ch.gender ? 0 : ch.feetItemId,
                weaponId = 0,
                shieldId = 0,
                avatarHatId = previewHat,
                avatarDressId = previewDress,
                avatarAttachId = previewAttach,
                avatarSpiritId = previewSpirit,
                avatarFlagId = previewFlag
            };
            // The spirit wing pack applies only to a spirit being tried on, not one already
            // equipped.
            bool spiritWingPack = trySpiritId > 0;
            _asm.ApplyCharacterFromSaved(mallPreview, 0, 0, true, spiritWingPack, true);

            // With a spirit, the fast flap flag picks the nasrun run or idle state and its VFX;
            // otherwise the flag drives the wing locomotion.
            if (spiritWingPack)
            {
                _asm.PlayActionState(avatarWingFastFlap ? "nasrun_run" : "nasrun_idle", 0, true);
                _asm.SyncNasrunRunVfx(avatarWingFastFlap);
            }
            else
            {
                // The avatar_fly state plays only when fast flap is asked for and the assembler
                // reports animated wings.
                _asm.SyncAvatarWingLocomotion(avatarWingFastFlap);
                if (avatarWingFastFlap && _asm.HasAnimatedAvatarWings)
                {
                    _asm.PlayActionState("avatar_fly", 0, true);
                }
            }

            if (tryPetOrConsumable != null)
            {
                // These slot checks are exact and case-sensitive, unlike the pet check above.
                if (tryPetOrConsumable.slot == "alchemy" || tryPetOrConsumable.slot == "consumable")
                {
                    // The subtype checks run in order and the first match wins, so "astral_stone"
                    // takes the astral color and an unmatched subtype gets the default orange.
                    string dpSub = (tryPetOrConsumable.subType ?? "").ToLowerInvariant();
                    Color potionColor;
                    if (dpSub.Contains("immortal"))
                    {
                        potionColor = new Color(1f, 0.82f, 0.24f, 1f);
                    }
                    else if (dpSub.Contains("astral"))
                    {
                        potionColor = new Color(0.32f, 0.86f, 1f, 1f);
                    }
                    else if (dpSub.Contains("stone"))
                    {
                        potionColor = new Color(0.35f, 1f, 0.56f, 1f);
                    }
                    else if (dpSub.Contains("lucky"))
                    {
                        potionColor = new Color(1f, 0.92f, 0.45f, 1f);
                    }
                    else
                    {
                        potionColor = new Color(0.98f, 0.66f, 0.26f, 1f);
                    }
                    // The aura is added on top of the character built just above.
                    _asm.SpawnAlchemyPreviewAura(potionColor);
                }
            }

            // Dress, flag or any wing setup needs the wider, deeper mall pose so the extra
            // silhouette stays in frame.
            bool wideShowcase = (previewDress > 0 || previewFlag > 0 || spiritWingPack || _asm.HasAnimatedAvatarWings);
            FrameCharacterCamera(wideShowcase, mallFramed:true);
            RensarenEfpRuntime.SetLayerAndCamRecursive(_turntableRoot, PreviewLayer, _cam);
        }

        /// <summary>
        /// Swaps the character for a pet or mount model, or reuses it when the same item is already
        /// shown.
        /// </summary>
        void ShowPetOrMountPreview(RensarenGameItemDef petItem)
        {
            // The instance name carries the item id, so reselecting the same pet only re-applies
            // the current action without reinstantiating.
            if (_isShowingPet && _petPreviewGo != null && string.Equals(_petPreviewGo.name, "MallPet_" + petItem.id, System.StringComparison.Ordinal))
            {
                ApplyPetPreviewAnimation();
                return;
            }

            ClearPetPreview();
            _isShowingPet = true;
            if (_charGo != null)
            {
                _charGo.SetActive(false);
            }

            // A missing path or missing prefab falls back, in order, to two cos wolf models and
            // then a mob wolf model.
            string bsrPath = RensarenCompanionController.ResolveCosBsrPath(petItem, 1);
            var catalog = RensarenDatabase.Instance?.Catalog;
            GameObject mPrefab = string.IsNullOrEmpty(bsrPath) ? null : catalog?.GetModelPrefab(bsrPath);
            // If every lookup fails, no model is created, but the character stays hidden and pet
            // mode is still set.
            if (mPrefab == null)
            {
                mPrefab = catalog?.GetModelPrefab("res/cos/p_wolf_02.bsr")
                          ?? catalog?.GetModelPrefab("res/cos/p_wolf_01.bsr")
                          ?? catalog?.GetModelPrefab("res/mob/europe/wolf.bsr");
            }
            GameObject modelPrefab = mPrefab;

            if (modelPrefab != null)
            {
                _petPreviewGo = Object.Instantiate(modelPrefab, _turntableRoot.transform);
                _petPreviewGo.name = "MallPet_" + petItem.id;
                _petPreviewGo.transform.localPosition = Vector3.zero;

                // Codes containing OSTRICH, in any case, are turned 180 degrees so they face the
                // camera like the other models.
                bool isOstrich = (petItem.code ?? "").IndexOf("OSTRICH", System.StringComparison.OrdinalIgnoreCase) >= 0;
                _petPreviewGo.transform.localRotation = isOstrich ? Quaternion.Euler(0, 180f, 0) : Quaternion.identity;
                _petPreviewGo.transform.localScale = Vector3.one;

                // Clips come from the model's metadata component; an Animation component is added
                // when the prefab has none.
                _petPreviewMeta = _petPreviewGo.GetComponent<RensarenModelMetadata>();
                _petPreviewAnim = _petPreviewGo.GetComponent<Animation>();
                // Auto-play is off and culling is set to always animate, so the chosen clip plays
                // even though the stage is off-screen.
                if (_petPreviewAnim == null)
                {
                    _petPreviewAnim = _petPreviewGo.AddComponent<Animation>();
                }
                _petPreviewAnim.playAutomatically = false;
                _petPreviewAnim.animatePhysics = false;
                _petPreviewAnim.cullingType = AnimationCullingType.AlwaysAnimate;

                // Registers each metadata clip under its own name once, so later Play calls by
                // name can find it.
                if (_petPreviewMeta != null && _petPreviewMeta.clips != null)
                {
                    for (int i = 0; i < _petPreviewMeta.clips.Count; i++)
                    {
                        var clip = _petPreviewMeta.clips[i];
                        if (clip != null && _petPreviewAnim.GetClip(clip.name) == null)
                        {
                            _petPreviewAnim.AddClip(clip, clip.name);
                        }
                    }
                }
                // Sample poses the model on its first frame at once, before the next animation
                // update runs.
                ApplyPetPreviewAnimation();
                _petPreviewAnim.Sample();
            }

            // Both current and target yaw are set so Update does not ease from the old angle; the
            // turntable is also turned at once.
            _yawDeg = 32f;
            _targetYawDeg = 32f;
            if (_turntableRoot != null)
            {
                _turntableRoot.transform.localRotation = Quaternion.Euler(0, _yawDeg, 0);
            }
            // Pets are framed from their renderer bounds; with no model created, the camera keeps
            // its last pose.
            FrameBoundsCamera(_petPreviewGo);
            RensarenEfpRuntime.SetLayerAndCamRecursive(_turntableRoot, PreviewLayer, _cam);
        }

        /// <summary>
        /// Picks a clip for _petPreviewAction through a chain of fallbacks and loops it.
        /// </summary>
        void ApplyPetPreviewAnimation()
        {
            // Without an animation component or any metadata clips there is nothing to play, so it
            // leaves the model as it is.
            if (_petPreviewAnim == null || _petPreviewMeta == null || _petPreviewMeta.clips == null || _petPreviewMeta.clips.Count == 0)
            {
                return;
            }
            string action = _petPreviewAction ?? "stand";
            // Unmatched attack tries pick, emoticon and attract; unmatched run tries walk;
            // anything still unmatched tries stand, wait and finally the first clip.
            AnimationClip clip = _petPreviewMeta.FindClip(action);
            // Example: attack with no attack clip but an emoticon clip plays emoticon.
            if (clip == null && action == "attack")
            {
                clip = _petPreviewMeta.FindClip("pick") ?? _petPreviewMeta.FindClip("emoticon") ?? _petPreviewMeta.FindClip("attract");
            }
            if (clip == null && action == "run")
            {
                clip = _petPreviewMeta.FindClip("walk");
            }
            if (clip == null)
            {
                clip = _petPreviewMeta.FindClip("stand")
                       ?? _petPreviewMeta.FindClip("wait")
                       ?? _petPreviewMeta.clips[0];
            }
            // Only reached when the first metadata clip itself is null.
            if (clip == null)
            {
                return;
            }

            // Both the clip and its state are set to loop so the preview keeps moving instead of
            // freezing on the last frame.
            clip.wrapMode = WrapMode.Loop;
            if (_petPreviewAnim.GetClip(clip.name) == null)
            {
                _petPreviewAnim.AddClip(clip, clip.name);
            }

            // Speed is reset to 1 in case the state was left at another speed.
            var state = _petPreviewAnim[clip.name];
            if (state != null)
            {
                state.wrapMode = WrapMode.Loop;
                state.speed = 1f;
            }
            _petPreviewAnim.Play(clip.name);
        }

        /// <summary>
        /// Safe to call when no pet is shown; it also drops the animation and metadata references.
        /// </summary>
        void ClearPetPreview()
        {
            if (_petPreviewGo != null)
            {
                // Destroy takes effect at the end of the frame, so the reference is cleared now to
                // stop anything from reusing the dying object.
                Destroy(_petPreviewGo);
                _petPreviewGo = null;
            }
            _petPreviewAnim = null;
            _petPreviewMeta = null;
        }

        /// <summary>
        /// Merges the world bounds of all enabled renderers under the object, inactive children
        /// included.
        /// </summary>
        static Bounds ComputeRendererBounds(GameObject go)
        {
            var renderers = go != null ? go.GetComponentsInChildren<Renderer>(true) : null;
            var bounds = new Bounds();
            bool hasBounds = false;
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    // Disabled renderers and near-zero bounds (squared size under 0.001) are left
                    // out so empty helpers do not pull the box toward the origin.
                    if (renderer == null || !renderer.enabled)
                    {
                        continue;
                    }
                    var rb = renderer.bounds;
                    // The first usable box seeds the result, because a default Bounds would force
                    // the origin into the union.
                    if (rb.size.sqrMagnitude < 0.001f)
                    {
                        continue;
                    }
                    if (!hasBounds)
                    {
                        bounds = rb;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rb);
                    }
                }
            }
            // With nothing usable, a 10×16×10 box centered 8 units above the object (or at the
            // world origin for null) stands in.
            if (!hasBounds)
            {
                return new Bounds(go != null ? go.transform.position + Vector3.up * 8f : Vector3.zero, new Vector3(10f, 16f, 10f));
            }
            return bounds;
        }

        /// <summary>
        /// Places the camera at fixed stage-local poses; the turntable spins under a camera that
        /// stays put.
        /// </summary>
        void FrameCharacterCamera(bool wideShowcase, bool mallFramed)
        {
            if (_cam == null)
            {
                return;
            }
            // Re-applied here since the texture size may have changed since the last framing.
            _cam.aspect = _rtWidth / (float)Mathf.Max(1, _rtHeight);
            // Mall framing: the wide pose puts the camera at (0, 11.6, -49.5) aimed at (0, 10.8,
            // 0), the narrow one at (0, 10.6, -39.5) aimed at (0, 9.8, 0).
            if (mallFramed)
            {
                float mallZ = wideShowcase ? -49.5f : -39.5f;
                float mallLookY = wideShowcase ? 11.6f : 10.6f;
                float mallCamY = wideShowcase ? 10.8f : 9.8f;
                _cam.fieldOfView = 33f;
                _cam.transform.localPosition = new Vector3(0f, mallLookY, mallZ);
                _cam.transform.localRotation = Quaternion.LookRotation((new Vector3(0f, mallCamY, 0f) - _cam.transform.localPosition).normalized, Vector3.up);
            }
            else
            {
                // Non-mall framing keeps the height and aim point of EnsureStage's initial pose
                // and only pulls back to -44 for the wide case.
                float z = wideShowcase ? -44f : -36.5f;
                _cam.fieldOfView = 35f;
                _cam.transform.localPosition = new Vector3(0f, 11.6f, z);
                _cam.transform.localRotation = Quaternion.LookRotation((new Vector3(0f, 10.6f, 0f) - _cam.transform.localPosition).normalized, Vector3.up);
            }
        }

        /// <summary>
        /// Fits the camera to the object's bounds so pets and mounts of any size fill the frame.
        /// </summary>
        void FrameBoundsCamera(GameObject targetGo)
        {
            if (_cam == null || targetGo == null || _stageRoot == null)
            {
                return;
            }
            _cam.aspect = _rtWidth / (float)Mathf.Max(1, _rtHeight);
            Bounds worldBounds = ComputeRendererBounds(targetGo);
            // The bounds are in world space; converting the center into stage space matches the
            // camera's local position.
            Vector3 localCenter = _stageRoot.transform.InverseTransformPoint(worldBounds.center);
            // A floor of 2.6 units of half-height stops small models from being framed too close.
            float targetHeight = Mathf.Max(worldBounds.extents.y, 2.6f);
            // Horizontal size is the larger of the X and Z extents scaled by 0.72, since the model
            // turns on the turntable.
            float targetWidth = Mathf.Max(worldBounds.extents.x, worldBounds.extents.z) * 0.72f;
            float verticalFov = 32f * Mathf.Deg2Rad;
            // With aspect 0.667 and vertical 32°, the horizontal FOV is 2·atan(tan 16° × 0.667) ≈
            // 21.6°.
            float horizontalFov = 2f * Mathf.Atan(Mathf.Tan(verticalFov * 0.5f) * _cam.aspect);
            // Each distance fits its extent plus 28% margin, for example half-height 8 gives 10.24
            // / tan 16° ≈ 35.7.
            float distFromHeight = (targetHeight * 1.28f) / Mathf.Tan(verticalFov * 0.5f);
            float distFromWidth = (targetWidth * 1.28f) / Mathf.Tan(horizontalFov * 0.5f);
            // The larger distance wins, then is clamped to 14–110; the 2.6 floor alone gives about
            // 11.6, which becomes 14.
            float dist = Mathf.Clamp(Mathf.Max(distFromHeight, distFromWidth), 14f, 110f);
            _cam.fieldOfView = 32f;
            // The camera sits 24% of the half-height above the center, so it looks slightly down
            // at the model.
            _cam.transform.localPosition = new Vector3(localCenter.x, localCenter.y + targetHeight * 0.24f, localCenter.z - dist);
            _cam.transform.localRotation = Quaternion.LookRotation((localCenter - _cam.transform.localPosition).normalized, Vector3.up);
        }

        /// <summary>
        /// Combines every field that affects the look into a 17/31 rolling hash; the sync methods
        /// compare it to skip rebuilds.
        /// </summary>
        static int ComputeGearSignature(RensarenSavedCharacter ch)
        {
            // unchecked lets the multiply-add wrap on overflow instead of throwing in checked
            // builds.
            unchecked
            {
                int s = 17;
                s = s * 31 + ch.charRefId;
                s = s * 31 + ch.race;
                s = s * 31 + ch.gender;
                s = s * 31 + ch.heightIndex;
                s = s * 31 + ch.volumeIndex;
                s = s * 31 + ch.armorIndex;
                s = s * 31 + ch.weaponId;
                s = s * 31 + ch.shieldId;
                s = s * 31 + ch.headItemId;
                s = s * 31 + ch.shoulderItemId;
                s = s * 31 + ch.chestItemId;
                s = s * 31 + ch.legsItemId;
                s = s * 31 + ch.handsItemId;
                s = s * 31 + ch.feetItemId;
                s = s * 31 + ch.avatarHatId;
                s = s * 31 + ch.avatarDressId;
                s = s * 31 + ch.avatarAttachId;
                s = s * 31 + ch.avatarSpiritId;
                s = s * 31 + ch.avatarFlagId;
                s = s * 31 + ch.jobSuitId;
                // Only weapon and shield option levels are added, in list order, so a change in
                // either forces a rebuild.
                if (ch.equippedMeta != null)
                {
                    for (int i = 0; i < ch.equippedMeta.Count; i++)
                    {
                        var m = ch.equippedMeta[i];
                        if (m != null && (m.slotKey == "weapon" || m.slotKey == "shield"))
                        {
                            s = s * 31 + m.optLevel;
                        }
                    }
                }
                return s;
            }
        }

        /// <summary>
        /// Builds the whole stage once; later calls return at once while the root exists.
        /// </summary>
        void EnsureStage()
        {
            if (_stageRoot != null)
            {
                return;
            }
            // The slot is taken only the first time, so a rebuilt stage keeps its offset and
            // names.
            if (_stageSlot < 0)
            {
                _stageSlot = _nextStageSlot++;
            }

            // The texture is created before the camera so the camera can target it at setup.
            _rt = CreatePreviewRT();

            _stageRoot = new GameObject(string.Format("RensarenEquipPreviewStudio_{0}", _stageSlot));
            // The root survives scene loads and is removed only by OnDestroy.
            DontDestroyOnLoad(_stageRoot);
            // Slots are spaced 420 units apart on X, so slot 0 sits at (-5200, -250, -5200) and
            // slot 1 at x = -5620, far from normal scene content.
            _stageRoot.transform.position = new Vector3(-5200f - _stageSlot * 420f, -250f, -5200f);

            var camGo = new GameObject("EquipPreviewCam");
            camGo.transform.SetParent(_stageRoot.transform, false);
            camGo.transform.localPosition = new Vector3(0f, 11.6f, -36.5f);
            camGo.transform.localRotation = Quaternion.LookRotation((new Vector3(0f, 10.6f, 0f) - camGo.transform.localPosition).normalized, Vector3.up);
            _cam = camGo.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Transparent RT clear so the window chrome shows wherever the character is not rendered.
            _cam.backgroundColor = new Color(0.050f, 0.055f, 0.065f, 0f);
            // The camera renders only PreviewLayer, so main-scene objects are not drawn into the
            // texture.
            _cam.cullingMask = 1 << PreviewLayer;
            _cam.fieldOfView = 35f;
            _cam.aspect = _rtWidth / (float)Mathf.Max(1, _rtHeight);
            _cam.nearClipPlane = 0.5f;
            _cam.farClipPlane = 180f;
            // Targeting the texture keeps this camera off the screen.
            _cam.targetTexture = _rt;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            // The low depth value orders this camera before cameras with higher depth.
            _cam.depth = -22f;
            // URP extras are turned off so the preview skips post-processing, shadows and the
            // extra color and depth copies.
            var camData = camGo.AddComponent<UniversalAdditionalCameraData>();
            camData.renderPostProcessing = false;
            camData.renderShadows = false;
            camData.requiresColorTexture = false;
            camData.requiresDepthTexture = false;

            var lightGo = new GameObject("EquipKeyLight");
            lightGo.transform.SetParent(_stageRoot.transform, false);
            lightGo.transform.localRotation = Quaternion.Euler(26f, 22f, 0f);
            var dl = lightGo.AddComponent<Light>();
            dl.type = LightType.Directional;
            dl.color = new Color(1f, 0.96f, 0.90f);
            dl.intensity = 1.42f;
            // Limiting the light to PreviewLayer keeps it from lighting the main scene.
            dl.cullingMask = 1 << PreviewLayer;
            // Preview character does not use real-time shadows.
            dl.shadows = LightShadows.None;

            var fill = new GameObject("EquipRimLight");
            fill.transform.SetParent(_stageRoot.transform, false);
            fill.transform.localRotation = Quaternion.Euler(14f, 195f, 0f);
            var fl = fill.AddComponent<Light>();
            fl.type = LightType.Directional;
            fl.color = new Color(0.72f, 0.84f, 1f);
            fl.intensity = 0.72f;
            fl.cullingMask = 1 << PreviewLayer;
            fl.shadows = LightShadows.None;

            // Every model is parented under the turntable so one rotation turns the character or
            // pet while the camera and lights stay fixed.
            _turntableRoot = new GameObject("PreviewTurntable");
            _turntableRoot.transform.SetParent(_stageRoot.transform, false);
            _turntableRoot.transform.localPosition = Vector3.zero;
            _turntableRoot.transform.localRotation = Quaternion.identity;

            // The character object persists across rebuilds; pet mode hides it rather than
            // destroying it.
            _charGo = new GameObject("EquipPreviewChar");
            _charGo.transform.SetParent(_turntableRoot.transform, false);
            _charGo.transform.localPosition = Vector3.zero;
            _charGo.transform.localRotation = Quaternion.identity;

            // The assembler is created only here; methods that use it expect EnsureStage to have
            // run first.
            _asm = _charGo.AddComponent<RensarenCharacterAssembler>();

            // Matches the stored visibility, since SetVisible may have been called before the
            // stage existed.
            _stageRoot.SetActive(_visible);
            _cam.enabled = _visible;
        }

        /// <summary>
        /// Runs only while visible: applies hold rotation, then eases the current yaw toward the
        /// target.
        /// </summary>
        void Update()
        {
            if (!_visible)
            {
                return;
            }
            // Closing the bound window hides the preview and clears hold flags through SetVisible.
            if (_boundWindow != null && !_boundWindow.activeInHierarchy)
            {
                SetVisible(false);
                return;
            }

            // Unscaled time keeps the turntable moving when game time is paused; the 0.05 s cap
            // stops a long frame from causing a large jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Holding left raises the target yaw and holding right lowers it, at 135 degrees per
            // second.
            if (_holdLeft)
            {
                _targetYawDeg += RotationSpeedDegPerSec * dt;
            }
            if (_holdRight)
            {
                _targetYawDeg -= RotationSpeedDegPerSec * dt;
            }
            // A frame-rate-independent ease: at 60 fps the factor is 1 − e^(−0.233) ≈ 0.21, and at
            // the 0.05 s cap it is about 0.50.
            _yawDeg = Mathf.Lerp(_yawDeg, _targetYawDeg, 1f - Mathf.Exp(-14f * dt));
            if (_turntableRoot != null)
            {
                _turntableRoot.transform.localRotation = Quaternion.Euler(0f, _yawDeg, 0f);
            }
        }

        /// <summary>
        /// Removes the pet, the stage root and the texture this component created.
        /// </summary>
        void OnDestroy()
        {
            ClearPetPreview();
            if (_stageRoot != null)
            {
                // Destroying the root also removes the camera, lights, turntable and character
                // under it.
                Destroy(_stageRoot);
            }
            // The texture is released as well as destroyed, since it is created and owned here and
            // is not a child of the root.
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
        }
    }

    /// <summary>Mouse drag anywhere on the preview panel rotates the 3D model (RawImage has no raycast).</summary>
    public class RensarenPreviewDragRotator : MonoBehaviour, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IPointerDownHandler
    {
        /// <summary>
        /// Drags are ignored while no stage is assigned.
        /// </summary>
        public RensarenEquipmentPreviewStage stage;
        /// <summary>
        /// Degrees of yaw per pixel of horizontal drag.
        /// </summary>
        public float sensitivity = 0.75f;

        /// <summary>
        /// The body is empty; this component reacts only to drag events.
        /// </summary>
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (stage != null)
            {
                // The sign is flipped so that dragging right by 10 pixels at 0.75 changes yaw by
                // -7.5 degrees, applied at once through DragYaw.
                stage.DragYaw(-eventData.delta.x * sensitivity);
            }
        }
    }
}
