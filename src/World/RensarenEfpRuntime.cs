/*
 * Shared plumbing for the effect runtime. A static spawn context of layer, camera and tracker is
 * applied to new effect hierarchies, and vfx texture keys resolve through a cache. It also
 * provides material factories for additive or alpha effects and opaque rock, and in-place mesh
 * swaps for a soft-rim fade and an inverted-stone look. Base materials, the two swapped meshes and
 * resolved textures sit in static fields and are shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// .efp 파서 결과를 Unity 런타임으로 재생.
    /// </summary>
    public static partial class RensarenEfpRuntime
    {
        /// <summary>
        /// Cached base materials from Resources. When the resource is missing, GetBaseMaterial
        /// builds a fresh shader material on each call instead.
        /// </summary>
        private static Material _addBaseMat;
        private static Material _alphaBaseMat;
        /// <summary>
        /// Set from the first mesh template whose shader is RENSAREN/ModelURP. It is reused by
        /// later rock materials made without a template.
        /// </summary>
        private static Material _solidRockBaseMat;
        /// <summary>
        /// A single cached mesh clone is shared by every filter with the same vertex count; a
        /// different count rebuilds it.
        /// </summary>
        private static Mesh _fixedStoneMesh;
        private static Mesh _softTwistMesh;
        /// <summary>
        /// Holds the one live wizard fire trap root so SpawnGroundTrap can replace it.
        /// </summary>
        private static GameObject _activeWizardFireTrap;
        /// <summary>
        /// Keys are normalised "vfx/..." names compared without case. Only successful lookups are
        /// stored.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Spawn context set by callers around a batch of spawns. A layer below 0 means no layer
        /// change, and a null tracker records nothing.
        /// </summary>
        public static int CurrentSpawnLayer = -1;
        public static Camera CurrentSpawnCamera = null;
        public static List<GameObject> CurrentSpawnTracker = null;

        public static void ApplySpawnContext(GameObject go)
        {
            // Every object passed in is recorded, even when neither layer nor camera is set.
            if (go == null) return;
            if (CurrentSpawnTracker != null) CurrentSpawnTracker.Add(go);
            if (CurrentSpawnLayer >= 0)
            {
                // With a layer set the camera is applied as well. With only a camera, the layer is
                // left unchanged via -1.
                SetLayerAndCamRecursive(go, CurrentSpawnLayer, CurrentSpawnCamera);
            }
            else if (CurrentSpawnCamera != null)
            {
                SetLayerAndCamRecursive(go, -1, CurrentSpawnCamera);
            }
        }

        public static void SetLayerAndCamRecursive(GameObject go, int layer, Camera cam)
        {
            if (go == null) return;
            // Every object in the hierarchy gets the layer, and any renderer on it gets a fixed
            // rendering layer mask.
            if (layer >= 0)
            {
                go.layer = layer;
                if (go.TryGetComponent(out Renderer rend))
                {
                    rend.renderingLayerMask = 2u;
                }
            }
            if (cam != null)
            {
                // Only these three component types receive the camera override, each checked on
                // every object in the hierarchy.
                if (go.TryGetComponent(out RensarenEfpGraphInstance efp)) efp.overrideCamera = cam;
                if (go.TryGetComponent(out RensarenBowReadyArrowAligner bow)) bow.overrideCamera = cam;
                if (go.TryGetComponent(out RENSAREN.Core.RensarenEquipGlowRig glow)) glow.overrideCamera = cam;
            }
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++) SetLayerAndCamRecursive(t.GetChild(i).gameObject, layer, cam);
        }
        /// <summary>토글/상황별 .efp 경로 매핑.</summary>
        public static string ResolveStatusEfpPath(string statusType)
        {
            // Delegates to the status behaviour's own mapping, so both places resolve the same
            // path.
            return RensarenMonsterStatusVfxBehaviour.MapStatusToEfpPublic(statusType);
        }

        public static void ApplySoftTwistMesh(GameObject vis)
        {
            if (vis == null) return;
            // Inactive children are included. Every mesh filter gets the same shared clone, and
            // the source asset is left untouched.
            MeshFilter[] filters = vis.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh orig = filters[i].sharedMesh;
                if (orig == null) continue;
                // The cache is rebuilt only when the vertex count differs. A different mesh with
                // the same count reuses the existing clone.
                if (_softTwistMesh == null || _softTwistMesh.vertexCount != orig.vertexCount)
                {
                    Mesh clone = UnityEngine.Object.Instantiate(orig);
                    clone.name = orig.name + "_SoftRim";
                    Vector3[] verts = clone.vertices;
                    Color[] cols = new Color[verts.Length];
                    for (int v = 0; v < verts.Length; v++)
                    {
                        // Vertex alpha rises with height through smoothstep. y = -6.2 gives 0, y =
                        // 123.8 gives t = 0.5 and alpha 0.5, and y of 253.8 or more gives 1.
                        float t = Mathf.Clamp01((verts[v].y + 6.2f) / 260f);
                        t = t * t * (3f - 2f * t);
                        cols[v] = new Color(1f, 1f, 1f, t);
                    }
                    clone.colors = cols;
                    _softTwistMesh = clone;
                }
                filters[i].sharedMesh = _softTwistMesh;
            }
        }

        /// <summary>
        /// 원본 메시를 한 번 복제해 법선과 삼각형 와인딩을 뒤집고, 이후엔 같은 정점 수면 재빌드하지 않고 재사용.
        /// </summary>
        public static void ApplyFixedStoneMesh(GameObject vis)
        {
            // Cached by vertex count like ApplySoftTwistMesh, so the inverted clone is shared.
            if (vis == null) return;
            MeshFilter[] filters = vis.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh orig = filters[i].sharedMesh;
                if (orig == null) continue;
                // 동일 정점 수의 clone이면 재사용 (에셋 로컬 참조 끊기)
                if (_fixedStoneMesh == null || _fixedStoneMesh.vertexCount != orig.vertexCount)
                {
                    Mesh clone = UnityEngine.Object.Instantiate(orig);
                    clone.name = orig.name + "_OutwardSolid";
                    Vector3[] pn = clone.normals;
                    if (pn != null && pn.Length > 0)
                    {
                        // Normals are negated only when the mesh has them.
                        for (int v = 0; v < pn.Length; v++) pn[v] = -pn[v];
                        clone.normals = pn;
                    }
                    for (int sm = 0; sm < clone.subMeshCount; sm++)
                    {
                        int[] tris = clone.GetTriangles(sm);
                        for (int ti = 0; ti + 2 < tris.Length; ti += 3)
                        {
                            // Swapping the second and third index of each triangle reverses its
                            // winding to match the flipped normals. A trailing partial triangle is
                            // left alone.
                            int tmp = tris[ti + 1]; tris[ti + 1] = tris[ti + 2]; tris[ti + 2] = tmp;
                        }
                        clone.SetTriangles(tris, sm);
                    }
                    // Bounds are recalculated after the triangles change.
                    clone.RecalculateBounds();
                    _fixedStoneMesh = clone;
                }
                filters[i].sharedMesh = _fixedStoneMesh;
            }
        }

        /// <summary>가산(additive)/알파 베이스 머티리얼. 리소스가 없으면 셰이더로 생성.</summary>
        private static Material GetBaseMaterial(bool additive)
        {
            if (additive)
            {
                if (_addBaseMat == null) _addBaseMat = Resources.Load<Material>("RENSAREN/RensarenVfxAddBase");
                if (_addBaseMat != null) return _addBaseMat;
                // The fallback material is new on each call. MakeEfpMaterial copies whatever this
                // returns, so callers never edit the cached asset.
                return new Material(Shader.Find("RENSAREN/VfxAdditive") ?? Shader.Find("Sprites/Default"));
            }
            if (_alphaBaseMat == null) _alphaBaseMat = Resources.Load<Material>("RENSAREN/RensarenVfxAlphaBase");
            if (_alphaBaseMat != null) return _alphaBaseMat;
            return new Material(Shader.Find("RENSAREN/VfxAlpha") ?? Shader.Find("Sprites/Default"));
        }

        /// <summary>vfx/ 텍스처 키를 정규화해 조회하고, 찾은 텍스처를 캐시.</summary>
        public static Texture2D ResolveVfxTexture(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Normalisation: backslashes become slashes, leading slashes are dropped, and a .ddj
            // or .png extension is removed. A key outside vfx/ keeps only its file name, so
            // "\\res\\fx\\fire01.ddj" becomes "vfx/fire01".
            string k = key.Replace('\\', '/').TrimStart('/');
            if (k.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase) || k.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                k = k.Substring(0, k.Length - 4);
            if (!k.StartsWith("vfx/", StringComparison.OrdinalIgnoreCase))
            {
                int slash = k.LastIndexOf('/');
                string fileName = slash >= 0 ? k.Substring(slash + 1) : k;
                k = "vfx/" + fileName;
            }
            if (_texCache.TryGetValue(k, out Texture2D cached) && cached != null) return cached;
            Texture2D tex = null;
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat != null)
            {
                // Tries the catalog sprite with ".png" first, then the bare key, before falling
                // back to RensarenVfxPlayer.
                Sprite sp = cat.GetUiSprite(k + ".png") ?? cat.GetUiSprite(k);
                if (sp != null && sp.texture != null) tex = sp.texture;
            }
            // When the catalog has no match, RensarenVfxPlayer is asked. A null result is not
            // cached, so the lookup is tried again on the next call.
            if (tex == null) tex = RensarenVfxPlayer.ResolveVfxTex(k);
            if (tex != null) _texCache[k] = tex;
            return tex;
        }

        public static Material MakeEfpMaterial(Texture2D tex, Color col, bool additive, float customBoost = -1f, float colorBoost = 1f)
        {
            // Each call makes a new material from the additive or alpha base, so tints never leak
            // between effects.
            Material m = new Material(GetBaseMaterial(additive));
            if (tex != null)
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                m.mainTexture = tex;
            }
            
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);

            // A non-positive customBoost means the default: 1.16 with a texture and 1.0 without.
            if (customBoost <= 0f) customBoost = tex != null ? 1.16f : 1.0f;
            float boost = customBoost;
            // When colorBoost exceeds 1.5 on an additive material, boost becomes customBoost ×
            // 1.72, capped at 2.45. For example, 1.2 gives 2.064, while 1.55 gives 2.666, held to
            // 2.45.
            if (additive && colorBoost > 1.5f)
            {
                // 백색+강화감 (상한으로 화이트아웃 방지)
                boost = Mathf.Min(2.45f, customBoost * 1.72f);
            }
            if (m.HasProperty("_Boost")) m.SetFloat("_Boost", boost);

            // 알파는 3000, 애디티브(빛)는 3100.
            m.renderQueue = additive ? 3100 : 3000;
            return m;
        }

        /// <summary>
        /// 성벽·바닥 합성바위 전용 불투명 머티리얼.
        /// </summary>
        public static Material MakeSolidRockMaterial(Texture2D tex, GameObject meshTemplate = null, bool doubleSided = false)
        {
            // The first template whose shader is RENSAREN/ModelURP is remembered and reused for later
            // calls that pass no template. Templates with other shaders are used only for that
            // call.
            Material template = null;
            // Only the first renderer found, including inactive ones, supplies the template
            // material.
            if (meshTemplate != null)
            {
                Renderer templateRend = meshTemplate.GetComponentInChildren<Renderer>(true);
                if (templateRend != null && templateRend.sharedMaterial != null && templateRend.sharedMaterial.shader != null)
                {
                    template = templateRend.sharedMaterial;
                    if (_solidRockBaseMat == null &&
                        string.Equals(template.shader.name, "RENSAREN/ModelURP", StringComparison.OrdinalIgnoreCase))
                        _solidRockBaseMat = template;
                }
            }
            if (template == null) template = _solidRockBaseMat;

            Material rockMat;
            if (template != null)
            {
                rockMat = new Material(template);
            }
            else
            {
                Shader sh = Shader.Find("RENSAREN/ModelURP") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                // Without any lit shader an alpha effect material tinted white is returned, so
                // callers always get a material.
                if (sh == null) return MakeEfpMaterial(tex, Color.white, false); // 셰이더도 없으면 RensarenVfxAlpha 폴백
                rockMat = new Material(sh);
            }
            // cutout 잔재(_ALPHATEST_ON)가 픽셀을 잘라내 구멍을 만들던 문제 차단
            rockMat.DisableKeyword("_ALPHATEST_ON");
            // Normal and emission keywords are turned off and their maps cleared, which leaves the
            // rock flat, matte and non-glowing.
            rockMat.DisableKeyword("_NORMALMAP");
            rockMat.DisableKeyword("_EMISSION");
            if (tex != null)
            {
                if (rockMat.HasProperty("_BaseMap")) rockMat.SetTexture("_BaseMap", tex);
                rockMat.mainTexture = tex;
            }
            if (rockMat.HasProperty("_BumpMap")) rockMat.SetTexture("_BumpMap", null);
            if (rockMat.HasProperty("_EmissionMap")) rockMat.SetTexture("_EmissionMap", null);
            if (rockMat.HasProperty("_EmissionColor")) rockMat.SetColor("_EmissionColor", Color.black);
            if (rockMat.HasProperty("_BaseColor")) rockMat.SetColor("_BaseColor", Color.white);
            if (rockMat.HasProperty("_Color")) rockMat.SetColor("_Color", Color.white);
            if (rockMat.HasProperty("_Smoothness")) rockMat.SetFloat("_Smoothness", 0.08f);
            if (rockMat.HasProperty("_Metallic")) rockMat.SetFloat("_Metallic", 0f);
            if (rockMat.HasProperty("_UseAlphaAsSpec")) rockMat.SetFloat("_UseAlphaAsSpec", 0f);
            if (rockMat.HasProperty("_BumpScale")) rockMat.SetFloat("_BumpScale", 0f);
            if (rockMat.HasProperty("_AlphaClip")) rockMat.SetFloat("_AlphaClip", 0f);
            if (rockMat.HasProperty("_NormalPush")) rockMat.SetFloat("_NormalPush", 0f);
            if (rockMat.HasProperty("_Cull")) rockMat.SetFloat("_Cull", doubleSided ? 0f : 2f); // Off / Back
            // Queue 2000 draws the rock with opaque geometry, before the 3000/3100 effect
            // materials.
            rockMat.renderQueue = 2000;

            return rockMat;
        }

        /// <summary>
        /// One layer that EnsureLoopingBuffEfp wants on the player. key matches
        /// RensarenBuffLayerTag.layerKey for reuse. startBone, extraOff and forcePelvisAnchor
        /// decide placement, and lifeDur, scale, radMult and the fade times go to the instance.
        /// </summary>
        private sealed class LoopBuffLayerSpec
        {
            public string key;
            public string goName;
            public RensarenEfpDef efp;
            public string efpPath;
            public string startBone;
            public Vector3 extraOff;
            public Color col;
            public float lifeDur;
            public float scale;
            public float radMult;
            public int fadeInMs;
            public int fadeOutMs;
            public bool forcePelvisAnchor;
        }
    }
}
