/*
 * Attaches weapon and shield models to skeleton bones and chooses and plays legacy animation clips
 * for character states and skill actions. AttachSocketPrefab builds an alignment rotation from the
 * target bone's bindpose and places the instance. When grip data exists, it also moves the
 * instance into a hand pocket and stores the main weapon's placement in fields.
 * PlayWeaponOrPoseIdle, PlayActionState and PlaySkillAction turn a weapon id into an item with
 * ResolveWeaponItem, map it to an action group, walk chains of fallback clips and hand the result
 * to PlayClip or PlayClipInternal, sharing _curActionKey and the locomotion fields. The remaining
 * helpers locate hands, the weapon blade, the pelvis and named skill bones, and
 * EnsureLegacyAnimationComponent prepares the Animation component that IsPlayingOneShotClip reads.
 */
namespace RENSAREN.Core
{
    using RENSAREN.Data;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.Rendering;

    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Instantiates the model for bsrPath under a skeleton bone and returns it, or returns null
        /// when the path is empty or no prefab resolves. The bone is the metadata attachBone if one
        /// is set, else defaultBone. When grip data is found, the position is recomputed so the
        /// grip lands in the hand pocket.
        /// </summary>
        private GameObject AttachSocketPrefab(string bsrPath, string defaultBone, out bool isLeftSocket, bool isPrimaryWeapon = false, RensarenGender gender = RensarenGender.Male, bool isOffhandSlot = false)
        {
            // Set before the early returns so the out value is defined on every path; it is set
            // again once the real bone is known.
            isLeftSocket = defaultBone.Contains(" L ");
            if (string.IsNullOrEmpty(bsrPath))
            {
                return null;
            }

            GameObject socketPrefab = ResolveModelPrefabWithDegreeFallback(bsrPath, gender, isOffhandSlot);
            if (socketPrefab == null)
            {
                return null;
            }

            RensarenModelMetadata socketMeta = socketPrefab.GetComponent<RensarenModelMetadata>();
            string targetBoneName;
            if (socketMeta != null && !string.IsNullOrEmpty(socketMeta.attachBone))
            {
                targetBoneName = socketMeta.attachBone;
            }
            else
            {
                targetBoneName = defaultBone;
            }

            // Unknown bone names fall back to defaultBone and then to the character root, so later
            // code can use targetBone without a null check.
            Transform targetBone = _meta.FindBone(targetBoneName) ?? _meta.FindBone(defaultBone) ?? _charRoot.transform;
            isLeftSocket = targetBone.name.Contains(" L ");
            Quaternion boneAttachAlignmentRot = Quaternion.identity;
            // Stays -1 when the skeleton arrays are missing or the bone is not in the skeleton,
            // for example when the character root was used.
            int targetBoneIndex = _meta.skeletonBones != null && _meta.bindposes != null
                ? System.Array.IndexOf(_meta.skeletonBones, targetBone)
                : -1;
            if (targetBoneIndex >= 0 && targetBoneIndex < _meta.bindposes.Length)
            {
                // Unity bindposes are inverse bind matrices; the code takes their third column
                // (m02, m12, m22) as forward and their second column as up.
                Matrix4x4 bindInv = _meta.bindposes[targetBoneIndex];
                Vector3 boneX = new Vector3(bindInv.m02, bindInv.m12, bindInv.m22);
                Vector3 boneY = new Vector3(bindInv.m01, bindInv.m11, bindInv.m21);
                // A near-zero column (squared length 0.0001 or less) leaves the rotation at
                // identity; the metadata rotation is not used here because it belongs to the outer
                // else.
                if (boneX.sqrMagnitude > 0.0001f && boneY.sqrMagnitude > 0.0001f)
                {
                    boneAttachAlignmentRot = Quaternion.LookRotation(boneX.normalized, boneY.normalized);
                }
            }
            else if (socketMeta != null)
            {
                // Used only when the bone has no bindpose index.
                boneAttachAlignmentRot = socketMeta.attachLocalRotation;
            }

            // Parenting with worldPositionStays false makes the local position and rotation set
            // below relative to the bone.
            GameObject attached = Instantiate(socketPrefab, targetBone, false);
            string normalizedBsr = bsrPath.Replace('\\', '/');
            // Shield paths are found by a "/shield/" segment after backslashes are turned into
            // slashes, ignoring case; they get a 90° yaw and an offset of (-0.45, 0.72, 0) rotated
            // by the alignment.
            if (normalizedBsr.IndexOf("/shield/", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                attached.transform.localRotation = boneAttachAlignmentRot * Quaternion.Euler(0f, 90f, 0f);
                attached.transform.localPosition = boneAttachAlignmentRot * new Vector3(-0.45f, 0.72f, 0f);
            }
            else
            {
                attached.transform.localPosition = Vector3.zero;
                attached.transform.localRotation = boneAttachAlignmentRot;
            }
            attached.transform.localScale = Vector3.one;
            // Material changes run after the transform is final, before any grip adjustment.
            EnhanceAttachedEquipmentMaterials(attached, bsrPath);

            Vector2 rawCenterXY;
            float dummyMaxZ;
            // If no grip spec exists, the placement above is kept. Otherwise the position below
            // replaces it, including the shield offset.
            if (TryGetWeaponGripSpec(bsrPath, out rawCenterXY, out dummyMaxZ))
            {
                // A socket bone whose name contains "HandMid" is treated as a child of the hand,
                // so the hand is its parent; the pocket is defined in hand space.
                Transform handBone = targetBone.name.Contains("HandMid") ? targetBone.parent : targetBone;
                int handBoneIndex = _meta.skeletonBones != null && handBone != null
                    ? System.Array.IndexOf(_meta.skeletonBones, handBone)
                    : -1;
                // bindpose[hand] times inverse(bindpose[socket]) maps bind-pose socket-local
                // points into hand-local ones. It is identity when either index is missing or out
                // of range, or when both are the same bone, so hand and socket spaces are then
                // treated as one.
                Matrix4x4 handToSock = handBoneIndex >= 0 && targetBoneIndex >= 0 && handBoneIndex != targetBoneIndex &&
                                       handBoneIndex < _meta.bindposes.Length && targetBoneIndex < _meta.bindposes.Length
                    ? _meta.bindposes[handBoneIndex] * _meta.bindposes[targetBoneIndex].inverse
                    : Matrix4x4.identity;

                string lowerWeaponPath = bsrPath.Replace('\\', '/').ToLowerInvariant();
                bool isPolearm = lowerWeaponPath.Contains("tblade_") || lowerWeaponPath.Contains("spear_") || lowerWeaponPath.Contains("tsword_") || lowerWeaponPath.Contains("tstaff_");
                // The grip value is clamped to [0.12, 0.26]. Example, male, value 0.2: pocketX =
                // 0.9 + 0.02·0.45 = 0.909 and pocketZ = 0.025 + 0.2·0.96 = 0.217. A value of 0.05
                // clamps to 0.12, giving pocketX 0.873.
                float radialDist = Mathf.Clamp(dummyMaxZ, 0.12f, 0.26f);
                float pocketX = (_isFemaleHand ? 0.85f : 0.9f) + (radialDist - 0.18f) * 0.45f;
                float pocketZ = (_isFemaleHand ? 0.045f : 0.025f) + radialDist * 0.96f;
                Vector3 targetOffsetInSock = new Vector3(rawCenterXY.x, rawCenterXY.y, 0f);
                // The grip center is rotated into socket space and mapped into hand space, so it
                // can be compared with the pocket.
                Vector3 pocketInSock = handToSock.MultiplyPoint3x4(boneAttachAlignmentRot * targetOffsetInSock);
                // Only X and Z are shifted; Y is 0, so the grip's height along the hand is kept.
                // Example with identity matrices, center (0.1, 0.3) and the male 0.2 pocket:
                // desired = (0.809, 0, 0.217).
                Vector3 desiredInSock = new Vector3(pocketX - pocketInSock.x, 0f, pocketZ - pocketInSock.z);
                // MultiplyVector drops translation, so the hand-space shift is turned back into a
                // socket-local offset.
                attached.transform.localPosition = handToSock.inverse.MultiplyVector(desiredInSock);

                // The clamped radius is stored per side, chosen by the bone actually used.
                if (isLeftSocket)
                    _lWeaponRadius = radialDist;
                else
                    _rWeaponRadius = radialDist;

                // Stores the main weapon's grip geometry and resulting base pose in fields; paths
                // containing "bow_" or "harp" clear _mainWeaponAllows2H.
                if (isPrimaryWeapon)
                {
                    _mainWeaponAllows2H = !lowerWeaponPath.Contains("bow_") && !lowerWeaponPath.Contains("harp");
                    _mainAnchorHand = handBone;
                    _mainAnchorLocalInHand = new Vector3(pocketX, pocketInSock.y, pocketZ);
                    // Looks up the opposite hand bone by name; this is null if the skeleton lacks
                    // it.
                    _mainOtherHand = _meta.FindBone(isLeftSocket ? "Bip01 R Hand" : "Bip01 L Hand");
                    _otherPalmLocalInHand = new Vector3(pocketX, 0f, pocketZ);
                    _mainWeaponBaseLocalPos = attached.transform.localPosition;
                    _mainWeaponBaseLocalRot = attached.transform.localRotation;
                    _mainWeaponIsPolearm = isPolearm;
                    _mainWeaponRawCenterXY = rawCenterXY;
                    _mainWeaponBaseRadius = radialDist;
                    _mainWeaponPocketXZ = new Vector2(pocketX, pocketZ);
                    _mainWeaponSockInvRot = boneAttachAlignmentRot;
                    _mainWeaponMHandToSock = handToSock;
                    // The pole deltas are reset to zero for every primary weapon and then
                    // overridden for a few specific paths; the else-if order means only the first
                    // match applies, polearm or not.
                    _mainWeaponPoleSlantDelta = Vector2.zero;
                    _mainWeaponPoleRadiusDelta = 0f;
                    if (lowerWeaponPath.Contains("china/weapon/spear_09"))
                    {
                        _mainWeaponPoleSlantDelta = new Vector2(-0.009f, 0f);
                        _mainWeaponPoleRadiusDelta = 0f;
                    }
                    else if (lowerWeaponPath.Contains("china/weapon/spear_06"))
                    {
                        _mainWeaponPoleSlantDelta = new Vector2(-0.023f, 0f);
                        _mainWeaponPoleRadiusDelta = 0.008f;
                    }
                    else if (lowerWeaponPath.Contains("china/weapon/spear_05"))
                    {
                        _mainWeaponPoleSlantDelta = new Vector2(-0.007f, 0.001f);
                        _mainWeaponPoleRadiusDelta = 0.006f;
                    }
                    else if (lowerWeaponPath.Contains("china/weapon/tblade_04"))
                    {
                        _mainWeaponPoleSlantDelta = new Vector2(0.057f, -0.005f);
                        _mainWeaponPoleRadiusDelta = -0.015f;
                    }
                    else if (lowerWeaponPath.Contains("china/weapon/tblade_06"))
                    {
                        _mainWeaponPoleSlantDelta = Vector2.zero;
                        _mainWeaponPoleRadiusDelta = 0.025f;
                    }
                    else if (lowerWeaponPath.Contains("china/weapon/tblade_08"))
                    {
                        _mainWeaponPoleSlantDelta = new Vector2(0f, 0.015f);
                        _mainWeaponPoleRadiusDelta = 0f;
                    }
                }
            }

            return attached;
        }

        /// <summary>
        /// Records the weapon id and plays an idle clip for the weapon's action group, trying
        /// action 0 first and action 6 for the "harf" group. It then falls back to generic standing
        /// clips, action 6 of the group, and "standbattle" only when an item resolved. If nothing
        /// matches, nothing plays.
        /// </summary>
        public void PlayWeaponOrPoseIdle(int weaponId)
        {
            // Without a character root or metadata this returns before _lastEquippedWeaponId is
            // updated.
            if (_charRoot == null || _meta == null) return;
            _lastEquippedWeaponId = weaponId;

            RensarenItemDef weaponItem = ResolveWeaponItem(weaponId);
            string actionGroup = MapWeaponToActionGroup(weaponItem);
            bool isStaffGroup = actionGroup == "harf";
            AnimationClip clip = FindExactActionClip(actionGroup, 0);
            if (clip == null)
            {
                clip = isStaffGroup ? FindExactActionClip(actionGroup, 6) : null;
                if (clip == null)
                {
                    clip = _meta.FindClip("standcity") ?? _meta.GetActionClip("default", 0) ?? _meta.FindClip("pose")
                         ?? FindExactActionClip(actionGroup, 6)
                         ?? (weaponItem != null ? _meta.FindClip("standbattle") : null);
                }
            }
            if (clip != null) PlayClip(clip);
        }

        /// <summary>
        /// Looks up the primary item database first, then the world database; returns null when
        /// neither knows the id.
        /// </summary>
        private RensarenItemDef ResolveWeaponItem(int weaponId)
        {
            RensarenItemDef weaponItem = RensarenDatabase.Instance.GetItemById(weaponId);
            if (weaponItem == null)
            {
                RensarenGameItemDef w2 = RensarenWorldDatabase.Instance.GetItem(weaponId);
                if (w2 != null)
                {
                    // Each fallback call builds a new definition with only id and tid filled; its
                    // other fields keep their defaults.
                    weaponItem = new RensarenItemDef();
                    weaponItem.id = w2.id;
                    weaponItem.tid = new int[] { 0, 0, 6, w2.typeId4 };
                }
            }

            return weaponItem;
        }

        /// <summary>
        /// Resolves a state name and weapon into a clip, updates the current-action fields and
        /// plays the clip with a blend and speed chosen by state. A null stateName is treated as
        /// "idle".
        /// </summary>
        public void PlayActionState(string stateName, int weaponId, bool loop = true, float crossFade = -1f, bool forceRestart = false)
        {
            if (_charRoot == null || _meta == null) return;
            string normalizedState = (stateName ?? "idle").ToLowerInvariant();
            // While animation is frozen, only death states get through.
            if (_animFrozen && normalizedState != "die" && normalizedState != "downdie") return;
            // While mounted, walk becomes ride_walk; run, avatar_fly and nasrun_run become
            // ride_run; anything else except death becomes ride_idle. The weapon is dropped and
            // looping is forced, so an "attack" while mounted plays a looping ride_idle.
            if (_isMountedOffsetActive && normalizedState != "ride_idle" && normalizedState != "ride_walk" && normalizedState != "ride_run" && normalizedState != "die" && normalizedState != "downdie")
            {
                stateName = normalizedState == "walk" ? "ride_walk" : (normalizedState == "run" || normalizedState == "avatar_fly" || normalizedState == "nasrun_run") ? "ride_run" : "ride_idle";
                normalizedState = stateName;
                weaponId = 0;
                loop = true;
            }
            // Example key: "run_1234_True", since a bool prints as "True" or "False". The key uses
            // stateName as passed, so differently cased names give different keys unless the mount
            // branch rewrote them.
            string stateKey = stateName + "_" + weaponId + "_" + loop;
            // Asking again for the same looping state does nothing, so it does not restart.
            // One-shot requests always replay, and so does a forced restart.
            if (loop && !forceRestart && string.Equals(_curActionKey, stateKey)) return;

            RensarenItemDef weaponItem = ResolveWeaponItem(weaponId);
            string effectiveActionGroup = ResolveEffectiveActionGroup(MapWeaponToActionGroup(weaponItem));
            AnimationClip clip = null;
            float locomotionSpeed = 0f;
            bool hasLocomotionSpeed = false;

            // Unknown state names match no case and reach the generic fallback after the switch.
            switch ((stateName ?? "idle").ToLowerInvariant())
            {
                case "battle_idle":
                    {
                        // battle_idle tries action 6 of the group; "onehand_sword" borrows
                        // dual_axe action 6 before the generic chain.
                        clip = FindExactActionClip(effectiveActionGroup, 6);
                        if (clip == null)
                        {
                            if (string.Equals(effectiveActionGroup, "onehand_sword", System.StringComparison.OrdinalIgnoreCase))
                                clip = FindExactActionClip("dual_axe", 6);
                            if (clip == null)
                            {
                                clip = FindExactActionClip("default", 6) ?? FindExactActionClip(effectiveActionGroup, 0) ?? _meta.FindClip("standbattle") ?? _meta.GetActionClip("default", 0);
                            }
                        }
                        break;
                    }
                case "idle":
                    {
                        AnimationClip ig = FindExactActionClip(effectiveActionGroup, 0);
                        // A merchant_standcity clip for action 0 counts as missing for the staff,
                        // dagger and dual_axe groups, so they prefer action 6.
                        bool appliedMerchantActor = ig != null && ig.name.IndexOf("merchant_standcity", System.StringComparison.OrdinalIgnoreCase) >= 0;
                        if ((effectiveActionGroup == "harf" || effectiveActionGroup == "twohand_staff" || effectiveActionGroup == "onehand_staff" || effectiveActionGroup == "dagger" || effectiveActionGroup == "dual_axe") && (ig == null || appliedMerchantActor))
                        {
                            clip = FindExactActionClip(effectiveActionGroup, 6) ?? ig;
                        }
                        else if (effectiveActionGroup == "bow" && ig == null)
                        {
                            clip = _meta.FindClip("standcity") ?? _meta.GetActionClip("default", 0) ?? FindExactActionClip(effectiveActionGroup, 6);
                        }
                        else
                        {
                            clip = ig ?? (string.Equals(effectiveActionGroup, "onehand_sword", System.StringComparison.OrdinalIgnoreCase) ? FindExactActionClip("dual_axe", 6) : null) ?? FindExactActionClip(effectiveActionGroup, 6);
                        }
                        // Last resort for idle, applied whichever branch ran.
                        clip = clip ?? _meta.FindClip("standcity") ?? _meta.GetActionClip("default", 0) ?? _meta.FindClip("pose");
                        break;
                    }
                case "walk":
                    {
                        hasLocomotionSpeed = true;
                        // FindExactActionEntry returns the clip and its speed; the group entry is
                        // tried, then "default", then a clip named "walk".
                        if (!FindExactActionEntry(effectiveActionGroup, 1, out clip, out locomotionSpeed) && !FindExactActionEntry("default", 1, out clip, out locomotionSpeed))
                        {
                            clip = _meta.FindClip("walk");
                        }
                        // A speed at or below 0.01 becomes 17.
                        if (locomotionSpeed <= 0.01f) locomotionSpeed = 17f;
                        break;
                    }
                case "run":
                    {
                        hasLocomotionSpeed = true;
                        if (!FindExactActionEntry(effectiveActionGroup, 7, out clip, out locomotionSpeed) && !FindExactActionEntry("default", 7, out clip, out locomotionSpeed))
                        {
                            clip = _meta.FindClip("run") ?? _meta.FindClip("walk");
                        }
                        // The default run speed is 40 for the Europe race or a clip whose name
                        // contains "europe", otherwise 33.3.
                        if (locomotionSpeed <= 0.01f) locomotionSpeed = (_race == RensarenRace.Europe || (clip != null && clip.name.IndexOf("europe", System.StringComparison.OrdinalIgnoreCase) >= 0)) ? 40f : 33.3f;
                        break;
                    }
                case "attack":
                    {
                        // Chooses action 2 or 5 with equal chance, then tries the other if the
                        // chosen one is missing.
                        int actionId = Random.value < 0.5f ? 2 : 5;
                        clip = FindExactActionClip(effectiveActionGroup, actionId) ?? FindExactActionClip(effectiveActionGroup, 2) ?? FindExactActionClip(effectiveActionGroup, 5) ?? _meta.FindClip("attack") ?? _meta.FindClip("atk");
                        break;
                    }
                case "skill":
                    {
                        // Skill prefers actions 26 and 27 of the group and "default" action 26,
                        // then falls back to the same random attack choice.
                        clip = FindExactActionClip(effectiveActionGroup, 26) ?? FindExactActionClip(effectiveActionGroup, 27) ?? FindExactActionClip("default", 26);
                        if (clip == null)
                        {
                            int actionId = Random.value < 0.5f ? 2 : 5;
                            clip = FindExactActionClip(effectiveActionGroup, actionId) ?? FindExactActionClip(effectiveActionGroup, 2) ?? FindExactActionClip(effectiveActionGroup, 5) ?? _meta.FindClip("attack") ?? _meta.FindClip("atk");
                        }
                        break;
                    }
                case "sit":
                case "sitbreath":
                    {
                        clip = FindExactActionClip("default", 14) ?? _meta.FindClip("sitbreath") ?? FindExactActionClip("default", 13) ?? _meta.FindClip("sit") ?? _meta.FindClip("rest");
                        break;
                    }
                case "sitground":
                    {
                        clip = FindExactActionClip("default", 13) ?? _meta.FindClip("sitground") ?? FindExactActionClip("default", 14) ?? _meta.FindClip("sit");
                        break;
                    }
                case "sitstand":
                    {
                        clip = FindExactActionClip("default", 15) ?? _meta.FindClip("sitstand") ?? FindExactActionClip("default", 0) ?? _meta.FindClip("standcity");
                        break;
                    }
                case "vendor":
                case "stall":
                    {
                        RensarenGender g2 = _gender;
                        // The named vendor clip differs by gender after "default" action 80 is
                        // tried.
                        clip = FindExactActionClip("default", 80) ?? _meta.FindClip(g2 == RensarenGender.Female ? "chinawoman_vendor01" : "chinaman_vendor01") ?? _meta.FindClip("vendor01") ?? _meta.FindClip("vendor");
                        break;
                    }
                case "die":
                    {
                        clip = FindExactActionClip("default", 4) ?? _meta.FindClip("die") ?? _meta.FindClip("dead");
                        break;
                    }
                case "downdie":
                    {
                        clip = FindExactActionClip("default", 66) ?? FindExactActionClip("default", 4) ?? _meta.FindClip("die");
                        break;
                    }
                case "hit":
                    {
                        clip = FindExactActionClip("default", 3) ?? _meta.FindClip("benormalhit") ?? _meta.FindClip("damage") ?? _meta.FindClip("hit");
                        break;
                    }
                case "hard_hit":
                    {
                        clip = FindExactActionClip("default", 9) ?? FindExactActionClip("default", 3) ?? _meta.FindClip("behardhit");
                        break;
                    }
                case "block":
                    {
                        clip = FindExactActionClip("default", 22) ?? _meta.FindClip("blocking");
                        break;
                    }
                case "down":
                    {
                        clip = FindExactActionClip("default", 62) ?? FindExactActionClip("default", 9);
                        break;
                    }
                case "downwait":
                    {
                        clip = FindExactActionClip("default", 63) ?? FindExactActionClip("default", 62);
                        break;
                    }
                case "downdamage":
                    {
                        clip = FindExactActionClip("default", 64) ?? FindExactActionClip("default", 63);
                        break;
                    }
                case "downup":
                    {
                        clip = FindExactActionClip("default", 24) ?? FindExactActionClip("default", 15) ?? FindExactActionClip("default", 6);
                        break;
                    }
                case "stun":
                    {
                        clip = FindExactActionClip("default", 79) ?? _meta.FindClip("stun") ?? FindExactActionClip("default", 6);
                        break;
                    }
                case "pickup":
                    {
                        clip = FindExactActionClip("default", 38) ?? FindExactActionClip(effectiveActionGroup, 38) ?? _meta.FindClip("pickup");
                        break;
                    }
                case "ride_idle":
                    {
                        // Ride states use clips looked up by name only, not by action group.
                        clip = _meta.FindClip("cart_stand01") ?? _meta.FindClip("cart_stand");
                        break;
                    }
                case "ride_walk":
                case "ride_run":
                    {
                        clip = _meta.FindClip("cart_walk") ?? _meta.FindClip("cart_stand01");
                        break;
                    }
                case "nasrun_idle":
                    {
                        string nid = _gender == RensarenGender.Female ? "nasrun1_woman_stand" : "nasrun1_man_stand";
                        // Nasrun and avatar_fly clips are chosen by gender and name.
                        clip = _meta.FindClip(nid) ?? _meta.FindClip("nasrun1_");
                        break;
                    }
                case "nasrun_run":
                    {
                        clip = FindNasrunRunClip();
                        break;
                    }
                case "nasrun_shot":
                    {
                        string nsh = _gender == RensarenGender.Female ? "nasrun1_woman_shot" : "nasrun1_man_shot";
                        clip = _meta.FindClip(nsh) ?? _meta.FindClip("nasrun1_");
                        break;
                    }
                case "avatar_fly":
                    {
                        clip = _gender == RensarenGender.Female
                            ? (_meta.FindClip("chinawoman_kangsi_runforward") ?? _meta.FindClip("woman_avatar_fly") ?? _meta.FindClip("avatar_fly"))
                            : (_meta.FindClip("man_avatar_fly") ?? _meta.FindClip("avatar_fly"));
                        break;
                    }
            }

            // If even the generic stand is missing, the method returns without changing any
            // current-action fields.
            if (clip == null)
            {
                clip = _meta.GetActionClip("default", 0) ?? _meta.FindClip("stand");
            }
            if (clip == null) return;

            // Only looping states keep a key; a one-shot clears it, so a later request for the
            // earlier looping state plays again.
            _curActionKey = loop ? stateKey : "";
            _curActionStateName = normalizedState;
            // The locomotion name and speed are filled only for walk and run, where
            // hasLocomotionSpeed was set.
            _curLocomotionClipName = hasLocomotionSpeed ? clip.name : "";
            _curLocomotionWalkSpeed = hasLocomotionSpeed ? locomotionSpeed : 0f;

            if (normalizedState == "attack" || normalizedState == "skill" || normalizedState == "hit" || normalizedState == "hard_hit" || normalizedState == "down" || normalizedState == "downdamage" || normalizedState == "nasrun_shot")
            {
                // First value is 0.72 for hit, hard_hit and down and 0.52 otherwise; second value
                // is 0.50 for skill and 0.36 otherwise.
                TriggerMouthExpression(normalizedState == "hit" || normalizedState == "hard_hit" || normalizedState == "down" ? 0.72f : 0.52f, normalizedState == "skill" ? 0.50f : 0.36f);
            }

            // A crossFade of zero or more is used as given. The default -1 picks 0.05 for
            // reactions, pickup and block, 0.10 for run, 0.14 for avatar_fly and nasrun_run, 0.20
            // for walk and 0.12 for the rest, including ride states.
            float blend = crossFade >= 0f ? crossFade : (normalizedState == "pickup" || normalizedState == "hit" || normalizedState == "hard_hit" || normalizedState == "block" || normalizedState == "down" || normalizedState == "downdamage" ? 0.05f : (normalizedState == "run" ? 0.10f : (normalizedState == "avatar_fly" || normalizedState == "nasrun_run" ? 0.14f : (normalizedState == "walk" ? 0.20f : 0.12f))));
            // Only ride_run and female avatar_fly play faster than normal, at 1.38 and 1.05.
            float animPlaybackSpeed = normalizedState == "ride_run" ? 1.38f : (normalizedState == "avatar_fly" ? (_gender == RensarenGender.Female ? 1.05f : 1f) : 1f);
            PlayClipInternal(clip, loop, blend, animPlaybackSpeed);
        }

        /// <summary>
        /// Female characters use a name chain. Male characters try the named run clip, then the
        /// first clip named exactly "Anim" whose length is within 0.35 s of 4.8 s, then the stand
        /// clip. Returns null without metadata.
        /// </summary>
        private AnimationClip FindNasrunRunClip()
        {
            if (_meta == null) return null;
            if (_gender == RensarenGender.Female)
                return _meta.FindClip("nasrun1_woman_run") ?? _meta.FindClip("123123") ?? _meta.FindClip("nasrun1_woman_stand");
            AnimationClip manRun = _meta.FindClip("nasrun1_man_run");
            if (manRun != null) return manRun;
            if (_meta.clips != null)
            {
                for (int i = 0; i < _meta.clips.Count; i++)
                {
                    AnimationClip c = _meta.clips[i];
                    if (c != null && string.Equals(c.name, "Anim", System.StringComparison.Ordinal) && Mathf.Abs(c.length - 4.8f) < 0.35f)
                        return c;
                }
            }
            return _meta.FindClip("nasrun1_man_stand");
        }

        public bool IsPlayingOneShotClip
        {
            get
            {
                // Reads the component's default clip property and its wrap mode; only a playing
                // Once clip counts.
                return _legacyAnim != null && _legacyAnim.isPlaying && _legacyAnim.clip != null
                    && _legacyAnim.clip.wrapMode == WrapMode.Once;
            }
        }

        /// <summary>
        /// Plays a skill clip and returns its expected duration in seconds. It returns 0 when
        /// frozen or when no clip is found, and plays ride_idle and returns 0.45 when mounted.
        /// </summary>
        public float PlaySkillAction(string aniGroup, int actionId, int weaponId, bool loop = false, float crossFade = 0.06f, float targetMaxDur = 0f)
        {
            if (_charRoot == null || _meta == null || _animFrozen) return 0f;
            if (_isMountedOffsetActive)
            {
                PlayActionState("ride_idle", 0, true, 0.08f);
                return 0.45f;
            }

            RensarenItemDef weaponItem = ResolveWeaponItem(weaponId);
            string fallbackGroup = ResolveEffectiveActionGroup(MapWeaponToActionGroup(weaponItem));
            // An empty aniGroup falls back to the weapon's group; both groups go through
            // ResolveEffectiveActionGroup.
            string primaryGroup = ResolveEffectiveActionGroup(string.IsNullOrEmpty(aniGroup) ? fallbackGroup : aniGroup);

            AnimationClip clip = null;
            if (actionId > 0)
            {
                clip = FindExactActionClip(primaryGroup, actionId) ?? FindExactActionClip(fallbackGroup, actionId);
                // For actions 2, 5, 16 and 17, the weapon group's action 2 or 5 stands in unless
                // that group is "default".
                if (clip == null && !string.Equals(fallbackGroup, "default", System.StringComparison.OrdinalIgnoreCase))
                {
                    switch (actionId)
                    {
                        case 2:
                        case 5:
                        case 16:
                        case 17:
                            clip = FindExactActionClip(fallbackGroup, 2) ?? FindExactActionClip(fallbackGroup, 5);
                            break;
                    }
                }
                if (clip == null)
                {
                    clip = FindExactActionClip("default", actionId);
                }
                if (clip == null)
                {
                    // Paired ids stand in for each other: 26 and 27, 40 and 41, 91 and 92; other
                    // ids give 0 and skip this step.
                    int altId = actionId == 26 ? 27 : actionId == 27 ? 26
                        : actionId == 40 ? 41 : actionId == 41 ? 40
                        : actionId == 91 ? 92 : actionId == 92 ? 91 : 0;
                    if (altId > 0)
                        clip = FindExactActionClip(primaryGroup, altId) ?? FindExactActionClip(fallbackGroup, altId) ?? FindExactActionClip("default", altId);
                }
            }
            // Reached when actionId is 0 or less or every lookup above failed.
            if (clip == null)
            {
                clip = FindExactActionClip(primaryGroup, 26) ?? FindExactActionClip(primaryGroup, 27) ?? FindExactActionClip(primaryGroup, 2)
                    ?? FindExactActionClip(fallbackGroup, 26) ?? FindExactActionClip(fallbackGroup, 27)
                    ?? FindExactActionClip(fallbackGroup, 2) ?? FindExactActionClip(fallbackGroup, 5)
                    ?? FindExactActionClip("default", 26) ?? FindExactActionClip("default", 2);
            }
            if (clip == null) return 0f;

            // Clearing the key lets the next looping PlayActionState call replay even if it asks
            // for the previous state.
            _curActionKey = "";
            _curActionStateName = "skill";
            _curLocomotionClipName = "";
            _curLocomotionWalkSpeed = 0f;
            float animSpeed = 1f;
            // Lengths under 0.25 s count as 0.25 s for timing.
            float clipLenBase = Mathf.Max(0.25f, clip.length);
            // Only one-shot clips longer than a target above 0.25 are sped up. A 3 s clip with a 2
            // s target plays at 1.5 and lasts 2 s; a 4 s clip with a 1.5 s target clamps to 1.85
            // and lasts about 2.16 s.
            if (!loop && targetMaxDur > 0.25f && clipLenBase > targetMaxDur)
            {
                animSpeed = Mathf.Clamp(clipLenBase / targetMaxDur, 1f, 1.85f);
            }
            float predictedDur = clipLenBase / animSpeed;
            // The mouth duration is 55% of the duration, clamped to [0.30, 0.72]; a 2 s clip gives
            // 1.1, clamped to 0.72.
            TriggerMouthExpression(0.62f, Mathf.Clamp(predictedDur * 0.55f, 0.30f, 0.72f));
            PlayClipInternal(clip, loop, crossFade, animSpeed);
            return predictedDur;
        }

        public void SetWeaponsTemporarilyHidden(bool hidden)
        {
            // The flag is kept so ReapplyWeaponHiddenState can hide weapons again after they are
            // rebuilt.
            _weaponsHiddenForStall = hidden;
            if (_mainWeaponGo != null) _mainWeaponGo.SetActive(!hidden);
            if (_offhandWeaponGo != null) _offhandWeaponGo.SetActive(!hidden);
            if (_shieldGo != null) _shieldGo.SetActive(!hidden);
        }

        public void ReapplyWeaponHiddenState()
        {
            // Only re-hides; when the flag is false, nothing is shown again.
            if (_weaponsHiddenForStall) SetWeaponsTemporarilyHidden(true);
        }

        public Transform GetWeaponOrHandTransform(bool left = false)
        {
            // Right side returns the main weapon; left side returns the offhand weapon, then the
            // shield; otherwise the hand bone.
            if (!left && _mainWeaponGo != null) return _mainWeaponGo.transform;
            if (left && _offhandWeaponGo != null) return _offhandWeaponGo.transform;
            if (left && _shieldGo != null) return _shieldGo.transform;
            return GetHandTransform(left);
        }

        /// <summary>
        /// Estimates a hilt and tip in the weapon's local space from mesh bounds, taking the blade
        /// to run along negative Z. Without a weapon, it uses the hand with a tip at Z -6.5.
        /// </summary>
        public bool TryGetWeaponBladeSegment(bool left, out Transform weaponTf, out Vector3 localHilt, out Vector3 localTip)
        {
            GameObject wg = left ? _offhandWeaponGo : _mainWeaponGo;
            if (wg == null)
            {
                weaponTf = GetHandTransform(left);
                localHilt = Vector3.zero;
                localTip = new Vector3(0f, 0f, -6.5f);
                return weaponTf != null;
            }
            weaponTf = wg.transform;
            float minZ = -7.5f;
            float maxZ = 0.5f;
            float centerX = 0f;
            float centerY = 0f;
            // Z extents are merged over all child meshes, while X and Y come from the first valid
            // mesh only; bounds are in each mesh's own space, ignoring child transforms.
            bool anyMesh = false;
            MeshFilter[] filters = wg.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] == null || filters[i].sharedMesh == null) continue;
                Bounds b = filters[i].sharedMesh.bounds;
                if (!anyMesh)
                {
                    minZ = b.min.z;
                    maxZ = b.max.z;
                    centerX = b.center.x;
                    centerY = b.center.y;
                    anyMesh = true;
                }
                else
                {
                    if (b.min.z < minZ) minZ = b.min.z;
                    if (b.max.z > maxZ) maxZ = b.max.z;
                }
            }
            // Example with minZ -10: hilt = min(-0.85, -1.6) = -1.6, and tip = min(-3.6, -9.8) =
            // -9.8. With no meshes, minZ stays -7.5, giving a hilt of -1.2 and a tip of -7.35.
            float hiltZ = Mathf.Min(-0.85f, minZ * 0.16f);
            float tipZ = Mathf.Min(hiltZ - 2f, minZ * 0.98f);
            localHilt = new Vector3(centerX, centerY, hiltZ);
            localTip = new Vector3(centerX, centerY, tipZ);
            return true;
        }

        public Transform GetHandTransform(bool left = false)
        {
            Transform hand = _meta?.FindBone(left ? "Bip01 L Hand" : "Bip01 R Hand");
            // Falls back to the character root, then to this component's transform.
            if (hand == null) hand = _charRoot != null ? _charRoot.transform : transform;
            return hand;
        }

        /// <summary>
        /// Turns a skill bone name into a transform plus an offset. attachToBoneLocal is set when
        /// the returned transform is a bone or weapon rather than this object. Checks run in order,
        /// with "*", pelvis and "ai_end" matched before the case-insensitive hand and finger
        /// substring tests.
        /// </summary>
        public Transform GetSkillBoneTransform(string boneName, out Vector3 fallbackLocalOffset, out bool attachToBoneLocal)
        {
            fallbackLocalOffset = Vector3.zero;
            attachToBoneLocal = false;
            if (string.IsNullOrEmpty(boneName) || string.Equals(boneName, "none", System.StringComparison.OrdinalIgnoreCase))
                return transform;
            string n = boneName.Trim();
            if (n == "*")
            {
                // Example: a pelvis height of 9.87 gives an offset of about 5.43.
                fallbackLocalOffset = new Vector3(0f, GetPelvisLocalY() * 0.55f, 0f);
                return transform;
            }
            if (string.Equals(n, "Bip01", System.StringComparison.OrdinalIgnoreCase) || string.Equals(n, "Bip01 Pelvis", System.StringComparison.OrdinalIgnoreCase))
            {
                fallbackLocalOffset = GetPelvisLocalPosition();
                return transform;
            }
            if (string.Equals(n, "ai_end", System.StringComparison.OrdinalIgnoreCase))
            {
                attachToBoneLocal = true;
                Transform ww;
                Vector3 lh, lt;
                if (TryGetWeaponBladeSegment(false, out ww, out lh, out lt) && ww != null)
                {
                    // The blade tip becomes the offset on the main weapon's transform.
                    fallbackLocalOffset = lt;
                    return ww;
                }
                return GetWeaponOrHandTransform(false);
            }
            if (n.IndexOf("R Hand", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                attachToBoneLocal = true;
                return GetHandTransform(false);
            }
            if (n.IndexOf("L Hand", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                attachToBoneLocal = true;
                return GetHandTransform(true);
            }
            if (n.IndexOf("R Finger", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                attachToBoneLocal = true;
                Transform fb = _meta?.FindBone(n);
                // An unknown finger name falls back to "Bip01 R Finger2", then to the right weapon
                // or hand.
                if (fb == null) fb = _meta?.FindBone("Bip01 R Finger2") ?? GetWeaponOrHandTransform(false);
                return fb;
            }
            Transform skillBone = _meta?.FindBone(n);
            if (skillBone != null)
            {
                attachToBoneLocal = true;
                return skillBone;
            }
            // Unmatched names use this object with a zero offset and no bone attachment.
            return transform;
        }

        /// <summary>
        /// Returns the pelvis position in this object's local space, clamped to ±6 on X and Z and
        /// to [9, 11.4] on Y, each scaled by the character root's local scale. A raw Y of 8 at
        /// scale 1 becomes 9. Without a pelvis bone, it returns (0, 9.87·scale.y, 0).
        /// </summary>
        public Vector3 GetPelvisLocalPosition()
        {
            Vector3 ls = _charRoot != null ? _charRoot.transform.localScale : Vector3.one;
            Transform pelvis = _meta?.FindBone("Bip01") ?? _meta?.FindBone("Bip01 Pelvis");
            Transform pelvisTf = pelvis;
            if (pelvisTf != null && transform != null)
            {
                Vector3 rawLocalPos = transform.InverseTransformPoint(pelvisTf.position);
                return new Vector3(
                    Mathf.Clamp(rawLocalPos.x, -6f * ls.x, 6f * ls.x),
                    Mathf.Clamp(rawLocalPos.y, 9.00f * ls.y, 11.40f * ls.y),
                    Mathf.Clamp(rawLocalPos.z, -6f * ls.z, 6f * ls.z)
                );
            }
            return new Vector3(0f, 9.87f * ls.y, 0f);
        }

        public float GetPelvisLocalY()
        {
            return GetPelvisLocalPosition().y;
        }

        /// <summary>
        /// Returns false only when there is no character root. Any Animator on the root is disabled
        /// and destroyed at once, so only the legacy Animation component is left to animate it.
        /// </summary>
        private bool EnsureLegacyAnimationComponent()
        {
            if (_charRoot == null) return false;
            Animator stray = _charRoot.GetComponent<Animator>();
            if (stray != null)
            {
                stray.enabled = false;
                DestroyImmediate(stray);
            }
            // Setup runs only while the field is null; an existing cached component keeps its
            // settings.
            if (_legacyAnim == null)
            {
                _legacyAnim = _charRoot.GetComponent<Animation>();
                if (_legacyAnim == null) _legacyAnim = _charRoot.AddComponent<Animation>();
                _legacyAnim.playAutomatically = false;
                _legacyAnim.animatePhysics = false;
                _legacyAnim.cullingType = AnimationCullingType.AlwaysAnimate;
            }
            return true;
        }
    }
}
