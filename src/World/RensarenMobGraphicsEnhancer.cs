/*
 * Upgrades a mob's renderers once at runtime and then adds procedural bone motion every frame.
 * Initialize subdivides small skinned meshes, thickens two-sided mane cards into two offset
 * layers, replaces supported materials with cached realism-shader copies that carry detail and
 * normal maps, and records head, neck, spine, tail and wing/mane/hair bones. Generated meshes,
 * upgraded materials and loaded textures live in static caches shared by all instances. Groom
 * renderers made by AttachGeometric3DGroom are tracked in _groomBindings, which LateUpdate and
 * SyncFurVariantAndStatus both update. LateUpdate runs after animation and layers breathing, lean,
 * head look, tail sway and flap on the animated pose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// RensarenMobGraphicsEnhancer - runtime visual upgrade for mobs.
    /// * Replaces supported materials with the mob realism shader (detail maps, normal maps, emission).
    /// * Subdivides and smooths low-polygon meshes; thickens flat two-sided mane cards into dual layers.
    /// * Can build geometric 3D hair tufts and whiskers as extra skinned renderers.
    /// * Procedural breathing, turn lean, head look, tail sway and wing/mane flap.
    /// </summary>
    [DefaultExecutionOrder(25)]
    public class RensarenMobGraphicsEnhancer : MonoBehaviour
    {
        // --- Material classes ---
        private const int MatClassFur = 0;
        /// <summary>
        /// Material class codes also go into the w component of the detail parameter vector, so
        /// their numeric values reach the material; ClassifyMaterialClass returns one of these
        /// three.
        /// </summary>
        private const int MatClassScale = 1;
        private const int MatClassRiderCloth = 2;

        // --- SRP shader + material cache ---
        private static Shader _realismShaderCache;
        /// <summary>
        /// Filled by ResolveRealismShader; when present, new realism materials are cloned from it
        /// so its default property values carry over, otherwise they are built from the bare
        /// shader.
        /// </summary>
        private static Material _realismBaseMatCache;
        private static Shader _groomShaderCache;
        /// <summary>
        /// Filled by ResolveGroomShader and used the same way for the per-renderer groom materials.
        /// </summary>
        private static Material _groomBaseMatCache;

        // --- Runtime detail maps cache ---
        private static Texture2D _detailFurTex;
        private static Texture2D _detailScaleTex;
        private static Texture2D _detailArmorTex;
        private static Texture2D _groomTuftTex;
        /// <summary>
        /// Set on the first EnsureDetailMapsLoaded call even if every load returns null, so missing
        /// detail textures are not looked up again for the rest of the run.
        /// </summary>
        private static bool _detailMapsLoaded;

        // --- Per-mob grooming bindings (strand shell renderers) ---
        private readonly List<GroomBinding> _groomBindings = new List<GroomBinding>(3);
        /// <summary>
        /// One property block reused for every groom renderer; it is read back from each renderer
        /// before editing so values written by the other method survive.
        /// </summary>
        private MaterialPropertyBlock _groomMpb;

        /// <summary>
        /// Guards Initialize against repeat calls; LateUpdate does nothing until it is set.
        /// </summary>
        private bool _initialized;
        private bool _isUniqueBoss;
        private bool _isFurred;
        private float _breathPhase;
        /// <summary>
        /// These defaults (height reference 20, cull distance squared 52900, i.e. 230 units) apply
        /// only until Initialize overwrites them.
        /// </summary>
        private float _breathHRef = 20f;
        private float _groomCullDistSq = 52900f;

        // Shared mesh caches
        private static readonly Dictionary<Mesh, Mesh> _subdivided1Cache = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<Mesh, Mesh> _subdivided2Cache = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<Mesh, Mesh> _solidMane2Cache = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Groom meshes are keyed by a string of source mesh hash, tuft count and flags; upgraded
        /// materials by source material hash, class and flags.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _groomMeshCache = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Material> _realismMatCache = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Normal and coat lookups ignore case and also store null results, so a texture name that
        /// finds nothing is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _mobNormalCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> _heroCoatCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        // URP property IDs
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int PropMobBumpMap = Shader.PropertyToID("_MobBumpMap");
        private static readonly int PropHasMobBump = Shader.PropertyToID("_HasMobBump");
        private static readonly int PropBumpScale = Shader.PropertyToID("_BumpScale");
        private static readonly int PropMobDetailMap = Shader.PropertyToID("_MobDetailMap");
        private static readonly int PropHasMobDetail = Shader.PropertyToID("_HasMobDetail");
        private static readonly int PropDetailParams = Shader.PropertyToID("_DetailParams");
        private static readonly int PropCutoff = Shader.PropertyToID("_Cutoff");
        private static readonly int PropAlphaClip = Shader.PropertyToID("_AlphaClip");
        private static readonly int PropCull = Shader.PropertyToID("_Cull");
        private static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int PropEmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int PropSmoothness = Shader.PropertyToID("_Smoothness");
        private static readonly int PropMetallic = Shader.PropertyToID("_Metallic");

        // Fur/Groom URP Property IDs
        private static readonly int PropGroomTuftMap = Shader.PropertyToID("_GroomTuftMap");
        private static readonly int PropRootAo = Shader.PropertyToID("_RootAo");
        private static readonly int PropFurRimStrength = Shader.PropertyToID("_FurRimStrength");
        private static readonly int PropFurWindAmp = Shader.PropertyToID("_FurWindAmp");
        private static readonly int PropFurWindFreq = Shader.PropertyToID("_FurWindFreq");
        private static readonly int PropFurVelocityWS = Shader.PropertyToID("_FurVelocityWS");
        private static readonly int PropBreathParams = Shader.PropertyToID("_BreathParams");
        private static readonly int PropStatusTint = Shader.PropertyToID("_StatusTint");
        private static readonly int PropStatusParams = Shader.PropertyToID("_StatusParams");

        // Procedural species classification
        public static bool ShouldHaveVolumetricFur(string codeOrName)
        {
            // Uppercases the input and tests plain substring containment, so a keyword inside a
            // longer word also counts; null or empty returns false. ClassifyMaterialClass calls it
            // first on the texture name and then on species plus texture.
            if (string.IsNullOrEmpty(codeOrName)) return false;
            string up = codeOrName.ToUpperInvariant();
            return up.Contains("TIGER")   || up.Contains("WOLF")    || up.Contains("BEAR")    || up.Contains("LION")     ||
                   up.Contains("KERBEROS")|| up.Contains("YETI")    || up.Contains("MONKEY")  || up.Contains("FOX")      ||
                   up.Contains("BOAR")    || up.Contains("PIG")     || up.Contains("HYENA")   || up.Contains("SHEEP")    ||
                   up.Contains("GOAT")    || up.Contains("DOG")     || up.Contains("CAT")     || up.Contains("RABBIT")   ||
                   up.Contains("MANTICORE")|| up.Contains("SPHINX") || up.Contains("GRIFFIN") || up.Contains("APE")      ||
                   up.Contains("GORILLA") || up.Contains("RAT")     || up.Contains("RACCOON") || up.Contains("BUFFALO")  ||
                   up.Contains("COW")     || up.Contains("CAMEL")   || up.Contains("HORSE")   || up.Contains("UNICORN")  ||
                   up.Contains("PEGASUS") || up.Contains("OSTRICH") || up.Contains("BIRD")    || up.Contains("EAGLE")    ||
                   up.Contains("HAWK")    || up.Contains("ROC")     || up.Contains("KOKORU")  || up.Contains("PENGUIN")  ||
                   up.Contains("RAVEN")   || up.Contains("KANGAROO");
        }

        private static bool ShouldHave3DGroomAndHidePaperMane(string codeOrName)
        {
            // Narrower species list than the volumetric-fur test, with the same uppercase
            // substring matching and false for null or empty input.
            if (string.IsNullOrEmpty(codeOrName)) return false;
            string up = codeOrName.ToUpperInvariant();
            return up.Contains("TIGER")   || up.Contains("WOLF")     || up.Contains("BEAR")   || up.Contains("LION")    ||
                   up.Contains("KERBEROS")|| up.Contains("YETI")     || up.Contains("FOX")    || up.Contains("HYENA")   ||
                   up.Contains("DOG")     || up.Contains("CAT")      || up.Contains("MONKEY") || up.Contains("APE")     ||
                   up.Contains("GORILLA") || up.Contains("BOAR")     || up.Contains("HORSE")  || up.Contains("UNICORN") ||
                   up.Contains("SHEEP")   || up.Contains("GOAT")     || up.Contains("RABBIT") || up.Contains("MANTICORE");
        }

        private static bool ShouldHave3DWhiskers(string codeOrName)
        {
            // Seven keywords only, tested the same way; null or empty returns false.
            if (string.IsNullOrEmpty(codeOrName)) return false;
            string up = codeOrName.ToUpperInvariant();
            return up.Contains("TIGER")   || up.Contains("LION")    || up.Contains("CAT")     || up.Contains("WOLF")    ||
                   up.Contains("FOX")     || up.Contains("KERBEROS")|| up.Contains("MANTICORE");
        }

        private static int ClassifyMaterialClass(string speciesCode, string texName, bool isRider)
        {
            // Riders are always the cloth class, before any name is examined.
            if (isRider) return MatClassRiderCloth;

            // Null names become empty strings so the substring tests below cannot throw.
            string texU = (texName ?? "").ToUpperInvariant();
            string speciesU = (speciesCode ?? "").ToUpperInvariant();

            // Priority remap: physical vestments override bestial keywords
            if (texU.Contains("TIGERWOMAN") || texU.Contains("IVY")       ||
                texU.Contains("ISYUTARU")   || texU.Contains("WEAPON")    ||
                texU.Contains("SPEAR")      || texU.Contains("SWORD")     ||
                texU.Contains("BANDIT")     || texU.Contains("SOLDIER")   ||
                texU.Contains("KNIGHT"))
            {
                return MatClassRiderCloth;
            }

            // The texture name alone is tested for fur first, so a fur keyword in the texture wins
            // over a scale keyword in the species; e.g. a species containing DRAGON with a texture
            // containing WOLF gives fur.
            if (ShouldHaveVolumetricFur(texU)) return MatClassFur;

            // The space between species and texture stops a keyword being formed across the join
            // of the two strings.
            string combined = speciesU + " " + texU;
            // A species containing TIGERWOMAN whose texture lacks TIGER is mapped to cloth here,
            // before the combined fur test below would match the TIGER inside TIGERWOMAN.
            if (combined.Contains("TIGERWOMAN") && !texU.Contains("TIGER")) return MatClassRiderCloth;
            if (ShouldHaveVolumetricFur(combined)) return MatClassFur;
            // Scale class covers the listed keywords; anything that matches no list falls through
            // to cloth.
            if (combined.Contains("DRAGON")  || combined.Contains("URUCHI")   || combined.Contains("SNAKE")   ||
                combined.Contains("SPIDER")  || combined.Contains("SCORPION") || combined.Contains("BUG")     ||
                combined.Contains("MANTIS")  || combined.Contains("CRAB")     || combined.Contains("LIZARD")  ||
                combined.Contains("TURTLE")  || combined.Contains("GOLEM")    || combined.Contains("STONE")   ||
                combined.Contains("EARTH")   || combined.Contains("BONE")     || combined.Contains("TAHOMET") ||
                combined.Contains("SHAITAN") || combined.Contains("DEMON")    || combined.Contains("DEVIL")   ||
                combined.Contains("SKELETON")|| combined.Contains("MUMMY")    || combined.Contains("YARKAN")  ||
                combined.Contains("GHOST"))
            {
                return MatClassScale;
            }

            return MatClassRiderCloth;
        }

        private static bool IsFlatPaperManeCard(SkinnedMeshRenderer smr, bool canReplacePaperMane)
        {
            // Only runs when the caller allows mane replacement (Initialize passes the furred
            // flag); a card is recognised purely by 2side in the renderer name or first shared
            // material name, with equipment and wing names excluded.
            if (!canReplacePaperMane || smr == null || smr.sharedMesh == null) return false;
            string n = (smr.name ?? "").ToLowerInvariant();
            string mn = (smr.sharedMaterial != null) ? (smr.sharedMaterial.name ?? "").ToLowerInvariant() : "";
            if (n.Contains("weapon") || n.Contains("sword") || n.Contains("shield") || n.Contains("saddle") || n.Contains("wing"))
                return false;
            return (n.Contains("2side") || mn.Contains("2side"));
        }

        private static bool IsSolidFurredBodySubmesh(SkinnedMeshRenderer smr, bool isRider)
        {
            // Rejects rider parts, equipment, two-sided cards, eyes, teeth and wings by renderer
            // or material name, and keeps only meshes of 40 to 22000 vertices, so tiny pieces and
            // very dense meshes get no groom.
            if (smr == null || smr.sharedMesh == null || isRider) return false;
            string n = (smr.name ?? "").ToLowerInvariant();
            string mn = (smr.sharedMaterial != null) ? (smr.sharedMaterial.name ?? "").ToLowerInvariant() : "";
            if (n.Contains("weapon") || n.Contains("sword") || n.Contains("shield") || n.Contains("saddle") ||
                n.Contains("2side")  || mn.Contains("2side")|| n.Contains("eye")   || n.Contains("tooth")  ||
                n.Contains("spear")  || n.Contains("bow")   || n.Contains("staff") || n.Contains("wing"))
            {
                return false;
            }
            return (smr.sharedMesh.vertexCount >= 40 && smr.sharedMesh.vertexCount <= 22000);
        }

        public void Initialize(string speciesCode, bool isUniqueBoss, bool isFurred, float breathPhase, float modelHeight, bool isRider = false)
        {
            // Only the first call has any effect; later calls return at once and their arguments
            // are ignored.
            if (_initialized) return;
            _initialized = true;
            _isUniqueBoss = isUniqueBoss;
            // Riders are never treated as furred, which also blocks mane-card replacement for
            // them.
            _isFurred = isFurred && !isRider;
            _breathPhase = breathPhase;

            // Height reference is clamped to 10..95, e.g. a model height of 120 becomes 95 and 4
            // becomes 10; it is packed into the groom breath vector.
            _breathHRef = Mathf.Clamp(modelHeight, 10f, 95f);
            // Squared distances spare a square root in LateUpdate: bosses keep groom visible to
            // 320 units (102400), others to 205 (42025).
            _groomCullDistSq = isUniqueBoss ? (320f * 320f) : (205f * 205f);

            // Motion state is seeded from the current transform so the first LateUpdate sees
            // neither a jump from the origin nor a false turn rate.
            _mobAi = GetComponent<RensarenMonsterAI>();
            _prevPosWS = transform.position;
            _prevYawDeg = transform.eulerAngles.y;
            // Per-object offset for the idle head-look sines: hash modulo 997 times 0.031 gives 0
            // to about 30.9 radians, so neighbouring mobs do not look around in step.
            _idleLookSeed = (Mathf.Abs(gameObject.GetHashCode()) % 997) * 0.031f;

            // Detail maps must be loaded before the material upgrade, which reads the static
            // detail textures.
            EnsureDetailMapsLoaded();

            // Includes inactive children, so renderers switched off at spawn are upgraded as well.
            SkinnedMeshRenderer[] smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null || smr.sharedMesh == null) continue;

                // Card detection uses renderer and material names, not mesh data, so it is decided
                // once before the mesh is swapped.
                bool isFlatPaperMane = IsFlatPaperManeCard(smr, _isFurred);
                Mesh orig = smr.sharedMesh;
                // orig.triangles returns the indices of all submeshes, so this is the total
                // triangle count across submeshes.
                int triCount = orig.triangles.Length / 3;

                Mesh renderMesh = orig;
                // Only small meshes are subdivided: at most 3600 triangles and 18 to 3500
                // vertices. One pass makes four triangles from each, e.g. 900 become 3600; the
                // builder itself also returns the source when the total exceeds 4200.
                if (triCount <= 3600 && orig.vertexCount >= 18 && orig.vertexCount <= 3500)
                {
                    renderMesh = GetOrBuildCurvedSubdividedMesh(orig, _subdivided1Cache, "_SmoothPN1");
                    // The builder returns the source mesh itself when it cannot build, so this
                    // assignment may leave the renderer's mesh unchanged.
                    if (renderMesh != null)
                    {
                        smr.sharedMesh = renderMesh;
                    }
                }

                // Mane cards are thickened from the possibly subdivided mesh; bosses use an offset
                // of 0.09 per side, others 0.06.
                if (isFlatPaperMane && renderMesh != null)
                {
                    Mesh baked = GetOrBuildSolidDualManeMesh(renderMesh, _isUniqueBoss ? 0.09f : 0.06f);
                    if (baked != null)
                    {
                        smr.sharedMesh = baked;
                        // Bounds come from the single-layer mesh grown by 0.6 in total size, 0.3
                        // per side, to contain both offset layers.
                        smr.localBounds = ExpandBounds(renderMesh.bounds, 0.6f);
                    }
                }
                else if (_isUniqueBoss && !isFlatPaperMane && triCount >= 40 && triCount <= 900 && renderMesh != null && renderMesh != orig)
                {
                    Mesh renderMesh2 = GetOrBuildCurvedSubdividedMesh(renderMesh, _subdivided2Cache, "_SmoothPN2");
                    if (renderMesh2 != null)
                    {
                        smr.sharedMesh = renderMesh2;
                    }
                }

                // Materials are upgraded after the mesh swap; paper-mane status makes the upgraded
                // material alpha-clipped with culling off.
                UpgradeRendererMaterialsToRealism(smr, speciesCode, isRider, isFlatPaperMane);
            }

            // Plain mesh renderers get the material upgrade only, never mesh changes or mane
            // handling.
            MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                if (meshRenderers[i] != null)
                {
                    UpgradeRendererMaterialsToRealism(meshRenderers[i], speciesCode, isRider, false);
                }
            }

            // Bone discovery runs once, at the end, so bones added to the hierarchy later are not
            // animated.
            DiscoverMotionBones();
        }

        private bool AttachGeometric3DGroom(string speciesCode, SkinnedMeshRenderer[] smrs, Mesh[] level1Meshes, bool addWhiskers)
        {
            // Returns false without changes when the groom shader or tuft texture is unavailable;
            // otherwise adds one groom renderer per qualifying body submesh and reports whether
            // any was created.
            Shader groomShader = ResolveGroomShader();
            if (groomShader == null || _groomTuftTex == null) return false;

            // Finds the qualifying submesh with the most vertices; only that one can receive
            // whiskers.
            int bestIndex = -1;
            int bestVc = 0;
            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer smr = smrs[i];
                if (!IsSolidFurredBodySubmesh(smr, false)) continue;
                int vc = (smr.sharedMesh != null) ? smr.sharedMesh.vertexCount : 0;
                if (vc > bestVc)
                {
                    bestVc = vc;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0) return false;

            string up = (speciesCode ?? "").ToUpperInvariant();
            bool isDense = up.Contains("TIGER") || up.Contains("LION") || up.Contains("MANTICORE");
            bool isThick = up.Contains("YETI")  || up.Contains("BEAR") || up.Contains("KERBEROS") || up.Contains("WOLF");

            // Tuft budget for the whole mob, split across submeshes by their share of triangles
            // below.
            int baseTufts = _isUniqueBoss ? (isDense ? 3500 : isThick ? 3800 : 2800) :
                                            (isDense ? 1450 : isThick ? 1600 : 1100);
            int createdCount = 0;

            // Breath vector packs amplitude, frequency, height reference and phase; its
            // frequencies match the idle spine breathing in LateUpdate (1.85 for bosses, 2.35
            // otherwise).
            Vector4 breath = new Vector4(_isUniqueBoss ? 0.018f : 0.014f, _isUniqueBoss ? 1.85f : 2.35f, _breathHRef, _breathPhase);

            int totalActiveTriangles = 0;
            for (int i = 0; i < smrs.Length; i++)
            {
                if (!IsSolidFurredBodySubmesh(smrs[i], false)) continue;
                // A null level1Meshes entry means that submesh was not subdivided and its shared
                // mesh is used; the array must be index-aligned with smrs.
                Mesh m = (level1Meshes[i] != null) ? level1Meshes[i] : smrs[i].sharedMesh;
                totalActiveTriangles += m.triangles.Length / 3;
            }
            if (totalActiveTriangles <= 0) return false;

            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer src = smrs[i];
                if (!IsSolidFurredBodySubmesh(src, false)) continue;

                Material sourceMat = src.sharedMaterial;
                if (sourceMat == null) continue;

                // Groom colour comes from the source's base map, or the legacy _MainTex; a submesh
                // with neither gets no groom.
                Texture diffuse = sourceMat.HasProperty(PropBaseMap) ? sourceMat.GetTexture(PropBaseMap) : null;
                if (diffuse == null)
                {
                    diffuse = sourceMat.HasProperty("_MainTex") ? sourceMat.GetTexture("_MainTex") : null;
                }
                if (diffuse == null) continue;

                Mesh sourceMesh = (level1Meshes[i] != null) ? level1Meshes[i] : src.sharedMesh;
                int triCount = sourceMesh.triangles.Length / 3;
                // Each submesh gets its triangle share of the budget with a floor of 140: base
                // 1100 with 500 of 2000 triangles gives 275, while 100 of 2000 gives 55 and is
                // raised to 140, so the sum can exceed the budget.
                int tuftsForMesh = Mathf.Max(140, Mathf.RoundToInt(baseTufts * ((float)triCount / totalActiveTriangles)));

                bool addWhiskersToMesh = addWhiskers && (i == bestIndex);

                Mesh groomMesh = GetOrBuildGeometricGroomMesh(sourceMesh, src.bones, tuftsForMesh, _isUniqueBoss, isThick, addWhiskersToMesh);
                if (groomMesh == null) continue;

                // The groom object is a sibling of the source with the same local transform and
                // shares its bones and root bone, so it skins in step with the body without
                // per-frame copying.
                GameObject groomObj = new GameObject("GroomFur_" + src.name);
                groomObj.transform.SetParent(src.transform.parent, false);
                groomObj.transform.localPosition = src.transform.localPosition;
                groomObj.transform.localRotation = src.transform.localRotation;
                groomObj.transform.localScale = src.transform.localScale;
                groomObj.layer = src.gameObject.layer;

                SkinnedMeshRenderer groomSmr = groomObj.AddComponent<SkinnedMeshRenderer>();
                groomSmr.sharedMesh = groomMesh;
                groomSmr.bones = src.bones;
                groomSmr.rootBone = src.rootBone;
                // Bounds grow by 6 in total size because tufts stand out from the surface and
                // offscreen bounds updates are off.
                groomSmr.localBounds = ExpandBounds(sourceMesh.bounds, 6f);
                // Only bosses cast groom shadows; light and reflection probes are off for every
                // groom renderer.
                groomSmr.shadowCastingMode = _isUniqueBoss ? ShadowCastingMode.On : ShadowCastingMode.Off;
                groomSmr.receiveShadows = true;
                groomSmr.updateWhenOffscreen = false;
                groomSmr.lightProbeUsage = LightProbeUsage.Off;
                groomSmr.reflectionProbeUsage = ReflectionProbeUsage.Off;

                // A new material per groom renderer; the binding records it as owned so OnDestroy
                // can release it.
                Material groomMat = (_groomBaseMatCache != null) ? new Material(_groomBaseMatCache) : new Material(groomShader);
                groomMat.name = "GroomMat_" + src.name;
                groomMat.SetTexture(PropBaseMap, diffuse);
                groomMat.SetTexture(PropGroomTuftMap, _groomTuftTex);
                groomMat.SetColor(PropBaseColor, Color.white);

                groomMat.SetFloat(PropCutoff, 0.34f);
                groomMat.SetFloat(PropRootAo, 0.44f);
                groomMat.SetFloat(PropFurRimStrength, _isUniqueBoss ? 1.38f : 1.12f);
                groomMat.SetFloat(PropFurWindAmp, _isUniqueBoss ? 0.26f : 0.18f);
                groomMat.SetFloat(PropFurWindFreq, _isUniqueBoss ? 3.2f : 3.8f);
                groomMat.SetVector(PropBreathParams, breath);

                groomSmr.sharedMaterial = groomMat;

                // The binding keeps the source renderer so LateUpdate can hide groom when the body
                // is hidden and variant textures can be looked up by body renderer.
                _groomBindings.Add(new GroomBinding
                {
                    sourceRenderer = src,
                    groomRenderer = groomSmr,
                    ownedMaterial = groomMat
                });
                createdCount++;
            }

            return createdCount > 0;
        }

        private void UpgradeRendererMaterialsToRealism(Renderer r, string speciesCode, bool isRider, bool isPaperMane)
        {
            // Builds a new material array slot by slot; null slots and unsupported shaders are
            // kept as they are, and the renderer is written only if at least one slot was
            // replaced.
            Shader realismShader = ResolveRealismShader();
            if (realismShader == null || r == null) return;

            Material[] sharedMats = r.sharedMaterials;
            if (sharedMats == null || sharedMats.Length == 0) return;

            bool changed = false;
            Material[] newMats = new Material[sharedMats.Length];

            for (int i = 0; i < sharedMats.Length; i++)
            {
                Material m = sharedMats[i];
                if (m == null)
                {
                    newMats[i] = null;
                    continue;
                }

                // Skip already upgraded or VFX/particle shaders
                string shName = (m.shader != null) ? m.shader.name : "";
                // Already upgraded, VFX, particle and groom materials are left alone, so a second
                // call on the same renderer does not upgrade them again.
                if (shName.Contains("Vfx") || shName.Contains("Particle") || shName.Contains("GroomStrand") || shName == "RENSAREN/MobRealismURP")
                {
                    newMats[i] = m;
                    continue;
                }

                // Only materials whose shader name mentions ModelURP, Universal or Standard are
                // converted.
                if (!(shName.Contains("ModelURP") || shName.Contains("Universal") || shName.Contains("Standard")))
                {
                    newMats[i] = m;
                    continue;
                }

                Texture diffuse = m.HasProperty(PropBaseMap) ? m.GetTexture(PropBaseMap) : null;
                if (diffuse == null)
                {
                    diffuse = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                }
                // Materials with no albedo texture in either property are kept unchanged.
                if (diffuse == null)
                {
                    newMats[i] = m;
                    continue;
                }

                // The class comes from the albedo texture name and species, not from the material
                // name.
                int matClass = ClassifyMaterialClass(speciesCode, diffuse.name, isRider);

                Texture historicCoat = null;
                if (matClass == MatClassFur) {
                    // Fur materials may take a coat texture stored under the same texture name;
                    // when none exists the original albedo is used.
                    historicCoat = ResolveHeroCoatOverride(diffuse.name);
                }
                Texture albedoTex = historicCoat ?? diffuse;

                // Key of source material hash, class, boss flag and mane flag, e.g. 12345_0_1_0
                // for a boss fur material that is not a mane. One source material can yield
                // several upgraded copies, each shared by all renderers with that key; a destroyed
                // cached material is rebuilt.
                string cacheKey = m.GetHashCode() + "_" + matClass + "_" + (_isUniqueBoss ? 1 : 0) + "_" + (isPaperMane ? 1 : 0);
                if (!_realismMatCache.TryGetValue(cacheKey, out Material upgraded) || upgraded == null)
                {
                    upgraded = (_realismBaseMatCache != null) ? new Material(_realismBaseMatCache) : new Material(realismShader);
                    upgraded.name = m.name + "_MobRealism";
                    upgraded.SetTexture(PropBaseMap, albedoTex);

                    if (m.HasProperty(PropBaseColor))
                    {
                        upgraded.SetColor(PropBaseColor, m.GetColor(PropBaseColor));
                    }
                    else if (m.HasProperty("_Color"))
                    {
                        upgraded.SetColor(PropBaseColor, m.GetColor("_Color"));
                    }

                    // Alpha clip is forced on for mane cards, never copied from the source for
                    // fur, and otherwise taken from the source's alpha-test keyword or an
                    // _AlphaClip value above 0.5.
                    bool clipOn = isPaperMane || (matClass != MatClassFur &&
                                  (m.IsKeywordEnabled("_ALPHATEST_ON") ||
                                  (m.HasProperty(PropAlphaClip) && m.GetFloat(PropAlphaClip) > 0.5f)));
                    // Cutoff defaults to 0.42 and cull to 2 (back faces) when the source lacks
                    // them; mane cards get 0, culling off, so both faces render.
                    float cutoff = m.HasProperty(PropCutoff) ? m.GetFloat(PropCutoff) : 0.42f;
                    float cull = isPaperMane ? 0f : (m.HasProperty(PropCull) ? m.GetFloat(PropCull) : 2f);

                    upgraded.SetFloat(PropAlphaClip, clipOn ? 1f : 0f);
                    upgraded.SetFloat(PropCutoff, cutoff);
                    upgraded.SetFloat(PropCull, cull);
                    if (clipOn)
                    {
                        upgraded.EnableKeyword("_ALPHATEST_ON");
                        // 2450 is the alpha-test render queue, drawing clipped materials after
                        // opaque geometry.
                        upgraded.renderQueue = 2450;
                    }

                    // Preserve source emission for luminous eyes & auras
                    if (m.HasProperty(PropEmissionMap))
                    {
                        Texture emiTex = m.GetTexture(PropEmissionMap);
                        if (emiTex != null)
                        {
                            upgraded.SetTexture(PropEmissionMap, emiTex);
                            upgraded.EnableKeyword("_EMISSION");
                        }
                    }
                    if (m.HasProperty(PropEmissionColor))
                    {
                        upgraded.SetColor(PropEmissionColor, m.GetColor(PropEmissionColor));
                    }

                    // Bind mob-specific surface normal map
                    Texture2D mobNrm = ResolveMobNormalMap(diffuse.name, speciesCode);
                    if (mobNrm != null)
                    {
                        upgraded.SetTexture(PropMobBumpMap, mobNrm);
                        upgraded.SetFloat(PropHasMobBump, 1f);
                        upgraded.SetFloat(PropBumpScale, _isUniqueBoss ? 1.4f : 1.18f);
                    }
                    else
                    {
                        upgraded.SetFloat(PropHasMobBump, 0f);
                    }

                    // Bind detail map and parameters per material class
                    Texture2D detailTex = (matClass == MatClassFur) ? _detailFurTex :
                                          (matClass == MatClassScale) ? _detailScaleTex : _detailArmorTex;
                    if (detailTex != null)
                    {
                        upgraded.SetTexture(PropMobDetailMap, detailTex);
                        upgraded.SetFloat(PropHasMobDetail, 1f);
                        // The vector packs repeat, strength, bias and class; e.g. a boss fur
                        // material gets (16, 1.28, 0.48, 0) and a scale material (11, 0.95, 0.24,
                        // 1).
                        float detRepeat = (matClass == MatClassFur) ? (_isUniqueBoss ? 16.0f : 13.5f) :
                                          (matClass == MatClassScale) ? 11.0f : 11.5f;
                        float detStrength = (matClass == MatClassFur) ? 1.28f :
                                            (matClass == MatClassScale) ? 0.95f : 0.82f;
                        float detBias = (matClass == MatClassFur) ? 0.48f :
                                        (matClass == MatClassScale) ? 0.24f : 0.16f;
                        upgraded.SetVector(PropDetailParams, new Vector4(detRepeat, detStrength, detBias, (float)matClass));
                    }
                    else
                    {
                        upgraded.SetFloat(PropHasMobDetail, 0f);
                        // Without a detail texture, strength and bias are zero with a repeat of
                        // 12.
                        upgraded.SetVector(PropDetailParams, new Vector4(12f, 0f, 0f, (float)matClass));
                    }

                    // Surface follows material class.
                    upgraded.SetFloat(PropSmoothness, matClass == MatClassFur ? 0.24f :
                                                  (matClass == MatClassScale ? 0.38f : 0.28f));
                    // Only the cloth class gets a small metallic value.
                    upgraded.SetFloat(PropMetallic, matClass == MatClassRiderCloth ? 0.12f : 0f);

                    _realismMatCache[cacheKey] = upgraded;
                }

                newMats[i] = upgraded;
                changed = true;
            }

            if (changed)
            {
                // Sets this renderer's slots in one assignment without creating per-renderer
                // material instances; the upgraded materials stay shared through the cache.
                r.sharedMaterials = newMats;
            }
        }

        public void TriggerAttackMotionImpulse(Vector3 dirWS, float strength = 1f)
        {
            // The impulse is horizontal only; near-zero directions are ignored.
            dirWS.y = 0f;
            if (dirWS.sqrMagnitude > 0.001f)
            {
                // Strength is scaled by 0.45 and clamped to 0.15..0.55: 1 gives 0.45, 2 gives
                // 0.55, 0.1 gives 0.15. Impulses add up, and LateUpdate mixes them into groom
                // velocity while decaying them toward zero.
                _attackImpulseWS += dirWS.normalized * Mathf.Clamp(strength * 0.45f, 0.15f, 0.55f);
            }
        }

        public void SyncFurVariantAndStatus(Dictionary<Renderer, Texture2D> variantMap, Color statusTint, Vector4 statusParams, bool visible)
        {
            // Applies a visibility flag, optional variant textures and status values to every
            // groom renderer; with no bindings it does nothing. LateUpdate recomputes enabled each
            // frame from distance, death and body visibility.
            if (_groomBindings.Count == 0) return;
            if (_groomMpb == null) _groomMpb = new MaterialPropertyBlock();

            for (int i = 0; i < _groomBindings.Count; i++)
            {
                GroomBinding b = _groomBindings[i];
                if (b.groomRenderer == null) continue;

                bool activeVis = visible;
                if (b.groomRenderer.enabled != activeVis)
                {
                    b.groomRenderer.enabled = activeVis;
                }
                if (!activeVis) continue;

                // Reads the existing block first so the velocity written by LateUpdate is kept.
                b.groomRenderer.GetPropertyBlock(_groomMpb);

                Texture2D targetFurTex = null;
                // Variant textures are looked up by body renderer; a missing or null entry leaves
                // the base map already in the block.
                if (variantMap != null && b.sourceRenderer != null && variantMap.TryGetValue(b.sourceRenderer, out targetFurTex) && targetFurTex != null)
                {
                    _groomMpb.SetTexture(PropBaseMap, targetFurTex);
                }

                _groomMpb.SetColor(PropStatusTint, statusTint);
                _groomMpb.SetVector(PropStatusParams, statusParams);

                b.groomRenderer.SetPropertyBlock(_groomMpb);
            }
        }

        // ===========================================================================================================
        // SECONDARY MOTION BONE SLOTS & PROCEDURAL ANIMATIONS
        // ===========================================================================================================
        private class GroomBinding
        {
            public Renderer sourceRenderer;
            public SkinnedMeshRenderer groomRenderer;
            public Material ownedMaterial;
        }

        /// <summary>
        /// Adds a procedural rotation on top of whatever the animator wrote, without piling the
        /// offset up frame after frame when the animator leaves the bone untouched.
        /// </summary>
        private struct BoneMotionSlot
        {
            public Transform bone;
            public Quaternion lastPreRot;     // Raw animation-driven local rotation
            public Quaternion lastPostRot;    // Final applied local rotation (animation + delta)
            public bool hasLast;

            public void ApplyDelta(Quaternion deltaLocal)
            {
                if (bone == null) return;
                Quaternion cur = bone.localRotation;
                // If the bone still holds what was written last frame (within 0.05 degrees), the
                // animator did not touch it this frame, so the stored animation pose is reused as
                // base; otherwise the current rotation is a fresh animation pose. A bone with no
                // animation thus keeps its original pose plus only this frame's delta.
                Quaternion prevPre = (hasLast && Quaternion.Angle(cur, lastPostRot) < 0.05f) ? lastPreRot : cur;
                lastPreRot = prevPre;
                // The delta is applied in the bone's local frame after the animation rotation.
                Quaternion applied = prevPre * deltaLocal;
                bone.localRotation = applied;
                lastPostRot = applied;
                hasLast = true;
            }
        }

        /// <summary>
        /// These slots are struct fields, so ApplyDelta called on them updates them in place and
        /// keeps lastPreRot between frames.
        /// </summary>
        private BoneMotionSlot _headSlot;
        private BoneMotionSlot _neckSlot;
        private BoneMotionSlot _spineSlot;
        private Vector3 _spineBaseLocalScale = Vector3.one;
        /// <summary>
        /// At most six tail bones and six wing, mane or hair bones, in hierarchy order.
        /// </summary>
        private readonly List<BoneMotionSlot> _tailSlots = new List<BoneMotionSlot>(6);
        private readonly List<BoneMotionSlot> _wingSlots = new List<BoneMotionSlot>(6);

        private Vector3 _prevPosWS;
        private Vector3 _smoothVelWS;
        private Vector3 _attackImpulseWS;
        private float _prevYawDeg;
        private float _smoothTurnRate;
        private float _headYawCur;
        private float _headPitchCur;
        private float _idleLookSeed;
        private RensarenMonsterAI _mobAi;

        private void DiscoverMotionBones()
        {
            // Walks all descendants, inactive ones included; each bone fills at most one role, and
            // the first name match for head, neck and spine wins.
            Transform[] allBones = GetComponentsInChildren<Transform>(true);
            foreach (Transform t in allBones)
            {
                if (t == null || t == transform) continue;
                string low = t.name.ToLowerInvariant();

                // 1. Head / skull root
                if (_headSlot.bone == null)
                {
                    // Head is tested before neck and spine, and continue stops a matched bone from
                    // filling a second role.
                    if (low.EndsWith("head") || low.Contains("bip01 head") || low.Contains("bip02 head") || low == "head")
                    {
                        _headSlot = new BoneMotionSlot { bone = t };
                        continue;
                    }
                }

                // 2. Neck
                if (_neckSlot.bone == null)
                {
                    if (low.EndsWith("neck") || low.EndsWith("neck1") || low.Contains("bip01 neck") || low.Contains("bip02 neck") || low == "neck")
                    {
                        _neckSlot = new BoneMotionSlot { bone = t };
                        continue;
                    }
                }

                // 3. Spine / torso breathing
                if (_spineSlot.bone == null)
                {
                    // Matches names containing spine1 or ending in spine; the base scale is stored
                    // so breathing always scales from the original, not from last frame's result.
                    if (low.Contains("spine1") || low.EndsWith("spine"))
                    {
                        _spineSlot = new BoneMotionSlot { bone = t };
                        _spineBaseLocalScale = t.localScale;
                        continue;
                    }
                }

                // 4. Tail / mane / wing trace chains
                if (low.Contains("tail") && _tailSlots.Count < 6)
                {
                    _tailSlots.Add(new BoneMotionSlot { bone = t });
                }
                else if ((low.Contains("wing") || low.Contains("mane") || low.Contains("hair")) && _wingSlots.Count < 6)
                {
                    _wingSlots.Add(new BoneMotionSlot { bone = t });
                }
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after animation each frame, so the deltas below layer on the
            // evaluated pose.
            if (!_initialized) return;
            float dt = Time.deltaTime;
            // Frames with no elapsed time or longer than a quarter second are skipped entirely.
            if (dt <= 0.0001f || dt > 0.25f) return;

            bool isDeadState = (_mobAi != null && _mobAi.IsDead);
            // Status effects are compared as exact lowercase strings.
            bool isFrozenState = (_mobAi != null && (_mobAi.ActiveStatusEffect == "freeze" || _mobAi.ActiveStatusEffect == "stone"));

            Vector3 curPos = transform.position;
            Vector3 rawVel = (curPos - _prevPosWS) / dt;
            _prevPosWS = curPos;
            // Speeds above 220 units per second are treated as a teleport and count as standing
            // still.
            if (rawVel.sqrMagnitude > 220f * 220f) rawVel = Vector3.zero;

            float curYaw = transform.eulerAngles.y;
            float rawTurnRate = Mathf.DeltaAngle(_prevYawDeg, curYaw) / dt;
            _prevYawDeg = curYaw;
            // A blend of 1 - exp(-k dt) makes smoothing frame-rate independent; at 60 fps with k =
            // 7 it is about 0.11 per frame. Turn rate is clamped to ±220 degrees per second first.
            _smoothTurnRate = Mathf.Lerp(_smoothTurnRate, Mathf.Clamp(rawTurnRate, -220f, 220f), 1f - Mathf.Exp(-7f * dt));
            // Groom velocity is world velocity scaled by 0.014 plus the attack impulse; running at
            // 100 units per second gives about 1.4.
            _smoothVelWS = Vector3.Lerp(_smoothVelWS, (rawVel * 0.014f + _attackImpulseWS), 1f - Mathf.Exp(-9f * dt));
            // The impulse decays with rate 8, so about 13% remains after a quarter second.
            _attackImpulseWS = Vector3.Lerp(_attackImpulseWS, Vector3.zero, 1f - Mathf.Exp(-8f * dt));

            if (_groomBindings.Count > 0)
            {
                Camera cam = Camera.main;
                // Without a main camera the mob counts as close and groom stays visible.
                bool inCloseVicinity = true;
                if (cam != null)
                {
                    Vector3 toMob = curPos - cam.transform.position;
                    float sqDist = toMob.x * toMob.x + toMob.y * toMob.y + toMob.z * toMob.z;
                    inCloseVicinity = (sqDist <= _groomCullDistSq);
                }

                if (_groomMpb == null) _groomMpb = new MaterialPropertyBlock();
                // Frozen mobs send zero velocity so fur does not sway.
                Vector4 velParam = isFrozenState ? Vector4.zero : new Vector4(_smoothVelWS.x, _smoothVelWS.y, _smoothVelWS.z, 0f);

                for (int i = 0; i < _groomBindings.Count; i++)
                {
                    GroomBinding b = _groomBindings[i];
                    if (b.groomRenderer == null) continue;

                    bool sourceMeshVisible = (b.sourceRenderer != null && b.sourceRenderer.enabled && b.sourceRenderer.gameObject.activeInHierarchy);
                    // Groom shows only near the camera, while alive, and while its body renderer
                    // is enabled and active.
                    bool shouldShowGroom = inCloseVicinity && !isDeadState && sourceMeshVisible;

                    if (b.groomRenderer.enabled != shouldShowGroom)
                    {
                        b.groomRenderer.enabled = shouldShowGroom;
                    }

                    if (shouldShowGroom)
                    {
                        b.groomRenderer.GetPropertyBlock(_groomMpb);
                        _groomMpb.SetVector(PropFurVelocityWS, velParam);
                        b.groomRenderer.SetPropertyBlock(_groomMpb);
                    }
                }
            }

            // Dead and frozen mobs keep their animated pose with no procedural motion.
            if (isDeadState || isFrozenState) return;

            Camera mainCam = Camera.main;
            // Non-boss mobs farther than 240 units horizontally from the camera skip procedural
            // motion; bosses always animate.
            if (mainCam != null && !_isUniqueBoss)
            {
                Vector3 diff = curPos - mainCam.transform.position;
                float flatDistSq = diff.x * diff.x + diff.z * diff.z;
                if (flatDistSq > 240f * 240f) return;
            }

            float t = Time.time;
            // Speed uses the unsmoothed velocity, already zeroed for teleports.
            float moveSpeedMag = rawVel.magnitude;
            bool isEngaged = (_mobAi != null && _mobAi.IsEngaged);

            if (_spineSlot.bone != null)
            {
                // Breathing is faster when engaged, with amplitude 0.03 engaged and 0.02
                // otherwise.
                float freq = isEngaged ? (_isUniqueBoss ? 3.2f : 3.7f) : (_isUniqueBoss ? 1.85f : 2.35f);
                float amp = isEngaged ? 0.03f : 0.020f;
                float pulse = Mathf.Sin(t * freq + _breathPhase);
                // The height axis uses 45% of the amplitude: amp 0.02 at pulse 1 scales x and z by
                // 1.02 and y by 1.009.
                Vector3 scaleLocal = new Vector3(
                    _spineBaseLocalScale.x * (1f + pulse * amp),
                    _spineBaseLocalScale.y * (1f + pulse * (amp * 0.45f)),
                    _spineBaseLocalScale.z * (1f + pulse * amp));
                _spineSlot.bone.localScale = scaleLocal;

                // Lean only while turning faster than 8 degrees per second and moving faster than
                // 3 units per second; it opposes the turn, so 100 degrees per second gives -5.5
                // degrees, clamped to ±7.5.
                float turnLean = (Mathf.Abs(_smoothTurnRate) > 8f && moveSpeedMag > 3f)
                                 ? Mathf.Clamp(-_smoothTurnRate * 0.055f, -7.5f, 7.5f) : 0f;
                _spineSlot.ApplyDelta(Quaternion.Euler(0f, 0f, turnLean));
            }

            if (_headSlot.bone != null)
            {
                float targetYaw = 0f;
                float targetPitch = 0f;

                RensarenWorldManager wm = RensarenWorldManager.Instance;
                if (isEngaged && wm?.PlayerCtrl != null)
                {
                    // The target is 10 units above the player's position; the head tracks only
                    // between 4 and 240 units away, otherwise it eases back to neutral.
                    Vector3 toPlr = (wm.PlayerCtrl.transform.position + Vector3.up * 10f) - _headSlot.bone.position;
                    if (toPlr.sqrMagnitude > 4f * 4f && toPlr.sqrMagnitude < 240f * 240f)
                    {
                        // The direction is taken into the mob's local space, so yaw and pitch are
                        // relative to the body.
                        Vector3 localLook = transform.InverseTransformDirection(toPlr.normalized);
                        // Adding 0.15 to |z| keeps atan2 off its edge, and a target behind turns
                        // the head as if it were ahead on the same side. A target straight to the
                        // right (x = 1, z = 0) gives about 81.5 degrees, times 0.55 is 44.8,
                        // clamped to 20.
                        targetYaw = Mathf.Clamp(Mathf.Atan2(localLook.x, Mathf.Abs(localLook.z) + 0.15f) * Mathf.Rad2Deg * 0.55f, -20f, 20f);
                        targetPitch = Mathf.Clamp(-localLook.y * 18f, -12f, 12f);
                    }
                }
                else
                {
                    // Idle look sums two sines, so yaw wanders within ±11.5 degrees and pitch
                    // within ±3.5, phased per mob.
                    targetYaw = Mathf.Sin(t * 0.72f + _idleLookSeed) * 8.5f + Mathf.Sin(t * 1.48f + _idleLookSeed * 2.1f) * 3.0f;
                    targetPitch = Mathf.Sin(t * 0.55f + _idleLookSeed * 1.7f) * 3.5f;
                }

                // Head angles ease toward the target with rate 5.5, so switching between engaged
                // and idle does not snap.
                float lookSmooth = 1f - Mathf.Exp(-5.5f * dt);
                _headYawCur = Mathf.Lerp(_headYawCur, targetYaw, lookSmooth);
                _headPitchCur = Mathf.Lerp(_headPitchCur, targetPitch, lookSmooth);

                // Head takes full pitch and 65% of the yaw; the neck adds 45% pitch and 35% yaw,
                // so the two yaw shares add to the full yaw.
                _headSlot.ApplyDelta(Quaternion.Euler(_headPitchCur, _headYawCur * 0.65f, 0f));
                if (_neckSlot.bone != null)
                {
                    _neckSlot.ApplyDelta(Quaternion.Euler(_headPitchCur * 0.45f, _headYawCur * 0.35f, 0f));
                }
            }

            if (_tailSlots.Count > 0)
            {
                // Sway grows with speed: frequency 2.6 plus up to 3.5, amplitude 4.2 degrees plus
                // up to 8.5.
                float tailSpeed = 2.6f + Mathf.Clamp(moveSpeedMag * 0.08f, 0f, 3.5f);
                float tailAmp = 4.2f + Mathf.Clamp(moveSpeedMag * 0.18f, 0f, 8.5f);
                for (int i = 0; i < _tailSlots.Count; i++)
                {
                    BoneMotionSlot ts = _tailSlots[i];
                    if (ts.bone == null) continue;
                    // Each segment lags by 0.75 radians and swings wider toward the tip: at rest
                    // segment 0 swings about ±2.7 degrees and segment 5 about ±6.1.
                    float phase = t * tailSpeed - i * 0.75f + _breathPhase;
                    float sway = Mathf.Sin(phase) * tailAmp * (0.65f + i * 0.16f);
                    ts.ApplyDelta(Quaternion.Euler(0f, sway, sway * 0.25f));
                    // Slots are structs held in a list, so the modified copy must be written back
                    // or ApplyDelta's stored pose is lost.
                    _tailSlots[i] = ts;
                }
            }

            if (_wingSlots.Count > 0)
            {
                float wingSpeed = 2.2f + Mathf.Clamp(moveSpeedMag * 0.06f, 0f, 2.5f);
                for (int i = 0; i < _wingSlots.Count; i++)
                {
                    BoneMotionSlot ws = _wingSlots[i];
                    if (ws.bone == null) continue;
                    // Flap of ±3.2 degrees roll and half that pitch, each slot offset by 0.55
                    // radians.
                    float flap = Mathf.Sin(t * wingSpeed + i * 0.55f + _breathPhase) * 3.2f;
                    ws.ApplyDelta(Quaternion.Euler(flap * 0.5f, 0f, flap));
                    _wingSlots[i] = ws;
                }
            }
        }

        private void OnDestroy()
        {
            // Destroys only the groom materials made per binding; cached meshes and upgraded
            // realism materials are static and shared, so they stay alive.
            for (int i = 0; i < _groomBindings.Count; i++)
            {
                if (_groomBindings[i].ownedMaterial != null)
                {
                    Destroy(_groomBindings[i].ownedMaterial);
                }
            }
            _groomBindings.Clear();
        }

        // --- CACHED ASSET LOADING HELPERS ---
        private static Texture2D LoadMobExtraTex(string subFolder, string assetName)
        {
            // When the database has a catalog its result is returned as is, even null, without
            // trying Resources.
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            if (cat != null)
            {
                return cat.GetMobExtraTexture(subFolder, assetName);
            }
            // Without an asset catalog, textures load from Resources under RENSAREN/<folder>/<name>.
            return Resources.Load<Texture2D>("RENSAREN/" + subFolder + "/" + assetName);
        }

        private static void EnsureDetailMapsLoaded()
        {
            // Loads the four shared textures once for all mobs.
            if (_detailMapsLoaded) return;
            _detailMapsLoaded = true;
            _detailFurTex = LoadMobExtraTex("MobDetails", "detail_fur_strand");
            _detailScaleTex = LoadMobExtraTex("MobDetails", "detail_scale_skin");
            _detailArmorTex = LoadMobExtraTex("MobDetails", "detail_armor_cloth");
            _groomTuftTex = LoadMobExtraTex("MobDetails", "groom_strand_tuft");
        }

        private static Texture2D ResolveHeroCoatOverride(string texName)
        {
            if (string.IsNullOrEmpty(texName)) return null;
            // The name is trimmed and lowercased to form both the cache key and the asset name.
            string safeKey = texName.Trim().ToLowerInvariant();
            if (_heroCoatCache.TryGetValue(safeKey, out Texture2D cached))
            {
                return cached;
            }
            Texture2D tex = LoadMobExtraTex("MobHeroCoats", safeKey);
            // Null results are cached too.
            _heroCoatCache[safeKey] = tex;
            return tex;
        }

        private static Texture2D ResolveMobNormalMap(string texName, string speciesCode)
        {
            if (string.IsNullOrEmpty(texName)) return null;
            string safeKey = texName.Trim().ToLowerInvariant();
            if (_mobNormalCache.TryGetValue(safeKey, out Texture2D cached))
            {
                return cached;
            }
            // Lookup order is name_nrm, then a region prefix from the species code, then the name
            // with _champ and _clon removed: texture tiger_champ on species mob_ch_tiger tries
            // tiger_champ_nrm, china_tiger_champ_nrm, then tiger_nrm.
            Texture2D tex = LoadMobExtraTex("MobNormals", safeKey + "_nrm");
            if (tex == null && !string.IsNullOrEmpty(speciesCode))
            {
                string lowerCd = speciesCode.ToLowerInvariant();
                // The first region token found in the lowercased species code wins; codes with
                // none skip this step.
                string reg = lowerCd.Contains("_eu_") ? "europe" :
                             lowerCd.Contains("_ch_") ? "china" :
                             lowerCd.Contains("_oa_") ? "oasis" :
                             lowerCd.Contains("_kt_") ? "karakoram" :
                             lowerCd.Contains("_tk_") ? "taklamakan" :
                             lowerCd.Contains("_rm_") ? "roc" :
                             lowerCd.Contains("_am_") ? "asiam" :
                             lowerCd.Contains("_wh_") ? "westchina" : null;
                if (reg != null) {
                    tex = LoadMobExtraTex("MobNormals", reg + "_" + safeKey + "_nrm");
                }
            }
            if (tex == null)
            {
                string stripped = safeKey.Replace("_champ", "").Replace("_clon", "");
                if (stripped != safeKey) {
                    tex = LoadMobExtraTex("MobNormals", stripped + "_nrm");
                }
            }
            // The cache is keyed only by texture name, so the result found for the first species
            // asking for a name is reused for all later species.
            _mobNormalCache[safeKey] = tex;
            return tex;
        }

        private static Shader ResolveRealismShader()
        {
            // Prefers the shader of the base material in Resources and keeps that material for
            // cloning, falling back to Shader.Find by name. When neither succeeds nothing is
            // cached and the lookup repeats on every call.
            if (_realismShaderCache != null) return _realismShaderCache;
            _realismBaseMatCache = Resources.Load<Material>("RENSAREN/RensarenMobRealismBase");
            if (_realismBaseMatCache != null && _realismBaseMatCache.shader != null)
            {
                _realismShaderCache = _realismBaseMatCache.shader;
            }
            if (_realismShaderCache == null)
            {
                _realismShaderCache = Shader.Find("RENSAREN/MobRealismURP");
            }
            return _realismShaderCache;
        }

        private static Shader ResolveGroomShader()
        {
            // Same resolution order as the realism shader, for the groom strand material.
            if (_groomShaderCache != null) return _groomShaderCache;
            _groomBaseMatCache = Resources.Load<Material>("RENSAREN/RensarenMobGroomStrandBase");
            if (_groomBaseMatCache != null && _groomBaseMatCache.shader != null)
            {
                _groomShaderCache = _groomBaseMatCache.shader;
            }
            if (_groomShaderCache == null)
            {
                _groomShaderCache = Shader.Find("RENSAREN/MobGroomStrandURP");
            }
            return _groomShaderCache;
        }

        private static Bounds ExpandBounds(Bounds b, float pad)
        {
            // Bounds is a struct passed by value, so expanding the parameter leaves the caller's
            // copy unchanged; Expand grows total size by pad, half on each side.
            b.Expand(new Vector3(pad, pad, pad));
            return b;
        }

        // ===========================================================================================================
        // GEOMETRIC HAIR GENERATOR: straight strands and clustered whiskers
        // ===========================================================================================================
        private static Vector3[] ComputeWeldedSmoothNormals(Vector3[] verts, Vector3[] norms)
        {
            // Averages the normals of vertices that share a position, so vertices split at UV
            // seams or hard edges get one smooth normal.
            int vCount = verts.Length;
            Dictionary<Vector3Int, Vector3> weldedNormalSum = new Dictionary<Vector3Int, Vector3>(vCount);
            Vector3Int[] keys = new Vector3Int[vCount];

            for (int i = 0; i < vCount; i++)
            {
                Vector3 p = verts[i];
                // Positions snap to a 0.002-unit grid (times 500, rounded), e.g. x = 0.1234
                // becomes 62; vertices in the same cell are welded, but two very close points
                // either side of a cell boundary are not.
                Vector3Int k = new Vector3Int(
                    Mathf.RoundToInt(p.x * 500f),
                    Mathf.RoundToInt(p.y * 500f),
                    Mathf.RoundToInt(p.z * 500f)
                );
                keys[i] = k;
                // Zero-length normals count as up so they cannot produce NaN.
                Vector3 norm = (norms[i].sqrMagnitude > 0.0001f) ? norms[i].normalized : Vector3.up;
                if (weldedNormalSum.TryGetValue(k, out Vector3 accum))
                {
                    weldedNormalSum[k] = accum + norm;
                }
                else
                {
                    weldedNormalSum[k] = norm;
                }
            }

            Vector3[] smoothNorms = new Vector3[vCount];
            for (int i = 0; i < vCount; i++)
            {
                Vector3 acc = weldedNormalSum[keys[i]];
                // If the summed normals cancel out, falls back to the vertex's own normal, then to
                // up.
                smoothNorms[i] = (acc.sqrMagnitude > 0.0001f) ? acc.normalized : (norms[i].sqrMagnitude > 0.0001f ? norms[i].normalized : Vector3.up);
            }
            return smoothNorms;
        }

        private static Mesh GetOrBuildGeometricGroomMesh(Mesh src, Transform[] bones, int targetTufts, bool isUniqueBoss, bool isShaggy, bool addWhiskers)
        {
            // Returns null for missing or unreadable meshes, for meshes without matching normals
            // and UVs, and when every triangle is excluded; build errors are logged and not
            // cached, so they are retried.
            if (src == null || !src.isReadable) return null;
            string key = src.GetHashCode() + "_" + targetTufts + "_" + (isShaggy ? 1 : 0) + "_" + (addWhiskers ? 1 : 0);
            if (_groomMeshCache.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Vector3[] srcVerts = src.vertices;
                Vector3[] srcNormals = src.normals;
                Vector2[] srcUv = src.uv;
                BoneWeight[] srcBw = src.boneWeights;
                int[] tris = src.triangles;

                int vCount = srcVerts.Length;
                int triCount = tris.Length / 3;
                if (vCount < 3 || triCount < 1 || srcNormals == null || srcNormals.Length != vCount || srcUv == null || srcUv.Length != vCount)
                {
                    return null;
                }

                // Skin weights are copied only when every vertex has one and the mesh has bind
                // poses.
                bool hasSkin = (srcBw != null && srcBw.Length == vCount && src.bindposes != null && src.bindposes.Length > 0);
                Vector3[] weldedSmoothNorms = ComputeWeldedSmoothNormals(srcVerts, srcNormals);

                Bounds vrtBounds = src.bounds;
                float meshHeight = vrtBounds.size.y;
                float meshDiagonal = vrtBounds.size.magnitude;
                // Size reference for every strand length: mesh height or 42% of the bounds
                // diagonal, whichever is larger; bounds 10×20×30 give height 20 against 0.42×37.4
                // ≈ 15.7, so 20.
                float baseScale = Mathf.Max(meshHeight, meshDiagonal * 0.42f);

                int headBoneIndex = -1;
                int bodyCoreIndex = -1;

                HashSet<int> neckBones = new HashSet<int>();
                HashSet<int> bodyBroadBones = new HashSet<int>();
                HashSet<int> limbBones = new HashSet<int>();
                HashSet<int> extremityBones = new HashSet<int>();
                HashSet<int> tailBones = new HashSet<int>();

                // Fallback head and body points sit at opposite z ends of the bounds; they are
                // replaced by bone positions when those bones are found.
                Vector3 headWorldPos = new Vector3(vrtBounds.center.x, vrtBounds.center.y + vrtBounds.size.y * 0.15f, vrtBounds.min.z);
                Vector3 bodyWorldPos = new Vector3(vrtBounds.center.x, vrtBounds.center.y, vrtBounds.max.z);

                bool headFound = false;
                bool bodyFound = false;

                if (hasSkin && bones != null)
                {
                    // Only bones that also have a bind pose are examined.
                    int bndCount = Mathf.Min(bones.Length, src.bindposes.Length);
                    for (int bi = 0; bi < bndCount; bi++)
                    {
                        string bName = (bones[bi] != null) ? bones[bi].name.ToLowerInvariant() : "";
                        // Inverting a bind pose gives the bone's transform in mesh space at bind
                        // time; its translation column is the bone position.
                        Vector3 bWS = src.bindposes[bi].inverse.GetColumn(3);

                        // The checks form an else-if chain, so each bone gets one category; the
                        // first head bone and first pelvis or spine-ending bone are the single
                        // head and body core, and ponytail names count as extremities before the
                        // tail check.
                        if (headBoneIndex < 0 && (bName.EndsWith("head") || bName.Contains(" head")))
                        {
                            headBoneIndex = bi;
                            headWorldPos = bWS;
                            headFound = true;
                        }
                        else if (bName.Contains("neck"))
                        {
                            neckBones.Add(bi);
                        }
                        else if (bName.Contains("spine2") || bName.Contains("clavicle"))
                        {
                            bodyBroadBones.Add(bi);
                        }
                        else if (bodyCoreIndex < 0 && (bName.Contains("pelvis") || bName.EndsWith("spine")))
                        {
                            bodyCoreIndex = bi;
                            bodyWorldPos = bWS;
                            bodyFound = true;
                        }
                        else if (bName.Contains("upperarm") || bName.Contains("forearm"))
                        {
                            limbBones.Add(bi);
                        }
                        else if (bName.Contains("hand") || bName.Contains("foot") || bName.Contains("toe") || bName.Contains("finger") || bName.Contains("ponytail"))
                        {
                            extremityBones.Add(bi);
                        }
                        else if (bName.Contains("tail"))
                        {
                            tailBones.Add(bi);
                        }
                    }
                }

                // Spine Direction: From head to torso
                Vector3 boneSpineVector = (bodyWorldPos - headWorldPos);
                Vector3 spineDir = Vector3.forward; // Default forward spine axis
                // The bone-derived spine direction is used only when both head and body core were
                // found more than one unit apart; otherwise forward (+z).
                if (headFound && bodyFound && boneSpineVector.sqrMagnitude > 1.0f)
                {
                    spineDir = boneSpineVector.normalized;
                }
                Vector3 flatBodyFwd = spineDir;
                flatBodyFwd.y *= 0.25f; // Keep rear hair relatively horizontal so it doesn't point down
                if (flatBodyFwd.sqrMagnitude < 0.01f) flatBodyFwd = Vector3.forward;
                flatBodyFwd.Normalize();

                Vector3 flatBackDir = -flatBodyFwd;
                Vector3 worldUpRef = Vector3.up;
                // Up crossed with forward gives the lateral axis, +x when forward is +z, with +x
                // as fallback.
                Vector3 flatLateralDir = Vector3.Cross(worldUpRef, flatBodyFwd).normalized;
                if (flatLateralDir.sqrMagnitude < 0.01f) flatLateralDir = Vector3.right;

                // Default rear-of-head point a quarter of baseScale behind the head; replaced by
                // the rearmost head vertex when the head has weighted vertices.
                Vector3 mtxPt = headWorldPos + flatBackDir * (baseScale * 0.25f);
                float maxMtxDot = -1e9f;
                float maxXSpread = baseScale * 0.16f;
                float headLatSpread = 0f;
                float rearMinY = 1e9f;
                float rearMaxY = -1e9f;
                bool usedActualHeadTx = false;

                // Scans vertices whose first or second influence is the head bone at weight above
                // 0.45, tracking the rearmost one, the widest lateral offset and the vertical
                // span.
                if (headBoneIndex >= 0 && hasSkin)
                {
                    for (int j = 0; j < vCount; j++)
                    {
                        BoneWeight bw = srcBw[j];
                        bool inHead = (bw.boneIndex0 == headBoneIndex && bw.weight0 > 0.45f) ||
                                      (bw.boneIndex1 == headBoneIndex && bw.weight1 > 0.45f);
                        if (inHead)
                        {
                            Vector3 v = srcVerts[j];
                            float dotVal = Vector3.Dot(v - headWorldPos, flatBackDir);
                            if (dotVal > maxMtxDot)
                            {
                                maxMtxDot = dotVal;
                                mtxPt = v;
                                usedActualHeadTx = true;
                            }
                            float xSpread = Mathf.Abs(Vector3.Dot(v - headWorldPos, flatLateralDir));
                            if (xSpread > headLatSpread) headLatSpread = xSpread;
                            if (v.y < rearMinY) rearMinY = v.y;
                            if (v.y > rearMaxY) rearMaxY = v.y;
                        }
                    }
                    // The measured lateral spread replaces the default only when above 1.2 units.
                    if (headLatSpread > 1.2f) maxXSpread = headLatSpread;
                }

                // triWeight holds a running total of area times class weight; excluded triangles
                // store the current total, so their interval is empty and the search below
                // effectively never picks them.
                float[] triWeight = new float[triCount];
                byte[] triSourceClass = new byte[triCount];
                float totalWeight = 0f;
                float footMinY = src.bounds.min.y;
                float footSpanY = Mathf.Max(0.1f, src.bounds.size.y);

                // Assign spatial weights per triangle, excluding feet and extremities
                for (int tri = 0; tri < triCount; tri++)
                {
                    int i0 = tris[tri * 3];
                    int i1 = tris[tri * 3 + 1];
                    int i2 = tris[tri * 3 + 2];

                    Vector3 p0 = srcVerts[i0];
                    Vector3 p1 = srcVerts[i1];
                    Vector3 p2 = srcVerts[i2];

                    Vector3 e1 = p1 - p0;
                    Vector3 e2 = p2 - p0;
                    float area = Vector3.Cross(e1, e2).magnitude * 0.5f;
                    // Triangles under 0.0005 area are skipped.
                    if (area < 0.0005f)
                    {
                        triWeight[tri] = totalWeight;
                        continue;
                    }

                    Vector3 center = (p0 + p1 + p2) * (1f / 3f);
                    Vector3 avgWeldNorm = (weldedSmoothNorms[i0] + weldedSmoothNorms[i1] + weldedSmoothNorms[i2]).normalized;
                    // Height factor runs from 0 at the bottom of the bounds to 1 at the top; the
                    // lowest 14% is excluded as feet.
                    float heightFactor = Mathf.Clamp01((center.y - footMinY) / footSpanY);

                    // The class is decided by the first vertex's first bone influence only.
                    int primaryBone = hasSkin ? srcBw[i0].boneIndex0 : -1;

                    // Exclude feet / extremities completely
                    if (heightFactor < 0.14f || (primaryBone >= 0 && extremityBones.Contains(primaryBone)))
                    {
                        triWeight[tri] = totalWeight;
                        continue;
                    }

                    // Exclude the central strip behind the head
                    if (usedActualHeadTx)
                    {
                        float rearDot = Vector3.Dot(center - headWorldPos, flatBackDir);
                        float rearLatDist = Mathf.Abs(Vector3.Dot(center - headWorldPos, flatLateralDir));
                        // Excludes a strip behind the head: more than 28% of the way to the
                        // rearmost head vertex and within 68% of the head spread of the centre
                        // line.
                        if (rearDot > maxMtxDot * 0.28f && rearLatDist < maxXSpread * 0.68f)
                        {
                            triWeight[tri] = totalWeight;
                            continue;
                        }
                    }

                    float triW = 0.65f;
                    byte srcClass = 0;

                    // Head triangles far to the side and not far back become class 1 at weight
                    // 4.2, upward-facing ones near the front class 2 at 2.4, and the rest get
                    // weight 0 and no tufts.
                    if (primaryBone >= 0 && primaryBone == headBoneIndex)
                    {
                        float centerLatDist = Mathf.Abs(Vector3.Dot(center - headWorldPos, flatLateralDir));
                        float backDot = Vector3.Dot(center - headWorldPos, flatBackDir);
                        if (centerLatDist > maxXSpread * 0.42f && backDot < (maxMtxDot * 0.45f))
                        {
                            srcClass = 1; // Ear / face whiskers
                            triW = 4.2f;
                        }
                        else if (avgWeldNorm.y > 0.35f && backDot < (maxMtxDot * 0.20f))
                        {
                            srcClass = 2; // Skull / neck guard hair
                            triW = 2.4f;
                        }
                        else
                        {
                            triW = 0.0f; // Exclude raw skin
                        }
                    }
                    else if (primaryBone >= 0 && (neckBones.Contains(primaryBone) || bodyBroadBones.Contains(primaryBone)))
                    {
                        srcClass = 2; // Guard / mane hair
                        // Neck and upper body weight depends on facing: up 4.4, backward 3.2,
                        // otherwise 2.6.
                        triW = avgWeldNorm.y > 0.1f ? 4.4f : (Vector3.Dot(avgWeldNorm, flatBackDir) > 0.1f ? 3.2f : 2.6f);
                    }
                    else if (primaryBone >= 0 && limbBones.Contains(primaryBone))
                    {
                        // Limb triangles facing forward above 18% height get class 3; the rest
                        // count as thin body coat.
                        float limbDot = Vector3.Dot(avgWeldNorm, flatBodyFwd);
                        if (limbDot > 0.08f && heightFactor > 0.18f)
                        {
                            srcClass = 3; // Limbs / forearms mane / fin lobes
                            triW = 3.0f;
                        }
                        else
                        {
                            srcClass = 0; // Body coat
                            triW = 0.45f;
                        }
                    }
                    else if (primaryBone >= 0 && tailBones.Contains(primaryBone))
                    {
                        srcClass = 4; // Rear dynamic mane / tail fur
                        triW = 1.65f;
                    }
                    else
                    {
                        srcClass = 0;
                        // Body coat: upward-facing 1.35, otherwise 0.72 above 35% height or 0.40
                        // below.
                        triW = avgWeldNorm.y > 0.25f ? 1.35f : (heightFactor > 0.35f ? 0.72f : 0.40f);
                    }

                    if (isShaggy && srcClass == 0)
                    {
                        // Shaggy species multiply body-coat weight by 1.45, e.g. 0.72 becomes
                        // 1.044.
                        triW *= 1.45f;
                    }

                    triSourceClass[tri] = srcClass;
                    // The weight added is area times class weight; a neck triangle of area 2
                    // facing up adds 8.8.
                    totalWeight += area * triW;
                    triWeight[tri] = totalWeight;
                }

                if (totalWeight <= 0.0001f) return null;

                // 22 whiskers are 2 sides × (8 rows + 3 fan strands), made only when requested and
                // when a head bone with weighted vertices was found.
                int extraWhiskerCount = (addWhiskers && usedActualHeadTx && headBoneIndex >= 0) ? 22 : 0;
                int totalGroomGenerate = targetTufts + extraWhiskerCount;

                // Allocate output lists
                List<Vector3> outVerts = new List<Vector3>(totalGroomGenerate * 8);
                List<Vector3> outNorms = new List<Vector3>(totalGroomGenerate * 8);
                List<Vector4> outTans = new List<Vector4>(totalGroomGenerate * 8);
                List<Vector2> outUvs = new List<Vector2>(totalGroomGenerate * 8);
                List<Vector2> outUv2 = new List<Vector2>(totalGroomGenerate * 8);
                List<BoneWeight> outBws = hasSkin ? new List<BoneWeight>(totalGroomGenerate * 8) : null;
                List<int> outTris = new List<int>(totalGroomGenerate * 18);

                // The random stream is seeded from the source mesh's hash, so the same mesh object
                // gets the same tuft layout; draw order matters, so adding or removing a draw
                // reshuffles every later tuft.
                System.Random rng = new System.Random(src.GetHashCode() ^ 0x5A3F19);
                float Next01() { return (float)rng.NextDouble(); }

                // Straight clustered ribbon emitter
                void EmitCurvedRibbon(Vector3 rootPos, Vector3 rootNrm, Vector3 combDir, Vector3 sideDir, float len, float width, float archLift, float droopAmt, Vector2 rootUV, float uMin, float uMax, float randSeed, BoneWeight sp, bool isWhisker)
                {
                    // The local function appends to the output lists of the enclosing method;
                    // start is the index of this ribbon's first vertex.
                    int start = outVerts.Count;
                    int segs = 3;

                    // Sink base slightly into surface
                    Vector3 baseRootPos = rootPos - (rootNrm * (isWhisker ? 0.08f : 0.14f));

                    for (int s = 0; s <= segs; s++)
                    {
                        float tFrac = (float)s / segs; // 0.0 (root) to 1.0 (tip)
                        
                        // Slight natural curve and downward gravity droop
                        float curveY = Mathf.Sin(tFrac * Mathf.PI * 0.7f) * archLift;
                        // Droop grows with the square of the position along the strand: zero at
                        // the root, droopAmt × len at the tip.
                        float droopZ = (tFrac * tFrac) * droopAmt;

                        // Position along the combed growth direction
                        Vector3 axisPos = baseRootPos + (combDir * (len * tFrac)) + (rootNrm * (len * curveY)) + (Vector3.down * (len * droopZ));

                        // Width tapers toward the tip
                        float taper = isWhisker ? Mathf.Lerp(1f, 0.18f, tFrac) : Mathf.Lerp(1f, 0.52f, tFrac);
                        // Half-width: width 1 gives ±0.5 at the root and ±0.26 at the tip for fur,
                        // ±0.09 for whiskers.
                        float currentWidth = (width * 0.5f) * taper;

                        // Lateral side vertices
                        Vector3 pL = axisPos - sideDir * currentWidth;
                        Vector3 pR = axisPos + sideDir * currentWidth;

                        // TANGENT-SPACE NORMAL SMOOTHING: Tangent plane (sideDir, combDir)
                        float shellAngle = Mathf.Cos(tFrac * Mathf.PI * 0.7f) * archLift * 1.4f;
                        Vector3 currentBinormal = (combDir + (rootNrm * shellAngle) + (Vector3.down * (2.0f * tFrac * droopAmt))).normalized;
                        Vector3 widenedNormal = Vector3.Cross(sideDir, currentBinormal).normalized;
                        // The ribbon normal is flipped to the root normal's side so the strand
                        // lights like the surface beneath it.
                        if (Vector3.Dot(widenedNormal, rootNrm) < 0f) widenedNormal = -widenedNormal;

                        // Blend of 78% surface normal and 22% ribbon normal.
                        Vector3 finalStrandNormal = (rootNrm * 0.78f + widenedNormal * 0.22f).normalized;

                        // Normals for lighting (strongly biased outward)
                        outVerts.Add(pL); outVerts.Add(pR);
                        outNorms.Add(finalStrandNormal); outNorms.Add(finalStrandNormal);
                        // The tangent holds the growth direction, and its w carries the per-strand
                        // random seed rather than a handedness sign.
                        outTans.Add(new Vector4(currentBinormal.x, currentBinormal.y, currentBinormal.z, randSeed));
                        outTans.Add(new Vector4(currentBinormal.x, currentBinormal.y, currentBinormal.z, randSeed));
                        // Every vertex takes the root UV, so the strand samples the body texture
                        // at the point it grows from.
                        outUvs.Add(rootUV); outUvs.Add(rootUV);
                        // UV1 x is the atlas u for each side of the strand, or -1 to mark
                        // whiskers; y runs from 0 at the root to 1 at the tip.
                        if (isWhisker) { outUv2.Add(new Vector2(-1f, tFrac)); outUv2.Add(new Vector2(-1f, tFrac)); }
                        else { outUv2.Add(new Vector2(uMin, tFrac)); outUv2.Add(new Vector2(uMax, tFrac)); }
                        if (hasSkin) { outBws.Add(sp); outBws.Add(sp); }
                    }

                    for (int s = 0; s < segs; s++)
                    {
                        // Rows are two vertices apart; each quad between row s and s+1 is two
                        // triangles.
                        int base0 = start + s * 2;
                        int base1 = base0 + 2;
                        outTris.Add(base0); outTris.Add(base0 + 1); outTris.Add(base1 + 1);
                        outTris.Add(base0); outTris.Add(base1 + 1); outTris.Add(base1);
                    }
                }

                // Generate primary geometric tufts
                for (int t = 0; t < targetTufts; t++)
                {
                    // Picks a triangle with probability proportional to its weight by binary
                    // search for the first running total not below a random value in [0,
                    // totalWeight).
                    float re = Next01() * totalWeight;
                    int first = 0;
                    int last = triCount - 1;
                    while (first < last)
                    {
                        int mid = (first + last) >> 1;
                        if (triWeight[mid] < re) first = mid + 1;
                        else last = mid;
                    }

                    int fTri = first;
                    int fI0 = tris[fTri * 3];
                    int fI1 = tris[fTri * 3 + 1];
                    int fI2 = tris[fTri * 3 + 2];

                    float ba = Next01();
                    float bb = Next01();
                    // Folds points from outside the triangle back inside, so roots are spread
                    // evenly over its area.
                    if (ba + bb > 1f) { ba = 1f - ba; bb = 1f - bb; }
                    float bc = 1f - ba - bb;

                    Vector3 rootPos = srcVerts[fI0] * bc + srcVerts[fI1] * ba + srcVerts[fI2] * bb;
                    Vector3 smoothNorm = (weldedSmoothNorms[fI0] * bc + weldedSmoothNorms[fI1] * ba + weldedSmoothNorms[fI2] * bb).normalized;
                    Vector2 rootUV = srcUv[fI0] * bc + srcUv[fI1] * ba + srcUv[fI2] * bb;
                    // The strand takes the full bone weight of the corner with the largest
                    // barycentric weight rather than a blend.
                    BoneWeight sp = (hasSkin) ? ((bc >= ba && bc >= bb) ? srcBw[fI0] : (ba >= bb ? srcBw[fI1] : srcBw[fI2])) : new BoneWeight();

                    byte srcClass = triSourceClass[fTri];
                    // sideTilt sets the length within each class's range.
                    float sideTilt = Next01();

                    // Parameterized grooming rules: Straighter growth directions for guard hairs
                    Vector3 combDir;
                    float len, width, archLift, droopAmt;
                    float uMin, uMax;

                    if (srcClass == 1) // Reinforced Ear/face whiskers (straight tip)
                    {
                        float sideSign = (Vector3.Dot(rootPos - headWorldPos, flatLateralDir) >= 0f) ? 1f : -1f;
                        combDir = ((flatLateralDir * (sideSign * 0.76f)) + (flatBodyFwd * 0.56f) + (Vector3.down * 0.42f)).normalized;
                        len = baseScale * Mathf.Lerp(0.115f, 0.165f, sideTilt);
                        width = len * Mathf.Lerp(0.42f, 0.56f, Next01());
                        archLift = 0.24f;
                        droopAmt = 0.26f;
                    }
                    else if (srcClass == 2) // Guard hair (mane/neck) -> straight lines, heavy gravity droop
                    {
                        bool isTopHead = (smoothNorm.y > 0.15f);
                        Vector3 rawSweep;
                        if (isTopHead)
                        {
                            // Straight upward/tail-ward flow for top bristles
                            rawSweep = (flatBodyFwd * 0.80f) + (smoothNorm * 0.52f) + (Vector3.up * 0.18f);
                        }
                        else
                        {
                            // Straight downward/tail-ward growth for side guard hairs
                            rawSweep = (flatBodyFwd * 0.65f) + (Vector3.down * 0.58f) + (smoothNorm * 0.30f);
                        }
                        combDir = rawSweep.normalized;
                        len = baseScale * Mathf.Lerp(isTopHead ? 0.125f : 0.105f, isTopHead ? 0.185f : 0.155f, sideTilt);
                        width = len * Mathf.Lerp(0.40f, 0.54f, Next01());
                        archLift = isTopHead ? 0.30f : 0.20f;
                        droopAmt = isTopHead ? 0.22f : 0.30f;
                    }
                    else if (srcClass == 3) // Limbs / forearm mane -> straight lines
                    {
                        combDir = ((flatBodyFwd * 0.72f) + (Vector3.down * 0.66f) + (smoothNorm * 0.25f)).normalized;
                        len = baseScale * Mathf.Lerp(0.088f, 0.135f, sideTilt);
                        width = len * Mathf.Lerp(0.38f, 0.52f, Next01());
                        archLift = 0.18f;
                        droopAmt = 0.32f;
                    }
                    else if (srcClass == 4) // Rear mane / tail fur -> straight lines
                    {
                        combDir = ((flatBodyFwd * 0.86f) + (smoothNorm * 0.32f) + (Vector3.down * 0.20f)).normalized;
                        len = baseScale * Mathf.Lerp(0.068f, 0.105f, sideTilt);
                        width = len * Mathf.Lerp(0.38f, 0.50f, Next01());
                        archLift = 0.16f;
                        droopAmt = 0.22f;
                    }
                    else // Base coat -> STRAIGHT aligned pelt
                    {
                        combDir = ((flatBodyFwd * 0.88f) + (Vector3.down * 0.34f) + (smoothNorm * 0.18f)).normalized;
                        float dynMul = isShaggy ? 1.32f : 1.0f;
                        len = baseScale * Mathf.Lerp(0.055f, 0.088f, sideTilt) * dynMul;
                        width = len * Mathf.Lerp(0.44f, 0.60f, Next01());
                        archLift = isShaggy ? 0.20f : 0.13f;
                        droopAmt = 0.16f;
                    }

                    // Final length 0.55 to 3.2 units (5.2 for bosses) and width 0.28 to 1.5 (2.4
                    // for bosses).
                    len = Mathf.Clamp(len, 0.55f, isUniqueBoss ? 5.2f : 3.2f);
                    width = Mathf.Clamp(width, 0.28f, isUniqueBoss ? 2.4f : 1.5f);

                    // RE-NORMALIZE: Ensure combDir is well aligned with smoothNorm
                    float combDot = Vector3.Dot(combDir, smoothNorm);
                    // Pulls the growth direction outward when it lies too close to the surface or
                    // points into it; a dot of 0 adds 0.18 of the normal before normalising.
                    if (combDot < 0.12f)
                    {
                        combDir = (combDir + smoothNorm * (0.18f - combDot)).normalized;
                    }

                    // The width axis is perpendicular to growth and normal, with two fallbacks
                    // when the vectors are parallel.
                    Vector3 sideDir = Vector3.Cross(combDir, smoothNorm);
                    if (sideDir.sqrMagnitude < 0.001f) sideDir = Vector3.Cross(combDir, flatLateralDir);
                    if (sideDir.sqrMagnitude < 0.001f) sideDir = Vector3.right;
                    sideDir.Normalize();

                    // Random twist of up to ±44 degrees about the growth axis.
                    sideDir = Quaternion.AngleAxis((Next01() * 2f - 1f) * 44f, combDir) * sideDir;

                    // 4-column texture atlas segmentation
                    int atlasCol = rng.Next(0, 4);
                    // Four atlas columns with a 0.004 inset: column 2 gives u 0.504 to 0.746, and
                    // half the strands swap ends to mirror the tuft.
                    uMin = atlasCol * 0.25f + 0.004f;
                    uMax = (atlasCol + 1) * 0.25f - 0.004f;
                    if (rng.Next(0, 2) == 1)
                    {
                        float tmp = uMin; uMin = uMax; uMax = tmp;
                    }

                    EmitCurvedRibbon(rootPos, smoothNorm, combDir, sideDir, len, width, archLift, droopAmt, rootUV, uMin, uMax, Next01(), sp, false);
                }

                // TOP-HEAD WHISKER GENERATION (22 extra whiskers)
                if (extraWhiskerCount > 0)
                {
                    // Whiskers are bound fully to the head bone.
                    BoneWeight headSp = new BoneWeight { boneIndex0 = headBoneIndex, weight0 = 1f };
                    
                    // The vertical span is at least 4 units.
                    float spanY = Mathf.Max(4f, rearMaxY - rearMinY);
                    // Anchor clusters between the head bone and the rearmost head vertex
                    Vector3 clusterCenter = Vector3.Lerp(headWorldPos, mtxPt, 0.72f);
                    clusterCenter.y = Mathf.Lerp(rearMinY, rearMaxY, 0.44f);
                    // The cluster radius sets whisker length: 92% of the head spread, clamped to
                    // 2.2..3.6 (5.6 for bosses).
                    float clusterRadius = Mathf.Clamp(maxXSpread * 0.92f, 2.2f, isUniqueBoss ? 5.6f : 3.6f);
                    float thinWidth = Mathf.Clamp(baseScale * 0.0042f, 0.06f, 0.13f);

                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Two rows of whiskers on each side, straightened growth directions
                        for (int row = 0; row < 8; row++)
                        {
                            // Eight per side as two columns of four rows; z offsets centre the
                            // rows at -1.5 to 1.5 steps.
                            int colIdx = row / 4; // 0 or 1
                            int rowIdx = row % 4; // 0..3
                            
                            float xOff = maxXSpread * (0.34f + colIdx * 0.08f);
                            float zOff = (rowIdx - 1.5f) * (maxXSpread * 0.11f);
                            float yOff = (colIdx == 0 ? 0.04f : -0.06f) * spanY + (rowIdx - 1.5f) * 0.1f;

                            Vector3 wRoot = clusterCenter + (flatLateralDir * (side * xOff)) + (flatBackDir * zOff) + (Vector3.up * yOff);
                            
                            // Straight back-up whisker dir
                            Vector3 wCombDir = ((flatLateralDir * (side * 0.88f)) + (flatBodyFwd * (0.28f + rowIdx * 0.05f)) + (Vector3.down * (0.14f + colIdx * 0.09f))).normalized;
                            Vector3 wNormal = ((flatLateralDir * side) + Vector3.up * 0.35f).normalized;
                            Vector3 wSideDir = Vector3.Cross(wCombDir, Vector3.up).normalized;
                            if (wSideDir.sqrMagnitude < 0.01f) wSideDir = flatBackDir;

                            // Each whisker is 76% to 116% of the cluster radius.
                            float wLen = clusterRadius * Mathf.Lerp(0.76f, 1.16f, Next01());
                            EmitCurvedRibbon(wRoot, wNormal, wCombDir, wSideDir, wLen, thinWidth, 0.08f, 0.30f, Vector2.zero, -1f, -1f, Next01(), headSp, true);
                        }

                        // Additional central forward fan of whiskers
                        Vector3 forwardFanCenter = Vector3.Lerp(headWorldPos, mtxPt, 0.42f) + Vector3.up * (spanY * 0.30f);
                        for (int k = 0; k < 3; k++)
                        {
                            Vector3 wRoot = forwardFanCenter + (flatLateralDir * (side * maxXSpread * (0.28f + k * 0.08f))) + (flatBackDir * ((k - 1) * 0.25f));
                            Vector3 wCombDir = ((flatLateralDir * (side * 0.62f)) + Vector3.up * 0.65f + (flatBodyFwd * 0.32f)).normalized;
                            Vector3 wNormal = Vector3.up;
                            Vector3 wSideDir = Vector3.Cross(wCombDir, flatBackDir).normalized;
                            
                            EmitCurvedRibbon(wRoot, wNormal, wCombDir, wSideDir, clusterRadius * 0.58f, thinWidth * 0.85f, 0.14f, 0.18f, Vector2.zero, -1f, -1f, Next01(), headSp, true);
                        }
                    }
                }

                Mesh result = new Mesh();
                result.name = src.name + "_GeometricGroom3D";
                // More than 65535 vertices need 32-bit indices.
                if (outVerts.Count > 65535)
                {
                    result.indexFormat = IndexFormat.UInt32;
                }

                result.SetVertices(outVerts);
                result.SetNormals(outNorms);
                result.SetTangents(outTans);
                result.SetUVs(0, outUvs);
                result.SetUVs(1, outUv2);
                // Bounds are recalculated once at the end, so recalculation is off here.
                result.SetTriangles(outTris, 0, false);

                if (hasSkin)
                {
                    result.boneWeights = outBws.ToArray();
                    // Shares the source's bind poses; the bone weights index the same bone array,
                    // so the renderer must use the source's bones.
                    result.bindposes = src.bindposes;
                }

                result.RecalculateBounds();
                _groomMeshCache[key] = result;
                return result;
            }
            catch (Exception e)
            {
                // Failure is logged and not cached.
                Debug.LogWarning("[RensarenMobGroom] Build failed on " + src.name + ": " + e.Message);
                return null;
            }
        }

        private static Mesh GetOrBuildSolidDualManeMesh(Mesh src, float spread)
        {
            // Returns the source mesh itself, never null for non-null input, when it is
            // unreadable, malformed or fails to build.
            if (src == null || !src.isReadable) return src;
            if (_solidMane2Cache.TryGetValue(src, out Mesh cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Vector3[] verts = src.vertices;
                Vector3[] norms = src.normals;
                Vector2[] uvs = src.uv;
                BoneWeight[] bws = src.boneWeights;
                int[] tris = src.triangles;

                int vCount = verts.Length;
                // triCount here holds the index count, three per triangle.
                int triCount = tris.Length;
                if (vCount < 3 || triCount < 3 || norms == null || norms.Length != vCount || uvs == null || uvs.Length != vCount)
                {
                    return src;
                }

                Vector3[] weldedSmoothNorms = ComputeWeldedSmoothNormals(verts, norms);
                bool hasSkin = (bws != null && bws.Length == vCount);

                // Two full copies of every vertex: layer 0 pushed inward along the smoothed
                // normal, layer 1 outward.
                Vector3[] outVerts = new Vector3[vCount * 2];
                Vector3[] outNorms = new Vector3[vCount * 2];
                Vector2[] outUvs = new Vector2[vCount * 2];
                BoneWeight[] outBw = hasSkin ? new BoneWeight[vCount * 2] : null;
                int[] outTris = new int[triCount * 2];

                for (int layer = 0; layer < 2; layer++)
                {
                    float dir = (layer == 0) ? -1f : 1f;
                    int vOffset = layer * vCount;
                    int tOffset = layer * triCount;

                    for (int v = 0; v < vCount; v++)
                    {
                        int outIdx = vOffset + v;
                        Vector3 smoothN = weldedSmoothNorms[v];
                        // The offset is spread plus a sine ripple of ±35% of spread across x and
                        // z, with layer 1 shifted 2.1 radians; spread 0.06 moves vertices 0.039 to
                        // 0.081 per side.
                        float waveFactor = Mathf.Sin(verts[v].x * 0.42f + verts[v].z * 0.42f + (layer * 2.1f)) * (spread * 0.35f);
                        outVerts[outIdx] = verts[v] + (smoothN * (dir * spread + waveFactor));
                        // Normals tilt slightly toward each layer's side.
                        outNorms[outIdx] = (norms[v] + (smoothN * (dir * 0.14f))).normalized;
                        outUvs[outIdx] = uvs[v];
                        if (hasSkin) outBw[outIdx] = bws[v];
                    }

                    for (int t = 0; t < triCount; t++)
                    {
                        // Both layers reuse the original winding, offset into their own vertex
                        // range; all submeshes end up in one index list.
                        outTris[tOffset + t] = tris[t] + vOffset;
                    }
                }

                Mesh result = new Mesh();
                result.name = src.name + "_SolidDualMane";
                if (outVerts.Length > 65535)
                {
                    result.indexFormat = IndexFormat.UInt32;
                }
                result.vertices = outVerts;
                result.normals = outNorms;
                result.uv = outUvs;
                result.triangles = outTris;
                if (hasSkin)
                {
                    result.boneWeights = outBw;
                    result.bindposes = src.bindposes;
                }
                // Tangents and bounds are recomputed for the new geometry.
                result.RecalculateTangents();
                result.RecalculateBounds();

                _solidMane2Cache[src] = result;
                return result;
            }
            catch
            {
                return src;
            }
        }

        private static Mesh GetOrBuildCurvedSubdividedMesh(Mesh src, Dictionary<Mesh, Mesh> cache, string suffix)
        {
            // One midpoint subdivision step: every triangle becomes four, with each edge midpoint
            // pushed toward a curved surface; returns the source when unreadable, malformed, over
            // 4200 triangles, or on error.
            if (src == null || !src.isReadable) return src;
            if (cache.TryGetValue(src, out Mesh cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Vector3[] sVerts = src.vertices;
                Vector3[] sNorms = src.normals;
                Vector2[] sUvs = src.uv;
                BoneWeight[] sBws = src.boneWeights;

                int vCount = sVerts.Length;
                if (vCount < 3 || sNorms == null || sNorms.Length != vCount || sUvs == null || sUvs.Length != vCount)
                {
                    return src;
                }

                Vector3[] weldedNorms = ComputeWeldedSmoothNormals(sVerts, sNorms);
                bool hasSkin = (sBws != null && sBws.Length == vCount);

                int subCount = src.subMeshCount;
                int origTriCount = 0;
                int[][] allSubTris = new int[subCount][];
                for (int si = 0; si < subCount; si++)
                {
                    allSubTris[si] = src.GetTriangles(si);
                    origTriCount += allSubTris[si].Length / 3;
                }

                // The limit counts all submeshes together.
                if (origTriCount <= 0 || origTriCount > 4200)
                {
                    return src;
                }

                List<Vector3> newVerts = new List<Vector3>(vCount + origTriCount * 2);
                List<Vector3> newNorms = new List<Vector3>(vCount + origTriCount * 2);
                List<Vector2> newUvs = new List<Vector2>(vCount + origTriCount * 2);
                List<BoneWeight> newBws = hasSkin ? new List<BoneWeight>(vCount + origTriCount * 2) : null;

                // Original vertices keep their indices; midpoints are appended after them.
                newVerts.AddRange(sVerts);
                newNorms.AddRange(sNorms);
                newUvs.AddRange(sUvs);
                if (hasSkin) newBws.AddRange(sBws);

                Dictionary<long, int> edgeMidCache = new Dictionary<long, int>(origTriCount * 2);

                int GetMidpoint(int i0, int i1)
                {
                    int min = i0 < i1 ? i0 : i1;
                    int max = i0 < i1 ? i1 : i0;
                    // The smaller index goes in the high 32 bits and the larger in the low, so
                    // edges (7,3) and (3,7) share one key and one midpoint, keeping neighbouring
                    // triangles joined.
                    long key = ((long)min << 32) | (uint)max;
                    if (edgeMidCache.TryGetValue(key, out int midIdx))
                    {
                        return midIdx;
                    }

                    Vector3 p0 = sVerts[min];
                    Vector3 p1 = sVerts[max];

                    Vector3 n0 = weldedNorms[min];
                    Vector3 n1 = weldedNorms[max];

                    Vector3 raw0 = (sNorms[min].sqrMagnitude > 0.0001f) ? sNorms[min].normalized : n0;
                    Vector3 raw1 = (sNorms[max].sqrMagnitude > 0.0001f) ? sNorms[max].normalized : n1;

                    Vector3 flatMid = (p0 + p1) * 0.5f;
                    // Projects the straight midpoint onto each endpoint's tangent plane using
                    // welded normals; their average bulges where normals diverge, and moving 56%
                    // toward it rounds the surface. On a flat area both projections equal the
                    // midpoint.
                    Vector3 proj0 = flatMid - Vector3.Dot(flatMid - p0, n0) * n0;
                    Vector3 proj1 = flatMid - Vector3.Dot(flatMid - p1, n1) * n1;

                    Vector3 smoothedVert = Vector3.Lerp(flatMid, (proj0 + proj1) * 0.5f, 0.56f);
                    Vector3 avgRawNorm = raw0 + raw1;
                    // The midpoint normal comes from the two raw normals, so hard edges keep their
                    // split normals.
                    Vector3 finalMidNorm = avgRawNorm.sqrMagnitude > 0.0001f ? avgRawNorm.normalized : n0;
                    Vector2 midUv = (sUvs[min] + sUvs[max]) * 0.5f;

                    int newIdx = newVerts.Count;
                    newVerts.Add(smoothedVert);
                    newNorms.Add(finalMidNorm);
                    newUvs.Add(midUv);
                    if (hasSkin)
                    {
                        // Midpoint skin weights blend both endpoints' weights.
                        newBws.Add(BlendBoneWeights(sBws[min], sBws[max]));
                    }

                    edgeMidCache[key] = newIdx;
                    return newIdx;
                }

                int[][] subNewTris = new int[subCount][];
                for (int si = 0; si < subCount; si++)
                {
                    int[] oldTris = allSubTris[si];
                    // Four triangles per original, keeping the original winding for the three
                    // corners and the centre.
                    int[] newTris = new int[oldTris.Length * 4];
                    int nIdx = 0;

                    // f + 2 < length ignores a trailing partial triangle.
                    for (int f = 0; f + 2 < oldTris.Length; f += 3)
                    {
                        int orgA = oldTris[f];
                        int orgB = oldTris[f + 1];
                        int orgC = oldTris[f + 2];

                        int midAB = GetMidpoint(orgA, orgB);
                        int midBC = GetMidpoint(orgB, orgC);
                        int midCA = GetMidpoint(orgC, orgA);

                        newTris[nIdx++] = orgA; newTris[nIdx++] = midAB; newTris[nIdx++] = midCA;
                        newTris[nIdx++] = midAB; newTris[nIdx++] = orgB; newTris[nIdx++] = midBC;
                        newTris[nIdx++] = midCA; newTris[nIdx++] = midBC; newTris[nIdx++] = orgC;
                        newTris[nIdx++] = midAB; newTris[nIdx++] = midBC; newTris[nIdx++] = midCA;
                    }
                    subNewTris[si] = newTris;
                }

                Mesh result = new Mesh();
                result.name = src.name + suffix;
                if (newVerts.Count > 65535)
                {
                    result.indexFormat = IndexFormat.UInt32;
                }

                result.SetVertices(newVerts);
                result.SetNormals(newNorms);
                result.SetUVs(0, newUvs);
                // The submesh layout is kept so material slots still line up.
                result.subMeshCount = subCount;
                for (int si = 0; si < subCount; si++)
                {
                    result.SetTriangles(subNewTris[si], si, false);
                }

                if (hasSkin)
                {
                    result.boneWeights = newBws.ToArray();
                    result.bindposes = src.bindposes;
                }

                result.RecalculateTangents();
                result.RecalculateBounds();

                cache[src] = result;
                return result;
            }
            catch
            {
                return src;
            }
        }

        private static void AddBoneInfluence(Span<int> idx, Span<float> wts, ref int cnt, int bi, float bw)
        {
            // Weights at or below 0.0001 are dropped; a repeated bone adds to its entry, and with
            // 8 entries further bones are ignored.
            if (bw <= 0.0001f) return;
            for (int k = 0; k < cnt; k++)
            {
                if (idx[k] == bi)
                {
                    wts[k] += bw;
                    return;
                }
            }
            if (cnt < 8)
            {
                idx[cnt] = bi;
                wts[cnt] = bw;
                cnt++;
            }
        }

        private static BoneWeight BlendBoneWeights(BoneWeight a, BoneWeight b)
        {
            // Two four-bone weights touch at most 8 distinct bones, so 8 stack slots always
            // suffice.
            Span<int> bIdx = stackalloc int[8];
            Span<float> bW = stackalloc float[8];
            int bCnt = 0;
            // Each input contributes half its weights: a = bone 3 at 1.0 and b = bone 3 at 0.6
            // plus bone 5 at 0.4 give bone 3 at 0.8 and bone 5 at 0.2.
            AddBoneInfluence(bIdx, bW, ref bCnt, a.boneIndex0, a.weight0 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, a.boneIndex1, a.weight1 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, a.boneIndex2, a.weight2 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, a.boneIndex3, a.weight3 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, b.boneIndex0, b.weight0 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, b.boneIndex1, b.weight1 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, b.boneIndex2, b.weight2 * 0.5f);
            AddBoneInfluence(bIdx, bW, ref bCnt, b.boneIndex3, b.weight3 * 0.5f);

            // Insertion sort by descending weight so the four strongest come first.
            for (int i = 1; i < bCnt; i++)
            {
                int vi = bIdx[i];
                float vw = bW[i];
                int j = i - 1;
                while (j >= 0 && bW[j] < vw)
                {
                    bIdx[j + 1] = bIdx[j];
                    bW[j + 1] = bW[j];
                    j--;
                }
                bIdx[j + 1] = vi;
                bW[j + 1] = vw;
            }

            float total = 0f;
            // Keeps the top four and renormalises them to sum to 1; if all weights were
            // negligible, the first input is returned unchanged.
            int outCnt = bCnt < 4 ? bCnt : 4;
            for (int k = 0; k < outCnt; k++)
            {
                total += bW[k];
            }
            if (total <= 0.0001f) return a;

            float inv = 1f / total;
            BoneWeight res = new BoneWeight();
            res.boneIndex0 = outCnt > 0 ? bIdx[0] : 0; res.weight0 = outCnt > 0 ? bW[0] * inv : 1f;
            res.boneIndex1 = outCnt > 1 ? bIdx[1] : 0; res.weight1 = outCnt > 1 ? bW[1] * inv : 0f;
            res.boneIndex2 = outCnt > 2 ? bIdx[2] : 0; res.weight2 = outCnt > 2 ? bW[2] * inv : 0f;
            res.boneIndex3 = outCnt > 3 ? bIdx[3] : 0; res.weight3 = outCnt > 3 ? bW[3] * inv : 0f;
            return res;
        }
    }
}
