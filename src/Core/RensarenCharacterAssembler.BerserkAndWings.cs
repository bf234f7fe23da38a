/*
 * Drives the character's temporary status visuals: a berserk (Hwan) state, the Nasrun awakened
 * flight effects, animated back wings and the avatar costume slots. The berserk state spawns EFP
 * bursts and bone-following loops and pulses an emission tint across the body materials.
 * SyncBerserkVisuals and SyncNasrunRunVfx compare the requested state with stored flags and
 * rebuild only on a change, so they can be called repeatedly. UpdateBerserkMaterialTransform
 * re-tints materials on each call while _isBerserkVisualActive is set, and restores them once it
 * is cleared. Looping effects are kept in _berserkLoopEfxs, _nasrunLoopEfxs and _nasrunRunEfxs so
 * they can be destroyed later, and cloned materials go into _runtimeMaterials. ApplyAvatarVisuals
 * rebuilds the costume and then requests again the berserk state it saw on entry.
 */
using UnityEngine;
using System;
using RENSAREN.Data;
using RENSAREN.World;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Recomputes the berserk emission on each call. It picks a colour pair and per-part
        /// multipliers from the stored Hwan level and Link flag, blends the pair by a sine phase,
        /// and writes EmissionColor on every eligible material under _charRoot. A renderer is
        /// eligible when it is an enabled mesh-type renderer that is not an aura shell, not under
        /// an EFP graph instance, and not under a weapon or shield. Materials whose shader name
        /// contains EquipAuraShell or Additive are also left alone.
        /// </summary>
        private void UpdateBerserkMaterialTransform()
        {
            // Pulsing emission tint on body/cloth materials.
            Color SctMatToLinear(float av, float ax, float ay) {
                // Inputs are 0–255 sRGB channel values; dividing by 255 and converting gamma to
                // linear gives the linear colour that is written, e.g. 255 gives 1.0 and 0 gives
                // 0.
                return new Color(
                    Mathf.GammaToLinearSpace(av / 255f),
                    Mathf.GammaToLinearSpace(ax / 255f),
                    Mathf.GammaToLinearSpace(ay / 255f),
                    1f);
            }

            // When the effect is off or the root is gone, any cached originals are put back. The
            // Count check makes this a no-op on every later call once the cache is empty.
            if (!_isBerserkVisualActive || _charRoot == null)
            {
                if (_berserkOrigMats.Count > 0) RestoreBerserkMaterials();
                return;
            }

            bool isHwan1 = _activeBerserkHwanLevel >= 1;
            // Link only counts from Hwan level 1, the same rule SyncBerserkVisuals uses for
            // resolvedLink.
            bool isLink = isHwan1 && _activeBerserkIsLink;

            // Pulse period: Hwan-Lv0 slower throb, Hwan-Lv1 faster pulse
            float pulseFreq = isHwan1 ? 0.7f : 1.0f;
            // pulseFreq acts as the period in seconds, and phase runs 0..1, starting at 0.5. With
            // the 0.7 s period, at t = 0.175 s the sine argument is π/2, so phase = 1 and the
            // blend reaches the second colour of the pair.
            float phase = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f / pulseFreq);

            Color emiCol;
            // The multipliers scale emiCol per mesh class; face takes priority over wing, and wing
            // over body.
            float partBody, partFace, partWing;

            if (isLink)
            {
                // Link skill: red-pink vivid
                emiCol = Color.Lerp(SctMatToLinear(232f, 99f, 111f), SctMatToLinear(255f, 224f, 214f), phase);
                // Emission multipliers per mesh class. partBody is for body, partFace is for face
                // meshes, and partWing is for wing meshes (see the intensity pick below).
                partBody = 0.56f; partFace = 0.24f; partWing = 0.46f;
            }
            else if (isHwan1)
            {
                // Hwan-Lv1: blue vivid
                emiCol = Color.Lerp(SctMatToLinear(17f, 80f, 150f), SctMatToLinear(60f, 90f, 250f), phase);
                partBody = 0.64f; partFace = 0.24f; partWing = 0.50f;
            }
            else
            {
                // Hwan-Lv0: red weak
                emiCol = Color.Lerp(SctMatToLinear(64f, 16f, 0f), SctMatToLinear(140f, 32f, 0f), phase);
                partBody = 0.72f; partFace = 0.24f; partWing = 0.56f;
            }

            // Read once per call so that the per-renderer IsChildOf tests below can skip or
            // classify meshes under the wing, weapons and shield; a null root disables its test.
            Transform wingRoot = _avatarWingGo != null ? _avatarWingGo.transform : null;
            Transform mainWeaponRoot = _mainWeaponGo != null ? _mainWeaponGo.transform : null;
            Transform offhandWeaponRoot = _offhandWeaponGo != null ? _offhandWeaponGo.transform : null;
            Transform shieldRoot = _shieldGo != null ? _shieldGo.transform : null;

            // Only active renderers are gathered (includeInactive is false), so hidden slots keep
            // their materials untouched.
            Renderer[] renderers = _charRoot.GetComponentsInChildren<Renderer>(false);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer rend = renderers[ri];
                if (rend == null || !rend.enabled) continue;
                if (rend is ParticleSystemRenderer || rend is TrailRenderer || rend is LineRenderer) continue;

                string objName = rend.gameObject.name;
                if (objName.StartsWith("SealAuraShell", StringComparison.Ordinal) ||
                    objName.StartsWith("HwanAuraShell", StringComparison.Ordinal)) continue;

                // Anything under an EFP graph instance is effect geometry and keeps its own
                // colours.
                RensarenEfpGraphInstance efpAncestor = rend.GetComponentInParent<RensarenEfpGraphInstance>();
                if (efpAncestor != null) continue;

                Transform rendTrans = rend.transform;
                if (mainWeaponRoot != null && rendTrans.IsChildOf(mainWeaponRoot)) continue;
                if (offhandWeaponRoot != null && rendTrans.IsChildOf(offhandWeaponRoot)) continue;
                if (shieldRoot != null && rendTrans.IsChildOf(shieldRoot)) continue;

                // sharedMaterials returns a copy of the array, so replacing entries in mats only
                // takes effect through the assignment after the material loop.
                Material[] mats = rend.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                // Determine if this is a face or wing mesh
                bool isFace = rend == _faceSmr || objName.IndexOf("face", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isWing = (wingRoot != null && rendTrans.IsChildOf(wingRoot)) ||
                              objName.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0;

                // Records whether a shared material was swapped for a clone, so the renderer's
                // array is written back only when needed.
                bool anyMatChanged = false;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material mat = mats[mi];
                    // Unity's implicit bool check also skips destroyed materials, not just empty
                    // slots.
                    if (!mat) continue;
                    string shaderName = mat.shader ? mat.shader.name : "";
                    // Skip additive equipment aura shells and effect particles — only affect base body geometry
                    if (shaderName.IndexOf("EquipAuraShell", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (shaderName.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // Cache original state before first modification
                    if (!_berserkOrigMats.ContainsKey(mat))
                    {
                        // Se esta é a shared (SO), fazer instância antes de alterar propriedades per-renderer
                        if (!_runtimeMaterials.Contains(mat))
                        {
                            // A material not already owned by this component is cloned so the tint
                            // does not reach the shared asset. The clone becomes both the slot's
                            // material and the cache key, so on later calls the slot already holds
                            // a cached clone and is not cloned again.
                            mat = new Material(mat);
                            _runtimeMaterials.Add(mat);
                            mats[mi] = mat;
                            anyMatChanged = true;
                        }
                        // The snapshot is taken from the clone, which carries the source values,
                        // before any property changes. Base colour prefers PropBaseColor, then
                        // PropColorLegacy, else white; emission defaults to black with no map.
                        OrigMatVisual orig = new OrigMatVisual
                        {
                            hasBaseColor = mat.HasProperty(RensarenCharacterAssembler.PropBaseColor) || mat.HasProperty(RensarenCharacterAssembler.PropColorLegacy),
                            baseColor = mat.HasProperty(RensarenCharacterAssembler.PropBaseColor) ? mat.GetColor(RensarenCharacterAssembler.PropBaseColor) :
                                        mat.HasProperty(RensarenCharacterAssembler.PropColorLegacy) ? mat.GetColor(RensarenCharacterAssembler.PropColorLegacy) : Color.white,
                            hasEmissionColor = mat.HasProperty(RensarenCharacterAssembler.PropEmissionColor),
                            emissionColor = mat.HasProperty(RensarenCharacterAssembler.PropEmissionColor) ? mat.GetColor(RensarenCharacterAssembler.PropEmissionColor) : Color.black,
                            hasEmissionMap = mat.HasProperty(RensarenCharacterAssembler.PropEmissionMap),
                            emissionMap = mat.HasProperty(RensarenCharacterAssembler.PropEmissionMap) ? mat.GetTexture(RensarenCharacterAssembler.PropEmissionMap) : null,
                            hadEmissionKeyword = mat.IsKeywordEnabled("_EMISSION")
                        };
                        _berserkOrigMats[mat] = orig;
                    }

                    // Apply emission, preserving albedo
                    if (mat.HasProperty(RensarenCharacterAssembler.PropEmissionColor))
                    {
                        // The emission map is replaced by Unity's built-in white texture so the
                        // emission colour covers the mesh evenly instead of being masked by the
                        // original map; the original map is kept in the snapshot.
                        if (mat.HasProperty(RensarenCharacterAssembler.PropEmissionMap))
                            mat.SetTexture(RensarenCharacterAssembler.PropEmissionMap, Texture2D.whiteTexture);
                        mat.EnableKeyword("_EMISSION");
                        // Example: a Hwan-Lv0 wing mesh gets intensity 0.56, so the written colour
                        // is the blended red scaled by 0.56.
                        float intensity = isFace ? partFace : (isWing ? partWing : partBody);
                        mat.SetColor(RensarenCharacterAssembler.PropEmissionColor, emiCol * intensity);
                    }
                }
                if (anyMatChanged)
                    rend.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Full berserk teardown: destroys tracked loop EFPs, removes aura shells, restores
        /// materials and marks the state inactive. It uses -1 as the "no level" value that
        /// SyncBerserkVisuals checks when choosing the disappear prefix. Bursts that were never
        /// added to _berserkLoopEfxs are left to run out their own life.
        /// </summary>
        private void ClearBerserkLoopEfxs()
        {
            for (int i = 0; i < _berserkLoopEfxs.Count; i++)
            {
                if (_berserkLoopEfxs[i] != null)
                    UnityEngine.Object.Destroy(_berserkLoopEfxs[i]);
            }
            _berserkLoopEfxs.Clear();
            ClearBerserkAuraShells();
            RestoreBerserkMaterials();
            _isBerserkVisualActive = false;
            _activeBerserkHwanLevel = -1;
            _activeBerserkIsLink     = false;
        }
        /// <summary>
        /// Entry point for berserk visuals. An unchanged state returns early, and turning off tears
        /// down and spawns a one-shot disappear burst. Turning on, or changing level or Link,
        /// clears existing loops, records the new state, and spawns start bursts plus seven loop
        /// EFPs on spine, arm, hand and calf bones. UpdateBerserkMaterialTransform reads the state
        /// recorded here.
        /// </summary>
        public void SyncBerserkVisuals(bool active, int hwanLevel = 0, bool isLinkMode = false)
        {
            // Prefix examples: (0, false) and (0, true) both give system_hwan_, because Link needs
            // level 1; (1, false) gives system_hwan2_; (2, true) gives system_hwan2link_.
            string ResolveHwanPrefix(int lv, bool link) {
                // Visual rule: only Link variants use `_link`; level 0 uses `system_hwan_`.
                if (link && lv >= 1) return "system/system_hwan2link_";
                if (lv < 1) return "system/system_hwan_";
                return "system/system_hwan2_";
            }

            // Without a root or bone metadata no effect can be placed, so everything is torn down
            // instead.
            if (_charRoot == null || _meta == null)
            {
                ClearBerserkLoopEfxs();
                return;
            }

            bool resolvedLink = isLinkMode && hwanLevel >= 1;

            // Early-exit: evita destruir/respawnar EFPs quando o estado não mudou.
            if (active == _isBerserkVisualActive)
            {
                // A repeated off request returns without a second disappear burst. A repeated on
                // request returns only if level and resolved Link both match, so a level change
                // while active falls through and rebuilds.
                if (!active || (hwanLevel == _activeBerserkHwanLevel && resolvedLink == _activeBerserkIsLink))
                    return;
            }

            // Set on every real transition, whether on or off.
            _statusMpbDirty = true;

            string hwanPrefix = ResolveHwanPrefix(hwanLevel, resolvedLink);
            Color hwanTint = Color.white;

            // Helper: instancia hwan loop em bone com follower (aura não rotaciona derrubado)
            void AttachHwanLoopOnTransform(string efpPath, Transform target, float scale)
            {
                // Loops are spawned unparented with identity rotation and a 99999 s life, so they
                // last until ClearBerserkLoopEfxs destroys them. The follower component is given
                // the bone, with the character root as its fallback.
                if (target == null) target = _charRoot.transform;
                GameObject loop = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    efpPath, target.position, Quaternion.identity, hwanTint,
                    99999f, null, scale, 0f, 1f, true, true, 1f);
                if (loop == null) return;
                RensarenBoneWorldUpFollower follower = loop.AddComponent<RensarenCharacterAssembler.RensarenBoneWorldUpFollower>();
                follower.targetBone   = target;
                follower.fallbackRoot = _charRoot.transform;
                SetLayerRecursive(loop, _charRoot.layer);
                _berserkLoopEfxs.Add(loop);
            }

            void AttachHwanLoop(string efpPath, string bonePrimary, string boneFallback1, string boneFallback2, float scale)
            {
                // Tries up to three bone names in order and then the character root. For example,
                // a skeleton without "Bip01 L HandMid" still gets the loop on "Bip01 L HandMid2"
                // or "Bip01 L Hand".
                Transform b = _meta.FindBone(bonePrimary);
                if (b == null && !string.IsNullOrEmpty(boneFallback1)) b = _meta.FindBone(boneFallback1);
                if (b == null && !string.IsNullOrEmpty(boneFallback2)) b = _meta.FindBone(boneFallback2);
                if (b == null) b = _charRoot.transform;
                AttachHwanLoopOnTransform(efpPath, b, scale);
            }

            if (!active)
            {
                // The prefix must be resolved from the stored level and Link flag before
                // ClearBerserkLoopEfxs resets them to -1 and false; the passed level is used only
                // when nothing was recorded. For example, leaving Link at level 1 plays
                // system_hwan2link_disappear.efp.
                string disprefix = ResolveHwanPrefix(_activeBerserkHwanLevel >= 0 ? _activeBerserkHwanLevel : hwanLevel, _activeBerserkIsLink);
                ClearBerserkLoopEfxs();
                Transform bs = _meta.FindBone("Bip01") ?? _charRoot.transform;
                // The disappear burst has a 1.25 s life and is not tracked, so a later clear does
                // not cut it short.
                GameObject dis = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    disprefix + "disappear.efp", bs.position, Quaternion.identity, hwanTint,
                    1.25f, null, 1f, 0f, 1f, false, false, 1f);
                if (dis != null)
                {
                    RensarenBoneWorldUpFollower f2 = dis.AddComponent<RensarenCharacterAssembler.RensarenBoneWorldUpFollower>();
                    f2.targetBone = bs;
                    f2.fallbackRoot = _charRoot.transform;
                    SetLayerRecursive(dis, _charRoot.layer);
                }
                return;
            }

            // Swap Lv0 ↔ Lv1 cleanly: limpa loops do nível anterior antes de spawnar novos.
            if (_isBerserkVisualActive) ClearBerserkLoopEfxs();
            // These assignments must follow the clear just above, because that clear resets them.
            _isBerserkVisualActive = true;
            _activeBerserkHwanLevel = hwanLevel;
            _activeBerserkIsLink     = resolvedLink;

            TriggerMouthExpression(0.95f, 1.15f);

            // Start bursts are placed at Bip01 or the root and, like the disappear burst, are not
            // tracked in _berserkLoopEfxs.
            Transform bp = _meta.FindBone("Bip01") ?? _charRoot.transform;
            // Start burst: motion.efp
            GameObject motion = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                hwanPrefix + "motion.efp", bp.position, Quaternion.identity, hwanTint,
                1.6f, null, 1f, 0f, 1f, false, false, 1f);
            if (motion != null)
            {
                RensarenBoneWorldUpFollower f = motion.AddComponent<RensarenCharacterAssembler.RensarenBoneWorldUpFollower>();
                f.targetBone = bp;
                f.fallbackRoot = _charRoot.transform;
                SetLayerRecursive(motion, _charRoot.layer);
            }
            // system_hwan2link_get.efp: burst SÓ no modo Link.
            if (resolvedLink)
            {
                // Reached only in resolved Link mode, that is level 1 or higher with Link
                // requested.
                GameObject linkGet = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    "system/system_hwan2link_get.efp", bp.position, Quaternion.identity, hwanTint,
                    1.25f, null, 1f, 0f, 1f, false, false, 1f);
                if (linkGet != null)
                {
                    RensarenBoneWorldUpFollower fLink = linkGet.AddComponent<RensarenCharacterAssembler.RensarenBoneWorldUpFollower>();
                    fLink.targetBone = bp;
                    fLink.fallbackRoot = _charRoot.transform;
                    SetLayerRecursive(linkGet, _charRoot.layer);
                }
            }

            // Loop EFPs on body bones
            // Hwan-Lv1 calf loops use the _s_01 variant
            const string keep01 = "keep.efp";
            const string keep02 = "keep_s.efp";
            // Calves use keep_s_01.efp from level 1 and keep_s.efp at level 0. The other loops use
            // the same file names at every level and differ only by prefix.
            string keep0x = (hwanLevel >= 1) ? "keep_s_01.efp" : "keep_s.efp";

            // Seven loops in total: one on the spine at 0.98 scale, two upper-arm, two hand and
            // two calf loops. The calf loops have only one fallback bone before the root.
            AttachHwanLoop(hwanPrefix + keep01, "Bip01 Spine", "Bip01 Spine1", "Bip01", 0.98f);
            AttachHwanLoop(hwanPrefix + keep02, "Bip01 L UpperArm", "Bip01 L Forearm", "Bip01 L Hand", 0.84f);
            AttachHwanLoop(hwanPrefix + keep02, "Bip01 R UpperArm", "Bip01 R Forearm", "Bip01 R Hand", 0.84f);
            AttachHwanLoop(hwanPrefix + keep02, "Bip01 L HandMid", "Bip01 L HandMid2", "Bip01 L Hand", 0.82f);
            AttachHwanLoop(hwanPrefix + keep02, "Bip01 R Finger2", "Bip01 R HandMid", "Bip01 R Hand", 0.82f);
            AttachHwanLoop(hwanPrefix + keep0x, "Bip01 L Calf", "Bip01 L Foot", null, 0.86f);
            AttachHwanLoop(hwanPrefix + keep0x, "Bip01 R Calf", "Bip01 R Foot", null, 0.86f);
        }
        /// <summary>
        /// Destroys the tracked looping run effects and clears the active flag, so the next
        /// SyncNasrunRunVfx call treats the state as off.
        /// </summary>
        private void ClearNasrunRunEfxs()
        {
            for (int i = 0; i < _nasrunRunEfxs.Count; i++)
            {
                if (_nasrunRunEfxs[i] != null)
                    UnityEngine.Object.Destroy(_nasrunRunEfxs[i]);
            }
            _nasrunRunEfxs.Clear();
            _nasrunRunVfxActive = false;
        }

        // ── Nasrun run VFX ────────────────────────────────────────────────────
        // Exige _nasrunLoopEfxs (Awakened) populado
        public void SyncNasrunRunVfx(bool isFlyingRun)
        {
            if (_charRoot == null) { ClearNasrunRunEfxs(); return; }

            // Run effects are wanted only while flying and only once SpawnNasrunAwakenedEfxs has
            // filled _nasrunLoopEfxs. An unchanged wish returns at once, so this can be called
            // every frame.
            bool want = isFlyingRun && _nasrunLoopEfxs.Count > 0;
            if (want == _nasrunRunVfxActive) return;

            // Cores casando com o set (amarelo/vermelho)
            Color nTint = _nasrunIsYellow
                ? new Color(1.0f, 0.80f, 0.22f, 0.95f)
                : new Color(1.0f, 0.24f, 0.30f, 0.95f);

            // Helper: spawn one run EFP; loops are tracked for cleanup
            void SpawnRunEfp(string efpPath, Vector3 localOff, bool loop, float life)
            {
                // Spawned as a child of the character root; local position and rotation are then
                // set explicitly so the effect sits at localOff in root space and turns with the
                // character. Only looping effects are tracked; one-shots expire by their life.
                GameObject go = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    efpPath,
                    _charRoot.transform.TransformPoint(localOff),
                    _charRoot.transform.rotation,
                    nTint, life,
                    _charRoot.transform, 1f, 0f, 1f, true, loop, 1f);
                if (go == null) return;
                go.transform.localPosition = localOff;
                go.transform.localRotation = Quaternion.identity;
                SetLayerRecursive(go, _charRoot.layer);
                if (loop) _nasrunRunEfxs.Add(go);
            }

            // Stopping clears the loops and plays one untracked 1.2 s dust01 burst at the same
            // root-local offset used when starting.
            if (!want) {
                ClearNasrunRunEfxs();
                GameObject run01 = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    "system/avatar_nasrun01_skill01_dust01.efp",
                    _charRoot.transform.TransformPoint(new Vector3(0.0f, 2.0f, 11.0f)),
                    _charRoot.transform.rotation,
                    nTint, 1.2f, _charRoot.transform, 1f, 0f, 1f, true, false, 1f);
                if (run01 != null)
                {
                    run01.transform.localPosition = new Vector3(0.0f, 2.0f, 11.0f);
                    run01.transform.localRotation = Quaternion.identity;
                    SetLayerRecursive(run01, _charRoot.layer);
                }
                return;
            }

            // Ativa os 3 durante o voo
            _nasrunRunVfxActive = true;

            // 1. dust01: life=1.2 s, não-loop — burst único
            SpawnRunEfp("system/avatar_nasrun01_skill01_dust01.efp",
                        new Vector3(0.0f, 2.0f, 11.0f), loop: false, life: 1.2f);

            // 2. dust02: loop na mesma posição do dust01
            SpawnRunEfp("system/avatar_nasrun01_skill01_dust02.efp",
                        new Vector3(0.0f, 2.0f, 11.0f), loop: true,  life: 99999f);

            // 3. keep03: loop na raiz do personagem
            SpawnRunEfp("system/avatar_nasrun01_skill01_keep03.efp",
                        Vector3.zero, loop: true, life: 99999f);
        }
        /// <summary>
        /// Depth-first: sets the layer on the object and every descendant so effects and wings
        /// render on the character's layer; null input returns.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            if (go == null) return;
            go.layer = layer;
            Transform tr = go.transform;
            for (int i = 0; i < tr.childCount; i++)
                SetLayerRecursive(tr.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Instantiates a wing model from the catalog under a back bone, clones and tunes its
        /// materials, sets up a legacy Animation with the model's clips, and starts the idle clip.
        /// Any missing input (empty path, root, metadata, catalog or prefab) leaves the character
        /// unchanged.
        /// </summary>
        private void AttachAnimatedAvatarWings(string wingBsrPath)
        {
            if (string.IsNullOrEmpty(wingBsrPath) || _charRoot == null || _meta == null) return;
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) return;

            GameObject wingPrefab = cat.GetModelPrefab(wingBsrPath);
            if (wingPrefab == null) return;

            RensarenModelMetadata wingMeta = wingPrefab.GetComponent<RensarenModelMetadata>();
            string wingBone = wingMeta != null && !string.IsNullOrEmpty(wingMeta.attachBone)
                ? wingMeta.attachBone
                : "Bip01 Spine1";
            // Bone choice: the wing metadata's attachBone, then "Bip01 Spine1", then the character
            // root.
            Transform attach = _meta.FindBone(wingBone) ?? _meta.FindBone("Bip01 Spine1") ?? _charRoot.transform;
            Quaternion attachRot = Quaternion.identity;
            // The index lookup needs both skeleton arrays; -1 sends the rotation to the metadata
            // fallback.
            int attachIndex = (_meta.skeletonBones != null && _meta.bindposes != null)
                ? Array.IndexOf(_meta.skeletonBones, attach)
                : -1;
            if (attachIndex >= 0 && attachIndex < _meta.bindposes.Length) {
                Matrix4x4 basis = _meta.bindposes[attachIndex];
                // Columns 2 and 1 of the bind pose matrix are its Z and Y axes, and LookRotation
                // builds the wing's local rotation from them. If either axis is near zero length,
                // the rotation stays identity and the metadata rotation is not used.
                Vector3 fwd = new Vector3(basis.m02, basis.m12, basis.m22);
                Vector3 up = new Vector3(basis.m01, basis.m11, basis.m21);
                if (fwd.sqrMagnitude > 0.0001f && up.sqrMagnitude > 0.0001f)
                    attachRot = Quaternion.LookRotation(fwd.normalized, up.normalized);
            } else if (wingMeta != null) {
                attachRot = wingMeta.attachLocalRotation;
            }

            // Instantiated with instantiateInWorldSpace false, then position, rotation and scale
            // are set in the bone's space so the wing sits at the bone origin.
            _avatarWingGo = Instantiate(wingPrefab, attach, false);
            _avatarWingGo.name = "__Avatar_BackWings";
            _avatarWingGo.transform.localPosition = Vector3.zero;
            _avatarWingGo.transform.localRotation = attachRot;
            _avatarWingGo.transform.localScale = Vector3.one;
            SetLayerRecursive(_avatarWingGo, _charRoot.layer);

            // Includes inactive renderers. Each material is cloned and kept in _runtimeMaterials,
            // so tuning never alters the catalog asset. A _Cull value of 0 matches CullMode.Off,
            // so both faces are drawn.
            Renderer[] renderers = _avatarWingGo.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Renderer rend = renderers[i];
                if (rend == null) continue;
                // Skinned wing meshes keep updating while off screen, so animated wings are not
                // culled by stale bounds.
                if (rend is SkinnedMeshRenderer smr)
                    smr.updateWhenOffscreen = true;
                Material[] mats = rend.sharedMaterials;
                if (mats != null && mats.Length > 0) {
                    for (int m = 0; m < mats.Length; m++) {
                        Material sm = mats[m];
                        if (sm == null) continue;
                        Material inst = new Material(sm);
                        _runtimeMaterials.Add(inst);
                        if (inst.HasProperty("_Cull")) inst.SetFloat("_Cull", 0f);
                        TuneMaterialSurface(inst, 0.56f, 0.45f, 0.28f, 0.12f, 0f, 0.18f, 0.96f, -1f);
                        mats[m] = inst;
                    }
                    rend.sharedMaterials = mats;
                }
            }

            _avatarWingMeta = _avatarWingGo.GetComponent<RensarenModelMetadata>();
            // Reuses the prefab's Animation or adds one. AlwaysAnimate keeps the wings moving when
            // not visible, and playAutomatically is off so that SyncAvatarWingLocomotion chooses
            // the clip.
            _avatarWingAnim = _avatarWingGo.GetComponent<Animation>();
            if (_avatarWingAnim == null) _avatarWingAnim = _avatarWingGo.AddComponent<Animation>();
            _avatarWingAnim.playAutomatically = false;
            _avatarWingAnim.animatePhysics = false;
            _avatarWingAnim.cullingType = AnimationCullingType.AlwaysAnimate;
            if (_avatarWingMeta != null && _avatarWingMeta.clips != null) {
                // Clips from the metadata are registered under their own names, skipping names
                // already present.
                for (int i = 0; i < _avatarWingMeta.clips.Count; i++) {
                    AnimationClip clip = _avatarWingMeta.clips[i];
                    if (clip == null) continue;
                    if (_avatarWingAnim.GetClip(clip.name) == null)
                        _avatarWingAnim.AddClip(clip, clip.name);
                }
            }
            // An empty clip name makes the following call use Play instead of CrossFade for the
            // first clip.
            _avatarWingClipName = "";
            SyncAvatarWingLocomotion(false);
        }

        /// <summary>
        /// Chooses a looping wing clip for the locomotion state. Fast flap prefers "run", else
        /// "stand"; idle prefers "stand", else "run"; both fall back to the first clip. For
        /// example, a model with only a "stand" clip plays it in both states.
        /// </summary>
        public void SyncAvatarWingLocomotion(bool fastFlap)
        {
            if (_avatarWingAnim == null || _avatarWingMeta == null || _avatarWingMeta.clips == null || _avatarWingMeta.clips.Count == 0) return;
            AnimationClip clip =
                fastFlap
                    ? (_avatarWingMeta.FindClip("run") ?? _avatarWingMeta.FindClip("stand") ?? _avatarWingMeta.clips[0])
                    : (_avatarWingMeta.FindClip("stand") ?? _avatarWingMeta.FindClip("run") ?? _avatarWingMeta.clips[0]);
            if (clip == null) return;
            // Returns when the chosen clip is already playing, which also leaves its speed
            // untouched. So switching between two states that resolve to the same clip keeps the
            // earlier speed.
            if (_avatarWingClipName == clip.name && _avatarWingAnim.IsPlaying(clip.name)) return;

            // Loop mode is set on the clip and again on its state, and the clip is added if it is
            // missing.
            clip.wrapMode = WrapMode.Loop;
            if (_avatarWingAnim.GetClip(clip.name) == null)
                _avatarWingAnim.AddClip(clip, clip.name);
            AnimationState state = _avatarWingAnim[clip.name];
            if (state != null) {
                state.wrapMode = WrapMode.Loop;
                state.speed = fastFlap ? 1.05f : 1f;
            }
            // The first playback starts at once; later changes cross-fade over 0.16 s.
            if (string.IsNullOrEmpty(_avatarWingClipName))
                _avatarWingAnim.Play(clip.name);
            else
                _avatarWingAnim.CrossFade(clip.name, 0.16f);
            _avatarWingClipName = clip.name;
        }

        /// <summary>
        /// True while a wing instance exists; UpdateBerserkMaterialTransform uses the same object
        /// to classify wing meshes.
        /// </summary>
        public bool HasAnimatedAvatarWings => _avatarWingGo != null;

        /// <summary>
        /// Spawns four looping EFPs for the awakened look, each parented to its bone or the root
        /// and tracked in _nasrunLoopEfxs. SyncNasrunRunVfx enables run effects only when that list
        /// is non-empty. Yellow selects the gold tint; every other case gets the red one.
        /// </summary>
        private void SpawnNasrunAwakenedEfxs(bool isYellow)
        {
            if (_charRoot == null || _meta == null) return;

            // NasrunFlight:
            //   body01.efp  → Bip01    | keep01.efp  → root    | keep02.efp → HandMid2+HandMid
            // Cores: amarelo ou vermelho
            Color nTint = isYellow
                ? new Color(1.0f, 0.8f, 0.22f, 0.95f)
                : new Color(1.0f, 0.24f, 0.30f, 0.95f);

            void AttachLoopEfp(string efpPath, string boneName, float scale)
            {
                // A null or empty bone name, or a missing bone, attaches to the root. The local
                // pose is zeroed after spawning so the effect sits on the bone's origin and
                // follows its rotation.
                Transform tr = !string.IsNullOrEmpty(boneName) ? (_meta.FindBone(boneName) ?? _charRoot.transform) : _charRoot.transform;
                GameObject go = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    efpPath, tr.position, tr.rotation, nTint,
                    99999f, tr, scale, 0f, 1f, true, true, 1f);
                if (go != null)
                {
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    SetLayerRecursive(go, _charRoot.layer);
                    _nasrunLoopEfxs.Add(go);
                }
            }

            AttachLoopEfp("system/avatar_nasrun01_skill01_body01.efp", "Bip01",         1.00f);
            AttachLoopEfp("system/avatar_nasrun01_skill01_keep01.efp", null,            1.00f);
            // keep02 is used twice, once per hand, at 0.85 scale.
            AttachLoopEfp("system/avatar_nasrun01_skill01_keep02.efp", "Bip01 L HandMid2", 0.85f);
            AttachLoopEfp("system/avatar_nasrun01_skill01_keep02.efp", "Bip01 R HandMid",  0.85f);
        }

        /// <summary>
        /// Apply avatar costume visuals (hat/dress/attach/spirit/flag).
        /// Nasrun Awakened: spirit BSR + hat wings + loop EFPs + body scale.
        /// </summary>
        public void ApplyAvatarVisuals(int avatarHatId, int avatarDressId,
                                       int avatarAttachId, int avatarSpiritId, int avatarFlagId,
                                       bool nasrunAwakened = false,
                                       bool previewStudio = false)
        {
            // The berserk state is read before ClearAvatarExtras runs. It is passed back to
            // SyncBerserkVisuals at the end of the standard path, so berserk effects are requested
            // again over the new costume; preview studio skips that.
            bool savedBerserk = _isBerserkVisualActive;
            int savedLevel = _activeBerserkHwanLevel;
            bool savedLink = _activeBerserkIsLink;
            ClearAvatarExtras();
            // Stored even when the root is missing and the method returns.
            _isPreviewStudio = previewStudio;
            if (_charRoot == null) return;

            // All five avatar slots are disabled first; only slots whose bind succeeds below show
            // a model again.
            DisableAvatarSlot(_avatarDressSmr);
            DisableAvatarSlot(_avatarHatSmr);
            DisableAvatarSlot(_avatarAttachSmr);
            DisableAvatarSlot(_avatarSpiritSmr);
            DisableAvatarSlot(_avatarFlagSmr);

            // Non-positive ids mean an empty slot; when all are empty, only the berserk state is
            // requested again.
            if (avatarHatId <= 0 && avatarDressId <= 0 && avatarAttachId <= 0 && avatarSpiritId <= 0 && avatarFlagId <= 0) {
                if (savedBerserk && !previewStudio) SyncBerserkVisuals(true, savedLevel, savedLink);
                return;
            }

            var db = RensarenWorldDatabase.Instance;
            // Each item is looked up only for a positive id. A missing world database gives null
            // definitions, which the branches below skip.
            RensarenGameItemDef dressDef = avatarDressId > 0 ? db?.GetItem(avatarDressId) : null;
            RensarenGameItemDef hatDef = avatarHatId > 0 ? db?.GetItem(avatarHatId) : null;
            RensarenGameItemDef attachDef = avatarAttachId > 0 ? db?.GetItem(avatarAttachId) : null;
            RensarenGameItemDef spiritDef = avatarSpiritId > 0 ? db?.GetItem(avatarSpiritId) : null;
            RensarenGameItemDef flagDef = avatarFlagId > 0 ? db?.GetItem(avatarFlagId) : null;

            bool female = _gender == RensarenGender.Female;
            string gChar = female ? "w" : "m";

            // ── Nasrun Awakened (in-game spirit code e.g. NASRUN_YELLOW_EVOLUTION_M) ──
            if (spiritDef != null && nasrunAwakened) {
                // The spirit code is upper-cased and searched: "BLUE" takes precedence for the
                // robe tint, then "YELLOW", else red. Only the yellow flag reaches _nasrunIsYellow
                // and the loop effects, so a blue code gets red EFP tints.
                string awakenedBsr = ResolveAvatarBsr(spiritDef, female);
                string skn = (spiritDef.code ?? "").ToUpperInvariant();
                bool isYellow = skn.Contains("YELLOW");
                bool isBlue   = skn.Contains("BLUE");
                _nasrunIsYellow = isYellow;
                // Robe tint applied to BSR mesh
                Color? nasrunRobeTint = isBlue
                    ? new Color(0.24f, 0.64f, 1.0f, 0.96f)
                    : isYellow
                        ? new Color(1.0f, 0.8f, 0.22f, 0.96f)
                        : new Color(1.0f, 0.24f, 0.3f, 0.96f);
                // Hat wings, hiding the combat body, body scale and the loop EFPs follow only when
                // the spirit model binds.
                if (BindAvatarBsr(_avatarSpiritSmr, awakenedBsr, false, nasrunRobeTint)) {
                    // Nasrun wings: avatar_m/w_nasrun_hat.bsr in the hat slot
                    BindAvatarBsr(_avatarHatSmr, $"res/item/avatar/avatar_{gChar}_nasrun_hat.bsr", false, null);
                    // Hide combat equip to prevent clipping
                    HideCombatBodyForFullAvatar(true, true);
                    // In preview studio the awakened flag stays false, which also skips the body
                    // rescale.
                    _isNasrunAwakenedVisual = !previewStudio;
                    // Scale is applied only when a non-zero base scale is recorded; for example, a
                    // base of (1,1,1) has sqrMagnitude 3 and is multiplied by
                    // GetDesiredBodyScaleMult.
                    if (_isNasrunAwakenedVisual && _baseBodyScale.sqrMagnitude > 0.01f) {
                        _curBodyScaleMult = GetDesiredBodyScaleMult();
                        _charRoot.transform.localScale = _baseBodyScale * _curBodyScaleMult;
                    }
                    SpawnNasrunAwakenedEfxs(isYellow);
                }
                if (flagDef != null) {
                    // The flag slot always uses this fixed model pair, whatever flag item is
                    // given.
                    string flagBsr = female
                        ? "res/item/avatar/e060529_golddragonflag_f.bsr"
                        : "res/item/avatar/e060529_golddragonflag_m.bsr";
                    BindAvatarBsr(_avatarFlagSmr, flagBsr, false, null);
                }
                // This path returns without requesting the berserk visuals again.
                _statusMpbDirty = true;
                return; // Nasrun ignores other avatar parts
            }

            // ── Standard Avatar Visuals (Dress/Hat) ──────────────────────────────
            bool dressHidesHead = false;
            if (dressDef != null) {
                string bsr = ResolveAvatarBsr(dressDef, female);
                if (BindAvatarBsr(_avatarDressSmr, bsr, false, null)) {
                    // Bit value 2 of the dress hide mask is read as "hides head" and later
                    // controls hair visibility under a hat; the whole mask drives body part
                    // visibility.
                    int dressHideMask = GetAvatarDressHidePartMask(bsr);
                    dressHidesHead = (dressHideMask & 2) != 0;
                    ApplyAvatarDressBodyVisibility(dressHideMask);

                    // Packing Devil & Angel Wings into the dress slot (outer back)
                    string sku = (dressDef.code ?? "").ToUpperInvariant();
                    // Wing dresses are recognised by substrings in the upper-cased item code and
                    // get animated wings for the current gender; for example, a female ANGEL_WING
                    // dress loads avatar_w_angel_wing.bsr.
                    if (sku.Contains("ANGEL_WING")) {
                        AttachAnimatedAvatarWings($"res/item/avatar/avatar_{gChar}_angel_wing.bsr");
                    } else if (sku.Contains("DEVIL_WING")) {
                        AttachAnimatedAvatarWings($"res/item/avatar/avatar_{gChar}_devil_wing.bsr");
                    }
                }
            }
            if (hatDef != null) {
                string bsr = ResolveAvatarBsr(hatDef, female);
                if (BindAvatarBsr(_avatarHatSmr, bsr, false, null)) {
                    // Hide head slot and set hair parts by the dress head mask
                    if (_headSlotSmr != null) _headSlotSmr.gameObject.SetActive(false);
                    // Hair-like body renderers, matched by name, stay visible under a hat unless
                    // the dress mask hides the head.
                    foreach (var (smr, _, _) in _bodyRenderers) {
                        if (smr == null) continue;
                        string nm = smr.name.ToLowerInvariant();
                        if (nm.Contains("hair") || nm.Contains("ponytail") || nm.Contains("bang")) {
                            smr.gameObject.SetActive(!dressHidesHead);
                        }
                    }
                }
            }
            if (attachDef != null) {
                string bsr = ResolveAvatarBsr(attachDef, female);
                BindAvatarBsr(_avatarAttachSmr, bsr, false, null);
            }
            if (flagDef != null) {
                string bsr = female
                    ? "res/item/avatar/e060529_golddragonflag_f.bsr"
                    : "res/item/avatar/e060529_golddragonflag_m.bsr";
                BindAvatarBsr(_avatarFlagSmr, bsr, false, null);
            }

            // The standard path ends by flagging the status refresh and requesting again any
            // berserk state captured on entry.
            _statusMpbDirty = true;
            if (savedBerserk && !previewStudio) SyncBerserkVisuals(true, savedLevel, savedLink);
        }
    }
}
