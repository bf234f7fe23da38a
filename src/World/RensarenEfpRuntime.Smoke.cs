/*
 * Spawns and manages skill visuals. These include placed and looping .efp effect graphs,
 * projectiles built from meshes, trails and attached force effects, lightning arcs, ground waves,
 * traps, walls, a sanctuary field, a hawk companion, buff layers and status effects. Most entry
 * points look up an RensarenEfpDef in RensarenWorldDatabase, build a GameObject hierarchy and
 * initialise a RensarenEfpGraphInstance on it. Motion and lifetime then pass to a dedicated
 * component, such as a mover, trap, wall, field or hawk behaviour. SpawnPhaseEfpHandle is the
 * shared path for placed effects and applies the effect-quality option. Many spawners end with
 * ApplySpawnContext from RensarenEfpRuntime.cs so the static layer, camera and tracker reach the
 * new objects. EnsureLoopingBuffEfp reconciles the player's buff layers by key on each call,
 * reusing, refreshing, fading or creating them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public static partial class RensarenEfpRuntime
    {
        /// <summary>
        /// Thin wrapper over SpawnPhaseEfpHandle that reports only whether an object was created.
        /// False covers an empty path, suppression by the effect option, and a missing or
        /// emitter-less definition. radiusMult is not exposed here, so it always stays 1.
        /// </summary>
        public static bool SpawnPhaseEfp(
            string efpPath,
            Vector3 worldPos,
            Quaternion rot,
            Color masteryFallbackTint,
            float overrideLifeSec = 0f,
            Transform follow = null,
            float scaleMult = 1f,
            float layerHeightOffset = 0f,
            float layerOrbitSpeedMult = 1f,
            bool attachToBone = false,
            bool loopUntilExpiry = false)
        {
            // Only the null test of the handle is used; the created object itself is not returned.
            return SpawnPhaseEfpHandle(efpPath, worldPos, rot, masteryFallbackTint, overrideLifeSec, follow,
                scaleMult, layerHeightOffset, layerOrbitSpeedMult, attachToBone, loopUntilExpiry) != null;
        }



        /// <summary>
        /// Creates one effect-graph object at worldPos/rot and returns it, or null when nothing was
        /// spawned. Callers that adjust the instance afterwards use this handle, for example to set
        /// fades, slash roll or mover components. When follow is given it becomes the parent, so
        /// the effect moves with that transform.
        /// </summary>
        public static GameObject SpawnPhaseEfpHandle(
            string efpPath,
            Vector3 worldPos,
            Quaternion rot,
            Color masteryFallbackTint,
            float overrideLifeSec = 0f,
            Transform follow = null,
            float scaleMult = 1f,
            float layerHeightOffset = 0f,
            float layerOrbitSpeedMult = 1f,
            bool attachToBone = false,
            bool loopUntilExpiry = false,
            float radiusMult = 1f)
        {
            // An empty path returns null before any option or database lookup.
            if (string.IsNullOrEmpty(efpPath)) return null;
            if (CurrentSpawnCamera == null)
            {
                // Effect option applies to normal world spawns (no override camera).
                int mode = RensarenWorldWindowsUI.OptEffectMode;
                // Mode values run upward from 0. Mode 0 lets every path through, mode 1 filters by
                // prefix below, and 2 or more returns null.
                if (mode >= 2) return null; // Minimal effect mode hides everything
                if (mode == 1)
                {
                    // The path is lowercased first, so the prefix test ignores case.
                    // "HitEffect/x.efp" passes in mode 1, while a "skill/..." path returns null.
                    string p = efpPath.ToLowerInvariant();
                    if (!p.StartsWith("hiteffect/") && !p.StartsWith("system/")) return null;
                }
            }
            var def = RensarenWorldDatabase.Instance?.GetEfp(efpPath);
            // A definition with no emitters is treated like a missing one, so no empty object is
            // created for it.
            if (def == null || def.emitters == null || def.emitters.Length == 0) return null;
            // The object name comes from the definition's own path without extension, not from the
            // requested key.
            var go = new GameObject("Efp_" + Path.GetFileNameWithoutExtension(def.path));
            go.transform.position = worldPos;
            go.transform.rotation = rot;
            // worldPositionStays is true, so the world position and rotation just assigned are
            // kept and converted into local values under follow.
            if (follow != null) go.transform.SetParent(follow, true);
            // 9.87 is the pelvis height used when no assembler can be found. It is replaced by the
            // assembler's measured value only when the effect is not bone-attached and follow or
            // one of its children carries a RensarenCharacterAssembler.
            float pelvisY = 9.87f;
            if (!attachToBone && follow != null)
            {
                var asm = follow.GetComponent<RensarenCharacterAssembler>();
                // follow is searched first, then its children, because the assembler can sit on a
                // child of the object that is followed.
                if (asm == null) asm = follow.GetComponentInChildren<RensarenCharacterAssembler>();
                if (asm != null) pelvisY = asm.GetPelvisLocalY();
            }
            var inst = go.AddComponent<RensarenEfpGraphInstance>();
            // The current spawn camera is copied onto the instance here. ApplySpawnContext later
            // sets it again across the hierarchy when a camera is active.
            inst.overrideCamera = CurrentSpawnCamera;
            // All layout parameters go to the instance in a single Init call. layerHeightOffset,
            // layerOrbitSpeedMult and radiusMult are passed through unchanged.
            inst.Init(def, masteryFallbackTint, overrideLifeSec, loopUntilExpiry, scaleMult, layerHeightOffset, layerOrbitSpeedMult, attachToBone, pelvisY, radiusMult);
            
            // Registers the object with the current tracker, and applies the spawn layer and
            // camera to the whole hierarchy when they are set.
            ApplySpawnContext(go);
            return go;
        }
        /// <summary>
        /// rot 디코드: ÷360 로 축 선택, 나머지가 각도.
        /// </summary>
        public static Quaternion DecodeSkillEffectRotation(float rawRot)
        {
            // The raw value is rounded to an integer first, so 89.6 becomes 90. Exactly 0 returns
            // identity without choosing an axis.
            int ri = Mathf.RoundToInt(rawRot);
            if (ri == 0) return Quaternion.identity;
            // Worked examples: 45 gives axis 0 and a 45° yaw; 450 gives axis 1 and 90° about X;
            // 765 gives axis 2 and 45° about Z. Integer division truncates toward zero, so -30
            // stays on axis 0 with a -30° yaw. -400 gives axis -1 with -40°, which falls to the Z
            // branch like every code other than 0 and 1.
            int axisCode = ri / 360;
            float deg = ri % 360;
            if (axisCode == 0) return Quaternion.Euler(0f, deg, 0f);
            if (axisCode == 1) return Quaternion.Euler(deg, 0f, 0f);
            return Quaternion.Euler(0f, 0f, deg);
        }

        public static GameObject SpawnSkillEffectEvent(
            RensarenWorldManager wm,
            RensarenSkillEffectEvent ev,
            Color fxCol,
            float durSec,
            bool loop,
            Transform customRoot = null,
            Vector3? customWorldPos = null)
        {
            // Validates the event and its .efp before any anchor work. SpawnPhaseEfpHandle repeats
            // the definition check, but returning here skips the bone lookups.
            if (ev == null || string.IsNullOrEmpty(ev.efpPath)) return null;
            var efpDef = RensarenWorldDatabase.Instance?.GetEfp(ev.efpPath);
            if (efpDef == null || efpDef.emitters == null || efpDef.emitters.Length == 0) return null;

            Transform root;
            Vector3 worldPos;
            Quaternion worldRot;
            bool attachToBone = false;

            // Custom-position mode. The event offset is added in world axes and is not rotated by
            // customRoot. Rotation starts from customRoot's rotation, or identity when it is null.
            // With a null customRoot the effect has no parent.
            if (customWorldPos != null)
            {
                worldPos = customWorldPos.Value + new Vector3(ev.offX, ev.offY, ev.offZ);
                Quaternion parentRot = customRoot != null ? customRoot.rotation : Quaternion.identity;
                worldRot = parentRot * DecodeSkillEffectRotation(ev.rotSpeed);
                root = customRoot;
            }
            else if (wm != null && wm.PlayerCtrl != null)
            {
                // Player mode. GetSkillBoneTransform resolves ev.startBone to a transform, an
                // extra bone offset and whether the effect should ride the bone. Without an
                // assembler the player root is used, and attachToBone stays false.
                var asmBone = wm.PlayerCtrl.Assembler;
                Vector3 boneOff = Vector3.zero;
                Transform boneTf = asmBone != null
                    ? asmBone.GetSkillBoneTransform(ev.startBone, out boneOff, out attachToBone)
                    : wm.PlayerCtrl.transform;
                // A bone lookup that yields null also falls back to the player root.
                root = boneTf != null ? boneTf : wm.PlayerCtrl.transform;

                // Bone offset and event offset are both in root-local space. TransformPoint
                // therefore rotates and scales them with the bone or player before the world
                // position is taken.
                Vector3 localOffset = boneOff + new Vector3(ev.offX, ev.offY, ev.offZ);
                worldPos = root.TransformPoint(localOffset);
                // The bone's rotation is used only when the effect is attached. Otherwise the
                // player root's facing is used, so an unattached effect does not take on the
                // bone's animated tilt.
                worldRot = (attachToBone ? root.rotation : wm.PlayerCtrl.transform.rotation) * DecodeSkillEffectRotation(ev.rotSpeed);
            }
            else
            {
                // With neither a custom position nor a player controller there is no anchor, so
                // nothing is spawned.
                return null;
            }

            // A scale of 0.05 or less counts as unset and becomes 1. A resulting 1 drops to 0.78
            // for the two shield-motion paths. An explicit scale other than 1 on those events is
            // kept as given.
            float start = ev.scale > 0.05f ? ev.scale : 1f;
            if (Mathf.Approximately(start, 1f))
            {
                if (ev.efpPath.IndexOf("sword_shield_motion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ev.efpPath.IndexOf("spear_shield_motion", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    start = 0.78f;
                }
            }

            // root becomes the follow parent. Layer height offset 0, orbit speed multiplier 1 and
            // radius multiplier 1 are fixed for skill events.
            GameObject go = SpawnPhaseEfpHandle(
                ev.efpPath,
                worldPos,
                worldRot,
                fxCol,
                durSec,
                root,
                start,
                0f,
                1f,
                attachToBone,
                loop,
                1f);

            if (go != null)
            {
                var instComp = go.GetComponent<RensarenEfpGraphInstance>();
                if (instComp != null)
                {
                    // Fades are applied only when either time is positive, leaving the instance
                    // defaults otherwise. A slash roll of 0.01° or less is ignored.
                    if (ev.fadeInMs > 0 || ev.fadeOutMs > 0)
                        instComp.SetFadeMs(ev.fadeInMs, ev.fadeOutMs);
                    if (Mathf.Abs(ev.slashRotDeg) > 0.01f)
                        instComp.SetSlashRollDeg(ev.slashRotDeg);
                }
            }
            return go;
        }

        /// <summary>팔 휘두름 등 일회성 슬래시 재생. .efp 가 없으면 카메라를 향한 쿼드로 폴백.</summary>
        public static void SpawnSlashStreak(string efpPath, Vector3 worldPos, Color tint, float rollDeg, float dur = 0.42f, Quaternion? worldRot = null)
        {
            // With an empty path nothing happens at all. The quad fallback below is reached only
            // for a non-empty path whose .efp is missing or has no emitters.
            if (string.IsNullOrEmpty(efpPath)) return;
            var def = RensarenWorldDatabase.Instance?.GetEfp(efpPath);
            if (def == null || def.emitters == null || def.emitters.Length == 0)
            {
                // Fallback streak: a collider-less quad raised 9.5 units, scaled 2.8 × 22, and
                // turned to match the spawn camera or the main camera. It is then rolled by
                // rollDeg about its forward axis and destroyed after dur seconds. With no camera
                // the base rotation is identity.
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.position = worldPos + Vector3.up * 9.5f;
                go.transform.localScale = new Vector3(2.8f, 22f, 1f);
                var camQuadFb = CurrentSpawnCamera != null ? CurrentSpawnCamera : Camera.main;
                Quaternion yawFb = camQuadFb != null ? camQuadFb.transform.rotation : Quaternion.identity;
                go.transform.rotation = yawFb * Quaternion.AngleAxis(rollDeg, Vector3.forward);
                var rend = go.GetComponent<Renderer>();
                // The texture key is resolved through ResolveVfxTexture, and the material is
                // additive with boost 1.55.
                rend.sharedMaterial = MakeEfpMaterial(ResolveVfxTexture("vfx/gumsang-i-01"), tint, true, 1.55f, 1f);
                ApplySpawnContext(go);
                UnityEngine.Object.Destroy(go, dur);
                return;
            }
            // Effect path: the object starts at worldPos, and worldRot defaults to identity when
            // not supplied.
            var efpGo = new GameObject($"Efp_Slash_{Mathf.RoundToInt(rollDeg)}") { transform = { position = worldPos } };
            Transform efpRoot = efpGo.transform;
            efpRoot.rotation = worldRot ?? Quaternion.identity;
            var efpInst = efpGo.AddComponent<RensarenEfpGraphInstance>();
            efpInst.overrideCamera = CurrentSpawnCamera;
            // The slash roll is set on the instance before Init. It runs without looping at scale
            // 0.88, with dur passed as its lifetime.
            efpInst.SetSlashRollDeg(rollDeg);
            efpInst.Init(def, tint, dur, loop: false, scaleMult: 0.88f, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
            ApplySpawnContext(efpGo);
        }
        /// <summary>
        /// projEfp(.efp) + projMesh(.bsr) 투사체 생성. 시작점이 목표보다 30 이상 높거나 meteor 면 낙하형.
        /// arcHeightOverride>=0 이면 sk.arcHeight 대신 사용(0=직진).
        /// </summary>
        public static void SpawnProjectileWithEfp(
            RensarenSkillDef sk, Vector3 startPos, Vector3 endPos, Color fallbackCol, float travelSec,
            Transform targetTf = null, float arcHeightOverride = -1f, float lateralArc = 0f, bool accelerate100To400 = false,
            float wobbleDeg = 0f, float wobblePhase = 0f, Action onHit = null, int fadeInMs = 0,
            float accelStartSpeed = 0f, float accelEndSpeed = 0f)
        {
            // A null skill returns at once; SpawnMovingObj relies on this check because it reads
            // sk without testing it.
            if (sk == null) return;
            bool isMeteor = string.Equals(sk.vfxKind, "meteor", StringComparison.OrdinalIgnoreCase) ||
                            startPos.y > endPos.y + 30f;
            if (isMeteor)
            {
                // When the meteor flag comes only from vfxKind and the start is not high, a drop
                // point is made 72 units above the target with up to ±18 random horizontal jitter,
                // and targetTf is kept. A start more than 30 above the target keeps startPos and
                // passes no target. Travel time is at least 0.28 s in both cases.
                Vector3 meteorOrigin = startPos.y <= endPos.y + 30f
                    ? endPos + new Vector3(UnityEngine.Random.Range(-18f, 18f), 72f, UnityEngine.Random.Range(-18f, 18f))
                    : startPos;
                SpawnMovingObj(sk, meteorOrigin, endPos, fallbackCol, Mathf.Max(0.28f, travelSec), true,
                    startPos.y > endPos.y + 30f ? null : targetTf, arcHeightOverride, lateralArc, accelerate100To400,
                    wobbleDeg, wobblePhase, onHit, fadeInMs, accelStartSpeed, accelEndSpeed);
                return;
            }
            
            // Level shots get a minimum flight time of 0.06 s for the three listed projEfp
            // families, 0.08 s for arrow meshes and 0.14 s otherwise. For example, travelSec 0.03
            // with an arrow mesh becomes 0.08.
            bool hasArrowMesh = !string.IsNullOrEmpty(sk.projMesh) && sk.projMesh.Contains("arrow", StringComparison.OrdinalIgnoreCase);
            bool hasCritProjEfp = !string.IsNullOrEmpty(sk.projEfp)
                                  && sk.projEfp.IndexOf("cold_gigongjang_shot", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasColdGigongSolUltimateProjEfp = !string.IsNullOrEmpty(sk.projEfp)
                                                 && sk.projEfp.IndexOf("cold_gigongsul_ice_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasFireGigongSolUltimateProjEfp = !string.IsNullOrEmpty(sk.projEfp)
                                                 && sk.projEfp.IndexOf("fire_gigongsul_fire_", StringComparison.OrdinalIgnoreCase) >= 0;
            float minFlight = hasCritProjEfp || hasColdGigongSolUltimateProjEfp || hasFireGigongSolUltimateProjEfp ? 0.06f : (hasArrowMesh ? 0.08f : 0.14f);
            SpawnMovingObj(sk, startPos, endPos, fallbackCol, Mathf.Max(minFlight, travelSec), false, targetTf, arcHeightOverride, lateralArc, accelerate100To400,
                wobbleDeg, wobblePhase, onHit, fadeInMs, accelStartSpeed, accelEndSpeed);
        }

        /// <summary>
        /// Scale for a bow force effect: 0.72 for paths containing "force_bow_area", and 1 for
        /// every other path, including null or empty.
        /// </summary>
        static float ResolveBowForceEfpScale(string forceEfpPath)
        {
            if (string.IsNullOrEmpty(forceEfpPath)) return 1f;
            if (forceEfpPath.IndexOf("force_bow_area", StringComparison.OrdinalIgnoreCase) >= 0)
                return 0.72f;
            return 1f;
        }

        /// <summary>
        /// Local Z offset of the force effect along the projectile axis. Specific substrings are
        /// tested before their shorter prefixes: "_critical_b/_c" before "_critical", "_chain_b"
        /// before "_chain", and "_smash_a/_b" before the shared 4.5 case. Reordering changes
        /// results; "force_bow_chain_b" would get 3.5 instead of 1. Unmatched paths get 0.
        /// </summary>
        static float ResolveBowForceLocalZ(string forceEfpPath)
        {
            if (string.IsNullOrEmpty(forceEfpPath)) return 0f;
            if (forceEfpPath.IndexOf("force_bow_area", StringComparison.OrdinalIgnoreCase) >= 0) return 14.8f;
            if (forceEfpPath.IndexOf("force_bow_smash_a", StringComparison.OrdinalIgnoreCase) >= 0) return 2.0f;
            if (forceEfpPath.IndexOf("force_bow_smash_b", StringComparison.OrdinalIgnoreCase) >= 0) return 1.0f;
            if (forceEfpPath.IndexOf("force_bow_critical_b", StringComparison.OrdinalIgnoreCase) >= 0 ||
                forceEfpPath.IndexOf("force_bow_critical_c", StringComparison.OrdinalIgnoreCase) >= 0) return 3.0f;
            if (forceEfpPath.IndexOf("force_bow_critical", StringComparison.OrdinalIgnoreCase) >= 0) return 5.0f;
            if (forceEfpPath.IndexOf("force_bow_chain_b", StringComparison.OrdinalIgnoreCase) >= 0) return 1.0f;
            if (forceEfpPath.IndexOf("force_bow_chain", StringComparison.OrdinalIgnoreCase) >= 0) return 3.5f;
            if (forceEfpPath.IndexOf("force_bow_gwantong", StringComparison.OrdinalIgnoreCase) >= 0 ||
                forceEfpPath.IndexOf("force_bow_smash", StringComparison.OrdinalIgnoreCase) >= 0) return 4.5f;
            return 0f;
        }

        static GameObject CreateArrowTipGlow(Transform arrowRoot, Color tipCol, float baseScale = 4.6f, bool selfBillboard = false)
        {
            // Builds a collider-less quad 15.2 units along arrowRoot's local Z, using the named
            // texture or the soft-glow texture when it is missing. Alpha is forced to 0.94, the
            // material is additive with boost 1.85, and shadows are off. selfBillboard adds a
            // face-camera component; SpawnBowReadyArrow leaves it off.
            var glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(glow.GetComponent<Collider>());
            glow.name = "ChargeTipFlare";
            glow.transform.SetParent(arrowRoot, false);
            glow.transform.localPosition = new Vector3(0f, 0f, 15.2f);
            glow.transform.localScale = Vector3.one * baseScale;
            var gTex = ResolveVfxTexture("vfx/n-light01-b") ?? RensarenVfxPlayer.GetSoftGlowTexture();
            var gRend = glow.GetComponent<Renderer>();
            gRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gRend.receiveShadows = false;
            gRend.sharedMaterial = MakeEfpMaterial(gTex, new Color(tipCol.r, tipCol.g, tipCol.b, 0.94f), true, 1.85f, 1f);
            if (selfBillboard) glow.AddComponent<RensarenBillboardFaceCamera>();
            return glow;
        }

        /// <summary>화살 충전 — 원본 BSR + force .efp 또는 촉 글로우.</summary>
        public static GameObject SpawnBowReadyArrow(RensarenCharacterAssembler asm, Transform casterRoot, RensarenSkillDef sk, Color col, float maxLifeSec, Transform aimTargetTf = null)
        {
            // All three inputs are required; any null returns null with nothing created.
            if (asm == null || casterRoot == null || sk == null) return null;
            // Both hand bones are looked up, but only the right one is required. The left hand may
            // be null and is passed on to the aligner as is.
            Transform palmTf = asm.GetSkillBoneTransform("Bip01 R Hand", out _, out _);
            Transform handL = asm.GetSkillBoneTransform("Bip01 L Hand", out _, out _);
            if (palmTf == null) return null;
            // Any projMesh that mentions "arrow" is used. Otherwise, or when that prefab is
            // missing, the default arrow model is tried. If neither loads, no object is made.
            string meshKey = !string.IsNullOrEmpty(sk.projMesh) && sk.projMesh.Contains("arrow", StringComparison.OrdinalIgnoreCase)
                ? sk.projMesh
                : "res/item/china/weapon/cha_arrow_normal.bsr";
            var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(meshKey)
                         ?? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/item/china/weapon/cha_arrow_normal.bsr");
            if (prefab == null) return null;

            var root = new GameObject("BowReadyArrow_" + sk.baseCode);
            root.transform.position = palmTf.position;
            // The mesh is placed under root with local values kept, scaled 1.15 and turned 180°
            // about Y.
            var mesh = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            StripColliders(mesh);
            mesh.transform.localScale = Vector3.one * 1.15f;
            mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            var mrRoot = mesh.GetComponentInChildren<Renderer>(true);
            var mat0 = mrRoot != null ? mrRoot.sharedMaterial : null;
            // The first renderer's material is copied once with emission enabled at col × 1.35.
            // ApplyEfpMaterialRecursive then assigns that one copy to every renderer of the mesh,
            // replacing their own materials and turning shadows off.
            if (mat0 != null)
            {
                var mAdd = new Material(mat0);
                mAdd.EnableKeyword("_EMISSION");
                if (mAdd.HasProperty("_EmissionColor")) mAdd.SetColor("_EmissionColor", col * 1.35f);
                ApplyEfpMaterialRecursive(mesh, mAdd);
            }

            bool efpForceShown = false;
            Color tipCol = col;
            if (!string.IsNullOrEmpty(sk.projForceEfp))
            {
                // A force effect is shown only when projForceEfp names a definition with emitters;
                // otherwise efpForceShown stays false.
                var fDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projForceEfp);
                if (fDef != null && fDef.emitters != null && fDef.emitters.Length > 0)
                {
                    // A colour declared by the force .efp is parsed, with col as fallback, into
                    // tipCol. The force instance itself is still tinted with col.
                    if (!string.IsNullOrEmpty(fDef.col)) tipCol = RensarenVfxPlayer.ParseHexColor(fDef.col, col);
                    var forceGo = new GameObject("ArrowForceEfp");
                    forceGo.transform.SetParent(root.transform, false);
                    forceGo.transform.localPosition = new Vector3(0f, 0f, ResolveBowForceLocalZ(sk.projForceEfp));
                    forceGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    var fInst = forceGo.AddComponent<RensarenEfpGraphInstance>();
                    fInst.overrideCamera = CurrentSpawnCamera;
                    // The force effect loops with a lifetime of at least 0.25 s, scaled by
                    // ResolveBowForceEfpScale, and sits at ResolveBowForceLocalZ turned 180°.
                    fInst.Init(fDef, col, Mathf.Max(0.25f, maxLifeSec), true, ResolveBowForceEfpScale(sk.projForceEfp), 0f, 1f, false, 9.87f, 1f);
                    efpForceShown = true;
                }
            }

            // The tip glow is created only when no force effect is shown. Otherwise glowTf stays
            // null and the aligner receives null.
            Transform tipParent = efpForceShown ? null : root.transform;
            Transform glowTf = tipParent != null ? CreateArrowTipGlow(tipParent, tipCol, 4.4f).transform : null;

            // The aligner takes over from here with both hands, the caster, the aim target, the
            // glow and the clamped lifetime. The returned root is the caller's to keep or destroy.
            var aligner = root.AddComponent<RensarenBowReadyArrowAligner>();
            aligner.Begin(palmTf, handL, casterRoot, aimTargetTf, glowTf, Mathf.Max(0.25f, maxLifeSec));
            return root;
        }

        /// <summary>
        /// sword_skill_a/b/c 투사체 전용 외형.
        /// 메시 + skill/china/sword_special_force_{a,b,c}.efp + 트레일을 함께 사용.
        /// </summary>
        private static bool BuildSwordSpecialVisual(GameObject go, RensarenSkillDef sk, float visualDur)
        {
            // Returns false without adding anything unless projMesh names one of the three
            // sword_skill meshes and its prefab loads. SpawnMovingObj uses that result to decide
            // whether its sphere fallback is needed.
            if (go == null || sk == null || string.IsNullOrEmpty(sk.projMesh)) return false;
            bool isA = sk.projMesh.Contains("sword_skill_a", StringComparison.OrdinalIgnoreCase);
            bool isB = sk.projMesh.Contains("sword_skill_b", StringComparison.OrdinalIgnoreCase);
            bool isC = sk.projMesh.Contains("sword_skill_c", StringComparison.OrdinalIgnoreCase);
            if (!isA && !isB && !isC) return false;

            var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(sk.projMesh);
            if (prefab == null) return false;

            var mesh = UnityEngine.Object.Instantiate(prefab, go.transform, false);
            StripColliders(mesh);
            mesh.transform.localScale = Vector3.one;
            mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            var mrRoot = mesh.GetComponentInChildren<Renderer>(true);
            var srcMat = mrRoot != null ? mrRoot.sharedMaterial : null;
            // The source texture comes from _BaseMap when that property exists, else from
            // mainTexture, and only a Texture2D counts. Without one the mesh keeps its prefab
            // materials and no overlay is built.
            var srcTex = srcMat != null
                ? (srcMat.HasProperty("_BaseMap") ? srcMat.GetTexture("_BaseMap") : srcMat.mainTexture) as Texture2D
                : null;
            if (srcTex != null)
            {
                // Two layers use the same texture. The base mesh is alpha-blended white at 0.92
                // alpha. A second copy 2.5% larger, with the same rotation, is additive at 0.56
                // alpha and drawn over it.
                var whiteMat = MakeEfpMaterial(srcTex, new Color(1f, 1f, 1f, 0.92f), false, 1.38f, 1f);
                ApplyEfpMaterialRecursive(mesh, whiteMat);

                var overlay = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                StripColliders(overlay);
                overlay.transform.localRotation = mesh.transform.localRotation;
                overlay.transform.localScale = Vector3.one * 1.025f;
                var purpleMat = MakeEfpMaterial(srcTex, new Color(1f, 1f, 1f, 0.56f), true, 1.35f, 1f);
                ApplyEfpMaterialRecursive(overlay, purpleMat);
            }

            // When several substrings match, C wins over B and B over A.
            string efpPath = isC ? "skill/china/sword_special_force_c.efp"
                              : (isB ? "skill/china/sword_special_force_b.efp" : "skill/china/sword_special_force_a.efp");
            // Five burst effects are placed along local Z. A uses the shorter spacing; B and C
            // share the longer one. A uses scale 0.78, the others 0.84.
            float[] isoZ = isA ? new float[] { 1.01f, 2.95f, 4.48f, 6.01f, 7.75f }
                               : new float[] { 2.02f, 5.88f, 9.49f, 13.10f, 16.70f };
            float efpMult = isA ? 0.78f : 0.84f;
            // Burst lifetime is max(0.45, visualDur + 0.2). visualDur 1.0 gives 1.2 s, and 0.1
            // gives 0.45 s.
            float burstDur = Mathf.Max(0.45f, visualDur + 0.2f);
            for (int i = 0; i < isoZ.Length; i++)
            {
                Vector3 worldPos = go.transform.TransformPoint(new Vector3(0f, 0f, isoZ[i]));
                // Each burst is parented to go, loops until expiry and is flagged bone-attached,
                // so SpawnPhaseEfpHandle skips its pelvis lookup.
                SpawnPhaseEfp(efpPath, worldPos, go.transform.rotation, Color.white, burstDur,
                    go.transform, efpMult, 0f, 1f, attachToBone: true, loopUntilExpiry: true);
            }
            if (isC)
            {
                // Variant C adds one aura effect at local Z 2.02, scale 0.95, with the same
                // lifetime and parenting.
                SpawnPhaseEfp("skill/china/sword_special_force_oura.efp", go.transform.TransformPoint(new Vector3(0f, 0f, 2.02f)),
                    go.transform.rotation, Color.white, burstDur, go.transform, 0.95f, 0f, 1f,
                    attachToBone: true, loopUntilExpiry: true);
            }

            var trailGo = new GameObject("MirageFireTrail");
            trailGo.transform.SetParent(go.transform, false);
            // The trail sits at local Z 4.5 for A and 9.5 for B and C, matching the spread of each
            // variant's burst points.
            trailGo.transform.localPosition = new Vector3(0f, 0f, isA ? 4.5f : 9.5f);
            var trail = trailGo.AddComponent<TrailRenderer>();
            trail.time = 0.333f;       // trace 20프레임(@60fps)
            trail.minVertexDistance = 0.16f;
            // Width narrows from 1.85 (A) or 2.85 (B/C) to 0.08. New points are added once the
            // trail moves 0.16 units.
            trail.startWidth = isA ? 1.85f : 2.85f;
            trail.endWidth = 0.08f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            Color trailFx = isA ? new Color(1f, 0.68f, 0.14f, 0.95f)
                                : new Color(1f, 0.94f, 0.12f, 0.95f);
            // Additive trail material. A uses an orange tint and B/C a yellow one, both at 0.95
            // alpha.
            trail.sharedMaterial = MakeEfpMaterial(ResolveVfxTexture("vfx/etc_mirage_fire"), trailFx, true, 1.55f, 1f);

            return true;
        }

        /// <summary>연쇄 도탄 검기 투사체 — 대상 사이를 호핑.</summary>
        public static void SpawnChainBounceSwordProjectile(
            RensarenSkillDef sk, Vector3 startPos, List<RensarenMonsterAI> hopTargets, Vector3 fallbackPos, Color col,
            float speedUnitsPerSec, Action<int, RensarenMonsterAI, Vector3> onHopArrive)
        {
            // A null skill creates nothing and the callback never fires.
            if (sk == null) return;
            var go = new GameObject("SplashSword_" + sk.baseCode);
            go.transform.position = startPos;
            // The initial facing aims 8.5 units above the first hop target, or above fallbackPos
            // when the list is null, empty or starts with null. A near-zero direction leaves
            // identity rotation.
            Vector3 aim = hopTargets != null && hopTargets.Count > 0 && hopTargets[0] != null
                ? hopTargets[0].transform.position + Vector3.up * 8.5f
                : fallbackPos + Vector3.up * 8.5f;
            Vector3 dir = aim - startPos;
            if (dir.sqrMagnitude > 0.001f) go.transform.rotation = Quaternion.LookRotation(dir.normalized);
            // Visual lifetime grows with the hop count: count × 0.42 + 0.35, clamped to [0.6,
            // 2.2]. Three targets give 1.61 s, five give 2.45 clamped to 2.2, and none counts as
            // one, giving 0.77.
            float visualDur = Mathf.Clamp(Mathf.Max(1, hopTargets != null ? hopTargets.Count : 1) * 0.42f + 0.35f, 0.6f, 2.2f);
            // The result is ignored. For a projMesh other than the three sword meshes nothing
            // visible is attached, but the mover still flies and reports hops.
            BuildSwordSpecialVisual(go, sk, visualDur);
            // Speed is clamped to 220–650 units/s. The mover receives the start, the targets, the
            // fallback and the per-hop callback, with the hop index, monster and position.
            go.AddComponent<RensarenEfpSplashSwordMover>().Begin(
                startPos, hopTargets, fallbackPos, Mathf.Clamp(speedUnitsPerSec, 220f, 650f), onHopArrive);
        }

        /// <summary>연쇄 번개 — .efp 투사체가 대상 사이를 호핑.</summary>
        public static void SpawnWizardChainLightning(
            RensarenSkillDef sk, Vector3 startPos, List<RensarenMonsterAI> hopTargets, Vector3 fallbackPos, Color col,
            float speedUnitsPerSec, Action<int, RensarenMonsterAI, Vector3> onHopArrive)
        {
            if (sk == null) return;
            var go = new GameObject("WizardChainLight_" + sk.baseCode);
            go.transform.position = startPos;
            // Aims 11 units above the first target or the fallback. This is higher than the 8.5
            // used by the sword variant.
            Vector3 aim = hopTargets != null && hopTargets.Count > 0 && hopTargets[0] != null
                ? hopTargets[0].transform.position + Vector3.up * 11f
                : fallbackPos + Vector3.up * 11f;
            Vector3 dir = aim - startPos;
            // SafeLookAlong keeps the rotation valid when the first hop is nearly vertical.
            if (dir.sqrMagnitude > 0.001f) go.transform.rotation = SafeLookAlong(dir);

            RensarenEfpGraphInstance proj = null;
            // Falls back to a built-in lightning path when projEfp is empty. If that definition is
            // missing, proj stays null and the mover gets null.
            string lightEfp = !string.IsNullOrEmpty(sk.projEfp) ? sk.projEfp : "skill/europe/wizard_light_lighting_b.efp";
            var def = RensarenWorldDatabase.Instance?.GetEfp(lightEfp);
            if (def != null && def.emitters != null && def.emitters.Length > 0)
            {
                var g = new GameObject("ProjEfp");
                g.transform.SetParent(go.transform, false);
                proj = g.AddComponent<RensarenEfpGraphInstance>();
                proj.overrideCamera = CurrentSpawnCamera;
                // The projectile effect loops for 2.2 s, the same as the sword variant's upper
                // visual limit.
                proj.Init(def, col, 2.2f, loop: true, scaleMult: 1f, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
            }

            // Speed is clamped to 260–650 units/s. The mover gets the effect instance, which may
            // be null, along with the hop list and callback.
            go.AddComponent<RensarenEfpChainLightningMover>().Begin(
                startPos, hopTargets, fallbackPos, Mathf.Clamp(speedUnitsPerSec, 260f, 650f), proj, onHopArrive);
            ApplySpawnContext(go);
        }

        /// <summary>
        /// 관통탄(창): 수평 방향으로 flightDist 직진하며 경로상의 대상을 관통.
        /// </summary>
        public static void SpawnPiercingSpearProjectile(
            RensarenSkillDef sk, Vector3 startPos, Vector3 flatAimDir, float flightDist, float speedUnitsPerSec,
            Color col, List<RensarenMonsterAI> pierceTargets, Action<int, RensarenMonsterAI, Vector3> onPierceTarget)
        {
            if (sk == null) return;
            // The aim is flattened to horizontal. If almost nothing is left, for example when
            // aiming straight up, world forward is used.
            Vector3 fd = flatAimDir;
            fd.y = 0f;
            if (fd.sqrMagnitude < 0.0001f) fd = Vector3.forward;
            fd.Normalize();
            var go = new GameObject("PiercingSpear_" + sk.baseCode);
            go.transform.position = startPos;
            go.transform.rotation = Quaternion.LookRotation(fd);

            Transform meshYaw = null;
            // The equipped weapon's model is preferred, then the default spear model. With no
            // prefab at all the spear flies and pierces without a mesh.
            var wm = RensarenWorldManager.Instance;
            var equippedItem = wm?.Stats?.CharData != null
                ? RensarenWorldDatabase.Instance?.GetItem(wm.Stats.CharData.weaponId)
                : null;
            string weaponBsr = !string.IsNullOrEmpty(equippedItem?.bsr)
                ? equippedItem.bsr
                : "res/item/china/weapon/spear_01.bsr";
            var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(weaponBsr)
                         ?? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/item/china/weapon/spear_01.bsr");
            if (prefab != null)
            {
                // The mesh sits under an extra pivot, and the pivot goes to the mover as meshYaw.
                // The mover can rotate it without disturbing the mesh's own 180° local rotation.
                var mount = new GameObject("SpearRollPivot");
                mount.transform.SetParent(go.transform, false);
                meshYaw = mount.transform;
                var mesh = UnityEngine.Object.Instantiate(prefab, mount.transform, false);
                StripColliders(mesh);
                mesh.transform.localScale = Vector3.one * 1.15f;
                mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var mr = mesh.GetComponentInChildren<Renderer>(true);
                var m0 = mr != null ? mr.sharedMaterial : null;
                if (m0 != null)
                {
                    var m = new Material(m0);
                    m.EnableKeyword("_EMISSION");
                    // Emission is set to col × 1.45. The single copied material goes to every
                    // renderer of the mesh.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", col * 1.45f);
                    ApplyEfpMaterialRecursive(mesh, m);
                }
            }

            // Speed is clamped to 280–650. flightDist 200 at speed 400 gives a trail of 0.5 s, and
            // the effect then lives 0.85 s. Very long or short flights are held to 0.14–0.65 s.
            float speed = Mathf.Clamp(speedUnitsPerSec, 280f, 650f);
            float trail = Mathf.Clamp(flightDist / speed, 0.14f, 0.65f);
            RensarenEfpGraphInstance proj = null;
            if (!string.IsNullOrEmpty(sk.projEfp))
            {
                var pDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projEfp);
                if (pDef != null && pDef.emitters != null && pDef.emitters.Length > 0)
                {
                    var g = new GameObject("SpearShootEfp");
                    g.transform.SetParent(go.transform, false);
                    // The spear_shoot_b family is drawn at 0.65 and every other projEfp at 0.72.
                    float efpMult = sk.projEfp.IndexOf("spear_shoot_b", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.65f : 0.72f;
                    proj = g.AddComponent<RensarenEfpGraphInstance>();
                    proj.Init(pDef, col, trail + 0.35f, loop: true, scaleMult: efpMult, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                }
            }

            // The mover gets the direction, distance, clamped speed, pivot, effect instance and
            // the pierce list, with the callback invoked per pierced target.
            go.AddComponent<RensarenEfpPiercingSpearMover>().Begin(
                startPos, fd, flightDist, speed, meshYaw, proj, pierceTargets, onPierceTarget);
        }

        /// <summary>
        /// 관통탄(화살): SpawnPiercingSpearProjectile 와 같은 직선·관통 판정, 외견은
        /// projMesh(화살 BSR) + projForceEfp + projEfp.
        /// </summary>
        public static void SpawnPiercingArrowProjectile(
            RensarenSkillDef sk, Vector3 startPos, Vector3 flatAimDir, float flightDist, float speedUnitsPerSec,
            Color col, List<RensarenMonsterAI> pierceTargets, Action<int, RensarenMonsterAI, Vector3> onPierceTarget)
        {
            if (sk == null) return;
            Vector3 fd = flatAimDir;
            fd.y = 0f;
            if (fd.sqrMagnitude < 0.0001f) fd = Vector3.forward;
            fd.Normalize();
            var go = new GameObject("PiercingArrow_" + sk.baseCode);
            go.transform.position = startPos;
            go.transform.rotation = Quaternion.LookRotation(fd);

            Transform meshYaw = null;
            // Mesh choice matches SpawnBowReadyArrow: an "arrow" projMesh, else the default arrow,
            // with that default tried again if the first prefab is missing.
            string meshKey = !string.IsNullOrEmpty(sk.projMesh) && sk.projMesh.Contains("arrow", StringComparison.OrdinalIgnoreCase)
                ? sk.projMesh
                : "res/item/china/weapon/cha_arrow_normal.bsr";
            var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(meshKey)
                         ?? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/item/china/weapon/cha_arrow_normal.bsr");
            if (prefab != null)
            {
                var mount = new GameObject("ArrowRollPivot");
                mount.transform.SetParent(go.transform, false);
                meshYaw = mount.transform;
                var mesh = UnityEngine.Object.Instantiate(prefab, mount.transform, false);
                StripColliders(mesh);
                mesh.transform.localScale = Vector3.one * 1.15f;
                mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var mr = mesh.GetComponentInChildren<Renderer>(true);
                var m0 = mr != null ? mr.sharedMaterial : null;
                if (m0 != null)
                {
                    var m = new Material(m0);
                    m.EnableKeyword("_EMISSION");
                    // Arrow emission uses col × 1.25, lower than the spear's 1.45.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", col * 1.25f);
                    ApplyEfpMaterialRecursive(mesh, m);
                }
            }

            // Speed is clamped to 300–650. The trail time is computed the same way as for the
            // spear, flightDist / speed clamped to 0.14–0.65.
            float speed = Mathf.Clamp(speedUnitsPerSec, 300f, 650f);
            float trail = Mathf.Clamp(flightDist / speed, 0.14f, 0.65f);

            RensarenEfpGraphInstance forceProj = null;
            if (!string.IsNullOrEmpty(sk.projForceEfp))
            {
                var fDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projForceEfp);
                if (fDef != null && fDef.emitters != null && fDef.emitters.Length > 0)
                {
                    var g = new GameObject("ArrowForceEfp");
                    g.transform.SetParent(go.transform, false);
                    // The force effect is placed and scaled by the bow resolvers, turned 180°, and
                    // loops for trail + 0.3 s.
                    g.transform.localPosition = new Vector3(0f, 0f, ResolveBowForceLocalZ(sk.projForceEfp));
                    g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    forceProj = g.AddComponent<RensarenEfpGraphInstance>();
                    forceProj.Init(fDef, col, trail + 0.3f, loop: true, scaleMult: ResolveBowForceEfpScale(sk.projForceEfp), layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                }
            }

            if (!string.IsNullOrEmpty(sk.projEfp))
            {
                var pDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projEfp);
                if (pDef != null && pDef.emitters != null && pDef.emitters.Length > 0)
                {
                    var g = new GameObject("ProjEfp");
                    g.transform.SetParent(go.transform, false);
                    // The projEfp instance is not kept. Only the force instance goes to the mover,
                    // and that is null when projForceEfp is empty or unusable.
                    g.AddComponent<RensarenEfpGraphInstance>().Init(pDef, col, trail + 0.35f, loop: true, scaleMult: 0.95f, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                }
            }

            go.AddComponent<RensarenEfpPiercingSpearMover>().Begin(
                startPos, fd, flightDist, speed, meshYaw, forceProj, pierceTargets, onPierceTarget);
        }

        /// <summary>
        /// 관통 EFP 투사체: bsr 없이 .efp 만. 판정은 SpawnPiercingSpearProjectile 와 동일.
        /// </summary>
        public static void SpawnPiercingEfpProjectile(
            RensarenSkillDef sk, Vector3 startPos, Vector3 flatAimDir, float flightDist, float speedUnitsPerSec,
            Color col, List<RensarenMonsterAI> pierceTargets, Action<int, RensarenMonsterAI, Vector3> onPierceTarget)
        {
            if (sk == null) return;
            Vector3 fd = flatAimDir;
            fd.y = 0f;
            if (fd.sqrMagnitude < 0.0001f) fd = Vector3.forward;
            fd.Normalize();
            var go = new GameObject("PiercingEfp_" + sk.baseCode);
            go.transform.position = startPos;
            go.transform.rotation = Quaternion.LookRotation(fd);
            // Without a mesh the allowed range is wider. Speed is clamped to 160–650 and the trail
            // to 0.12–1.25, so flightDist 300 at speed 160 gives 1.875, held to 1.25.
            float speed = Mathf.Clamp(speedUnitsPerSec, 160f, 650f);
            float trail = Mathf.Clamp(flightDist / speed, 0.12f, 1.25f);
            RensarenEfpGraphInstance proj = null;
            if (!string.IsNullOrEmpty(sk.projEfp))
            {
                var pDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projEfp);
                if (pDef != null && pDef.emitters != null && pDef.emitters.Length > 0)
                {
                    var g = new GameObject("ProjEfp");
                    g.transform.SetParent(go.transform, false);
                    // The effect is turned 180° about Y inside the projectile root.
                    g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    proj = g.AddComponent<RensarenEfpGraphInstance>();
                    proj.Init(pDef, col, trail + 0.35f, loop: true, scaleMult: 1f, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                }
            }
            // No mesh pivot exists, so null is passed for it.
            go.AddComponent<RensarenEfpPiercingSpearMover>().Begin(
                startPos, fd, flightDist, speed, null, proj, pierceTargets, onPierceTarget);
        }
        /// <summary>진행 방향 Quaternion. 수직에 가까우면 up 축을 forward 로 바꿔 안전하게.</summary>
        static Quaternion SafeLookAlong(Vector3 fwd)
        {
            Vector3 dir = fwd.normalized;
            // A dot product above 0.99 in magnitude means the direction is within about 8° of
            // vertical, where using world up as the hint breaks down. World forward is used as the
            // up hint there instead. Callers test for near-zero directions before calling.
            Vector3 up = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(dir, up);
        }

        static void SpawnMovingObj(
            RensarenSkillDef sk, Vector3 from, Vector3 to, Color col, float dur, bool isMeteor,
            Transform targetTf = null, float arcHeightOverride = -1f, float lateralArc = 0f, bool accelerate100To400 = false,
            float wobbleDeg = 0f, float wobblePhase = 0f, Action onArrive = null, int fadeInMs = 0,
            float accelStartSpeed = 0f, float accelEndSpeed = 0f)
        {
            // Core projectile builder behind SpawnProjectileWithEfp. It stacks visual layers on
            // one root, then hands flight to RensarenEfpProjectileMover. The layers are a mesh or
            // fallback sphere, a force effect, a projectile effect and an optional core trail.
            var go = new GameObject("Proj_" + sk.baseCode);
            go.transform.position = from;
            var dir = to - from;
            if (dir.sqrMagnitude > 0.001f) go.transform.rotation = SafeLookAlong(dir);

            bool visualDone = false;
            Transform meshYawTf = null;

            // 스킬별 화살 모습(.efp + bsr) 부착
            bool isSwordSpecial = !string.IsNullOrEmpty(sk.projMesh) && sk.projMesh.Contains("sword_skill_", StringComparison.OrdinalIgnoreCase);
            // isSwordSpecial matches any "sword_skill_" mesh, which is broader than the builder's
            // a/b/c test. The flag also keeps the force effect, projEfp and core trail off for
            // these meshes, whatever the builder returns.
            if (isSwordSpecial)
            {
                visualDone = BuildSwordSpecialVisual(go, sk, dur);
            }
            else if (!string.IsNullOrEmpty(sk.projMesh))
            {
                // A mesh is built unless it is an fx_bms mesh and a projEfp exists. In that case
                // the .efp alone represents the projectile.
                if (string.IsNullOrEmpty(sk.projEfp) || !sk.projMesh.Contains("fx_bms", StringComparison.OrdinalIgnoreCase))
                {
                    // The literal projMesh "WEAPON" means the equipped weapon's model, with the
                    // default spear used when the item has none.
                    bool isWeap = string.Equals(sk.projMesh, "WEAPON", StringComparison.OrdinalIgnoreCase);
                    string meshKey = sk.projMesh;
                    if (isWeap)
                    {
                        var wm = RensarenWorldManager.Instance;
                        var eq = wm?.Stats?.CharData != null ? RensarenWorldDatabase.Instance?.GetItem(wm.Stats.CharData.weaponId) : null;
                        meshKey = !string.IsNullOrEmpty(eq?.bsr) ? eq.bsr : "res/item/china/weapon/spear_01.bsr";
                    }
                    // The spear prefab fallback applies only to "WEAPON". Any other missing prefab
                    // leaves visualDone false.
                    var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(meshKey)
                                 ?? (isWeap ? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/item/china/weapon/spear_01.bsr") : null);
                    if (prefab != null)
                    {
                        var mesh = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                        StripColliders(mesh);

                        bool isArrow = sk.projMesh.Contains("arrow", StringComparison.OrdinalIgnoreCase);
                        float meshScale = isWeap ? 1.15f : (isArrow ? 1.15f : 1.15f);
                        mesh.transform.localScale = Vector3.one * meshScale;
                        // Weapon and arrow meshes are turned 180° and get an emissive copy of
                        // their first material. Only an arrow's mesh transform is handed to the
                        // mover as its yaw transform.
                        if (isWeap || isArrow)
                        {
                            mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                            if (isArrow)
                                meshYawTf = mesh.transform;

                            var mr = mesh.GetComponentInChildren<Renderer>(true);
                            var mat0 = mr != null ? mr.sharedMaterial : null;
                            if (mat0 != null)
                            {
                                var mAdd = new Material(mat0);
                                mAdd.EnableKeyword("_EMISSION");
                                // Emission factor: 0.22 for the two named base bow skills when col
                                // is near white, meaning each of r, g and b within 0.05 of 1.
                                // Other arrows get 1.15 and weapons 1.35. An arrow of
                                // SKILL_CH_BOW_BASE_01 with col (1, 1, 1) therefore uses 0.22.
                                bool isFreeMirageArrow = isArrow
                                    && (sk.code == "SKILL_CH_BOW_BASE_01" || sk.code == "SKILL_EU_CROSSBOW_BASE_01")
                                    && Mathf.Abs(col.r - 1f) < 0.05f && Mathf.Abs(col.g - 1f) < 0.05f && Mathf.Abs(col.b - 1f) < 0.05f;
                                if (mAdd.HasProperty("_EmissionColor")) mAdd.SetColor("_EmissionColor", col * (isFreeMirageArrow ? 0.22f : (isArrow ? 1.15f : 1.35f)));
                                ApplyEfpMaterialRecursive(mesh, mAdd);
                            }
                        }
                        else if (sk.projMesh.Contains("fx_bms", StringComparison.OrdinalIgnoreCase))
                        {
                            // This fx_bms branch is reached only when projEfp is empty. It uses an
                            // additive material textured from hitTex, or castTex when that is
                            // missing.
                            var vfxTex = ResolveVfxTexture(sk.hitTex) ?? ResolveVfxTexture(sk.castTex);
                            ApplyEfpMaterialRecursive(mesh, MakeEfpMaterial(vfxTex, col, true));
                        }
                        // Any loaded mesh counts as the visual, including meshes that are neither
                        // weapon, arrow nor fx_bms; those keep their prefab materials.
                        visualDone = true;
                    }
                }
            }

            // 폴백 (메시 없고 파티클 시스템 없을 시)
            if (!visualDone && string.IsNullOrEmpty(sk.projEfp))
            {
                var pal = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(pal.GetComponent<Collider>());
                pal.transform.SetParent(go.transform, false);
                // Meteor fallback spheres are 5.2 units and others 2.1, tinted col with the hit or
                // cast texture.
                float palmSize = isMeteor ? 5.2f : 2.1f;
                pal.transform.localScale = Vector3.one * palmSize;
                var rend = pal.GetComponent<Renderer>();
                rend.sharedMaterial = MakeEfpMaterial(ResolveVfxTexture(sk.hitTex) ?? ResolveVfxTexture(sk.castTex), col, true);
            }

            // force_*.efp — 화살에 붙어 비행 내내 재생
            if (!string.IsNullOrEmpty(sk.projForceEfp) && !isSwordSpecial)
            {
                // Force effect for non-sword projectiles. It loops for dur + 0.15 s at the
                // bow-resolved offset and scale, turned 180°.
                var forceDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projForceEfp);
                if (forceDef != null && forceDef.emitters != null && forceDef.emitters.Length > 0)
                {
                    var fgo = new GameObject("ArrowForceEfp");
                    fgo.transform.SetParent(go.transform, false);
                    fgo.transform.localPosition = new Vector3(0f, 0f, ResolveBowForceLocalZ(sk.projForceEfp));
                    fgo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    var forceInst = fgo.AddComponent<RensarenEfpGraphInstance>();
                    forceInst.overrideCamera = CurrentSpawnCamera;
                    forceInst.Init(forceDef, col, dur + 0.15f, loop: true, scaleMult: ResolveBowForceEfpScale(sk.projForceEfp), layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                }
            }

            // projEfp. linkpipe 에미터가 있으면 코어 트레일은 생략.
            bool usesObjsPath = false;
            // The projectile effect is still spawned when a linkpipe emitter is found. The scan
            // below affects only the core trail decision.
            if (!string.IsNullOrEmpty(sk.projEfp) && !isSwordSpecial)
            {
                var pDef = RensarenWorldDatabase.Instance?.GetEfp(sk.projEfp);
                if (pDef != null && pDef.emitters != null && pDef.emitters.Length > 0)
                {
                    for (int iEv = 0; iEv < pDef.emitters.Length; iEv++)
                    {
                        var emEv = pDef.emitters[iEv];
                        if (string.Equals(emEv?.kind, "linkpipe", StringComparison.OrdinalIgnoreCase))
                        {
                            usesObjsPath = true;
                            break;
                        }
                    }

                    var g = new GameObject("ProjEfp");
                    g.transform.SetParent(go.transform, false);
                    bool rm024Fireball = sk.projEfp.IndexOf("geomgi_shoot", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isGlockNormalProj = sk.projEfp.IndexOf("geomgi_shoot_d", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isFrogProj = sk.projEfp.IndexOf("spear_shoot", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isMirageCritProj = sk.projEfp.IndexOf("mirage_bow_critical", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isColdJangProj = sk.projEfp.IndexOf("cold_gigongjang_shot", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isColdGigongSolUltProj = sk.projEfp.IndexOf("cold_gigongsul_ice_", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isFireGigongSolUltProj = sk.projEfp.IndexOf("fire_gigongsul_fire_", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isJuhwaShotProj = sk.projEfp.IndexOf("water_juhwa_shot", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isWizardColdBoltProj = sk.projEfp.IndexOf("wizard_cold_bolt_", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isWizardFireBoltProj = sk.projEfp.IndexOf("wizard_fire_bolt_", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The listed families are turned 180° about Y. Mirage critical is also moved
                    // to local Z -9.5.
                    if (rm024Fireball || isMirageCritProj || isColdJangProj || isColdGigongSolUltProj || isFireGigongSolUltProj || isJuhwaShotProj || isWizardColdBoltProj || isWizardFireBoltProj)
                        g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    if (isMirageCritProj)
                        g.transform.localPosition = new Vector3(0f, 0f, -9.5f);
                    // Read left to right: the five listed families use 1.0, then meteor 1.12,
                    // cold_gigongjang 1.0, mirage critical 0.68, geomgi_shoot_d 0.72, other
                    // geomgi_shoot 0.85, spear_shoot 0.78 and everything else 0.95. geomgi_shoot_d
                    // also contains geomgi_shoot, so it gets 0.72 only because it is tested first.
                    float projScale = isColdGigongSolUltProj || isFireGigongSolUltProj || isJuhwaShotProj || isWizardColdBoltProj || isWizardFireBoltProj ? 1.0f : (isMeteor ? 1.12f : (isColdJangProj ? 1.00f : (isMirageCritProj ? 0.68f : (isGlockNormalProj ? 0.72f : (rm024Fireball ? 0.85f : (isFrogProj ? 0.78f : 0.95f))))));
                    var proj = g.AddComponent<RensarenEfpGraphInstance>();
                    proj.overrideCamera = CurrentSpawnCamera;
                    // The effect loops for dur + 0.25 s so it outlasts the flight. fadeInMs sets
                    // only a fade-in, with fade-out left at 0.
                    proj.Init(pDef, col, dur + 0.25f, loop: true, scaleMult: projScale, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, pelvisLocalY: 9.87f, radiusMult: 1f);
                    if (fadeInMs > 0) proj.SetFadeMs(fadeInMs, 0);
                }
            }

            bool isMirageCrit = !string.IsNullOrEmpty(sk.projEfp) && sk.projEfp.IndexOf("mirage_bow_critical", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isHeavyForceArrow = !string.IsNullOrEmpty(sk.projForceEfp) && sk.projForceEfp.IndexOf("mirage_bow_normal", StringComparison.OrdinalIgnoreCase) >= 0;
            // A core trail is added unless there is a linkpipe emitter, a mirage_bow_normal force
            // effect, a sword special mesh, or a projEfp in one of the listed families.
            if (!(usesObjsPath || isHeavyForceArrow || isSwordSpecial ||
                  (!string.IsNullOrEmpty(sk.projEfp)
                   && (sk.projEfp.IndexOf("skill_staff_base", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("skill_harp_base", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("geomgi_shoot", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("spear_shoot", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("cold_gigongsul_ice_", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("fire_gigongsul_fire_", StringComparison.OrdinalIgnoreCase) >= 0
                       || sk.projEfp.IndexOf("wizard_cold_bolt_", StringComparison.OrdinalIgnoreCase) >= 0 || sk.projEfp.IndexOf("wizard_fire_bolt_", StringComparison.OrdinalIgnoreCase) >= 0))))
            {
                var tGo = new GameObject("CoreTrail");
                tGo.transform.SetParent(go.transform, false);
                var trail = tGo.AddComponent<TrailRenderer>();
                // Meteors get a 0.36 s trail 3.8 wide. Everything else lasts 0.22 s and is 0.6
                // wide for mirage critical or 1.25 otherwise. It uses an untextured additive
                // material.
                trail.time = isMeteor ? 0.36f : (isMirageCrit ? 0.22f : 0.22f);
                trail.startWidth = isMeteor ? 3.8f : (isMirageCrit ? 0.6f : 1.25f);
                trail.endWidth = 0.05f;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.sharedMaterial = MakeEfpMaterial(null, col, true);
            }

            // The mover receives the endpoints, duration, target transform, arc and lateral arc,
            // wobble, acceleration settings, arrival callback and arrow yaw transform.
            // ApplySpawnContext then reaches every layer built above.
            go.AddComponent<RensarenEfpProjectileMover>().Begin(from, to, dur, sk, col, targetTf, arcHeightOverride, lateralArc, accelerate100To400,
                wobbleDeg, wobblePhase, onArrive, meshYawTf, accelStartSpeed, accelEndSpeed);
            ApplySpawnContext(go);
        }

        /// <summary>
        /// 프로그래매틱 LineRenderer 기반 연쇄 벼락선 빌더
        /// 시전자 ↔ 타겟 또는 타겟 ↔ 타겟 간 지지직거리는 벼락선 생성
        /// </summary>
        public static void SpawnChainArc(Vector3 fromPos, Vector3 toPos, Color col, float dur = 0.28f, string vfxTex = "vfx/lightning5")
        {
            // The arc is a world-space line that carries no parent and does not follow either end.
            var go = new GameObject("Vfx_ChainArc");
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 11; // 시작점(0) + 찡그림 포인트 9개 + 끝점(10)
            line.startWidth = 2.6f;
            line.endWidth = 1.4f;

            var mat = MakeEfpMaterial(ResolveVfxTexture(vfxTex) ?? RensarenVfxPlayer.GetSoftGlowTexture(), col, true, 1.65f, 1.0f);
            line.sharedMaterial = mat;
            // The start colour is col blended 35% toward white, ending at plain col.
            line.startColor = Color.Lerp(col, Color.white, 0.35f);
            line.endColor = col;

            // 초기 패스 위치 계산
            for (int i = 0; i <= 10; i++)
            {
                // Points are evenly spaced between the ends. Interior points get random jitter
                // scaled by sin(t·π): full range at t = 0.5 (±3.2 horizontally, -1.8 to +3.0
                // vertically) and about 31% at t = 0.1. The ends stay exact, so consecutive arcs
                // from SpawnChainLightningArcs meet.
                float t = i / 10f;
                Vector3 basePos = Vector3.Lerp(fromPos, toPos, t);
                if (i > 0 && i < 10)
                {
                    float envelope = Mathf.Sin(t * Mathf.PI);
                    basePos += new Vector3(
                        UnityEngine.Random.Range(-3.2f, 3.2f) * envelope,
                        UnityEngine.Random.Range(-1.8f, 3.0f) * envelope,
                        UnityEngine.Random.Range(-3.2f, 3.2f) * envelope
                    );
                }
                line.SetPosition(i, basePos);
            }

            // Positions are set once here. RensarenChainArcFade takes the line, its material, the
            // duration and the colour and handles the rest of the arc's life.
            var fadeComp = go.AddComponent<RensarenChainArcFade>();
            fadeComp.Init(line, mat, dur, col);
            ApplySpawnContext(go);
        }

        /// <summary>
        /// .efp 를 지면을 따라 전진하는 트레일로 생성.
        /// angleOffsetsDeg 는 originPos 기준 baseForward 를 y 회전한 각도 오프셋들.
        /// </summary>
        public static void SpawnGroundIceTrail(
            string efpPath, Vector3 originPos, Vector3 baseForward, float[] angleOffsetsDeg,
            float speedUnitsPerSec, float maxDist, float stepDist, float lingerSec, int fadeInMs, int fadeOutMs, Color tint)
        {
            // An empty path or no angles creates nothing. Otherwise the spawner component does all
            // stepping, spawning, lingering and fading from the given parameters.
            if (string.IsNullOrEmpty(efpPath) || angleOffsetsDeg == null || angleOffsetsDeg.Length == 0) return;
            var go = new GameObject("RensarenGroundIceTrail_" + Path.GetFileNameWithoutExtension(efpPath));
            go.transform.position = originPos;
            go.AddComponent<RensarenGroundIceTrailSpawner>().Begin(
                efpPath, originPos, baseForward, angleOffsetsDeg, speedUnitsPerSec, maxDist, stepDist,
                lingerSec, fadeInMs, fadeOutMs, tint);
        }

        /// <summary>
        /// 중심에서 파동 .efp 를 360도 방사형으로 확산.
        /// </summary>
        public static void SpawnRadialGroundWaves(string efpPath, Vector3 center, float speed, int waveCount, float lifeSec, Color tint)
        {
            if (string.IsNullOrEmpty(efpPath)) return;
            // The wave count is clamped to 1–12, and waves are spread evenly: n = 4 gives yaws 0,
            // 90, 180 and 270.
            int n = Mathf.Clamp(waveCount, 1, 12);
            // Speeds above 5 are cut to 65%, so 100 becomes 65; anything lower uses 55. Lifetime
            // is clamped to 0.4–3.2 s.
            float spd = speed > 5f ? speed * 0.65f : 55f;
            float life = Mathf.Clamp(lifeSec, 0.4f, 3.2f);
            for (int i = 0; i < n; i++)
            {
                float yawDeg = 360f / n * i;
                Quaternion rot = Quaternion.Euler(0f, yawDeg, 0f);
                var go = SpawnPhaseEfpHandle(efpPath, center + Vector3.up * 0.6f, rot, tint, life,
                                             scaleMult: 1f, layerHeightOffset: 0f, layerOrbitSpeedMult: 1f,
                                             attachToBone: false, loopUntilExpiry: false);
                // When the effect cannot spawn, an empty placeholder takes its place at the same
                // pose, so every wave still gets a mover. Causes include a missing definition or
                // the effect option.
                if (go == null)
                {
                    go = new GameObject("Wave_" + i);
                    go.transform.SetPositionAndRotation(center + Vector3.up * 0.6f, rot);
                }
                var mover = go.AddComponent<RensarenRadialWaveMover>();
                mover.Init(rot * Vector3.forward, spd, life);
            }
        }

        public static void ClearHarmonySanctuaryField(bool fadeOut = true)
        {
            // Only one field exists at a time, tracked by the behaviour's static ActiveInstance;
            // fadeOut is passed straight to Shutdown.
            if (RensarenHarmonyFieldBehaviour.ActiveInstance != null)
            {
                RensarenHarmonyFieldBehaviour.ActiveInstance.Shutdown(fadeOut);
            }
        }

        public static void SpawnHarmonySanctuaryField(RensarenWorldManager wm, RensarenSkillDef sk, Vector3 centerPos, Color col)
        {
            if (wm == null || sk == null) return;
            // Any existing field is shut down with a fade before the new one is built, which keeps
            // the single-field rule.
            ClearHarmonySanctuaryField(fadeOut: true);
            // Defaults: a duration of 1 s or less becomes 300 s, and an aoeRadius of 10 or less
            // becomes 60.
            float duration = sk.buffDurationSec > 1f ? sk.buffDurationSec : 300f;
            float radius = sk.aoeRadius > 10f ? sk.aoeRadius : 60f;
            // The field snaps to the terrain height sampled under centerPos, keeping its x and z.
            float groundY = RensarenWorldManager.SampleTerrainY(centerPos, centerPos.y, false);
            Vector3 fieldPos = new Vector3(centerPos.x, groundY, centerPos.z);
            var go = new GameObject("RensarenHarmonyField_" + sk.baseCode);
            go.transform.position = fieldPos;
            go.transform.rotation = Quaternion.identity;

            // Effect choice: buffEfp when set. Otherwise a baseCode ending in _C or _D selects the
            // b variant and anything else, including a null baseCode, the a variant.
            string fieldEfp = !string.IsNullOrEmpty(sk.buffEfp) ? sk.buffEfp
                : (sk.baseCode != null && (sk.baseCode.EndsWith("_C", StringComparison.OrdinalIgnoreCase)
                                           || sk.baseCode.EndsWith("_D", StringComparison.OrdinalIgnoreCase)))
                    ? "skill/china/water_harmony_keep_b.efp"
                    : "skill/china/water_harmony_keep_a.efp";

            // The effect is parented to the field root and loops for the full duration, fading in
            // over 500 ms and out over 600 ms. The behaviour receives the instance, which is null
            // if the effect failed.
            var efpGo = SpawnPhaseEfpHandle(fieldEfp, fieldPos, Quaternion.identity, col, duration, go.transform, 1f, 0f, 1f, false, loopUntilExpiry: true);
            RensarenEfpGraphInstance inst = null;
            if (efpGo != null)
            {
                inst = efpGo.GetComponent<RensarenEfpGraphInstance>();
                inst?.SetFadeMs(500, 600);
            }
            go.AddComponent<RensarenHarmonyFieldBehaviour>().Init(wm, sk, fieldPos, radius, duration, col, inst);
        }

        public static void SpawnGroundTrap(RensarenSkillDef sk, Vector3 centerPos, Color col, Action<RensarenSkillDef, Vector3, RensarenMonsterAI> onTrigger)
        {
            if (sk == null) return;
            // The wizard fire trap is identified by mastery 514 plus a baseCode substring. Only
            // one such trap is kept; a new one destroys the previous root through
            // _activeWizardFireTrap. Other traps can stack.
            bool isWizardFireTrap = sk.masteryId == 514
                && sk.baseCode != null
                && sk.baseCode.IndexOf("FIREA_TRAP_", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isWizardFireTrap && _activeWizardFireTrap != null)
            {
                UnityEngine.Object.Destroy(_activeWizardFireTrap);
                _activeWizardFireTrap = null;
            }
            var go = new GameObject("Trap_" + sk.baseCode);
            if (isWizardFireTrap) _activeWizardFireTrap = go;
            float groundY = RensarenWorldManager.SampleTerrainY(centerPos, centerPos.y, false);
            // The trap sits on sampled terrain, raised 0.15 for the wizard trap and 0.4 otherwise.
            go.transform.position = new Vector3(centerPos.x, groundY + (isWizardFireTrap ? 0.15f : 0.4f), centerPos.z);

            // A buff duration of 2 s or less falls back to 12 s.
            float lifeSec = sk.buffDurationSec > 2f ? sk.buffDurationSec : 12f;
            // The wizard trap uses aoeWidth directly when above 1. Otherwise the radius is 55% of
            // aoeRadius, or 22 when that is 5 or less, clamped to 12–55. aoeRadius 40 gives 22,
            // and 120 gives 66, held to 55.
            float radius = isWizardFireTrap && sk.aoeWidth > 1f
                ? sk.aoeWidth
                : Mathf.Clamp(sk.aoeRadius > 5f ? sk.aoeRadius * 0.55f : 22f, 12f, 55f);
            // Only the wizard trap gets a 300 ms guard time.
            float guardLifeMs = isWizardFireTrap ? 300f : 0f;

            // The effect path is buffEfp, then hitEfp, then castEfp. If all are empty no effect is
            // spawned, but the trap still works.
            string trapEfp = !string.IsNullOrEmpty(sk.buffEfp) ? sk.buffEfp
                        : !string.IsNullOrEmpty(sk.hitEfp) ? sk.hitEfp
                        : sk.castEfp;
            if (!string.IsNullOrEmpty(trapEfp))
            {
                // The wizard trap's effect lives as long as the trap; others show a 6 s looping
                // effect at scale 0.9.
                SpawnPhaseEfpHandle(trapEfp, go.transform.position, Quaternion.identity, col, isWizardFireTrap ? lifeSec : 6f,
                    go.transform, isWizardFireTrap ? 1.0f : 0.9f, 0f, 1f, false, true);
            }

            if (!isWizardFireTrap)
            {
                // Non-wizard traps also get a flat quad laid horizontal and scaled to radius ×
                // radius, with a 0.72-alpha additive ring texture or the soft glow.
                var disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
                StripColliders(disc);
                disc.transform.SetParent(go.transform, false);
                disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                disc.transform.localScale = new Vector3(radius, radius, 1f);
                disc.GetComponent<Renderer>().sharedMaterial = MakeEfpMaterial(ResolveVfxTexture("vfx/circle_double") ?? RensarenVfxPlayer.GetSoftGlowTexture(),
                    new Color(col.r, col.g, col.b, 0.72f), true);
            }

            // The behaviour takes over detection and lifetime. It receives the trigger callback,
            // lifeSec, the guard time and a flag that is false only for the wizard fire trap.
            go.AddComponent<RensarenGroundTrapBehaviour>().Init(sk, col, radius, onTrigger, lifeSec, guardLifeMs, !isWizardFireTrap);
        }

        public static void SpawnPersistentWall(RensarenSkillDef sk, Vector3 centerPos, Vector3 forward, Color col, float durationSec)
        {
            if (sk == null) return;
            // Wall lifetime is clamped to 8–30 s whatever the caller asks for.
            float life = Mathf.Clamp(durationSec, 8f, 30f);
            var go = new GameObject("RensarenWall_" + sk.baseCode);
            go.transform.position = centerPos;
            go.transform.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward);

            string wallEfp = !string.IsNullOrEmpty(sk.buffEfp) ? sk.buffEfp
                : !string.IsNullOrEmpty(sk.projEfp) ? sk.projEfp
                : sk.hitEfp;
            // Walls count as cold by mastery 273 or by "COLD" in the skill code; otherwise they
            // count as fire.
            bool isCold = sk.masteryId == 273 || sk.code.Contains("COLD", StringComparison.OrdinalIgnoreCase);

            // The effect path is buffEfp, then projEfp, then hitEfp. efp is true only when a path
            // exists and SpawnPhaseEfp actually created an object.
            bool efp = !string.IsNullOrEmpty(wallEfp)
                && SpawnPhaseEfp(wallEfp, centerPos, go.transform.rotation, col, life, go.transform, scaleMult: 1f,
                    layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: false, loopUntilExpiry: true);
            if (!efp)
            {
                // .efp 재생 실패 시 빙벽/화벽 .bms 메시로 폴백.
                string bmsPath = isCold ? "res/fx_bms/byuk-ice-a.bms" : "res/fx_bms/fire-ball.bms";
                // The fallback mesh uses hitTex when given, else a default texture for the
                // element. It is scaled 0.75 with an additive material, and skipped entirely when
                // its prefab is missing.
                var vfxTex = ResolveVfxTexture(!string.IsNullOrEmpty(sk.hitTex) ? sk.hitTex : (isCold ? "vfx/byuk-ice" : "vfx/oura"));
                var prefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(bmsPath);
                if (prefab != null)
                {
                    var m = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                    StripColliders(m);
                    m.transform.localScale = Vector3.one * 0.75f;
                    ApplyEfpMaterialRecursive(m, MakeEfpMaterial(vfxTex, col, true));
                }
            }

            // The behaviour runs whether or not any visual appeared.
            var wb = go.AddComponent<RensarenPersistentWallBehaviour>();
            wb.Init(sk, life, col);
        }

        public static void SpawnChainLightningArcs(Vector3 fromPos, List<Vector3> hits, Color col)
        {
            // Draws one arc per hit, chained from fromPos to the first hit, then each hit to the
            // next. Three hits give three arcs of 0.34 s each.
            if (hits == null || hits.Count == 0) return;
            Vector3 prev = fromPos;
            for (int i = 0; i < hits.Count; i++)
            {
                SpawnChainArc(prev, hits[i], col, 0.34f, "vfx/lightning5");
                prev = hits[i];
            }
        }

        public static void EnsureHawkCompanion(RensarenWorldManager wm, RensarenSkillDef sk, float durationSec)
        {
            // Only the local player can own the hawk; without a controller nothing happens.
            if (wm?.PlayerCtrl == null) return;
            var ownerRoot = wm.PlayerCtrl.transform;
            // Both the registered instance and any player child with the hawk's name are
            // destroyed, so at most one hawk remains after this call.
            if (RensarenHawkCompanionBehaviour.ActiveInstance != null)
            {
                UnityEngine.Object.Destroy(RensarenHawkCompanionBehaviour.ActiveInstance.gameObject);
            }
            var existing = ownerRoot.Find("RensarenHawkCompanion");
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            // A null skill or code becomes an empty string. With no CALL_ flag the result is the
            // light-hawk model with a white tint.
            string code = sk != null ? (sk.code ?? "") : "";
            string u = code.ToUpperInvariant();
            bool isCallA = u.Contains("CALL_A");
            bool isCallB = u.Contains("CALL_B");
            bool isCallC = u.Contains("CALL_C");
            bool isCallD = u.Contains("CALL_D");
            
            // Tints: D and C use light blue shades, B a grey, and A or no flag white.
            Color tint = isCallD ? new Color(0.32f, 0.88f, 1f) :
                         isCallC ? new Color(0.45f, 0.8f, 1f) :
                         isCallB ? new Color(0.75f, 0.78f, 0.85f) : Color.white;

            var hawkGo = new GameObject("RensarenHawkCompanion");
            Vector3 f = wm.PlayerCtrl.VisualForward;
            // The facing is flattened to horizontal and normalised, with world forward used when
            // the player's visual forward is near zero.
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.y = 0;
            f.Normalize();
            // 고도 34, 등 뒤 12 에서 진행 방향을 보며 등장
            hawkGo.transform.position = ownerRoot.position + Vector3.up * 34f - f * 12f;
            hawkGo.transform.rotation = Quaternion.LookRotation(f, Vector3.up);

            // Models: A white, B black, C blue; D and anything else use the light hawk.
            string hawkBsr = isCallA ? "res/npc/animal/whitehawk.bsr" :
                             isCallB ? "res/npc/animal/blackhawk.bsr" :
                             isCallC ? "res/npc/animal/bluehawk.bsr" : "res/npc/animal/lighthawk.bsr";

            bool hasHawkTex = false;
            // hasHawkTex is true only when the type-specific model loaded. Otherwise two generic
            // hawk models are tried in turn, and the textures are injected below.
            var hawkPrefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(hawkBsr);
            if (hawkPrefab != null)
            {
                hasHawkTex = true;
            }
            else
            {
                hawkPrefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/npc/animal/hawk.bsr") ?? RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/nature/china/hawk.bsr");
            }
            
            Animation hawkAnim = null;
            string flyClip = null;
            string attackClip = null;
            if (hawkPrefab != null)
            {
                var hawkMesh = UnityEngine.Object.Instantiate(hawkPrefab, hawkGo.transform, false);
                StripColliders(hawkMesh);
                // The model is scaled 0.9, turned 180° and shifted down and forward inside the
                // root.
                hawkMesh.transform.localScale = Vector3.one * 0.9f;
                hawkMesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                hawkMesh.transform.localPosition = new Vector3(0f, -1.89f, 5.22f);

                // 타입별 전용 모델이 없으면 공용 모델에 타입별 텍스처 주입
                if (!hasHawkTex)
                {
                    // Type textures load from Resources under RENSAREN/Hawks as the type key plus
                    // "01" for the main texture and "02" for the secondary one. D has no type key
                    // here and uses the plain hawk textures.
                    string texKey = isCallA ? "whitehawk" : isCallB ? "blackhawk" : isCallC ? "bluehawk" : "hawk";
                    var texMain = Resources.Load<Texture2D>($"RENSAREN/Hawks/{texKey}01");
                    var texSub  = Resources.Load<Texture2D>($"RENSAREN/Hawks/{texKey}02");
                    foreach (var rend in hawkMesh.GetComponentsInChildren<Renderer>(true))
                    {
                        var mats = rend.sharedMaterials;
                        if (mats == null || mats.Length == 0) continue;
                        // A renderer or material whose name contains "02" gets the secondary
                        // texture and others the main one, each falling back to the other when
                        // missing.
                        bool isBody02 = rend.gameObject.name.IndexOf("02", StringComparison.OrdinalIgnoreCase) >= 0;
                        var newMats = new Material[mats.Length];
                        for (int i = 0; i < mats.Length; i++)
                        {
                            var src = mats[i];
                            // Every material slot is copied rather than edited. A null slot stays
                            // null in the new array.
                            if (src == null) continue;
                            var m = new Material(src);
                            bool matIs02 = src.name.IndexOf("02", StringComparison.OrdinalIgnoreCase) >= 0;
                            var tex = isBody02 || matIs02 ? (texSub ?? texMain) : (texMain ?? texSub);
                            if (tex != null)
                            {
                                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                                m.mainTexture = tex;
                            }
                            // 원본 색상 틴트 제거
                            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                            // Colour tints are reset to white so only the injected texture shows.
                            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                            newMats[i] = m;
                        }
                        rend.sharedMaterials = newMats;
                    }
                }

                // Animation and wing or tail effects need RensarenModelMetadata on the model.
                // Without it the hawk has no animation and no extra effects.
                var meta = hawkMesh.GetComponent<RensarenModelMetadata>();
                if (meta != null)
                {
                    hawkAnim = hawkMesh.GetComponent<Animation>();
                    if (hawkAnim == null) hawkAnim = hawkMesh.AddComponent<Animation>();
                    if (meta.clips != null)
                    {
                        for (int ci = 0; ci < meta.clips.Count; ci++)
                        {
                            var ac = meta.clips[ci];
                            if (ac == null) continue;
                            // Clips whose name contains "attack" play once and all others loop.
                            // Each clip is added to the Animation only when no clip of that name
                            // exists yet.
                            bool oneShot = ac.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0;
                            ac.wrapMode = oneShot ? WrapMode.Once : WrapMode.Loop;
                            if (hawkAnim.GetClip(ac.name) == null) hawkAnim.AddClip(ac, ac.name);
                            var st = hawkAnim[ac.name];
                            if (st != null) st.wrapMode = ac.wrapMode;
                        }
                    }

                    // The flight clip prefers run, then walk, then stand, then the first clip
                    // listed. It starts playing immediately.
                    var flyClipObj = meta.FindClip("run") ?? meta.FindClip("walk") ?? meta.FindClip("stand");
                    if (flyClipObj == null && meta.clips != null && meta.clips.Count > 0) flyClipObj = meta.clips[0];
                    if (flyClipObj != null)
                    {
                        flyClip = flyClipObj.name;
                        hawkAnim.Play(flyClip);
                    }
                    var atkClipObj = meta.FindClip("attack01") ?? meta.FindClip("attack");
                    if (atkClipObj != null) attackClip = atkClipObj.name;

                    // B gets a dark effect on its tail bone and D gets wing effects on both hand
                    // bones. Each lasts at least 20 s and falls back to the model root when a bone
                    // is missing.
                    if (isCallB)
                    {
                        Transform tailBone = meta.FindBone("Bone03") ?? meta.FindBone("Bip01 Tail1") ?? hawkMesh.transform;
                        SpawnPhaseEfp("skill/china/mirage_blackeagle.efp", tailBone.position, tailBone.rotation,
                            new Color(0.08f, 0.08f, 0.12f), Mathf.Max(20f, durationSec), tailBone, 0.9f, 0f, 1f, true, true);
                    }
                    else if (isCallD)
                    {
                        Transform wingL = meta.FindBone("Bip01 L Hand") ?? hawkMesh.transform;
                        Transform wingR = meta.FindBone("Bip01 R Hand") ?? hawkMesh.transform;
                        SpawnPhaseEfp("skill/china/bow_bird_a.efp", wingL.position, wingL.rotation, tint,
                            Mathf.Max(20f, durationSec), wingL, 0.95f, 0f, 1f, true, true);
                        // If both wing lookups fell back to the same transform, only one wing
                        // effect is spawned.
                        if (wingR != wingL)
                        {
                            SpawnPhaseEfp("skill/china/bow_bird_a.efp", wingR.position, wingR.rotation, tint,
                                Mathf.Max(20f, durationSec), wingR, 0.95f, 0f, 1f, true, true);
                        }
                    }
                }
            }
            else
            {
                // With no model at all, a flattened tinted sphere stands in, so the companion
                // still exists and flies.
                var palmGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(palmGo.GetComponent<Collider>());
                palmGo.transform.SetParent(hawkGo.transform, false);
                palmGo.transform.localScale = new Vector3(2.2f, 1.2f, 3f);
                palmGo.GetComponent<Renderer>().sharedMaterial = MakeEfpMaterial(null, tint, true);
            }

            var comp = hawkGo.AddComponent<RensarenHawkCompanionBehaviour>();
            comp.ownerRoot = ownerRoot;
            comp.hawkAnim = hawkAnim;
            comp.flyClipName = flyClip;
            comp.attackClipName = attackClip;
            // Life is at least 20 s, even for shorter durations.
            comp.remainingSec = Mathf.Max(20f, durationSec);
            comp.wm = wm;
            comp.skillId = sk != null ? sk.id : 0;
            comp.atkDmg = sk != null ? sk.atkBonus : 0;
            // The attack interval comes from dotIntervalMs when it is 500 or more, so 1200 gives
            // 1.2 s. Smaller or missing values use 3.5 s.
            comp.intervalSec = (sk != null && sk.dotIntervalMs >= 500) ? sk.dotIntervalMs / 1000f : 3.5f;
            comp.isLightningHawk = isCallD;
            comp.tint = tint;
            // Registering the instance lets the next call, and the cleanup at the top, find and
            // replace it.
            RensarenHawkCompanionBehaviour.ActiveInstance = comp;
        }

        /// <summary>
        /// .efp 에미터의 궤도 시작 각도 수집. orbitBan 첫 키의 XZ 각도, 없으면 orbitRadius 가 있는 첫 에미터의 orbitDeg.
        /// </summary>
        static List<float> CollectDefOrbitBaseAnglesDeg(RensarenEfpDef efp)
        {
            // The result is an empty list for a null definition or null emitters.
            var outAngles = new List<float>();
            if (efp?.emitters == null) return outAngles;
            // Each distinct orbitBan name, ignoring case, contributes at most once even if several
            // emitters share it.
            var seenBan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < efp.emitters.Length; i++)
            {
                var em = efp.emitters[i];
                if (em == null || string.IsNullOrEmpty(em.orbitBan)) continue;
                if (!seenBan.Add(em.orbitBan)) continue;
                var ban = RensarenWorldDatabase.Instance?.GetBanClip(em.orbitBan);
                if (ban?.keys == null || ban.keys.Length == 0) continue;
                var k0 = ban.keys[0];
                // A first key within 0.5 of the vertical axis (x² + z² ≤ 0.25) has no usable
                // direction and is skipped.
                if (k0.x * k0.x + k0.z * k0.z <= 0.25f) continue;
                // The angle is measured from +X toward +Z. A key with x 0 and z 2 gives 90°, and
                // one with x 3 and z 3 gives 45°.
                float deg = Mathf.Atan2(k0.z, k0.x) * Mathf.Rad2Deg;
                outAngles.Add(deg);
            }
            if (outAngles.Count == 0)
            {
                // The fallback takes only the first emitter whose orbitRadius exceeds 0.1, adding
                // its orbitDeg as a single angle.
                for (int i = 0; i < efp.emitters.Length; i++)
                {
                    var em = efp.emitters[i];
                    if (em != null && em.orbitRadius > 0.1f)
                    {
                        outAngles.Add(em.orbitDeg);
                        break;
                    }
                }
            }
            return outAngles;
        }

        /// <summary>
        /// 활성 골반 궤도 레이어들의 각도와 가장 멀어지는 yaw 를 5도 간격으로 탐색.
        /// </summary>
        static float ChooseOptimalOrbitYawDeg(System.Collections.Generic.List<RensarenBuffLayerTag> activePelvisLayers, RensarenEfpDef newEfp, bool newIsForceGanggi)
        {
            // With no active pelvis-orbit layers the new layer keeps yaw 0.
            if (activePelvisLayers == null || activePelvisLayers.Count == 0) return 0f;

            var activeAngles = new System.Collections.Generic.List<float>(8);
            for (int i = 0; i < activePelvisLayers.Count; i++)
            {
                var tag = activePelvisLayers[i];
                if (tag == null || tag.inst == null) continue;
                // A new force-ganggi layer is spaced only against other force-ganggi layers. Other
                // layers are spaced against every active layer.
                if (newIsForceGanggi && !tag.isForceGanggi) continue;
                tag.inst.AppendLiveOrbitAnglesDeg(tag.baseYawDeg, activeAngles);
            }

            // When no live angles were collected, force-ganggi layers use 0. Others spread by
            // layer count: 2 layers give 120° and 7 give 60°.
            if (activeAngles.Count == 0)
            {
                return newIsForceGanggi ? 0f : Mathf.Repeat(activePelvisLayers.Count * 60f, 360f);
            }

            var newAngles = CollectDefOrbitBaseAnglesDeg(newEfp);
            // A definition with no orbit angles is treated as starting at -90°.
            if (newAngles.Count == 0) newAngles.Add(-90f);

            float bestYaw = 0f;
            float bestMinDist = -1f;
            // Each of the 72 candidate yaws (0, 5, …, 355) is scored by its smallest angular gap
            // to any active angle. The highest score wins. With one active angle at 0 and a new
            // angle of -90, yaw 90 puts the new orbit at -180, a gap of 180, which is the best.
            for (int step = 0; step < 72; step++)
            {
                float yaw = step * 5f;
                float minDist = 360f;
                for (int i = 0; i < newAngles.Count; i++)
                {
                    float left = newAngles[i] - yaw;
                    for (int j = 0; j < activeAngles.Count; j++)
                    {
                        float dist = Mathf.Abs(Mathf.DeltaAngle(left, activeAngles[j]));
                        if (dist < minDist) minDist = dist;
                    }
                }

                // An improvement must exceed 0.01°, so ties keep the smallest yaw.
                if (minDist > bestMinDist + 0.01f)
                {
                    bestMinDist = minDist;
                    bestYaw = yaw;
                }
            }
            return bestYaw;
        }

        // ── 활성 버프별 루프 EFP 레이어 유지 ─────────────────────────────
        // 스킬의 ACT_L/ACT_OL 이벤트 또는 buffEfp 를 레이어로 붙이고 버프 만료까지 유지. 최대 6개 스킬.
        public static void EnsureLoopingBuffEfp(RensarenWorldManager wm)
        {
            // The method can be called repeatedly. Layers are found by the "BuffLayer_" name
            // prefix and matched by RensarenBuffLayerTag.layerKey, so an unchanged buff set only
            // refreshes expiries.
            if (wm?.PlayerCtrl == null || wm.Stats == null) return;
            var playerTf = wm.PlayerCtrl.transform;
            if (wm.Stats.ActiveBuffs.Count == 0)
            {
                // 페이드아웃이 설정된 레이어는 서서히 사라지게, 나머지는 즉시 제거.
                var removals = new List<Transform>();
                // Layers are collected first and processed afterwards, because processing renames,
                // reparents and destroys them.
                foreach (var t in playerTf.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.name.StartsWith("BuffLayer_", StringComparison.Ordinal)) continue;
                    removals.Add(t);
                }
                for (int i = 0; i < removals.Count; i++)
                {
                    var t = removals[i];
                    if (t == null) continue;
                    var tag = t.GetComponent<RensarenBuffLayerTag>();
                    // A fading layer is renamed so it no longer matches the prefix, and its tag is
                    // destroyed, so later calls neither reuse it nor fade it again. Wall layers
                    // detach to the world and stay in place while the player moves. Others are
                    // moved directly under the player root before BeginFadeOut runs for the
                    // configured time.
                    if (tag != null && tag.inst != null && tag.inst.ConfiguredFadeOutSec > 0.05f)
                    { t.name = "FadingBuffLayer"; if (tag.isWallLayer) t.SetParent(null, true); else t.SetParent(playerTf, true); float fs = tag.inst.ConfiguredFadeOutSec; var sem = tag.inst; UnityEngine.Object.Destroy(tag); sem.BeginFadeOut(fs); }
                    else UnityEngine.Object.Destroy(t.gameObject);
                }
                // The loop root is removed last; its non-fading children were destroyed above.
                var empty = playerTf.Find("RensarenLoopBuffEfp");
                if (empty != null) UnityEngine.Object.Destroy(empty.gameObject);
                return;
            }

            var asm = wm.PlayerCtrl.Assembler;
            // Without an assembler the default pelvis height is used, both here and for pelvis
            // anchoring below.
            float pelvisY = asm != null ? asm.GetPelvisLocalY() : 9.87f;
            var desired = new List<LoopBuffLayerSpec>(8);
            var desiredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var skillLayerUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int nActiveSkills = 0;

            // Buffs are walked newest first. Once six skills have produced or shared a layer,
            // older buffs are ignored.
            for (int i = wm.Stats.ActiveBuffs.Count - 1; i >= 0 && nActiveSkills < 6; i--)
            {
                var b = wm.Stats.ActiveBuffs[i];
                // 내부 skillId(-991/-992) 속도 버프
                if (b.skillId == -991 || b.skillId == -992)
                {
                    // The two internal speed buffs map to fixed keep effects, b for -992 and a for
                    // -991. Each counts as one skill and gets a short fade.
                    string epilPath = b.skillId == -992 ? "skill/china/lightning_gyeonggong_keep_b.efp" : "skill/china/lightning_gyeonggong_keep_a.efp";
                    string epilKey = epilPath + "|";
                    // skillLayerUsed removes repeats of the same effect path and bone across all
                    // buffs in this pass, so a second buff with an identical layer adds nothing.
                    if (!skillLayerUsed.Add(epilKey)) continue;
                    var epilDef = RensarenWorldDatabase.Instance?.GetEfp(epilPath);
                    if (epilDef == null || epilDef.emitters == null || epilDef.emitters.Length == 0) continue;
                    string k = string.Format("{0}|{1}", b.skillId, epilKey);
                    if (!desiredKeys.Add(k)) continue;
                    desired.Add(new LoopBuffLayerSpec
                    {
                        key = k, goName = b.skillId == -992 ? "BuffLayer_SpeedDrug_B" : "BuffLayer_SpeedDrug_A",
                        efp = epilDef, efpPath = epilPath, startBone = "",
                        extraOff = Vector3.zero, col = new Color(0.45f, 0.9f, 1f, 1f),
                        lifeDur = Mathf.Max(1f, b.remainingSec), scale = 1f, radMult = 1f,
                        fadeInMs = 120, fadeOutMs = 260, forcePelvisAnchor = false
                    });
                    nActiveSkills++;
                    continue;
                }
                var def = RensarenWorldDatabase.Instance?.GetSkill(b.skillId);
                if (def == null) continue;
                // Traps are skipped; their effects belong to SpawnGroundTrap.
                if (string.Equals(def.subKind, "trap", StringComparison.OrdinalIgnoreCase)) continue;
                // The cast colour tints every layer of this skill, with a light blue fallback when
                // it cannot be parsed.
                Color fxCol = RensarenVfxPlayer.ParseHexColor(def.castColorHex, new Color(0.45f, 0.85f, 1f));
                float lifeDur = Mathf.Max(1f, b.remainingSec);
                bool anyAct = false;
                if (def.effectEvents != null && def.effectEvents.Length > 0)
                {
                    for (int ei = 0; ei < def.effectEvents.Length; ei++)
                    {
                        var ev = def.effectEvents[ei];
                        if (ev == null || string.IsNullOrEmpty(ev.efpPath)) continue;
                        if (!(string.Equals(ev.phase, "ACT_L", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(ev.phase, "ACT_OL", StringComparison.OrdinalIgnoreCase))) continue;
                        // special_force paths are never used as buff layers.
                        if (ev.efpPath.IndexOf("special_force", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        string evKey = ev.efpPath + "|" + ev.startBone;
                        // A path and bone already claimed by another buff still counts this skill
                        // as active, without adding a second layer.
                        if (!skillLayerUsed.Add(evKey)) { anyAct = true; continue; }
                        var evDef = RensarenWorldDatabase.Instance?.GetEfp(ev.efpPath);
                        if (evDef == null || evDef.emitters == null || evDef.emitters.Length == 0) continue;
                        // The sword and spear shield keep effects are the force-ganggi family in
                        // this pass.
                        bool evIsForceGanggi = ev.efpPath.IndexOf("sword_shield_keep", StringComparison.OrdinalIgnoreCase) >= 0
                            || ev.efpPath.IndexOf("spear_shield_keep", StringComparison.OrdinalIgnoreCase) >= 0;
                        // earth barrier 는 골반(Bip01) 기준으로 배치
                        bool evPlaceAtBone = ev.efpPath.IndexOf("wizard_earth_barrier_keep", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A scale of 0.05 or less counts as unset and becomes 1.
                        float s = ev.scale > 0.05f ? ev.scale : 1f;
                        float evRadMult = 1f;
                        if (evIsForceGanggi)
                        {
                            // An unset scale of 1 is reduced to 0.84 for shield keep effects; an
                            // explicit scale is kept.
                            if (Mathf.Approximately(s, 1f)) s = 0.84f;
                            evRadMult = 1.75f; // 공전 반경 키움
                        }
                        // The key is skill id, effect path and bone joined by "|", for example
                        // "42|a.efp|Bip01". The same effect on two skills therefore still gives
                        // distinct keys.
                        string evLayerKey = string.Format("{0}|{1}", def.id, evKey);
                        if (desiredKeys.Add(evLayerKey))
                        {
                            desired.Add(new LoopBuffLayerSpec
                            {
                                key = evLayerKey,
                                goName = string.Format("BuffLayer_{0}_{1}", def.baseCode, ei),
                                efp = evDef, efpPath = ev.efpPath, startBone = evPlaceAtBone ? "Bip01" : ev.startBone,
                                extraOff = evPlaceAtBone ? Vector3.zero : new Vector3(ev.offX, ev.offY, ev.offZ),
                                col = fxCol, lifeDur = lifeDur, scale = s, radMult = evRadMult, fadeInMs = ev.fadeInMs, fadeOutMs = ev.fadeOutMs,
                                forcePelvisAnchor = evPlaceAtBone
                            });
                        }
                        anyAct = true;
                    }
                }
                // ACT_L 이벤트가 없으면 buffEfp 단일 레이어
                if (!anyAct && !string.IsNullOrEmpty(def.buffEfp)
                    && def.buffEfp.IndexOf("special_force", StringComparison.OrdinalIgnoreCase) < 0
                    && def.buffEfp.IndexOf("water_harmony_keep", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Paths containing water_harmony_keep are excluded from this fallback.
                    // SpawnHarmonySanctuaryField uses those paths for its field effect.
                    string bfKey = def.buffEfp + "|";
                    if (!skillLayerUsed.Add(bfKey)) anyAct = true;
                    else
                    {
                    var evDef = RensarenWorldDatabase.Instance?.GetEfp(def.buffEfp);
                    if (evDef != null && evDef.emitters != null && evDef.emitters.Length > 0)
                    {
                        bool fireballStyle = false;
                        // Any emitter whose orbitBan contains "bang" makes the layer
                        // pelvis-anchored at Bip01. This substring test is case-sensitive.
                        for (int j = 0; j < evDef.emitters.Length; j++)
                        {
                            if (!string.IsNullOrEmpty(evDef.emitters[j]?.orbitBan) && evDef.emitters[j].orbitBan.Contains("bang"))
                            {
                                fireballStyle = true;
                                break;
                            }
                        }
                        // Keep effects from buffEfp with sword_shield_keep are drawn at 0.72 and
                        // others at 1.
                        float bufScale = def.buffEfp.IndexOf("sword_shield_keep", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.72f : 1f;
                        string bfKey2 = string.Format("{0}|{1}", def.id, bfKey);
                        if (desiredKeys.Add(bfKey2))
                        {
                            desired.Add(new LoopBuffLayerSpec
                            {
                                key = bfKey2, goName = "BuffLayer_" + def.baseCode,
                                efp = evDef, efpPath = def.buffEfp, startBone = fireballStyle ? "Bip01" : "",
                                extraOff = Vector3.zero, col = fxCol, lifeDur = lifeDur, scale = bufScale,
                                radMult = 1f, fadeInMs = 0, fadeOutMs = 0, forcePelvisAnchor = fireballStyle
                            });
                        }
                        anyAct = true;
                        }
                    }
                    }
                // A skill counts toward the limit of six only if it produced or shared at least
                // one layer.
                if (anyAct) nActiveSkills++;
            }

            // When buffs exist but none yields a layer, everything is destroyed at once with no
            // fade, unlike the no-buff branch above.
            if (desired.Count == 0)
            {
                var empty = playerTf.Find("RensarenLoopBuffEfp");
                if (empty != null) UnityEngine.Object.Destroy(empty.gameObject);
                foreach (var t in playerTf.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.name.StartsWith("BuffLayer_", StringComparison.Ordinal)) continue;
                    UnityEngine.Object.Destroy(t.gameObject);
                }
                return;
            }

            var root = playerTf.Find("RensarenLoopBuffEfp");
            var loopRoot = root != null ? root.gameObject : new GameObject("RensarenLoopBuffEfp");
            // A new loop root is parented to the player with local values kept, so it starts at
            // the player's origin.
            if (root == null) loopRoot.transform.SetParent(playerTf, false);

            var byKey = new Dictionary<string, RensarenBuffLayerTag>(StringComparer.OrdinalIgnoreCase);
            var activePelvisLayers = new List<RensarenBuffLayerTag>(6);
            var strays = new List<GameObject>();
            // For each desired key, the first tagged layer with a live instance is kept.
            // Duplicates, unwanted keys, untagged layers and layers with dead instances become
            // strays. Kept pelvis-orbit layers start the spacing list.
            foreach (var t in playerTf.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.name.StartsWith("BuffLayer_", StringComparison.Ordinal)) continue;
                var tag = t.GetComponent<RensarenBuffLayerTag>();
                if (tag != null && !string.IsNullOrEmpty(tag.layerKey) && desiredKeys.Contains(tag.layerKey) &&
                    !byKey.ContainsKey(tag.layerKey) && tag.inst != null)
                {
                    byKey[tag.layerKey] = tag;
                    if (tag.isPelvisOrbit) activePelvisLayers.Add(tag);
                }
                else strays.Add(t.gameObject);
            }
            // 더 이상 필요 없는 레이어: 페이드아웃 설정이 있으면 서서히, 아니면 즉시 제거.
            for (int i = 0; i < strays.Count; i++)
            {
                var g = strays[i]; if (g == null) continue;
                var tag = g.GetComponent<RensarenBuffLayerTag>();
                if (tag != null && tag.inst != null && tag.inst.ConfiguredFadeOutSec > 0.05f)
                {
                    // Strays fade like the no-buff case, except only wall layers detach. Other
                    // fading layers keep their current parent.
                    g.name = "FadingBuffLayer"; if (tag.isWallLayer) g.transform.SetParent(null, true);
                    float fs = tag.inst.ConfiguredFadeOutSec; var sem = tag.inst; UnityEngine.Object.Destroy(tag); sem.BeginFadeOut(fs);
                }
                else UnityEngine.Object.Destroy(g);
            }

            for (int i = 0; i < desired.Count; i++)
            {
                var spec = desired[i];
                // An existing layer just gets its expiry reset to the buff's remaining time;
                // nothing is rebuilt.
                if (byKey.TryGetValue(spec.key, out var tag2) && tag2 != null && tag2.inst != null)
                {
                    tag2.inst.RefreshExpiry(spec.lifeDur);
                    continue;
                }
                Vector3 boneOff = Vector3.zero; bool attachToBone = false;
                Transform parent = loopRoot.transform;
                // With a bone name and an assembler the bone is resolved, but the layer is
                // parented to it only when attachToBone is true. Otherwise it hangs off the loop
                // root at the returned offset.
                if (!string.IsNullOrEmpty(spec.startBone) && asm != null)
                {
                    var tBone = asm.GetSkillBoneTransform(spec.startBone, out boneOff, out attachToBone);
                    if (attachToBone && tBone != null) parent = tBone;
                }
                else if (spec.forcePelvisAnchor)
                {
                    // Reached for pelvis-anchored specs when no assembler exists; the default
                    // pelvis height then gives the offset.
                    boneOff = asm != null ? asm.GetPelvisLocalPosition() : new Vector3(0f, pelvisY, 0f);
                }

                var go = new GameObject(spec.goName);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = boneOff + spec.extraOff;
                // A layer is placed at the pelvis when it is force-anchored or its bone is Bip01
                // or Bip01 Pelvis, ignoring surrounding spaces and case.
                bool placeAtBone = spec.forcePelvisAnchor ||
                                   (!string.IsNullOrEmpty(spec.startBone) &&
                                    (string.Equals(spec.startBone.Trim(), "Bip01", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(spec.startBone.Trim(), "Bip01 Pelvis", StringComparison.OrdinalIgnoreCase)));
                // An unattached pelvis-placed layer gets a follow anchor that tracks the pelvis
                // plus extraOff, since it is not parented to the bone.
                if (placeAtBone && !attachToBone && asm != null)
                {
                    var follow = go.AddComponent<RensarenPelvisFollowAnchor>();
                    follow.Init(asm, spec.extraOff);
                }
                // Unattached layers at the pelvis, or more than 4 units up, count as pelvis
                // orbits. A bone offset of y 9 qualifies; y 2 does not.
                bool isPelvisOrbit = !attachToBone && (placeAtBone || boneOff.y > 4f);
                // In this pass force-ganggi means the cold or fire ganggi keep paths, which
                // controls the spacing rule in ChooseOptimalOrbitYawDeg.
                bool evIsForceGanggi = !string.IsNullOrEmpty(spec.efpPath) &&
                    (spec.efpPath.IndexOf("cold_ganggi_keep", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     spec.efpPath.IndexOf("fire_ganggi_keep", StringComparison.OrdinalIgnoreCase) >= 0);
                float baseYawDeg = 0f;
                if (isPelvisOrbit)
                {
                    // The chosen yaw is applied as a local Y rotation. The new tag joins
                    // activePelvisLayers below, so later layers in the same pass avoid it too.
                    baseYawDeg = ChooseOptimalOrbitYawDeg(activePelvisLayers, spec.efp, evIsForceGanggi);
                    if (Mathf.Abs(baseYawDeg) > 0.01f)
                        go.transform.localRotation = Quaternion.Euler(0f, baseYawDeg, 0f);
                }
                // Scales of 0.05 or less fall back to 0.95 for bone-attached layers and 1
                // otherwise.
                float linkScale = spec.scale > 0.05f ? spec.scale : (attachToBone ? 0.95f : 1f);
                var inst = go.AddComponent<RensarenEfpGraphInstance>();
                inst.Init(spec.efp, spec.col, spec.lifeDur, loop: true, scaleMult: linkScale,
                    layerHeightOffset: 0f, layerOrbitSpeedMult: 1f, attachToBone: attachToBone, pelvisLocalY: pelvisY, radiusMult: spec.radMult);
                // Fades are set only when either time is positive. ConfiguredFadeOutSec, which
                // decides fade or destroy on removal, comes from the instance.
                if (spec.fadeInMs > 0 || spec.fadeOutMs > 0) inst.SetFadeMs(spec.fadeInMs, spec.fadeOutMs);
                var uiTag = go.AddComponent<RensarenBuffLayerTag>();
                uiTag.layerKey = spec.key;
                uiTag.isPelvisOrbit = isPelvisOrbit;
                uiTag.isForceGanggi = evIsForceGanggi;
                // Wall layers are marked so that, when removed with a fade, they detach and stay
                // where they were.
                uiTag.isWallLayer = !string.IsNullOrEmpty(spec.efpPath) &&
                    (spec.efpPath.IndexOf("bingbyeok_keep", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     spec.efpPath.IndexOf("hwabyeok_keep", StringComparison.OrdinalIgnoreCase) >= 0);
                uiTag.baseYawDeg = baseYawDeg;
                uiTag.inst = inst;
                if (isPelvisOrbit) activePelvisLayers.Add(uiTag);
            }
        }

        public static void ApplyStealthVisual(RensarenWorldManager wm, float durationSec)
        {
            if (wm?.PlayerCtrl == null) return;
            var instance = wm.PlayerCtrl.GetComponent<RensarenStealthBehaviour>();
            if (instance == null) instance = wm.PlayerCtrl.gameObject.AddComponent<RensarenStealthBehaviour>();
            // The same stealth component is reused on repeat calls. The duration is clamped to
            // 4–180 s.
            instance.Activate(Mathf.Clamp(durationSec, 4f, 180f));
        }

        public static void ClearStealthVisual(RensarenWorldManager wm)
        {
            var instance = wm?.PlayerCtrl != null ? wm.PlayerCtrl.GetComponent<RensarenStealthBehaviour>() : null;
            // Nothing happens when the player never had the stealth component.
            if (instance != null) instance.Restore();
        }

        public static void AttachMonsterStatusVfx(RensarenMonsterAI monster, string statusType, float durSec)
        {
            // Dead monsters, and null or empty status types, get no effect.
            if (monster == null || monster.IsDead || string.IsNullOrEmpty(statusType)) return;
            AttachEntityStatusVfx(monster.transform, monster, statusType, durSec);
        }

        /// <summary>플레이어 몸(트랜스폼 자식)에 상태 이펙트 부착.</summary>
        public static void AttachPlayerStatusVfx(Transform playerTf, string statusType, float durSec)
        {
            if (playerTf == null || string.IsNullOrEmpty(statusType)) return;
            // Player status effects pass null as the monster.
            AttachEntityStatusVfx(playerTf, null, statusType, durSec);
        }

        /// <summary>해당 타입 상태 이펙트 제거.</summary>
        public static void RemovePlayerStatusVfx(Transform playerTf, string statusType)
        {
            if (playerTf == null || string.IsNullOrEmpty(statusType)) return;
            // The child name is normalised the same way as in AttachEntityStatusVfx, so " Burn"
            // and "burn" remove the same effect.
            var key = statusType.Trim().ToLowerInvariant();
            var old = playerTf.Find("StatusVfx_" + key);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
        }

        /// <summary>해독·치유 순간 타입별 치유 효과(.efp 1회 재생).</summary>
        public static void SpawnStatusCureVfx(Transform host, string statusType)
        {
            if (host == null) return;
            // Types are trimmed and lowercased, and several synonyms share one cure effect. Null
            // and unknown types get the default cure effect.
            string typeKey = (statusType ?? "").Trim().ToLowerInvariant();
            string efp;
            switch (typeKey)
            {
                case "burn":
                case "combust":
                    efp = "battle/status_cure_burn.efp";
                    break;
                case "freeze":
                case "frostbite":
                    efp = "battle/status_cure_frostbite.efp";
                    break;
                case "shock":
                    efp = "battle/status_cure_eshock.efp";
                    break;
                case "disease":
                case "poison":
                    efp = "battle/status_cure_poison.efp";
                    break;
                case "myopia":
                case "blind":
                case "darkness":
                    efp = "battle/status_cure_blind.efp";
                    break;
                case "zombie":
                    efp = "battle/status_cure_zombie.efp";
                    break;
                default:
                    efp = "skill/china/water_cure_effect_a.efp"; // 기본: 녹색 치유 인장
                    break;
            }
            // The cure effect plays once for 1 s, 8.5 units above the host, parented to it at
            // scale 0.9.
            SpawnPhaseEfp(efp, host.position + Vector3.up * 8.5f, Quaternion.identity,
                new Color(0.75f, 0.96f, 1f), 1f, host, 0.9f, 0f, 1f, false, false);
        }

        static void AttachEntityStatusVfx(Transform host, RensarenMonsterAI monsterOrNull, string statusType, float durSec)
        {
            if (host == null || string.IsNullOrEmpty(statusType)) return;
            // Types are normalised so the child name matches RemovePlayerStatusVfx.
            string type = statusType.Trim().ToLowerInvariant();

            // 넉다운·넉백은 상태 이펙트 없음
            if (type == "knockdown" || type == "knockback") return;

            // Knockdown and knockback return before this line, so they never create or replace a
            // child.
            string name = "StatusVfx_" + type;

            // The same status type is replaced rather than stacked.
            var old = host.Find(name);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            // When three or more status children exist, the first one in sibling order is removed,
            // keeping the number of status effects small.
            int count = 0;
            Transform oldest = null;
            for (int i = 0; i < host.childCount; i++)
            {
                Transform child = host.GetChild(i);
                if (child == null) continue;
                if (child.name.StartsWith("StatusVfx_", StringComparison.Ordinal))
                {
                    count++;
                    if (oldest == null) oldest = child;
                }
            }
            if (count >= 3 && oldest != null) UnityEngine.Object.Destroy(oldest.gameObject);

            var go = new GameObject(name);
            go.transform.SetParent(host, false);

            // The behaviour receives the host, the monster or null, the normalised type and the
            // duration, and handles the effect itself.
            var b = go.AddComponent<RensarenMonsterStatusVfxBehaviour>();
            b.Init(host, monsterOrNull, type, durSec);
        }

        public static void StripColliders(GameObject root)
        {
            if (root == null) return;
            // Inactive children are included. Object.Destroy takes effect at the end of the frame,
            // so the colliders still exist until then.
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
        }

        public static void ApplyEfpMaterialRecursive(GameObject root, Material mat, bool castShadows = false)
        {
            if (root == null || mat == null) return;
            // One material instance goes to every renderer, including inactive ones. Shadows are
            // off unless castShadows is true.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = castShadows;
                r.sharedMaterial = mat;
            }
        }

        public static void SafeDestroyAllWithTag(GameObject go)
        {
            // Destroying the root also destroys all its children.
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
