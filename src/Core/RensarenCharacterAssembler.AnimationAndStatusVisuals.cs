/*
 * Drives legacy Animation playback for the assembled character and resolves action clips from the
 * metadata's action groups, with weapon-type and group fallbacks. It caches hand and finger bones
 * with their bind-pose offsets, and from them the hand-size flag that MapWeaponToActionGroup
 * reads, so CacheFingerBones must run for the current skeleton first. Status tint and hit flash
 * reach renderers through a shared MaterialPropertyBlock, and a dirty flag keeps those writes to
 * frames where something changed. A staged delete-pending flow moves between sit, breath and idle
 * clips while dimming runtime materials. LateUpdate runs the per-frame steps in a fixed order
 * after animation has been evaluated.
 */
using System;
using UnityEngine;
using RENSAREN.Data;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Registers the clip by name on first use and sets the wrap mode on both the clip and its
        /// state. It clamps speed to 0.4–2.2, so 3 becomes 2.2 and 0.1 becomes 0.4. It does nothing
        /// when the clip is null or EnsureLegacyAnimationComponent fails.
        /// </summary>
        private void PlayClipInternal(AnimationClip clip, bool loop, float crossFade, float speed = 1f)
        {
            if (clip == null || !EnsureLegacyAnimationComponent()) return;

            WrapMode wrapMode = loop ? WrapMode.Loop : WrapMode.Once;
            // This writes to the clip object itself, so every other holder of the same clip sees
            // the new wrap mode.
            clip.wrapMode = wrapMode;

            // Adding only when absent keeps one state per name, so the indexer lookup by clip.name
            // below finds it.
            if (_legacyAnim.GetClip(clip.name) == null) _legacyAnim.AddClip(clip, clip.name);
            AnimationState state = _legacyAnim[clip.name];
            state.wrapMode = wrapMode;
            state.speed = Mathf.Clamp(speed, 0.4f, 2.2f);

            // Computed before the next line reassigns the default clip; after that assignment the
            // first half of the test would be true for any clip.
            bool alreadyThis = _legacyAnim.clip == clip && _legacyAnim.IsPlaying(clip.name);
            _legacyAnim.clip = clip;

            // One-shots rewind state.time to 0 on every path so they play from the start. Loops
            // keep their current time, so asking again for a loop that is already playing carries
            // on without a jump.
            if (!loop)
            {
                if (alreadyThis)
                {
                    // Restart a one-shot that's already playing so it re-fires cleanly
                    _legacyAnim.Stop(clip.name);
                    state.time = 0f;
                    _legacyAnim.Play(clip.name, PlayMode.StopAll);
                }
                else if (crossFade > 0.01f && _legacyAnim.isPlaying)
                {
                    // The cross-fade is used only when some state is already playing and the fade
                    // is longer than 0.01 s; otherwise Play switches at once.
                    state.time = 0f;
                    _legacyAnim.CrossFade(clip.name, crossFade, PlayMode.StopAll);
                }
                else
                {
                    state.time = 0f;
                    _legacyAnim.Play(clip.name, PlayMode.StopAll);
                }
            }
            else
            {
                // Same fade rule as for one-shots, but without rewinding.
                if (crossFade > 0.01f && _legacyAnim.isPlaying)
                    _legacyAnim.CrossFade(clip.name, crossFade, PlayMode.StopAll);
                else
                    _legacyAnim.Play(clip.name, PlayMode.StopAll);
            }
        }

        /// <summary>
        /// Targets the state of the recorded locomotion clip, or the current default clip when no
        /// locomotion name is stored. The scale is clamped to 0.45–1.5, a narrower range than
        /// PlayClipInternal uses, so 2.0 becomes 1.5.
        /// </summary>
        public void SetLocomotionSpeedScale(float scale)
        {
            if (_legacyAnim == null || _legacyAnim.clip == null) return;
            string clipName = !string.IsNullOrEmpty(_curLocomotionClipName)
                ? _curLocomotionClipName
                : _legacyAnim.clip.name;
            AnimationState state = _legacyAnim[clipName];
            if (state != null) state.speed = Mathf.Clamp(scale, 0.45f, 1.5f);
        }

        /// <summary>
        /// The outputs are set to empty and zero first, so callers get defined values when it
        /// returns false. It returns false when no locomotion clip is recorded, or when its state
        /// is missing, disabled or has no clip. For a looping state, Unity's normalizedTime keeps
        /// growing past 1 with each cycle.
        /// </summary>
        public bool TryGetLocomotionCycle(out string clipName, out float normalizedTime, out float clipLengthSec)
        {
            clipName = "";
            normalizedTime = 0f;
            clipLengthSec = 0f;
            if (_legacyAnim == null || string.IsNullOrEmpty(_curLocomotionClipName)) return false;
            AnimationState st = _legacyAnim[_curLocomotionClipName];
            if (st == null || !st.enabled || st.clip == null) return false;
            clipName = _curLocomotionClipName;
            normalizedTime = st.normalizedTime;
            clipLengthSec = st.clip.length;
            return true;
        }

        /// <summary>
        /// Matches the group name case-insensitively and walks the entries in metadata order. The
        /// first entry with the matching actionId whose clip name resolves through _meta.FindClip
        /// wins. Entries whose clip can't be found are skipped, so a later entry with the same id
        /// can still match. Any later group with the same name is also searched.
        /// </summary>
        private bool FindExactActionEntry(string group, int actionId, out AnimationClip clip, out float walkSpeed)
        {
            clip = null;
            walkSpeed = 0f;
            if (_meta == null || _meta.actionGroups == null || string.IsNullOrEmpty(group)) return false;
            foreach (RensarenActionGroupEntry actionGroup in _meta.actionGroups)
            {
                if (string.Equals(actionGroup.groupName, group, StringComparison.OrdinalIgnoreCase) && actionGroup.actions != null)
                {
                    foreach (RensarenActionClipEntry actionClip in actionGroup.actions)
                    {
                        if (actionClip.actionId != actionId || string.IsNullOrEmpty(actionClip.clipName)) continue;
                        AnimationClip found = _meta.FindClip(actionClip.clipName);
                        if (found != null)
                        {
                            clip = found;
                            walkSpeed = actionClip.walkSpeed;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private AnimationClip FindExactActionClip(string group, int actionId)
        {
            // Discards the walk speed of the matched entry.
            return FindExactActionEntry(group, actionId, out var c, out _) ? c : null;
        }

        /// <summary>
        /// A group that exists but has a null or empty action list counts as absent, so
        /// ResolveEffectiveActionGroup falls back past it.
        /// </summary>
        private bool HasActionGroup(string group)
        {
            if (_meta == null || _meta.actionGroups == null || string.IsNullOrEmpty(group)) return false;
            foreach (RensarenActionGroupEntry g in _meta.actionGroups)
            {
                if (string.Equals(g.groupName, group, StringComparison.OrdinalIgnoreCase)
                    && g.actions != null && g.actions.Count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null, empty or "default" returns "default" without a lookup, and a group that has
        /// actions is returned unchanged. Otherwise exactly one alternate is tried before
        /// "default". Example: "dagger" with no dagger group tries "sword"; if that is also empty,
        /// the result is "default". There is no chaining: "dual_axe" goes to "sword" but never on
        /// to "onehand_sword". A request such as "bow" has no alternate and falls to "default".
        /// </summary>
        private string ResolveEffectiveActionGroup(string reqGroup)
        {
            if (string.IsNullOrEmpty(reqGroup) || string.Equals(reqGroup, "default", StringComparison.OrdinalIgnoreCase))
                return "default";
            if (HasActionGroup(reqGroup))
                return reqGroup;
            string alt;
            // Lower-cased because the switch compares exactly, while HasActionGroup ignores case.
            switch (reqGroup.ToLowerInvariant())
            {
                case "sword": alt = "onehand_sword"; break;
                case "spear": alt = "twohand_sword"; break;
                case "onehand_sword": alt = "sword"; break;
                case "twohand_sword": alt = "spear"; break;
                case "dual_axe": alt = "sword"; break;
                case "dagger": alt = "sword"; break;
                case "onehand_staff": alt = "sword"; break;
                case "twohand_staff": alt = "spear"; break;
                case "harf": alt = "spear"; break;
                default: alt = "default"; break;
            }
            return HasActionGroup(alt) ? alt : "default";
        }

        /// <summary>
        /// Maps the weapon's TypeId4 to a requested group name, which ResolveEffectiveActionGroup
        /// may later redirect. A null weapon or an unlisted id gives "default". For id 16 the
        /// result depends on _isFemaleHand, so it reflects the skeleton that CacheFingerBones last
        /// processed.
        /// </summary>
        private string MapWeaponToActionGroup(RensarenItemDef weap)
        {
            if (weap == null) return "default";
            return weap.TypeId4 switch
            {
                2 or 3 => "sword",
                4 or 5 => "spear",
                6 or 12 => "bow",
                7 => "onehand_sword",
                8 => "twohand_sword",
                9 => "dual_axe",
                10 or 15 => "onehand_staff",
                11 => "twohand_staff",
                13 => "dagger",
                14 => "harf",
                16 => _isFemaleHand ? "twohand_sword" : "sword",
                _ => "default"
            };
        }

        /// <summary>
        /// Public path that clears the action key, locomotion, freeze, forced-eye and status/flash
        /// fields before looping the clip at speed 1.
        /// </summary>
        public void PlayClip(AnimationClip clip)
        {
            if (clip == null || !EnsureLegacyAnimationComponent()) return;
            _curActionKey = ""; // reset so next PlayActionState isn't blocked by dedup
            // viewer / legacy api: cancel groundmove so one-shots (e.g. ldnd_stand_r) are immediate
            _curLocomotionClipName = "";
            _curLocomotionWalkSpeed = 0f;
            _animFrozen = false;
            _eyesForcedClosed = false;
            _activeStatusVisual = "";
            _hitFlashTimer = 0f;
            _statusMpbDirty = false;

            clip.wrapMode = WrapMode.Loop;
            if (_legacyAnim.GetClip(clip.name) == null) _legacyAnim.AddClip(clip, clip.name);
            _legacyAnim[clip.name].wrapMode = WrapMode.Loop;
            _legacyAnim[clip.name].speed = 1f;
            _legacyAnim.clip = clip;
            // Play without a PlayMode uses Unity's default, which stops the other states on the
            // same layer.
            _legacyAnim.Play(clip.name);
            // Apply first frame of clip immediately so bone positions are valid this frame,
            // preventing stale T-pose when Sample() is called before Animation has ticked.
            _legacyAnim.Sample();
            // Runs after Sample so attached weapons and pins follow the pose just sampled.
            ApplyHandGripsAndPinSockets();
        }

        /// <summary>
        /// Returns null when there is no metadata or neither bone is found. The world position
        /// reflects whatever pose was last evaluated or sampled.
        /// </summary>
        public Vector3? GetHeadWorldPosition()
        {
            if (_meta == null) return null;
            // Prefer Head (top of scalp area), fall back to Neck if unavailable.
            Transform head = _meta.FindBone("Bip01 Head") ?? _meta.FindBone("Bip01 Neck1");
            if (head == null) return null;
            return head.position;
        }

        /// <summary>
        /// With bindposes holding each bone's inverse bind matrix, as Unity meshes do, parent
        /// bindpose times the inverse of the child's gives the child's bind transform in parent
        /// space. The rotation is rebuilt from its Z (forward) and Y (up) columns, which are
        /// normalized, so scale does not matter. The fallback is returned when the bone has no
        /// parent, either bone is missing from skeletonBones, an index runs past bindposes, or an
        /// axis is near zero length.
        /// </summary>
        private Quaternion GetBindLocalRotation(Transform bone, Quaternion fallback)
        {
            if (_meta != null && _meta.skeletonBones != null && _meta.bindposes != null
                && bone != null && bone.parent != null)
            {
                int idx = Array.IndexOf(_meta.skeletonBones, bone);
                int pidx = Array.IndexOf(_meta.skeletonBones, bone.parent);
                if (idx >= 0 && pidx >= 0 && idx < _meta.bindposes.Length && pidx < _meta.bindposes.Length)
                {
                    Matrix4x4 bindLocal = _meta.bindposes[pidx] * _meta.bindposes[idx].inverse;
                    Vector3 forward = bindLocal.GetColumn(2);
                    Vector3 up = bindLocal.GetColumn(1);
                    if (forward.sqrMagnitude > 0.0001f && up.sqrMagnitude > 0.0001f)
                        return Quaternion.LookRotation(forward.normalized, up.normalized);
                }
            }

            return fallback;
        }

        /// <summary>
        /// Uses the same parent-relative bind matrix and takes the translation from column 3.
        /// Without bind data it returns the bone's current localPosition with found set to true, so
        /// found means a position was produced, not that a bindpose was used. Only a null bone
        /// gives false and zero.
        /// </summary>
        private Vector3 GetBindLocalPosition(Transform bone, out bool found)
        {
            if (_meta != null && _meta.skeletonBones != null && _meta.bindposes != null
                && bone != null && bone.parent != null)
            {
                int idx = Array.IndexOf(_meta.skeletonBones, bone);
                int pidx = Array.IndexOf(_meta.skeletonBones, bone.parent);
                if (idx >= 0 && pidx >= 0 && idx < _meta.bindposes.Length && pidx < _meta.bindposes.Length)
                {
                    Matrix4x4 bindLocal = _meta.bindposes[pidx] * _meta.bindposes[idx].inverse;
                    found = true;
                    return bindLocal.GetColumn(3);
                }
            }

            found = bone != null;
            return bone != null ? bone.localPosition : Vector3.zero;
        }

        /// <summary>
        /// Clears every cached bone field first, so a skeleton lacking some bones leaves nulls
        /// instead of references from a previous model.
        /// </summary>
        private void CacheFingerBones()
        {
            _rightHand = default;
            _leftHand = default;
            _rHandMid = null;
            _lHandMid2 = null;
            _hasRHandMidBind = false;
            _hasLHandMid2Bind = false;
            _isFemaleHand = false;
            _lUpperArm = null;
            _lForearm = null;
            _lHand = null;
            _lHandBindLocalRot = Quaternion.identity;
            if (_meta == null) return;

            // Character-model body-scale hint: HandMid bind X is thinner on female checkpoint.
            _rHandMid = _meta.FindBone("Bip01 R HandMid");
            _rHandMidBindLocalPos = GetBindLocalPosition(_rHandMid, out _hasRHandMidBind);
            _lHandMid2 = _meta.FindBone("Bip01 L HandMid2");
            _lHandMid2BindLocalPos = GetBindLocalPosition(_lHandMid2, out _hasLHandMid2Bind);
            // True if either hand's mid bone has a local X below 0.88. Example: R HandMid at x
            // 0.85 gives true even if L HandMid2 is 0.95. It is false when neither bone exists.
            _isFemaleHand = (_hasRHandMidBind && _rHandMidBindLocalPos.x < 0.88f)
                         || (_hasLHandMid2Bind && _lHandMid2BindLocalPos.x < 0.88f);
            _lUpperArm = _meta.FindBone("Bip01 L UpperArm");
            _lForearm = _meta.FindBone("Bip01 L Forearm");
            _lHand = _meta.FindBone("Bip01 L Hand");
            // Falls back to the bone's current local rotation when no bind data is available.
            _lHandBindLocalRot = _lHand != null ? GetBindLocalRotation(_lHand, _lHand.localRotation) : Quaternion.identity;

            // Each finger bone is looked up separately and may be null. Only Finger0 gets a bind
            // rotation.
            Transform r0 = _meta.FindBone("Bip01 R Finger0");
            _rightHand = new HandBones
            {
                f0 = r0,
                f0BindLocalRot = r0 != null ? GetBindLocalRotation(r0, r0.localRotation) : Quaternion.identity,
                f01 = _meta.FindBone("Bip01 R Finger01"),
                f1 = _meta.FindBone("Bip01 R Finger1"),
                f11 = _meta.FindBone("Bip01 R Finger11"),
                f2 = _meta.FindBone("Bip01 R Finger2"),
                f21 = _meta.FindBone("Bip01 R Finger21"),
            };

            Transform l0 = _meta.FindBone("Bip01 L Finger0");
            _leftHand = new HandBones
            {
                f0 = l0,
                f0BindLocalRot = l0 != null ? GetBindLocalRotation(l0, l0.localRotation) : Quaternion.identity,
                f01 = _meta.FindBone("Bip01 L Finger01"),
                f1 = _meta.FindBone("Bip01 L Finger1"),
                f11 = _meta.FindBone("Bip01 L Finger11"),
                f2 = _meta.FindBone("Bip01 L Finger2"),
                f21 = _meta.FindBone("Bip01 L Finger21"),
            };
        }

        /// <summary>
        /// Called again with true, it re-zeroes any state whose speed was raised since freezing,
        /// for example by PlayClipInternal, which sets at least 0.4. Called again with false, it
        /// leaves speeds untouched. A real change sets every state to 0 or to 1, which discards
        /// per-state speeds from PlayClipInternal or SetLocomotionSpeedScale. With no Animation
        /// component, only the flag is stored.
        /// </summary>
        public void SetAnimFrozen(bool frozen)
        {
            if (_animFrozen == frozen && _legacyAnim != null)
            {
                if (frozen)
                {
                    foreach (AnimationState st in _legacyAnim)
                        if (st != null && st.speed != 0f)
                            st.speed = 0f;
                }
                return;
            }

            _animFrozen = frozen;
            if (_legacyAnim == null) return;
            foreach (AnimationState st in _legacyAnim)
            {
                if (st != null)
                    st.speed = frozen ? 0f : 1f;
            }
        }

        public void SetEyesForcedClosed(bool closed)
        {
            _eyesForcedClosed = closed;
        }

        /// <summary>
        /// Starts a 0.16 s flash with strength clamped to 0–1. UpdateStatusVisualOverlay decays it
        /// and pushes it to renderers.
        /// </summary>
        public void TriggerHitFlash(float strength = 0.85f)
        {
            _hitFlashTimer = 0.16f;
            _hitFlashStrength = Mathf.Clamp01(strength);
            _statusMpbDirty = true;
        }

        /// <summary>
        /// Normalizes the key, so " Freeze " becomes "freeze" and null becomes empty, which maps to
        /// no tint. An unchanged key returns early, so renderers are not rewritten on every call.
        /// </summary>
        public void SetStatusVisualState(string primaryStatusKey)
        {
            string next = (primaryStatusKey ?? "").Trim().ToLowerInvariant();
            if (string.Equals(_activeStatusVisual, next, StringComparison.Ordinal))
                return;
            _activeStatusVisual = next;
            _statusMpbDirty = true;
        }

        /// <summary>
        /// Several keys share one set of values. Unknown or empty keys give a clear tint with alpha
        /// 0, which lets the overlay remove property blocks. sp.w is left at 0 here because
        /// UpdateStatusVisualOverlay writes the flash amount into it.
        /// </summary>
        public static void GetStatusShaderParams(string statusKey, out Color tint, out Vector4 sp)
        {
            string key = (statusKey ?? "").Trim().ToLowerInvariant();
            switch (key)
            {
                case "freeze":
                    tint = new Color(0.45f, 0.86f, 1f, 0.66f);
                    sp = new Vector4(0.45f, 1.65f, 1.40f, 0f);
                    break;
                case "stone":
                    tint = new Color(0.62f, 0.60f, 0.56f, 0.74f);
                    sp = new Vector4(0.92f, 2.00f, 0f, 0f);
                    break;
                case "frostbite":
                    tint = new Color(0.42f, 0.80f, 1f, 0.40f);
                    sp = new Vector4(0.25f, 1.95f, 1.80f, 0f);
                    break;
                case "burn":
                case "combust":
                    tint = new Color(1f, 0.42f, 0.10f, 0.44f);
                    sp = new Vector4(0f, 1.85f, 7.5f, 0f);
                    break;
                case "poison":
                    tint = new Color(0.28f, 0.90f, 0.30f, 0.20f);
                    sp = new Vector4(0f, 2.35f, 3.2f, 0f);
                    break;
                case "bleed":
                    tint = new Color(0.96f, 0.16f, 0.20f, 0.22f);
                    sp = new Vector4(0f, 2.25f, 5.2f, 0f);
                    break;
                case "shock":
                    tint = new Color(0.35f, 0.86f, 1f, 0.32f);
                    sp = new Vector4(0f, 1.85f, 14f, 0f);
                    break;
                case "knockdown":
                case "stun":
                    tint = new Color(1f, 0.86f, 0.30f, 0.20f);
                    sp = new Vector4(0f, 2.35f, 4.5f, 0f);
                    break;
                case "sleep":
                    tint = new Color(0.55f, 0.62f, 1f, 0.22f);
                    sp = new Vector4(0.05f, 2.30f, 1.8f, 0f);
                    break;
                case "panic":
                case "charm":
                case "fear":
                    tint = new Color(0.76f, 0.34f, 0.98f, 0.24f);
                    sp = new Vector4(0f, 2.20f, 5.5f, 0f);
                    break;
                case "slow":
                case "root":
                case "dull":
                    tint = new Color(0.78f, 0.62f, 0.28f, 0.18f);
                    sp = new Vector4(0f, 2.30f, 2.0f, 0f);
                    break;
                case "zombie":
                case "disease":
                    tint = new Color(0.50f, 0.78f, 0.34f, 0.16f);
                    sp = new Vector4(0f, 2.45f, 2.5f, 0f);
                    break;
                case "weaken":
                case "myopia":
                case "blind":
                case "decay":
                case "impotent":
                case "division":
                case "darkness":
                    tint = new Color(0.62f, 0.32f, 0.86f, 0.34f);
                    sp = new Vector4(0.12f, 2.05f, 3.0f, 0f);
                    break;
                default:
                    tint = Color.clear;
                    sp = new Vector4(0f, 2.2f, 0f, 0f);
                    break;
            }
        }

        private void UpdateStatusVisualOverlay()
        {
            if (_charRoot == null)
                return;
            // While the flash runs, this marks the overlay dirty every frame so the fade is
            // written. That includes the frame the timer reaches 0, so the zero flash is also
            // written.
            if (_hitFlashTimer > 0f)
            {
                _hitFlashTimer = Mathf.Max(0f, _hitFlashTimer - Time.deltaTime);
                _statusMpbDirty = true;
            }
            if (!_statusMpbDirty)
                return;
            _statusMpbDirty = false;

            // The flash scales linearly with the time left. Example: strength 0.85 with 0.08 s
            // remaining gives (0.08/0.16)*0.85 = 0.425.
            float flash = _hitFlashTimer > 0f ? (_hitFlashTimer / 0.16f) * _hitFlashStrength : 0f;
            GetStatusShaderParams(_activeStatusVisual, out Color tint, out Vector4 sp);
            sp.w = flash;

            // With no tint and no flash, each block is removed outright, which also drops any
            // other property set on that renderer's block.
            bool clearAll = tint.a <= 0.001f && flash <= 0.001f;
            if (_statusMpb == null) _statusMpb = new MaterialPropertyBlock();
            // Renderers are gathered on every dirty frame, including inactive ones. Aura shell
            // renderers are excluded by name prefix, and only renderers with some material that
            // exposes the tint property are touched.
            Renderer[] renderers = _charRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                string n = r.gameObject.name;
                if (n.StartsWith("SealAuraShell", StringComparison.Ordinal)
                    || n.StartsWith("HwanAuraShell", StringComparison.Ordinal))
                    continue;
                bool has = false;
                Material[] mats = r.sharedMaterials;
                if (mats != null)
                {
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] != null && mats[m].HasProperty(PropStatusTint))
                        {
                            has = true;
                            break;
                        }
                    }
                }
                if (!has) continue;
                if (clearAll)
                {
                    r.SetPropertyBlock(null);
                    continue;
                }
                // Reading the renderer's current block first keeps the other values on it. The one
                // shared block is refilled for each renderer.
                r.GetPropertyBlock(_statusMpb);
                _statusMpb.SetColor(PropStatusTint, tint);
                _statusMpb.SetVector(PropStatusParams, sp);
                r.SetPropertyBlock(_statusMpb);
            }
        }

        /// <summary>
        /// Picks a target height from the current action state and the preview flag, then moves
        /// toward it at 14 units per second. The step time is capped at 0.1 s, and 0.016 s is used
        /// when unscaled time reads zero. Unscaled time keeps the motion going when timeScale is 0.
        /// Example: at 60 fps, rising from 0.11 to 2.8 steps about 0.233 a frame and takes about 12
        /// frames. It does nothing while the mounted offset is active.
        /// </summary>
        private void UpdateFlightHoverLift()
        {
            if (_charRoot == null || _isMountedOffsetActive)
                return;

            float target = _isPreviewStudio ? 0f : 0.11f;
            if (_curActionStateName == "nasrun_run")
                target = _isPreviewStudio ? 1.4f : 2.8f;
            else if (_curActionStateName == "avatar_fly" && _gender == RensarenGender.Female)
                target = _isPreviewStudio ? 1f : 2f;

            float dt = Time.unscaledDeltaTime > 0f ? Mathf.Min(Time.unscaledDeltaTime, 0.1f) : 0.016f;
            const float hoverRatePerSec = 14f;
            if (Mathf.Abs(_flightHoverCurY - target) > 0.005f)
            {
                _flightHoverCurY = Mathf.MoveTowards(_flightHoverCurY, target, dt * hoverRatePerSec);
                // Writes the whole localPosition, so X and Z are held at zero.
                _charRoot.transform.localPosition = new Vector3(0f, _flightHoverCurY, 0f);
            }
            else if (_flightHoverCurY != target)
            {
                _flightHoverCurY = target;
                _charRoot.transform.localPosition = new Vector3(0f, _flightHoverCurY, 0f);
            }
        }

        /// <summary>
        /// The restore weapon is an explicit id of 0 or more; otherwise the last equipped id if
        /// positive; otherwise the previous value is kept. The animated paths start a one-shot and
        /// set a stage and timer that UpdateDeletePendingTransition finishes, leaving the kneel
        /// blend and dimming to ease from their current values. The immediate paths set blend and
        /// dim at once.
        /// </summary>
        public void SetDeletePendingPose(bool isPendingDelete, bool animateTransition, int weaponId = -1)
        {
            if (_charRoot == null || _meta == null)
                return;
            _isDeletePendingPose = isPendingDelete;
            if (weaponId >= 0)
                _deleteRestoreWeaponId = weaponId;
            else if (_lastEquippedWeaponId > 0)
                _deleteRestoreWeaponId = _lastEquippedWeaponId;

            if (isPendingDelete)
            {
                if (animateTransition)
                {
                    // Action 13 of the default group is tried first, then a clip named
                    // "sitground".
                    AnimationClip sitClip = FindExactActionClip("default", 13) ?? _meta.FindClip("sitground");
                    if (sitClip != null)
                    {
                        // The one-shot clears the action key so the next PlayActionState is not
                        // blocked by dedup, while the breath loop records a key.
                        _curActionKey = "";
                        _curActionStateName = "sitground";
                        PlayClipInternal(sitClip, false, 0.1f, 1f);
                        _deleteTransitionStage = 1;
                        // Ends slightly before the clip does, with a floor of 0.25 s. Example: a
                        // 1.2 s clip gives 1.12 s.
                        _deleteTransitionTimer = Mathf.Max(0.25f, sitClip.length - 0.08f);
                        return;
                    }
                }
                _deleteTransitionStage = 0;
                _deleteTransitionTimer = 0f;
                _deleteKneelBlend = 1f;
                // Three-step fallback: action 14, then "sitbreath", then the sit clip (action 13).
                AnimationClip breath = FindExactActionClip("default", 14) ?? _meta.FindClip("sitbreath") ?? FindExactActionClip("default", 13);
                if (breath != null)
                {
                    _curActionKey = "sitbreath_0_True";
                    _curActionStateName = "sitbreath";
                    PlayClipInternal(breath, true, 0f, 1f);
                    // Sampling applies the loop's first frame now, so no frame shows the previous
                    // pose.
                    if (_legacyAnim != null) _legacyAnim.Sample();
                }
                ApplyDeletePendingDim(0.8f);
            }
            else
            {
                if (animateTransition)
                {
                    AnimationClip standClip = FindExactActionClip("default", 15) ?? _meta.FindClip("sitstand");
                    if (standClip != null)
                    {
                        _curActionKey = "";
                        _curActionStateName = "sitstand";
                        PlayClipInternal(standClip, false, 0.1f, 1f);
                        _deleteTransitionStage = 2;
                        _deleteTransitionTimer = Mathf.Max(0.25f, standClip.length - 0.08f);
                        return;
                    }
                }
                _deleteTransitionStage = 0;
                _deleteTransitionTimer = 0f;
                _deleteKneelBlend = 0f;
                // Restores the pose using the weapon id kept when deletion was marked.
                PlayWeaponOrPoseIdle(_deleteRestoreWeaponId);
                ApplyDeletePendingDim(1f);
            }
        }

        /// <summary>
        /// A stage ends when its timer runs out or when the Animation component stops playing,
        /// whichever comes first. Stage 1 cross-fades into the breath loop. Stage 2 returns to idle
        /// through PlayActionState. The same capped unscaled step as the hover lift is used.
        /// </summary>
        private void UpdateDeletePendingTransition()
        {
            if (_charRoot == null) return;
            float dt = Time.unscaledDeltaTime > 0f ? Mathf.Min(Time.unscaledDeltaTime, 0.1f) : 0.016f;
            if (_deleteTransitionStage == 1)
            {
                _deleteTransitionTimer -= dt;
                if (_deleteTransitionTimer <= 0f || (_legacyAnim != null && !_legacyAnim.isPlaying))
                {
                    _deleteTransitionStage = 0;
                    AnimationClip breath = FindExactActionClip("default", 14) ?? _meta.FindClip("sitbreath");
                    if (breath != null)
                    {
                        _curActionKey = "sitbreath_0_True";
                        _curActionStateName = "sitbreath";
                        PlayClipInternal(breath, true, 0.12f, 1f);
                    }
                }
            }
            else if (_deleteTransitionStage == 2)
            {
                _deleteTransitionTimer -= dt;
                if (_deleteTransitionTimer <= 0f || (_legacyAnim != null && !_legacyAnim.isPlaying))
                {
                    _deleteTransitionStage = 0;
                    PlayActionState("idle", _deleteRestoreWeaponId, true, 0.14f);
                }
            }

            // The blend moves at 1.45 per second, so a full 0 to 1 change takes about 0.69 s.
            float targetBlend = _isDeletePendingPose ? 1f : 0f;
            if (Mathf.Abs(_deleteKneelBlend - targetBlend) > 0.001f)
            {
                _deleteKneelBlend = Mathf.MoveTowards(_deleteKneelBlend, targetBlend, dt * 1.45f);
            }
            else
            {
                _deleteKneelBlend = targetBlend;
            }

            // The dim follows the blend: 0.5 gives 0.9. Materials are rewritten only when this
            // differs from the last applied value by more than 0.005.
            float expectedDim = Mathf.Lerp(1f, 0.8f, _deleteKneelBlend);
            if (Mathf.Abs(_deleteDimApplied - expectedDim) > 0.005f)
                ApplyDeletePendingDim(expectedDim);
        }

        /// <summary>
        /// Clamps the factor to 0.65–1 and stores it even when there are no materials, so the
        /// comparison in UpdateDeletePendingTransition stays consistent. It sets a gray of that
        /// factor as the base and legacy color of each runtime material that has those properties,
        /// replacing whatever color was there.
        /// </summary>
        private void ApplyDeletePendingDim(float factor)
        {
            _deleteDimApplied = Mathf.Clamp(factor, 0.65f, 1f);
            if (_runtimeMaterials == null || _runtimeMaterials.Count == 0) return;
            Color baseTint = new Color(_deleteDimApplied, _deleteDimApplied, _deleteDimApplied, 1f);
            for (int i = 0; i < _runtimeMaterials.Count; i++)
            {
                Material m = _runtimeMaterials[i];
                if (m == null) continue;
                if (m.HasProperty(PropBaseColor)) m.SetColor(PropBaseColor, baseTint);
                if (m.HasProperty(PropColorLegacy)) m.SetColor(PropColorLegacy, baseTint);
            }
        }

        /// <summary>
        /// Runs after the Animation component has evaluated this frame. The hover offset and
        /// delete-stage clip changes happen before the grips are re-applied.
        /// </summary>
        private void LateUpdate()
        {
            UpdateBodyScaleTransition();
            UpdateFlightHoverLift();
            UpdateDeletePendingTransition();
            // Re-apply hand grip after Animation.Update() so weapons/pins are drawn
            // in axles aligned with the current bone world transforms.
            ApplyHandGripsAndPinSockets();
            UpdateFacialExpressions();
            UpdateStatusVisualOverlay();
            UpdateBerserkMaterialTransform();
        }

        private void OnDestroy()
        {
            CleanupRuntimeAssets();
        }

        /// <summary>
        /// Destroys the face mesh and all runtime materials, then nulls the face fields so nothing
        /// keeps a reference to destroyed objects.
        /// </summary>
        private void CleanupRuntimeAssets()
        {
            // Restore berserk materials before destroying any runtime materials they might reference.
            RestoreBerserkMaterials();
            ClearAvatarExtras();
            if (_faceRuntimeMesh != null)
            {
                Destroy(_faceRuntimeMesh);
                _faceRuntimeMesh = null;
            }
            for (int i = 0; i < _runtimeMaterials.Count; i++)
            {
                if (_runtimeMaterials[i] != null) Destroy(_runtimeMaterials[i]);
            }
            _runtimeMaterials.Clear();
            _faceSmr = null;
            _faceMat = null;
            _faceBaseVerts = null;
            _faceWorkVerts = null;
            _mouthMorphIndices = null;
            _mouthMorphWeights = null;
            _faceMirrorU = 0f;
            _lastMorphMouth = -1f;
        }

        /// <summary>
        /// Prefers _BaseMap over _MainTex and handles only Texture2D. It changes the texture
        /// itself, so every material sharing that texture is affected. The negative mip bias makes
        /// sampling pick sharper mip levels.
        /// </summary>
        private static void UpgradeTextureClarity(Material mat)
        {
            if (mat == null) return;
            Texture2D tex = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") as Texture2D : null;
            if (tex == null && mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex") as Texture2D;
            if (tex != null)
            {
                tex.anisoLevel = 16;
                tex.mipMapBias = -0.75f;
                tex.filterMode = FilterMode.Trilinear;
            }
        }

        /// <summary>
        /// Each value is written only if the material's shader has that property, so one call suits
        /// different shaders. A negative cutoff leaves the cutoff alone; 0 is a valid value that is
        /// written.
        /// </summary>
        private static void TuneMaterialSurface(
            Material mat,
            float sharpness,
            float microBump,
            float smoothness,
            float metallic,
            float skinSss,
            float rim,
            float expTrim,
            float cutoff = -1f)
        {
            if (mat == null) return;
            UpgradeTextureClarity(mat);
            if (mat.HasProperty(PropDetailSharpness)) mat.SetFloat(PropDetailSharpness, sharpness);
            if (mat.HasProperty(PropMicroBump)) mat.SetFloat(PropMicroBump, microBump);
            if (mat.HasProperty(PropSmoothness)) mat.SetFloat(PropSmoothness, smoothness);
            if (mat.HasProperty(PropMetallic)) mat.SetFloat(PropMetallic, metallic);
            if (mat.HasProperty(PropSkinSubsurface)) mat.SetFloat(PropSkinSubsurface, skinSss);
            if (mat.HasProperty(PropRimStrength)) mat.SetFloat(PropRimStrength, rim);
            if (mat.HasProperty(PropExposureTrim)) mat.SetFloat(PropExposureTrim, expTrim);
            if (cutoff >= 0f && mat.HasProperty(PropCutoff)) mat.SetFloat(PropCutoff, cutoff);
        }
    }
}
