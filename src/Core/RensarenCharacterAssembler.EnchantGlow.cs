/*
 * Builds the glow and effect layers for an enchanted or sealed equipment object. The option level
 * selects a colour pair and a scrolling texture, which drive three things: a rim-glow tint written
 * into the equipment's own materials, one or two enlarged shell copies of every mesh, and effect
 * prefabs attached to named bones. If no effect spawns, a procedural glow rig sized from mesh
 * bounds is added instead. AttachSealAndEnchantVfx runs these steps in order. A separate helper
 * resolves model prefabs by falling back from a two-digit model number to `_01`, then trying
 * gendered and handed variants.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Maps an option level to two shell colours and a texture name. Levels 15 and above share
        /// one entry, and levels below 5 fall through to the white default. Levels 5 and 8, and
        /// levels 6 and 9, return the same colours and texture. Only the texture name differs
        /// between entries that share a colour.
        /// </summary>
        static void GetSilkroadOptGlowSpec(int optLevel, out Color colA, out Color colB, out string optTexName)
        {
            if (optLevel >= 15)
            {
                colA = new Color(0.996f, 0.996f, 0.003f, 1);
                colB = new Color(1f, 0.92f, 0.28f, 1);
                optTexName = "option_texture20";
            }
            else if (optLevel == 14)
            {
                colA = new Color(0.313f, 0.996f, 0.294f, 1);
                colB = new Color(0.52f, 1f, 0.45f, 1);
                optTexName = "option_texture15";
            }
            else if (optLevel == 13)
            {
                colA = new Color(0.039f, 0.039f, 0.902f, 1);
                colB = new Color(0.14f, 0.24f, 1f, 1);
                optTexName = "option_texture13";
            }
            else if (optLevel == 12)
            {
                colA = new Color(0.8f, 0f, 0f, 1);
                colB = new Color(1f, 0.12f, 0.06f, 1);
                optTexName = "option_texture14";
            }
            else if (optLevel == 11)
            {
                colA = new Color(0f, 0.4f, 0f, 1);
                colB = new Color(0.08f, 0.68f, 0.14f, 1);
                optTexName = "option_texture13";
            }
            else if (optLevel == 10)
            {
                colA = new Color(0.313f, 0f, 0.466f, 1);
                colB = new Color(0.52f, 0.08f, 0.72f, 1);
                optTexName = "option_texture20";
            }
            else if (optLevel == 9)
            {
                colA = new Color(0.992f, 0.996f, 0.51f, 1);
                colB = new Color(0.831f, 0.231f, 0f, 1);
                optTexName = "option_texture14";
            }
            else if (optLevel == 8)
            {
                colA = new Color(0.996f, 0.173f, 0.51f, 1);
                colB = new Color(0.902f, 0.122f, 0.761f, 1);
                optTexName = "option_texture13";
            }
            else if (optLevel == 7)
            {
                colA = new Color(0.388f, 0.502f, 0.89f, 1);
                colB = new Color(0.094f, 0.58f, 0.38f, 1);
                optTexName = "option_texture20";
            }
            else if (optLevel == 6)
            {
                colA = new Color(0.992f, 0.996f, 0.51f, 1);
                colB = new Color(0.831f, 0.231f, 0f, 1);
                optTexName = "option_texture14";
            }
            else if (optLevel == 5)
            {
                colA = new Color(0.996f, 0.173f, 0.51f, 1);
                colB = new Color(0.902f, 0.122f, 0.761f, 1);
                optTexName = "option_texture13";
            }
            else
            {
                colA = Color.white;
                colB = new Color(0.988f, 1f, 0.69f, 1);
                optTexName = "option_texture13";
            }
        }

        /// <summary>
        /// Collapses the colour pair into one colour at 35% of the way from colA to colB. For level
        /// 12, red is 0.8+0.2*0.35=0.87, green is 0.12*0.35=0.042 and blue is 0.06*0.35=0.021.
        /// </summary>
        static Color GetSilkroadOptGlowColor(int optLevel)
        {
            Color c0, c1;
            string _;
            GetSilkroadOptGlowSpec(optLevel, out c0, out c1, out _);
            return Color.Lerp(c0, c1, 0.35f);
        }

        static Texture2D LoadOptionTexture(string texName)
        {
            // An empty name is treated as the default option texture, so it is cached under that
            // key as well.
            if (string.IsNullOrEmpty(texName)) texName = "option_texture13";
            Texture2D cached;
            // A destroyed texture compares equal to null under Unity's operator, so a stale cache
            // entry is reloaded rather than returned.
            if (_optionTexCache.TryGetValue(texName, out cached) && cached != null) return cached;
            // Falls back through two default textures. Resources.Load returns a true null when
            // nothing is found, so `??` chains correctly here. The result is cached under the
            // requested name even when a fallback was loaded.
            Texture2D t = Resources.Load<Texture2D>("RENSAREN/Textures/" + texName)
                          ?? Resources.Load<Texture2D>("RENSAREN/Textures/option_texture13")
                          ?? Resources.Load<Texture2D>("RENSAREN/Textures/option_texture");
            if (t != null)
            {
                // Repeat wrapping lets the shader scroll and tile the texture without clamping at
                // the edges.
                t.wrapMode = TextureWrapMode.Repeat;
                _optionTexCache[texName] = t;
            }
            return t;
        }

        /// <summary>
        /// Creates a fresh material for each call, so each inner or outer shell layer owns its
        /// settings. The base material is loaded once and kept in a static field. The shader is
        /// looked up only when that base asset is missing, and null is returned if neither exists.
        /// </summary>
        static Material CreateEquipAuraShellMat(Color colA, Color colB, string optTexName,
            float expand, float intensity, float edgePow, bool isShield, float scrollSpeed, float tileScale)
        {
            if (_equipAuraShellBaseMat == null)
                _equipAuraShellBaseMat = Resources.Load<Material>("RENSAREN/RensarenEquipAuraShellBase");
            Material m;
            if (_equipAuraShellBaseMat != null)
                m = new Material(_equipAuraShellBaseMat);
            else
            {
                Shader sh = Shader.Find("RENSAREN/EquipAuraShell");
                if (sh == null) return null;
                m = new Material(sh);
            }
            Texture2D optTex = LoadOptionTexture(optTexName);
            if (optTex != null && m.HasProperty("_OptionTex"))
                m.SetTexture("_OptionTex", optTex);
            m.SetColor("_ColorA", colA);
            m.SetColor("_ColorB", colB);
            // The fourth component packs the shield flag as 1 or 0 so the shader can branch on it.
            m.SetVector("_ShellParams", new Vector4(expand, intensity, edgePow, isShield ? 1f : 0f));
            // The two scroll directions run opposite to each other; the third and fourth
            // components carry fixed values and the tile scale.
            m.SetVector("_ScrollParams", new Vector4(scrollSpeed, -scrollSpeed, 3.14f, tileScale));
            return m;
        }

        /// <summary>
        /// Adds shell copies of every enabled mesh under equipGo, for option levels of 3 or more.
        /// The inner shell is always added. An outer, wider and fainter shell is added from level
        /// 5. Both materials are built once and shared by every copy.
        /// </summary>
        void AttachEquipAuraShell(GameObject equipGo, int optLevel, int sealTier, bool isShield)
        {
            if (equipGo == null || optLevel < 3) return;

            Color colA, colB;
            string optTexName;
            GetSilkroadOptGlowSpec(optLevel, out colA, out colB, out optTexName);
            // The outer layer uses the same colours as the inner one.
            Color colAdd0 = colA;
            Color colAdd1 = colB;

            // Normalises levels 3 to 13 onto 0 to 1. For example, level 8 gives 0.5, which makes
            // scrollSpeed 0.32+0.26*0.5=0.45.
            float blend = Mathf.Clamp01((optLevel - 3f) / 10f);
            bool dualLayer = optLevel >= 5;
            float shieldBoost = isShield ? 1.12f : 1f;
            // Inner expansion has three bands: a fixed value up to level 4, a ramp from level 5 to
            // 7, and a ramp from level 8 to 15. Mathf.Lerp clamps its t, so levels above 15 stay
            // at the top value. For level 6 the result is Lerp(0.14,0.22,0.5)=0.18, or 0.2016 on a
            // shield after the 1.12 boost.
            float expandInner = (optLevel <= 4 ? 0.08f : optLevel <= 7 ? Mathf.Lerp(0.14f, 0.22f, (optLevel - 5f) / 2f) : Mathf.Lerp(0.24f, 0.34f, Mathf.Clamp01((optLevel - 8f) / 7f))) * shieldBoost;
            // Used only when dualLayer is true. Below level 5 the negative t would clamp to the
            // start value anyway.
            float expandOuter = (optLevel <= 7 ? Mathf.Lerp(0.26f, 0.42f, (optLevel - 5f) / 2f) : Mathf.Lerp(0.48f, 0.68f, Mathf.Clamp01((optLevel - 8f) / 7f))) * shieldBoost;
            // Inner intensity peaks at 1.38 from level 15 upward. Level 8 starts the top band at
            // 1.06.
            float innerIntensity = optLevel <= 4 ? 0.48f : optLevel <= 7 ? Mathf.Lerp(0.72f, 0.96f, (optLevel - 5f) / 2f) : Mathf.Lerp(1.06f, 1.38f, Mathf.Clamp01((optLevel - 8f) / 7f));
            float outerIntensity = optLevel <= 7 ? Mathf.Lerp(0.28f, 0.48f, (optLevel - 5f) / 2f) : Mathf.Lerp(0.58f, 0.86f, Mathf.Clamp01((optLevel - 8f) / 7f));
            float scrollSpeed = Mathf.Lerp(0.32f, 0.58f, blend);
            float tileScale = isShield ? 0.38f : 0.44f;

            Material innerMat = CreateEquipAuraShellMat(colA, colB, optTexName, expandInner, innerIntensity, 1.45f, isShield, scrollSpeed, tileScale);
            // The outer shell gets a slower scroll at 78% and tighter tiling at 85%, so the two
            // layers do not move in step.
            Material outerMat = dualLayer
                ? CreateEquipAuraShellMat(colAdd0, colAdd1, optTexName, expandOuter, outerIntensity, 1.95f, isShield, scrollSpeed * 0.78f, tileScale * 0.85f)
                : null;
            // The outer material is never created without the inner one, so a failed inner
            // material means no shells at all.
            if (innerMat == null) return;

            // The array is captured before any shells are added, so the MeshFilters created below
            // are not visited again in this loop.
            MeshFilter[] filters = equipGo.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf.sharedMesh == null) continue;
                // Skips shell objects already present under equipGo, for example from an earlier
                // call, so shells are not layered onto shells.
                if (mf.gameObject.name.StartsWith("SealAuraShell", StringComparison.Ordinal)) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;

                // Builds the shell as a child of the source mesh with an identity local transform,
                // so it follows that mesh exactly. Shadows are off so the shell adds only its
                // glow.
                void SpawnShellCopy(string copyName, Material mat, int rq)
                {
                    if (mat == null) return;
                    GameObject go = new GameObject(copyName);
                    go.layer = mf.gameObject.layer;
                    go.transform.SetParent(mf.transform, false);
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = Vector3.one;
                    go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer mrs = go.AddComponent<MeshRenderer>();
                    mrs.shadowCastingMode = ShadowCastingMode.Off;
                    mrs.receiveShadows = false;
                    // Setting the queue on the shared material affects every copy that uses it.
                    // Inner shells draw at 3060, after the outer ones at 3058.
                    mat.renderQueue = rq;
                    // Fills every submesh slot with the shell material so no part of a
                    // multi-material mesh goes uncovered. A count of zero is treated as 1.
                    int subs = Mathf.Max(1, mf.sharedMesh.subMeshCount);
                    var mats = new Material[subs];
                    for (int s = 0; s < subs; s++) mats[s] = mat;
                    mrs.sharedMaterials = mats;
                }

                SpawnShellCopy("SealAuraShell_Inner", innerMat, 3060);
                // When there is no outer material (below level 5), this returns without creating
                // an object.
                SpawnShellCopy("SealAuraShell_Outer", outerMat, 3058);
            }

            SkinnedMeshRenderer[] smrs = equipGo.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer smr = smrs[i];
                if (smr == null || smr.sharedMesh == null || !smr.enabled) continue;
                if (smr.gameObject.name.StartsWith("SealAuraShell", StringComparison.Ordinal)) continue;

                // Builds skinned shells as siblings that copy the source's local transform, bones
                // and root bone, so they deform with the same skeleton.
                void SpawnSkinnedShell(string copyName, Material mat, int rq)
                {
                    if (mat == null) return;
                    GameObject go = new GameObject(copyName);
                    go.layer = smr.gameObject.layer;
                    go.transform.SetParent(smr.transform.parent, false);
                    go.transform.localPosition = smr.transform.localPosition;
                    go.transform.localRotation = smr.transform.localRotation;
                    go.transform.localScale = smr.transform.localScale;
                    SkinnedMeshRenderer shellSmr = go.AddComponent<SkinnedMeshRenderer>();
                    shellSmr.sharedMesh = smr.sharedMesh;
                    shellSmr.bones = smr.bones;
                    shellSmr.rootBone = smr.rootBone;
                    shellSmr.shadowCastingMode = ShadowCastingMode.Off;
                    shellSmr.receiveShadows = false;
                    mat.renderQueue = rq;
                    int subs = Mathf.Max(1, smr.sharedMesh.subMeshCount);
                    var mats = new Material[subs];
                    for (int s = 0; s < subs; s++) mats[s] = mat;
                    shellSmr.sharedMaterials = mats;
                }

                SpawnSkinnedShell("SealAuraShell_Inner", innerMat, 3060);
                SpawnSkinnedShell("SealAuraShell_Outer", outerMat, 3058);
            }
        }

        /// <summary>
        /// Writes a tint and parameter vector into every material under equipGo that exposes the
        /// glow properties. It writes to shared materials, so every other renderer using the same
        /// material asset also picks up the values.
        /// </summary>
        void ApplyEquipmentSurfaceGlow(GameObject equipGo, int optLevel, int sealTier, bool isShield)
        {
            if (equipGo == null) return;

            Color glowColor = Color.clear;
            float intensity = 0f;
            float fresnelPow = 2.2f;
            // The option level takes priority. The seal tier is used only when the level is below
            // 3.
            if (optLevel >= 3)
            {
                glowColor = GetSilkroadOptGlowColor(optLevel);
                // For example, level 9 gives intensity 0.5 and fresnel power 3.1, and level 3 or 4
                // gives 0.22 and 2.0.
                intensity = optLevel >= 12 ? 0.64f : optLevel >= 10 ? 0.58f : optLevel >= 8 ? 0.5f : optLevel >= 6 ? 0.42f : optLevel >= 5 ? 0.36f : 0.22f;
                fresnelPow = optLevel >= 10 ? 3.5f : optLevel >= 8 ? 3.1f : optLevel >= 6 ? 2.5f : 2.0f;
            }
            else if (sealTier > 0)
            {
                glowColor = sealTier >= 3
                    ? new Color(1f, 0.82f, 0.34f, 1f)
                    : sealTier == 2
                        ? new Color(0.88f, 0.48f, 0.96f, 1f)
                        : new Color(0.54f, 0.78f, 1f, 1f);
                intensity = sealTier >= 3 ? 0.26f : sealTier == 2 ? 0.22f : 0.18f;
                fresnelPow = 2.0f;
            }

            // With no enchant level and no seal, intensity stays 0, so nothing is written and any
            // earlier glow values are left in the materials.
            if (intensity <= 0.01f) return;
            // The intensity travels in the alpha channel of the glow colour.
            Color tintedColor = new Color(glowColor.r, glowColor.g, glowColor.b, intensity);
            Vector4 glowParams = new Vector4(fresnelPow, isShield ? 3.0f : 2.8f, 0.35f, isShield ? 1f : 0f);

            Renderer[] renderers = equipGo.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                Material[] mats = renderer.sharedMaterials;
                if (mats == null) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;
                    if (mat.HasProperty(PropEquipGlowColor))
                        mat.SetColor(PropEquipGlowColor, tintedColor);
                    if (mat.HasProperty(PropEquipGlowParams))
                        mat.SetVector(PropEquipGlowParams, glowParams);
                }
            }
        }

        /// <summary>
        /// Returns the first transform named boneName, ignoring case. The search covers root itself
        /// and inactive children, in GetComponentsInChildren order. It returns null when there is
        /// no match or no input.
        /// </summary>
        static Transform FindEquipBone(Transform root, string boneName)
        {
            if (root == null || string.IsNullOrEmpty(boneName)) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].name, boneName, StringComparison.OrdinalIgnoreCase)) return all[i];
            return null;
        }

        /// <summary>
        /// Applies surface glow and shells first, then spawns seal and enchant effects on bones. If
        /// no effect spawned, it falls back to a procedural glow rig. It does nothing for an item
        /// with no seal and an option level below 3.
        /// </summary>
        void AttachSealAndEnchantVfx(GameObject equipGo, RensarenGameItemDef def, int optLevel, bool isShield)
        {
            if (equipGo == null || def == null) return;
            bool hasSeal = def.sealTier > 0;
            bool hasEnchantVfx = optLevel >= 3;
            if (!hasSeal && !hasEnchantVfx) return;
            ApplyEquipmentSurfaceGlow(equipGo, optLevel, def.sealTier, isShield);
            AttachEquipAuraShell(equipGo, optLevel, def.sealTier, isShield);

            Transform aiStartTf = FindEquipBone(equipGo.transform, "ai_start");
            Transform aiEndTf = FindEquipBone(equipGo.transform, "ai_end");
            Transform bone03Tf = FindEquipBone(equipGo.transform, "Bone03");
            Transform bone01Tf = FindEquipBone(equipGo.transform, "Bone01");
            // Always returns a transform, because the last fallback is equipGo itself. A named
            // bone is tried first. Otherwise shields use Bone01, and other items try ai_start,
            // Bone03, ai_end and Bone01 in that order.
            Transform ResolveTargetBone(string reqBone)
            {
                if (!string.IsNullOrEmpty(reqBone))
                {
                    Transform byName = FindEquipBone(equipGo.transform, reqBone);
                    if (byName != null) return byName;
                }
                if (isShield) return bone01Tf ?? equipGo.transform;
                return aiStartTf ?? bone03Tf ?? aiEndTf ?? bone01Tf ?? equipGo.transform;
            }

            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            int spawnedCount = 0;
            if (hasSeal)
            {
                // Seal effects listed for the item code take priority. The tier-based system paths
                // further down are used only when the list is missing or empty.
                RensarenItemRareEfpPart[] rareParts = wdb?.GetItemRareEfps(def.code);
                Color sealColor = def.sealTier >= 3
                    ? new Color(1f, 0.74f, 0.24f, 1f)
                    : def.sealTier == 2
                        ? new Color(0.96f, 0.34f, 0.78f, 1f)
                        : new Color(0.56f, 0.76f, 1f, 1f);
                if (rareParts != null && rareParts.Length > 0)
                {
                    for (int i = 0; i < rareParts.Length; i++)
                    {
                        RensarenItemRareEfpPart p = rareParts[i];
                        if (p == null || string.IsNullOrEmpty(p.efp)) continue;
                        Transform targetBone = ResolveTargetBone(p.bone);
                        // A stored scale above 10 is read as a percentage. For example, 150 gives
                        // 1.5 and 400 clamps to 3.0. Any other value uses 1.35.
                        float customScale = p.scale > 10 ? Mathf.Clamp(p.scale / 100f, 0.55f, 3.0f) : 1.35f;
                        GameObject fxGo = World.RensarenEfpRuntime.SpawnPhaseEfpHandle(
                            p.efp, targetBone.position, targetBone.rotation, sealColor, 99999f,
                            targetBone, 1f, 0f, 1f, true, true, 1f);
                        if (fxGo == null) continue;
                        // Resets the effect's local transform relative to its parent, so the
                        // effect sits at that origin with a uniform scale.
                        fxGo.transform.localPosition = Vector3.zero;
                        fxGo.transform.localRotation = Quaternion.identity;
                        fxGo.transform.localScale = Vector3.one * customScale;
                        spawnedCount++;
                        string efpNorm = p.efp.ToLowerInvariant();
                        bool isRareTypeABC = efpNorm.Contains("raretype_a") || efpNorm.Contains("raretype_b");
                        bool isAddEffect = efpNorm.Contains("_add");
                        // Only non-shield effects whose name contains raretype_a or raretype_b,
                        // and not _add, get a blade span. Both ai_start and ai_end bones must also
                        // exist.
                        if (!isShield && isRareTypeABC && !isAddEffect && aiStartTf != null && aiEndTf != null)
                        {
                            World.RensarenEfpGraphInstance gr = fxGo.GetComponent<World.RensarenEfpGraphInstance>();
                            if (gr != null)
                            {
                                // Converts the blade endpoints into targetBone space and divides
                                // by customScale to undo the scale just applied to the effect.
                                Vector3 aiStartLocal = targetBone.InverseTransformPoint(aiStartTf.position) / customScale;
                                Vector3 aiEndLocal = targetBone.InverseTransformPoint(aiEndTf.position) / customScale;
                                string bladeWeaponCode = def.code ?? "";
                                // For codes containing TSTAFF, the end point is pushed 1.85 times
                                // along the span from the start. For example, an end at (0,0,-2)
                                // from the origin becomes (0,0,-3.7).
                                if (bladeWeaponCode.IndexOf("TSTAFF", StringComparison.OrdinalIgnoreCase) >= 0)
                                    aiEndLocal = Vector3.LerpUnclamped(aiStartLocal, aiEndLocal, 1.85f);
                                gr.SetBladeSpan(aiStartLocal, aiEndLocal);
                            }
                        }
                    }
                }
                else
                {
                    // The tier selects step 1, 2 or 3 for weapons and a, b or c for shields. Any
                    // tier of 3 or more maps to the top effect.
                    string sealPath = isShield
                        ? (def.sealTier >= 3 ? "system/system_rareshield_c.efp" : def.sealTier == 2 ? "system/system_rareshield_b.efp" : "system/system_rareshield_a.efp")
                        : (def.sealTier >= 3 ? "system/system_raretype_a_step3.efp" : def.sealTier == 2 ? "system/system_raretype_a_step2.efp" : "system/system_raretype_a_step1.efp");
                    Transform targetBone = ResolveTargetBone(isShield ? "Bone01" : "ai_end");
                    float sealScale = isShield ? 1.3f : 1.75f;
                    GameObject fxGo = World.RensarenEfpRuntime.SpawnPhaseEfpHandle(sealPath, targetBone.position, targetBone.rotation, sealColor, 99999f, targetBone, 1f, 0f, 1f, true, true, 1f);
                    if (fxGo != null)
                    {
                        fxGo.transform.localPosition = Vector3.zero;
                        fxGo.transform.localRotation = Quaternion.identity;
                        fxGo.transform.localScale = Vector3.one * sealScale;
                        spawnedCount++;
                    }
                }
            }
            if (optLevel >= 8)
            {
                // The enchant effect needs level 8 or more. An entry for the item code overrides
                // the default path, bone and scale.
                RensarenItemEnchantEfpEntry ench = wdb?.GetItemEnchantEfp(def.code);
                string enchantPath = (ench != null && !string.IsNullOrEmpty(ench.efp))
                    ? ench.efp
                    : (isShield ? "system/system_enchantshield_a_01.efp" : "system/system_enchant_a_01.efp");
                // When an entry exists but its bone is empty, ResolveTargetBone falls back to the
                // default bone order.
                Transform targetBone = ResolveTargetBone(ench != null ? ench.bone : (isShield ? "Bone01" : "ai_end"));
                float enchantScale = ench != null && ench.scale > 10 ? Mathf.Clamp(ench.scale / 100f, 0.55f, 2.8f) : (isShield ? 1.25f : 1.65f);
                Color enchantColor = GetSilkroadOptGlowColor(optLevel);
                // The alpha rises with the level: 0.9 below 10, 0.96 for 10 and 11, and 1.0 from
                // 12.
                enchantColor.a = optLevel >= 12 ? 1.0f : optLevel >= 10 ? 0.96f : 0.9f;
                GameObject fxGo = World.RensarenEfpRuntime.SpawnPhaseEfpHandle(enchantPath, targetBone.position, targetBone.rotation, enchantColor, 99999f, targetBone, 1f, 0f, 1f, true, true, 1f);
                if (fxGo != null)
                {
                    fxGo.transform.localPosition = Vector3.zero;
                    fxGo.transform.localRotation = Quaternion.identity;
                    fxGo.transform.localScale = Vector3.one * enchantScale;
                    spawnedCount++;
                }
            }
            // Runs only when an effect was expected but none spawned, for example when every
            // effect path failed to load.
            if (spawnedCount == 0 && (hasSeal || optLevel >= 8))
            {
                // These default bounds are used only if no mesh is found. Otherwise the first
                // mesh's bounds replace them.
                Bounds combined = new Bounds(new Vector3(0f, isShield ? 1.2f : 0f, isShield ? 0f : -4.5f), new Vector3(isShield ? 6f : 1.4f, 1.4f, isShield ? 6.5f : 8f));
                MeshFilter[] meshFilters = equipGo.GetComponentsInChildren<MeshFilter>(true);
                bool initialized = false;
                for (int i = 0; i < meshFilters.Length; i++)
                {
                    if (meshFilters[i] == null || meshFilters[i].sharedMesh == null) continue;
                    // Combines each mesh's local-space bounds without applying its transform.
                    if (!initialized) { combined = meshFilters[i].sharedMesh.bounds; initialized = true; }
                    else { combined.Encapsulate(meshFilters[i].sharedMesh.bounds); }
                }
                // A shield's aura sits 0.24 above the top of its bounds. A weapon's aura sits
                // along negative z. For example, min.z=-10 gives z=min(-1,-1.8)=-1.8.
                Vector3 auraCenter = isShield ? new Vector3(combined.center.x, combined.max.y + 0.24f, combined.center.z) : new Vector3(combined.center.x, combined.center.y, Mathf.Min(-1f, combined.min.z * 0.18f));
                // The weapon tip lies at least 2.4 beyond the aura centre, or at 90% of min.z if
                // that is further. With min.z=-10 this gives min(-4.2,-9)=-9.
                Vector3 swordTip = isShield ? auraCenter : new Vector3(combined.center.x, combined.center.y, Mathf.Min(auraCenter.z - 2.4f, combined.min.z * 0.9f));
                GameObject glowRig = new GameObject("RensarenEquipGlowRig");
                glowRig.transform.SetParent(equipGo.transform, false);
                RensarenEquipGlowRig rig = glowRig.AddComponent<RensarenEquipGlowRig>();
                rig.Configure(auraCenter, swordTip, combined.size, def.sealTier, optLevel, isShield, GetSilkroadOptGlowColor(optLevel));
            }
        }

        /// <summary>
        /// Looks up a model prefab, trying the given path and then the same path with its two-digit
        /// number replaced by `_01`. For each of these, a missing plain `.bsr` is retried as the
        /// female variant for female characters, then as the preferred hand and finally the
        /// opposite hand. It returns null when no catalog exists or nothing matches.
        /// </summary>
        static GameObject ResolveModelPrefabWithDegreeFallback(string bsrPath, RensarenGender gender, bool isOffhandSlot)
        {
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null || string.IsNullOrEmpty(bsrPath)) return null;
            GameObject TryGet(string p) => string.IsNullOrEmpty(p) ? null : cat.GetModelPrefab(p);
            // Replaces a two-digit suffix that sits just before an optional `_r`, `_l` or `_f` and
            // the `.bsr` ending. For example, "a_07_r.bsr" becomes "a_01_r.bsr".
            string canonical01 = Regex.Replace(bsrPath, @"_\d{2}(?=(?:_[rlfRLF])?\.bsr$)", "_01");
            foreach (string candidate in new[] { bsrPath, canonical01 })
            {
                GameObject direct = TryGet(candidate);
                if (direct != null) return direct;
                // Paths that already carry a hand or gender suffix, or do not end in `.bsr`, get
                // no variant lookups.
                if (!candidate.EndsWith(".bsr", StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("_r.bsr", StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("_l.bsr", StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("_f.bsr", StringComparison.OrdinalIgnoreCase))
                    continue;
                string basePath = candidate.Substring(0, candidate.Length - 4);
                if (gender == RensarenGender.Female)
                {
                    GameObject female = TryGet(basePath + "_f.bsr");
                    if (female != null) return female;
                }
                // Offhand slots prefer the left-hand model and fall back to the right, and other
                // slots do the reverse.
                string preferred = isOffhandSlot ? "_l.bsr" : "_r.bsr";
                string opposite = isOffhandSlot ? "_r.bsr" : "_l.bsr";
                GameObject handed = TryGet(basePath + preferred) ?? TryGet(basePath + opposite);
                if (handed != null) return handed;
            }
            return null;
        }
    }
}
