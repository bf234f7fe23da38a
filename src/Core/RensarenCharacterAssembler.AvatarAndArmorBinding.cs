/*
 * Builds a character's visible job suit, avatar costume, armor and weapons from item definitions,
 * by resolving model paths and copying meshes and materials from catalog prefabs onto slot
 * renderers bound to the character skeleton. Job-suit and avatar paths are resolved from the
 * item's stored path, or built from its code, then bound through BindAvatarBsr, and body and armor
 * renderers are hidden by matching substrings in their names. Armor goes through BindArmorBsr and
 * ConfigureSingleArmorSmr, and weapons and shield through ApplyWeaponAndShield. Every material
 * copy made here is added to _runtimeMaterials, which SpawnAlchemyPreviewAura hands to the aura
 * component.
 */
using System;
using UnityEngine;
using RENSAREN.Data;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Shows the job suit for jobSuitId on its own slot, or clears it when the id is zero or
        /// negative, the character is awakened, or the item, path or prefab cannot be found.
        /// </summary>
        public void ApplyJobSuitVisual(int jobSuitId, bool nasrunAwakened = false)
        {
            if (_jobSuitSmr == null && _charRoot != null)
            {
                _jobSuitSmr = CreateOrGetArmorSlot("__Job_Suit");
            }
            // Clears the previous suit before any early return, so a failed or removed suit never
            // leaves the old mesh visible.
            DisableAvatarSlot(_jobSuitSmr);

            if (_charRoot == null || jobSuitId <= 0 || nasrunAwakened) return;

            var def = RensarenWorldDatabase.Instance?.GetItem(jobSuitId);
            if (def == null) return;

            string bsr = ResolveJobSuitBsr(def, _race, _gender);
            if (string.IsNullOrEmpty(bsr)) return;

            // A false result means no mesh was bound, so the banner and costume pieces stay as
            // they were.
            if (!BindAvatarBsr(_jobSuitSmr, bsr, false, null)) return;

            // Always hide default Avatar Flag (Banner) when a full Job Suit is equipped
            DisableAvatarSlot(_avatarFlagSmr);

            // Job type is read from both the resolved path and the item code, because a path built
            // from the fallback table may differ from the code.
            string path = bsr.ToLowerInvariant();
            string code = (def.code ?? "").ToUpperInvariant();
            bool isThief = path.Contains("thief") || code.Contains("_THIEF_");
            bool isTrader = path.Contains("avatar_trader") || code.Contains("_TRADER_");
            bool isHunter = path.Contains("avatar_hunter") || code.Contains("_HUNTER_");

            // Each full suit hides wings, dress, hat and attachment, and the job decides what else
            // goes: a trader hides hair but keeps arms, a hunter hides arms but keeps hair, a
            // thief hides both.
            if (isThief || isTrader || isHunter)
            {
                if (_avatarWingGo != null) _avatarWingGo.SetActive(false);
                DisableAvatarSlot(_avatarDressSmr);
                DisableAvatarSlot(_avatarHatSmr);
                DisableAvatarSlot(_avatarAttachSmr);
                
                bool hideArms = isThief || isHunter;
                bool hideHair = isThief || isTrader;
                HideCombatBodyForFullAvatar(hideArms, hideHair);
            }

            // Set only after a successful bind; every early return leaves this flag unchanged.
            _statusMpbDirty = true;
        }

        /// <summary>
        /// Returns a lower-case path under "res/" with the gender folder forced to match, or null
        /// when the item has no path and its code names none of thief, hunter or trader. If the
        /// catalog has neither the path nor its fallback, the unchecked path is still returned.
        /// </summary>
        private static string ResolveJobSuitBsr(RensarenGameItemDef def, RensarenRace race, RensarenGender gender)
        {
            if (def == null) return null;
            bool female = gender == RensarenGender.Female;
            bool eu = race == RensarenRace.Europe;
            string mw = female ? "woman_item" : "man_item";
            // Backslashes become slashes and the path is lower-cased, so later Replace and
            // StartsWith checks need only match one form.
            string path = (def.bsr ?? "").Trim().Replace('\\', '/').ToLowerInvariant();
            if (string.IsNullOrEmpty(path))
            {
                string code = (def.code ?? "").ToUpperInvariant();
                // "_EU_" in the code forces Europe. Otherwise a Europe character uses Europe
                // unless the code has "_CH_". Example: Europe race, code "JOB_CH_THIEF_1", male →
                // "res/item/china/man_item/thief_02.bsr".
                bool useEu = code.Contains("_EU_") || (eu && !code.Contains("_CH_"));
                string region = useEu ? "europe" : "china";
                string folder = "res/item/" + region + "/" + mw + "/";
                if (code.Contains("_THIEF_")) path = folder + (useEu ? "thief_eu_01.bsr" : "thief_02.bsr");
                else if (code.Contains("_HUNTER_")) path = folder + (useEu ? "hunter_eu_01.bsr" : "hunter_02.bsr");
                else if (code.Contains("_TRADER_")) path = folder + (useEu ? "trader_eu_01.bsr" : "trader_02.bsr");
            }
            if (string.IsNullOrEmpty(path)) return null;
            // Leading slashes are stripped before prefixing, so "/item/x.bsr" becomes
            // "res/item/x.bsr" rather than "res//item/x.bsr".
            if (!path.StartsWith("res/")) path = "res/" + path.TrimStart('/');
            if (female) path = path.Replace("/man_item/", "/woman_item/");
            else path = path.Replace("/woman_item/", "/man_item/");

            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat != null && cat.GetModelPrefab(path) != null) return path;

            // The replacements run in sequence, so numbered variants fall back to the base model:
            // "thief_04.bsr" → "thief_02.bsr", and "thief_eu_03.bsr" → "thief_eu_02.bsr" →
            // "thief_eu_01.bsr".
            string fallback = path.Replace("_04.bsr", "_02.bsr").Replace("_03.bsr", "_02.bsr").Replace("_eu_03.bsr", "_eu_01.bsr").Replace("_eu_02.bsr", "_eu_01.bsr");
            if (cat != null && cat.GetModelPrefab(fallback) != null) return fallback;
            return path;
        }

        /// <summary>
        /// Returns a bit mask read by ApplyAvatarDressBodyVisibility: bit 1 hair, 2 torso upper, 3
        /// torso lower, 4 pelvis, 5 upper arm, 6 lower arm, 11 thigh, 12 calf, 13 foot. The first
        /// substring that matches wins, so the order of these checks matters.
        /// </summary>
        private static int GetAvatarDressHidePartMask(string dressBsr)
        {
            string path = (dressBsr ?? "").ToLowerInvariant();
            if (path.Contains("avatar_w_angel_wing_dress")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 11) | (1 << 13);
            if (path.Contains("avatar_m_angel_wing_dress")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_w_devil_wing_dress")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_devil_wing_dress")) return (1 << 2) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            // Example: a women's carnival dress gives (1<<2)|(1<<4) = 20, so only the upper torso
            // and pelvis body meshes are hidden.
            if (path.Contains("avatar_w_carnival")) return (1 << 2) | (1 << 4);
            if (path.Contains("avatar_m_carnival")) return (1 << 2) | (1 << 4) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_w_sparta")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 6) | (1 << 13);
            if (path.Contains("avatar_m_sparta")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6) | (1 << 13);
            if (path.Contains("avatar_m_admiral") || path.Contains("avatar_w_admiral")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_chingchu") || path.Contains("avatar_w_chingchu")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_fairy_dress")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_hwarang") || path.Contains("avatar_w_hwarang")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_piratecrew") || path.Contains("avatar_w_piratecrew")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_turkey") || path.Contains("avatar_w_turkey")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_earthspirit")) return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 11) | (1 << 12) | (1 << 13);
            if (path.Contains("avatar_m_darklknight") || path.Contains("avatar_w_darklknight")) return (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6) | (1 << 11) | (1 << 12) | (1 << 13);
            // Any other path containing "nasrun" reaches this branch, which also sets bit 1, so
            // hair is hidden too.
            if (path.Contains("nasrun")) return (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6) | (1 << 11) | (1 << 12) | (1 << 13);
            // An unmatched dress hides every listed part except hair: 4+8+16+32+64+2048+4096+8192
            // = 14460.
            return (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6) | (1 << 11) | (1 << 12) | (1 << 13);
        }

        /// <summary>
        /// Always hides the six armor slot renderers, then shows or hides each cached body mesh by
        /// the first name match in the chain below. A name that matches none of the listed
        /// substrings keeps its current active state.
        /// </summary>
        private void ApplyAvatarDressBodyVisibility(int hideMask)
        {
            if (_headSlotSmr != null) _headSlotSmr.gameObject.SetActive(false);
            if (_shoulderSlotSmr != null) _shoulderSlotSmr.gameObject.SetActive(false);
            if (_chestSlotSmr != null) _chestSlotSmr.gameObject.SetActive(false);
            if (_legsSlotSmr != null) _legsSlotSmr.gameObject.SetActive(false);
            if (_handsSlotSmr != null) _handsSlotSmr.gameObject.SetActive(false);
            if (_feetSlotSmr != null) _feetSlotSmr.gameObject.SetActive(false);

            bool hideHair = (hideMask & (1 << 1)) != 0;
            bool hideTorsoUpper = (hideMask & (1 << 2)) != 0;
            bool hideTorsoLower = (hideMask & (1 << 3)) != 0;
            bool hidePelvis = (hideMask & (1 << 4)) != 0;
            bool hideArmUpper = (hideMask & (1 << 5)) != 0;
            bool hideArmLower = (hideMask & (1 << 6)) != 0;
            bool hideThigh = (hideMask & (1 << 11)) != 0;
            bool hideCalf = (hideMask & (1 << 12)) != 0;
            bool hideFoot = (hideMask & (1 << 13)) != 0;

            foreach (var bodyCache in _bodyRenderers)
            {
                var smr = bodyCache.Item1;
                if (smr == null) continue;
                string name = smr.name.ToLowerInvariant();
                // Face meshes are checked first and forced on, so no mask bit can hide them.
                if (name.Contains("face"))
                {
                    smr.gameObject.SetActive(true);
                }
                else if (name.Contains("hair") || name.Contains("ponytail") || name.Contains("bang"))
                {
                    smr.gameObject.SetActive(!hideHair);
                }
                else if (name.Contains("torso_upper"))
                {
                    smr.gameObject.SetActive(!hideTorsoUpper);
                }
                else if (name.Contains("torso_lower"))
                {
                    smr.gameObject.SetActive(!hideTorsoLower);
                }
                else if (name.Contains("pelvis"))
                {
                    smr.gameObject.SetActive(!hidePelvis);
                }
                else if (name.Contains("arm_upper"))
                {
                    smr.gameObject.SetActive(!hideArmUpper);
                }
                else if (name.Contains("arm_lower") || name.Contains("arm_fore"))
                {
                    smr.gameObject.SetActive(!hideArmLower);
                }
                else if (name.Contains("thigh"))
                {
                    smr.gameObject.SetActive(!hideThigh);
                }
                else if (name.Contains("calf"))
                {
                    smr.gameObject.SetActive(!hideCalf);
                }
                else if (name.Contains("foot") || name.Contains("feet"))
                {
                    smr.gameObject.SetActive(!hideFoot);
                }
            }
        }

        /// <summary>
        /// Used when a full job suit covers the body. Torso, pelvis, leg and foot meshes are always
        /// hidden, and arms and hair follow the flags.
        /// </summary>
        private void HideCombatBodyForFullAvatar(bool hideArmsAndHands, bool hideHair = false)
        {
            if (_headSlotSmr != null) _headSlotSmr.gameObject.SetActive(false);
            if (_shoulderSlotSmr != null) _shoulderSlotSmr.gameObject.SetActive(false);
            if (_chestSlotSmr != null) _chestSlotSmr.gameObject.SetActive(false);
            if (_legsSlotSmr != null) _legsSlotSmr.gameObject.SetActive(false);
            if (_handsSlotSmr != null) _handsSlotSmr.gameObject.SetActive(false);
            if (_feetSlotSmr != null) _feetSlotSmr.gameObject.SetActive(false);

            foreach (var bodyCache in _bodyRenderers)
            {
                var smr = bodyCache.Item1;
                if (smr == null) continue;
                string mName = smr.name.ToLowerInvariant();
                bool isArm = mName.Contains("arm_upper") || mName.Contains("arm_lower") || mName.Contains("arm_fore");
                bool isHair = mName.Contains("hair") || mName.Contains("ponytail") || mName.Contains("bang");
                // The hide test runs before the show tests, and a name matched by none of them,
                // such as a face mesh, keeps its current state. An arm or hair mesh that is not
                // hidden is switched back on here, so a previous suit that hid it does not leave
                // it off.
                if (mName.Contains("torso_") || mName.Contains("pelvis") || mName.Contains("thigh") || mName.Contains("calf") || mName.Contains("foot") || mName.Contains("feet") ||
                    (hideArmsAndHands && isArm) || (hideHair && isHair))
                    smr.gameObject.SetActive(false);
                else if (isArm && !hideArmsAndHands)
                    smr.gameObject.SetActive(true);
                else if (isHair && !hideHair)
                    smr.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Returns def.bsr as stored, or a path built from the code when it is empty, with the
        /// gender marker swapped to match isFemale. Returns null or empty when neither gives a
        /// path.
        /// </summary>
        private static string ResolveAvatarBsr(RensarenGameItemDef def, bool isFemale)
        {
            if (def == null) return null;
            string path = def.bsr, code = (def.code ?? "").ToUpperInvariant();
            string suffix = isFemale ? "w" : "m";
            if (string.IsNullOrEmpty(path))
            {
                // Checks run in order, so "NASRUN_YELLOW" must come before "NASRUN", which would
                // otherwise also match it. Example: female, code "X_NASRUN_YELLOW" →
                // "res/item/avatar/avatar_w_nasrun_yellow.bsr".
                if (code.Contains("ANGEL_WING")) path = "res/item/avatar/avatar_" + suffix + "_angel_wing_dress.bsr";
                else if (code.Contains("DEVIL_WING")) path = "res/item/avatar/avatar_" + suffix + "_devil_wing_dress.bsr";
                else if (code.Contains("CH_WEDDING")) path = "res/item/avatar/avatar_" + suffix + "_ch_wedding_hat.bsr";
                else if (code.Contains("EU_WEDDING")) path = "res/item/avatar/avatar_" + suffix + "_eu_wedding_hat.bsr";
                else if (code.Contains("PIRATE")) path = "res/item/avatar/avatar_" + suffix + "_pirate_hat.bsr";
                else if (code.Contains("HALLOWEEN_HAT")) path = "res/item/avatar/avatar_" + suffix + "_halloween_hat.bsr";
                else if (code.Contains("HALLOWEEN_ATTACH")) path = "res/item/avatar/avatar_" + suffix + "_halloween_attach.bsr";
                else if (code.Contains("ARABIA_ATTACH")) path = "res/item/avatar/avatar_" + suffix + "_arabia_attach.bsr";
                else if (code.Contains("NASRUN_YELLOW")) path = "res/item/avatar/avatar_" + suffix + "_nasrun_yellow.bsr";
                else if (code.Contains("NASRUN")) path = "res/item/avatar/avatar_" + suffix + "_nasrun.bsr";
                else if (code.Contains("DRAGON_FLAG")) path = isFemale ? "res/item/avatar/e060529_golddragonflag_f.bsr" : "res/item/avatar/e060529_golddragonflag_m.bsr";
            }
            if (!string.IsNullOrEmpty(path))
            {
                // Swaps both naming styles: "avatar_m_" → "avatar_w_" and "_m.bsr" → "_f.bsr", or
                // the reverse for male. Unlike job-suit paths, case and the "res/" prefix are left
                // as stored.
                if (isFemale) path = path.Replace("avatar_m_", "avatar_w_").Replace("_m.bsr", "_f.bsr");
                else path = path.Replace("avatar_w_", "avatar_m_").Replace("_f.bsr", "_m.bsr");
            }
            return path;
        }

        /// <summary>
        /// Children are hidden as well, because BindAvatarBsr puts extra sub-meshes in child
        /// objects of the slot.
        /// </summary>
        private static void DisableAvatarSlot(SkinnedMeshRenderer slotSmr)
        {
            if (slotSmr == null) return;
            slotSmr.gameObject.SetActive(false);
            for (int i = slotSmr.transform.childCount - 1; i >= 0; --i) slotSmr.transform.GetChild(i).gameObject.SetActive(false);
        }

        /// <summary>
        /// Copies each skinned mesh of the prefab onto the slot, and returns true only if at least
        /// one was bound. With wingsOnly, only meshes named "nasrun02" or "nasrun03" are kept.
        /// Sub-objects left over from an earlier binding with more meshes stay hidden by the
        /// DisableAvatarSlot call.
        /// </summary>
        private bool BindAvatarBsr(SkinnedMeshRenderer targetSmr, string bsrPath, bool wingsOnly, Color? nasrunWingColor)
        {
            if (targetSmr == null) return false;
            DisableAvatarSlot(targetSmr);
            if (string.IsNullOrEmpty(bsrPath) || RensarenDatabase.Instance?.Catalog == null) return false;
            GameObject prefab = RensarenDatabase.Instance.Catalog.GetModelPrefab(bsrPath);
            if (prefab == null) return false;

            SkinnedMeshRenderer[] sourceSmrs = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (sourceSmrs == null || sourceSmrs.Length == 0) return false;

            // Counts bound meshes, not source indexes, so skipped sources leave no gaps: the first
            // bound mesh goes on targetSmr itself and later ones on "__AvSub_1", "__AvSub_2", and
            // so on.
            int childIndex = 0;
            for (int i = 0; i < sourceSmrs.Length; ++i)
            {
                var sourceSmr = sourceSmrs[i];
                if (sourceSmr == null || sourceSmr.sharedMesh == null) continue;
                string sourceName = (sourceSmr.name ?? "").ToLowerInvariant();
                bool sourceIsWing = sourceName.Contains("nasrun02") || sourceName.Contains("nasrun03");
                if (wingsOnly && !sourceIsWing) continue;

                SkinnedMeshRenderer targetChildSmr;
                if (childIndex == 0)
                {
                    targetChildSmr = targetSmr;
                }
                else
                {
                    string childName = string.Format("__AvSub_{0}", childIndex);
                    // Children are found again by name and reused, so calling this again does not
                    // pile up duplicate objects.
                    Transform existing = targetSmr.transform.Find(childName);
                    GameObject childGo = existing != null ? existing.gameObject : new GameObject(childName);
                    if (existing == null) childGo.transform.SetParent(targetSmr.transform, false);
                    childGo.layer = targetSmr.gameObject.layer;
                    targetChildSmr = childGo.GetComponent<SkinnedMeshRenderer>();
                    if (targetChildSmr == null) targetChildSmr = childGo.AddComponent<SkinnedMeshRenderer>();
                    targetChildSmr.updateWhenOffscreen = true;
                }

                // Every copied mesh is driven by the character's own skeleton, with "Bip01" as
                // root bone or the character root when that bone is missing.
                if (_meta != null && _meta.skeletonBones != null)
                {
                    targetChildSmr.bones = _meta.skeletonBones;
                    targetChildSmr.rootBone = _meta.FindBone("Bip01") ?? _charRoot.transform;
                }

                targetChildSmr.sharedMesh = sourceSmr.sharedMesh;
                targetChildSmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                targetChildSmr.receiveShadows = true;
                Material[] mats = sourceSmr.sharedMaterials;
                if (mats != null && mats.Length > 0)
                {
                    // Each material is copied, so the tuning below never changes the shared prefab
                    // asset. A null source entry stays null in the new array.
                    Material[] runtimeMats = new Material[mats.Length];
                    for (int m = 0; m < mats.Length; ++m)
                    {
                        if (mats[m] == null) continue;
                        Material rm = new Material(mats[m]);
                        _runtimeMaterials.Add(rm);
                        // Tinted wing materials get the colour on whichever of "_Color" or
                        // "_BaseColor" exists, and shadows are turned off for the whole renderer,
                        // overriding the On set above.
                        if (sourceIsWing && nasrunWingColor.HasValue)
                        {
                            if (rm.HasProperty("_Color")) rm.SetColor("_Color", nasrunWingColor.Value);
                            if (rm.HasProperty("_BaseColor")) rm.SetColor("_BaseColor", nasrunWingColor.Value);
                            if (rm.HasProperty("_Boost")) rm.SetFloat("_Boost", 2.1f);
                            if (rm.HasProperty("_Cull")) rm.SetFloat("_Cull", 0f);
                            targetChildSmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            targetChildSmr.receiveShadows = false;
                        }
                        else
                        {
                            if (rm.HasProperty("_Cull")) rm.SetFloat("_Cull", 0f);
                            TuneMaterialSurface(rm, 0.66f, 0.5f, 0.26f, 0.08f, 0.12f, 0.18f, 0.94f, -1f);
                        }
                        runtimeMats[m] = rm;
                    }
                    targetChildSmr.sharedMaterials = runtimeMats;
                }
                targetChildSmr.gameObject.SetActive(true);
                childIndex++;
            }
            // False here means every source mesh was null or was filtered out by wingsOnly.
            return childIndex > 0;
        }

        /// <summary>
        /// Replaces any earlier preview object with a new child of the character root on the same
        /// layer. The orbit is given "Bip01 Spine1", else "Bip01 Pelvis", which is null when _meta
        /// is missing or neither bone is found.
        /// </summary>
        public void SpawnAlchemyPreviewAura(Color auraColor)
        {
            if (_charRoot == null) return;
            if (_avatarVisualRoot != null)
            {
                Destroy(_avatarVisualRoot);
                _avatarVisualRoot = null;
            }
            _avatarVisualRoot = new GameObject("__AlchemyPreviewVfx");
            _avatarVisualRoot.transform.SetParent(_charRoot.transform, false);
            _avatarVisualRoot.layer = _charRoot.layer;
            var orbit = _avatarVisualRoot.AddComponent<RensarenAvatarGlintOrbit>();
            Transform spine = _meta?.FindBone("Bip01 Spine1") ?? _meta?.FindBone("Bip01 Pelvis");
            // Passes the live runtime material list collected by the binding methods, not a copy.
            orbit.Configure(spine, auraColor, _runtimeMaterials);
        }

        /// <summary>
        /// Binds an armor model onto a slot, with extra sub-meshes on "__Sub_i" children named by
        /// source index. The slot is hidden when the path is empty or no prefab resolves.
        /// </summary>
        private void BindArmorBsr(SkinnedMeshRenderer targetSmr, string bsrPath, string codeHint, float normalPush = 0.02f)
        {
            if (targetSmr == null) return;
            // Old sub-meshes are hidden first, so a model with fewer parts than the last one shows
            // no leftovers.
            for (int i = targetSmr.transform.childCount - 1; i >= 0; --i) targetSmr.transform.GetChild(i).gameObject.SetActive(false);
            if (string.IsNullOrEmpty(bsrPath) || RensarenDatabase.Instance.Catalog == null) { targetSmr.gameObject.SetActive(false); return; }
            GameObject prefab = ResolveModelPrefabWithDegreeFallback(bsrPath, _gender, false);
            if (prefab == null) { targetSmr.gameObject.SetActive(false); return; }

            var sourceSmrs = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            string itemHint = !string.IsNullOrEmpty(bsrPath) ? bsrPath : codeHint;
            // Prefabs with no skinned meshes fall through to the static MeshFilter path below,
            // which binds one mesh onto the slot.
            if (sourceSmrs != null && sourceSmrs.Length > 0)
            {
                ConfigureSingleArmorSmr(targetSmr, sourceSmrs[0].sharedMesh, sourceSmrs[0].sharedMaterials, normalPush, itemHint);
                for (int i = 1; i < sourceSmrs.Length; ++i)
                {
                    string childName = string.Format("__Sub_{0}", i);
                    Transform existing = targetSmr.transform.Find(childName);
                    GameObject childGo = existing != null ? existing.gameObject : new GameObject(childName);
                    if (existing == null) childGo.transform.SetParent(targetSmr.transform, false);
                    childGo.layer = targetSmr.gameObject.layer;
                    var childSmr = childGo.GetComponent<SkinnedMeshRenderer>();
                    if (childSmr == null) childSmr = childGo.AddComponent<SkinnedMeshRenderer>();
                    childSmr.updateWhenOffscreen = true;
                    ConfigureSingleArmorSmr(childSmr, sourceSmrs[i].sharedMesh, sourceSmrs[i].sharedMaterials, normalPush, itemHint);
                }
                return;
            }

            var sourceMf = prefab.GetComponentInChildren<MeshFilter>(true);
            var sourceMr = prefab.GetComponentInChildren<MeshRenderer>(true);
            Mesh fallbackMesh = sourceMf != null ? sourceMf.sharedMesh : null;
            Material[] fallbackMats = sourceMr != null ? sourceMr.sharedMaterials : null;
            ConfigureSingleArmorSmr(targetSmr, fallbackMesh, fallbackMats, normalPush, itemHint);
        }

        /// <summary>
        /// A null mesh hides the renderer. Otherwise it binds to the character skeleton and tunes
        /// material copies by weight class guessed from itemHint.
        /// </summary>
        private void ConfigureSingleArmorSmr(SkinnedMeshRenderer targetSmr, Mesh m, Material[] mats, float normalPush, string itemHint = null)
        {
            if (m == null) { targetSmr.gameObject.SetActive(false); return; }
            if (_meta != null && _meta.skeletonBones != null)
            {
                targetSmr.bones = _meta.skeletonBones;
                targetSmr.rootBone = _meta.FindBone("Bip01") ?? _charRoot.transform;
            }
            targetSmr.sharedMesh = m;
            if (mats != null && mats.Length > 0)
            {
                string code = (itemHint ?? "").ToLowerInvariant();
                // Heavy wins over light: a hint "leather_plate_03.bsr" contains "plate", so it is
                // tuned as heavy. A hint with no keyword uses the default tuning.
                bool isHeavy = code.Contains("heavy") || code.Contains("armor") || code.Contains("plate") || code.Contains("mail");
                bool isLight = !isHeavy && (code.Contains("light") || code.Contains("protector") || code.Contains("leather"));
                Material[] runtimeMats = new Material[mats.Length];
                for (int i = 0; i < mats.Length; ++i)
                {
                    if (mats[i] != null)
                    {
                        Material rm = new Material(mats[i]);
                        _runtimeMaterials.Add(rm);
                        // Only materials that define "_NormalPush" get the offset, 0.02 by
                        // default.
                        if (rm.HasProperty("_NormalPush")) rm.SetFloat("_NormalPush", normalPush);
                        if (isHeavy) TuneMaterialSurface(rm, 0.72f, 0.7f, 0.46f, 0.4f, 0f, 0.24f, 0.94f, -1f);
                        else if (isLight) TuneMaterialSurface(rm, 0.68f, 0.62f, 0.34f, 0.2f, 0.08f, 0.2f, 0.94f, -1f);
                        else TuneMaterialSurface(rm, 0.64f, 0.52f, 0.26f, 0.08f, 0.12f, 0.18f, 0.94f, -1f);
                        runtimeMats[i] = rm;
                    }
                }
                targetSmr.sharedMaterials = runtimeMats;
            }
            targetSmr.gameObject.SetActive(true);
        }

        /// <summary>
        /// Stored before any other work in ApplyWeaponAndShield, so it holds the requested id even
        /// when that call returns early.
        /// </summary>
        public int EquippedWeaponId { get; private set; }
        public bool HasOffhandWeapon { get { return _offhandWeaponGo != null; } }
        public float CurrentLocomotionWalkSpeed
        {
            get
            {
                // Any speed above 0.01 is used. Otherwise it falls back by race: 40 for Europe,
                // 33.3 for others.
                if (_curLocomotionWalkSpeed > 0.01f) return _curLocomotionWalkSpeed;
                return _race == RensarenRace.Europe ? 40f : 33.3f;
            }
        }

        /// <summary>
        /// Rebuilds both hand weapons and the shield from scratch. Old objects are destroyed before
        /// the catalog and skeleton check, so a call that returns early still leaves the hands
        /// empty.
        /// </summary>
        public void ApplyWeaponAndShield(RensarenGender gender, int weaponId, int shieldId, int weaponOptLevel = 0, int shieldOptLevel = 0)
        {
            EquippedWeaponId = weaponId;
            if (_mainWeaponGo != null) Destroy(_mainWeaponGo);
            if (_offhandWeaponGo != null) Destroy(_offhandWeaponGo);
            if (_shieldGo != null) Destroy(_shieldGo);
            var db = RensarenDatabase.Instance;
            if (db.Catalog == null || _meta == null) return;

            // Hand flags and radii are reset to defaults here and set again only by weapons that
            // attach.
            _hasRightWeapon = false;
            _hasLeftWeapon = false;
            _rWeaponRadius = 0.14f;
            _lWeaponRadius = 0.14f;
            _mainWeaponIsLeft = false;
            _mainWeaponAllows2H = false;
            _mainAnchorHand = null;
            _mainOtherHand = null;
            // Finger bones are cached only when both hand bones are still unset.
            if (_rHandMid == null && _lHandMid2 == null) CacheFingerBones();

            var entry = RensarenWorldDatabase.Instance?.GetItem(weaponId);
            RensarenItemDef legacyEntry = db.GetItemById(weaponId);
            // When the older database lacks the weapon, a definition is built from the world
            // entry, reusing its path for the female model and putting typeId3 and typeId4 in the
            // last two tid slots.
            if (legacyEntry == null && entry != null && !string.IsNullOrEmpty(entry.bsr))
            {
                legacyEntry = new RensarenItemDef { id = entry.id, code = entry.code, bsr = entry.bsr, bsr_female = entry.bsr, tid = new[] { 0, 0, entry.typeId3, entry.typeId4 } };
            }

            if (legacyEntry != null)
            {
                string weaponPath = gender == RensarenGender.Female && !string.IsNullOrEmpty(legacyEntry.bsr_female)
                    ? legacyEntry.bsr_female : legacyEntry.bsr;
                bool isLeftSocket;
                _mainWeaponGo = AttachSocketPrefab(weaponPath, "Bip01 R HandMid", out isLeftSocket, true, gender, false);
                if (_mainWeaponGo != null)
                {
                    _mainWeaponIsLeft = isLeftSocket;
                    // The socket side comes from AttachSocketPrefab's out parameter, not from the
                    // bone name passed in.
                    if (isLeftSocket) _hasLeftWeapon = true; else _hasRightWeapon = true;
                    AttachSealAndEnchantVfx(_mainWeaponGo, entry, weaponOptLevel, false);
                }

                string offhandPath = legacyEntry.bsr_offhand;
                // With no explicit off-hand model, a "_r.bsr" path maps to its "_l.bsr" twin and
                // the reverse, e.g. "sword_r.bsr" → "sword_l.bsr". Dagger and "/axe_" paths reuse
                // the same model in the off hand.
                if (string.IsNullOrEmpty(offhandPath) && !string.IsNullOrEmpty(weaponPath))
                {
                    if (weaponPath.EndsWith("_r.bsr", StringComparison.OrdinalIgnoreCase)) offhandPath = weaponPath.Substring(0, weaponPath.Length - "_r.bsr".Length) + "_l.bsr";
                    else if (weaponPath.EndsWith("_l.bsr", StringComparison.OrdinalIgnoreCase)) offhandPath = weaponPath.Substring(0, weaponPath.Length - "_l.bsr".Length) + "_r.bsr";
                    else if (weaponPath.IndexOf("dagger_", StringComparison.OrdinalIgnoreCase) >= 0 || weaponPath.IndexOf("/axe_", StringComparison.OrdinalIgnoreCase) >= 0) offhandPath = weaponPath;
                }

                if (!string.IsNullOrEmpty(offhandPath))
                {
                    bool offhandIsLeft;
                    _offhandWeaponGo = AttachSocketPrefab(offhandPath, "Bip01 L HandMid2", out offhandIsLeft, false, gender, true);
                    if (_offhandWeaponGo != null)
                    {
                        if (offhandIsLeft) _hasLeftWeapon = true; else _hasRightWeapon = true;
                        // The off-hand copy takes the main weapon's entry and upgrade level for
                        // its effects.
                        AttachSealAndEnchantVfx(_offhandWeaponGo, entry, weaponOptLevel, false);
                    }
                }
            }

            RensarenGameItemDef shieldEntry = shieldId > 0 ? RensarenWorldDatabase.Instance?.GetItem(shieldId) : null;
            // The older database is checked first, and the world entry's path is used only when
            // that gives no path.
            string shieldPath = db.GetItemById(shieldId)?.bsr;
            if (string.IsNullOrEmpty(shieldPath) && shieldEntry != null) shieldPath = shieldEntry.bsr;
            if (!string.IsNullOrEmpty(shieldPath))
            {
                bool shieldIsLeft;
                _shieldGo = AttachSocketPrefab(shieldPath, "Bip01 L Hand", out shieldIsLeft, false, gender, true);
                if (_shieldGo != null)
                {
                    AttachSealAndEnchantVfx(_shieldGo, shieldEntry, shieldOptLevel, true);
                }
            }

            // Runs after every attach, so newly created weapon objects get the current hidden
            // state.
            ReapplyWeaponHiddenState();
            _statusMpbDirty = true;
        }
    }
}
