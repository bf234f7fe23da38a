/*
 * Streams a city map's terrain and prop regions in and out around a focus point, and builds the
 * water and mist effects for one dragon fountain. IndexActiveMapRegions groups the map's Terrain
 * and Props children into one bucket per region grid cell and gives each a 1920-unit square in XZ.
 * UpdateRegionStreaming measures the distance from the focus to each square, then shows or hides
 * buckets right away or queues them nearest first. PumpPendingOuterRegions then drains the queues
 * within small per-call time budgets. ActivateRegionBucket is the shared path that enables
 * terrain, prop colliders, props and one-time renderer tweaks in a fixed order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using RENSAREN.Core;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Builds the fountain under _worldEntitiesRoot: it first forces matching map meshes to
        /// render both faces, then adds scrolling waterfall meshes read from a JSON resource, then
        /// adds mist emitters and basin ripple systems at fixed positions. Without an entity root
        /// nothing is built at all.
        /// </summary>
        private void SpawnJanganDragonFountainVfx() {
            if (_worldEntitiesRoot == null) return;

            var flow = RensarenGameFlowManager.Instance;
            var mapRoot = flow != null ? flow.ActiveMapRoot : null;
            if (mapRoot != null) {
                // The true argument includes inactive children. A renderer is kept if its own name
                // contains "cj_jang_dragon" or its parent's name contains "cj_jang_gate_dragon",
                // both matched case-insensitively.
                foreach (var mr in mapRoot.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (mr == null) continue;
                    string mn = mr.gameObject.name;
                    string pn = mr.transform.parent != null ? mr.transform.parent.name : "";
                    if (mn.IndexOf("cj_jang_dragon", StringComparison.OrdinalIgnoreCase) < 0 &&
                        pn.IndexOf("cj_jang_gate_dragon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Renderer.materials hands back per-renderer material instances, so these
                    // edits touch only this renderer, and the array is assigned back below.
                    var mats = mr.materials;
                    foreach (var mat in mats) {
                        if (mat == null) continue;
                        // Each property is set only where the shader has it, so materials with
                        // other shaders pass through unchanged.
                        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                        if (mat.HasProperty("_DoubleSidedEnable")) mat.SetFloat("_DoubleSidedEnable", 1f);
                    }
                    mr.materials = mats;
                }
            }

            // Every emitter and waterfall piece below is parented under this one object.
            GameObject root = new GameObject("Jangan_GoldenDragon_WaterFountain");
            root.transform.SetParent(_worldEntitiesRoot.transform, false);

            var texPokpo1 = Resources.Load<Texture2D>("RENSAREN/Weather/dragon_pokpo1test");
            var texPokpo2 = Resources.Load<Texture2D>("RENSAREN/Weather/dragon_pokpo2");
            var texDroplet = Resources.Load<Texture2D>("RENSAREN/Weather/rain2");
            Texture2D mistTex = Resources.Load<Texture2D>("RENSAREN/Weather/snow1");

            // Local helper that captures root and mistTex. Each emitter loops in world space with
            // a particle cap of 96 and sprays from a hemisphere of radius rad. Its start speed is
            // a random value from half of upSpeed up to upSpeed, for example 3.5 gives 1.75 to
            // 3.5.
            void SpawnWaterMistEmitter(string eName, Vector3 wPos, float rad, float minSz, float maxSz, float rate, float upSpeed, float alpha) {
                GameObject eGo = new GameObject(eName);
                eGo.transform.SetParent(root.transform, false);
                eGo.transform.position = wPos;
                var eps = eGo.AddComponent<ParticleSystem>();
                var main = eps.main;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 96;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.35f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(upSpeed * 0.5f, upSpeed);
                main.startSize = new ParticleSystem.MinMaxCurve(minSz, maxSz);
                // A gravity modifier of 0.65 pulls the upward-launched spray back down.
                main.gravityModifier = 0.65f;
                main.startColor = new Color(0.9f, 0.98f, 1f, alpha);
                var em = eps.emission;
                em.rateOverTime = rate;
                var sh = eps.shape;
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = rad;
                var col = eps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                // The alpha keys fade each particle in from 0 to 0.72 by 28% of its life and back
                // to 0 at death, so puffs never pop in or out.
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.95f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.72f, 0.28f), new GradientAlphaKey(0f, 1f) }
                );
                col.color = g;
                var r = eGo.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(
                    mistTex,
                    new Color(0.9f, 0.98f, 1f, alpha),
                    true,
                    1.15f,
                    1f
                );
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }

            // Waterfall geometry comes from this text asset. If it is missing, empty or has no
            // meshes array, only the mist and basin effects are built.
            var dragonAsset = Resources.Load<TextAsset>("RENSAREN/Data/jangan_dragon_waterfall");
            if (dragonAsset != null && !string.IsNullOrEmpty(dragonAsset.text)) {
                var data = JsonUtility.FromJson<RensarenDragonWaterfallJson>(dragonAsset.text);
                if (data != null && data.meshes != null) {
                    // When worldPos holds fewer than three numbers, the fixed position here is
                    // used.
                    Vector3 wPos = (data.worldPos != null && data.worldPos.Length >= 3)
                        ? new Vector3(data.worldPos[0], data.worldPos[1], data.worldPos[2])
                        : new Vector3(971.9609f, 69.0752f, 804.5667f);

                    GameObject wfGo = new GameObject("cj_wf_dr_AuthenticMeshes");
                    wfGo.transform.SetParent(root.transform, false);
                    wfGo.transform.position = wPos;
                    // The data's yaw is applied negated about the Y axis.
                    wfGo.transform.rotation = Quaternion.Euler(0f, -data.yawDeg, 0f);

                    for (int i = 0; i < data.meshes.Length; i++) {
                        var entry = data.meshes[i];
                        // Entries lacking verts or tris, or with fewer than 9 floats (three
                        // vertices), are skipped.
                        if (entry == null || entry.verts == null || entry.tris == null || entry.verts.Length < 9) continue;

                        // verts is a flat x,y,z list, so 12 floats give 4 vertices and any
                        // leftover floats are dropped. UVs are read in pairs, and vertices without
                        // a pair keep (0,0).
                        int vCount = entry.verts.Length / 3;
                        Vector3[] mv = new Vector3[vCount];
                        Vector2[] mu = new Vector2[vCount];
                        float minY = float.MaxValue, maxY = float.MinValue;
                        for (int v = 0; v < vCount; v++) {
                            float wy = entry.verts[v * 3 + 1];
                            mv[v] = new Vector3(entry.verts[v * 3], wy, entry.verts[v * 3 + 2]);
                            if (wy < minY) minY = wy;
                            if (wy > maxY) maxY = wy;
                            if (entry.uvs != null && v * 2 + 1 < entry.uvs.Length) mu[v] = new Vector2(entry.uvs[v * 2], entry.uvs[v * 2 + 1]);
                        }

                        Color[] mc = new Color[vCount];
                        // The floor of 1 prevents a divide by zero for a flat mesh and keeps t
                        // inside 0 to 1.
                        float range = Mathf.Max(1f, maxY - minY);
                        // Only the first two entries, at indices 0 and 1, get the alternate fade
                        // curves and colour.
                        bool isChestScreen = (i <= 1);
                        for (int v = 0; v < vCount; v++) {
                            // t is each vertex's height normalised over the mesh, 0 at the lowest
                            // vertex and 1 at the highest.
                            float t = Mathf.Clamp01((mv[v].y - minY) / range);
                            // Top fade: for other entries alpha is full below t=0.8 and eases to 0
                            // at t=1, so t=0.9 gives InverseLerp 0.5 and alpha 0.5. For the first
                            // two entries it eases only from 1 to 0.35 between t=0.86 and the top.
                            float alphaGrad = isChestScreen
                                ? Mathf.SmoothStep(0.35f, 1.0f, Mathf.InverseLerp(1.0f, 0.86f, t))
                                : Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(1.0f, 0.80f, t));
                            // Bottom fade: the first two entries rise from 0 at the base to full
                            // at t=0.18. The others start at 0.15 and are full by t=0.12. The two
                            // factors are multiplied into vertex alpha.
                            float towerFade = isChestScreen
                                ? Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.0f, 0.18f, t))
                                : Mathf.SmoothStep(0.15f, 1.0f, Mathf.InverseLerp(0.0f, 0.12f, t));
                            mc[v] = new Color(1f, 1f, 1f, alphaGrad * towerFade);
                        }

                        Mesh waterfallMesh = new Mesh {
                            name = entry.name ?? ("cj_wf_dr_" + i),
                            vertices = mv,
                            uv = mu,
                            colors = mc,
                            triangles = entry.tris
                        };
                        // Normals and bounds are rebuilt because the mesh data only supplies
                        // positions, UVs, colours and triangles.
                        waterfallMesh.RecalculateNormals();
                        waterfallMesh.RecalculateBounds();

                        GameObject subGo = new GameObject(waterfallMesh.name);
                        subGo.transform.SetParent(wfGo.transform, false);
                        subGo.AddComponent<MeshFilter>().sharedMesh = waterfallMesh;
                        
                        var wfRenderer = subGo.AddComponent<MeshRenderer>();
                        // An entry whose tex equals "dragon_pokpo2" (case-insensitive) uses that
                        // texture. Every other entry uses the first one. Each falls back to the
                        // other texture when its own failed to load.
                        bool isPokpo2 = string.Equals(entry.tex, "dragon_pokpo2", StringComparison.OrdinalIgnoreCase);
                        Texture2D activeTex = isPokpo2 
                            ? (texPokpo2 ?? texPokpo1) 
                            : (texPokpo1 ?? texPokpo2);
                            
                        // Repeat wrapping lets the UV scroller slide the texture endlessly without
                        // it clamping at the edge.
                        if (activeTex != null) {
                            activeTex.wrapMode = TextureWrapMode.Repeat;
                        }
                        
                        Color matColor = isPokpo2 
                            ? new Color(0.95f, 0.98f, 1f, 0.92f) 
                            : (isChestScreen 
                                ? new Color(0.84f, 0.93f, 1.0f, 0.72f) 
                                : new Color(0.84f, 0.93f, 1.0f, 0.78f));
                                
                        // If neither waterfall texture loaded, the mist texture is used instead.
                        Material mat = RensarenEfpRuntime.MakeEfpMaterial(
                            activeTex ?? mistTex,
                            matColor,
                            false,
                            1f,
                            1f
                        );
                        
                        if (mat != null) {
                            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                            // Culling is turned off so both faces draw. The higher queue of 3004
                            // draws the dragon_pokpo2 layers after the others at 3000 in the
                            // transparent pass.
                            mat.renderQueue = isPokpo2 ? 3004 : 3000;
                        }
                        wfRenderer.sharedMaterial = mat;
                        wfRenderer.shadowCastingMode = ShadowCastingMode.Off;
                        wfRenderer.receiveShadows = false;
                        
                        RensarenWaterfallUvScroller scroller = subGo.AddComponent<RensarenWaterfallUvScroller>();
                        scroller.targetMat = mat;
                        // Speeds of 0.1 or below, including a missing value read as 0, fall back
                        // to 1.45.
                        scroller.scrollSpeed = entry.scrollSpeed > 0.1f ? entry.scrollSpeed : 1.45f;
                    }
                }
            }

            // These two emitters are always created, whether or not the waterfall data loaded.
            SpawnWaterMistEmitter("DragonMouthMist", new Vector3(971.9f, 54.0f, 815.0f), 2.2f, 3.2f, 6.0f, 18f, 3.5f, 0.34f);
            SpawnWaterMistEmitter("DragonCoilShelfSpray", new Vector3(971.9f, 29.8f, 804.8f), 4.8f, 4.5f, 8.8f, 28f, 7.5f, 0.44f);

            Vector3[] basinPositions = new[] {
                new Vector3(977.8f, -32.8f, 782.4f),
                new Vector3(966.2f, -32.8f, 785.6f),
                new Vector3(957.6f, -32.8f, 789.8f)
            };

            // Each basin gets a splash emitter from the helper plus a separate flat ripple system.
            for (int i = 0; i < basinPositions.Length; i++) {
                SpawnWaterMistEmitter("DragonBasinSplash_" + i, basinPositions[i], 4.2f, 4.8f, 9.6f, 24f, 11.5f, 0.50f);

                GameObject basinGo = new GameObject("DragonBasinRipples_" + i);
                basinGo.transform.SetParent(root.transform, false);
                // The ripples are raised 0.45 above the basin point.
                basinGo.transform.position = basinPositions[i] + Vector3.up * 0.45f;
                var ps = basinGo.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 24;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.10f, 1.60f);
                main.startSpeed = 0f;
                // Particles have no start speed, so ripples stay where they spawn within a circle
                // of radius 3.5.
                main.startSize = new ParticleSystem.MinMaxCurve(16f, 25f);
                main.startColor = new Color(0.8f, 0.95f, 1f, 0.52f);

                var emission = ps.emission;
                emission.rateOverTime = 4.2f; 
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 3.5f;

                var sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // The size multiplier grows linearly from 0.25 to 1.25 over each particle's life,
                // so a 20-unit ripple expands from 5 to 25.
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.25f, 1, 1.25f));

                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0.42f, 0.55f), new GradientAlphaKey(0f, 1f) }
                );
                col.color = g;
                var r = basinGo.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(
                    texDroplet ?? mistTex,
                    new Color(0.82f, 0.95f, 1f, 0.48f),
                    true,
                    1.15f,
                    1f
                );
                // HorizontalBillboard lays each ripple flat, facing up, on the water surface.
                r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            
        }

        /// <summary>
        /// Rebuilds _regionBuckets from the map's direct children. Terrain children named
        /// Region_&lt;rx&gt;_&lt;ry&gt; and Props children named PropReg_&lt;rx&gt;_&lt;ry&gt; that
        /// share rx,ry are merged into one bucket. Bucket state is copied from whatever is active
        /// right now.
        /// </summary>
        private void IndexActiveMapRegions(Transform mapRoot, RensarenCityDef city) {
            // The list is cleared first, so a null map root leaves no buckets and
            // UpdateRegionStreaming then does nothing.
            _regionBuckets.Clear();
            if (mapRoot == null) return;

            // This dictionary exists only during indexing to merge terrain and props per cell.
            // _regionBuckets keeps first-seen order.
            var map = new Dictionary<(int rx, int ry), RensarenRegionStreamBucket>();

            var terrainRoot = mapRoot.Find("Terrain");
            if (terrainRoot != null) {
                for (int i = 0; i < terrainRoot.childCount; i++) {
                    Transform child = terrainRoot.GetChild(i);
                    // Matching is case-sensitive. Extra underscore parts are ignored, so
                    // Region_3_4_b indexes as (3,4), while a non-numeric part such as Region_a_4
                    // is skipped.
                    if (!child.name.StartsWith("Region_", StringComparison.Ordinal)) continue;
                    string[] parts = child.name.Split('_');
                    if (parts.Length < 3) continue;
                    if (!int.TryParse(parts[1], out int rx) || !int.TryParse(parts[2], out int ry)) continue;

                    if (!map.TryGetValue((rx, ry), out var b)) {
                        b = new RensarenRegionStreamBucket { rx = rx, ry = ry };
                        map[(rx, ry)] = b;
                        _regionBuckets.Add(b);
                    }
                    // If two children parse to the same cell, the later one replaces the earlier
                    // one.
                    b.terrainGo = child.gameObject;
                }
            }

            // Props are handled the same way and can create a bucket that has no terrain.
            var propRoot = mapRoot.Find("Props");
            if (propRoot != null) {
                for (int i = 0; i < propRoot.childCount; i++) {
                    Transform child = propRoot.GetChild(i);
                    if (!child.name.StartsWith("PropReg_", StringComparison.Ordinal)) continue;
                    string[] parts = child.name.Split('_');
                    if (parts.Length < 3) continue;
                    if (!int.TryParse(parts[1], out int rx) || !int.TryParse(parts[2], out int ry)) continue;

                    if (!map.TryGetValue((rx, ry), out var b)) {
                        b = new RensarenRegionStreamBucket { rx = rx, ry = ry };
                        map[(rx, ry)] = b;
                        _regionBuckets.Add(b);
                    }
                    b.propsGo = child.gameObject;
                }
            }

            int originRx = city != null ? city.originRx : 0;
            int originRy = city != null ? city.originRy : 0;
            for (int i = 0; i < _regionBuckets.Count; i++) {
                var b = _regionBuckets[i];
                // Buckets with terrain take their square from the terrain's local position.
                // Prop-only buckets derive it from the grid offset to the city origin, for example
                // rx=12 with originRx=10 gives minX 3840 and maxX 5760.
                if (b.terrainGo != null) {
                    Vector3 lp = b.terrainGo.transform.localPosition;
                    b.minX = lp.x;
                    b.minZ = lp.z;
                } else {
                    b.minX = (b.rx - originRx) * 1920f;
                    b.minZ = (b.ry - originRy) * 1920f;
                }
                b.maxX = b.minX + 1920f;
                b.maxZ = b.minZ + 1920f;
                // The flags mirror current activeSelf, so the first streaming pass starts from the
                // map's real state.
                b.isActive = b.terrainGo != null && b.terrainGo.activeSelf;
                b.propsActive = b.propsGo != null && b.propsGo.activeSelf;
            }
        }

        /// <summary>
        /// Re-runs streaming at the player position with force, skipping the movement threshold, so
        /// new sight radii apply at once.
        /// </summary>
        public void RefreshRegionStreamingForSightChange() {
            var city = CurrentCity;
            if (city == null || _playerGo == null) return;
            UpdateRegionStreaming(city, _playerGo.transform.position, force: true);
        }

        /// <summary>
        /// Collider arrays are gathered lazily, and the early return keeps repeated calls with an
        /// unchanged state free.
        /// </summary>
        private static void SetBucketPropColliders(RensarenRegionStreamBucket b, bool enable) {
            if (b == null || b.propsGo == null) return;
            if (!b.propCollidersCached) {
                if (enable) {
                    // Props chegam da fila já com seus colliders deliberadamente ligados.
                    // Varrer toda a subárvore só para cachear e religar aqui era o stutter principal.
                    b.collidersActive = true;
                    return;
                }
                // Gathering includes inactive colliders, so the cached set covers the whole prop
                // subtree however its parts are toggled.
                b.propColliders = b.propsGo.GetComponentsInChildren<Collider>(true);
                b.propCollidersCached = true;
            }
            if (b.collidersActive == enable) return;
            b.collidersActive = enable;
            if (b.propColliders == null) return;
            for (int i = 0; i < b.propColliders.Length; i++) {
                if (b.propColliders[i] != null)
                    b.propColliders[i].enabled = enable;
            }
            // After enabling, transforms are synced so physics queries see the colliders at once
            // rather than after the next simulation step.
            if (enable)
                Physics.SyncTransforms();
        }

        /// <summary>
        /// Matching is case-insensitive and by substring, so any name containing one of these words
        /// or gate ids, such as "Road_02", counts.
        /// </summary>
        private static bool IsFlatGroundOrPlazaMeshName(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("plaza", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("tile", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("deck", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("cj_jang_gate06", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("cj_jang_gate07", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("cj_jang_gate08", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The flag is set before the loop, so each bucket's props are processed once, even if
        /// activated again. Rules apply in order and the first match wins: foliage, then flat or
        /// wide-and-low ground, then small loose props.
        /// </summary>
        private static void OptimizeRegionPropsOnce(RensarenRegionStreamBucket b) {
            if (b == null || b.propsOptimized || b.propsGo == null) return;
            b.propsOptimized = true;
            foreach (var mr in b.propsGo.GetComponentsInChildren<MeshRenderer>(true)) {
                if (mr == null) continue;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                string mn = mr.gameObject.name;
                // When a renderer has no parent, its own name is used for the parent checks.
                string pn = mr.transform.parent != null ? mr.transform.parent.name : mn;
                // Grama/folhagem e alphatest idem: o sombreado extra na inicialização
                // não muda a jogabilidade nem o 3D da cidade, e ele some ao boot.
                if (IsSmallNonSolidFoliageName(mn) || IsSmallNonSolidFoliageName(pn)) {
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.gameObject.layer = 8;
                    continue;
                }
                Vector3 sz = mr.bounds.size;
                // Bounds wider than 55 on both X and Z and under 16 tall count as ground. It stops
                // casting shadows but still receives them.
                if (IsFlatGroundOrPlazaMeshName(mn) || (sz.x > 55f && sz.z > 55f && sz.y < 16f)) {
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    continue;
                }
                // A squared diagonal under 680 is roughly a 26-unit diagonal, so a 2x2x2 crate
                // (12) qualifies. Empty bounds at 0.001 or below and tree, wall, gate, building or
                // bridge parts are excluded.
                float sq = sz.sqrMagnitude;
                if (sq > 0.001f && sq < 680f && !IsTreePropName(pn)
                    && mn.IndexOf("wall", StringComparison.OrdinalIgnoreCase) < 0
                    && pn.IndexOf("wall", StringComparison.OrdinalIgnoreCase) < 0
                    && pn.IndexOf("gate", StringComparison.OrdinalIgnoreCase) < 0
                    && pn.IndexOf("bldg", StringComparison.OrdinalIgnoreCase) < 0
                    && pn.IndexOf("bridge", StringComparison.OrdinalIgnoreCase) < 0) {
                    // Depósitos/caixotes não entram em sombras (caixas brancas invertidas).
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.gameObject.layer = 9;
                }
            }
        }

        /// <summary>
        /// Shared activation path for both immediate and queued streaming. It marks the bucket
        /// active, rebinds shaders once per bucket, enables terrain, then either enables props with
        /// their colliders or hides them.
        /// </summary>
        private void ActivateRegionBucket(
            RensarenRegionStreamBucket b,
            bool enableProps,
            bool enablePropColliders,
            RensarenAssetCatalog cat,
            bool syncSolidCollidersNow = false) {
            if (b == null) return;
            b.isActive = true;
            // Shaders are rebound only when a catalog exists, so a bucket activated without one is
            // rebound on a later activation.
            if (!b.shadersRebound && cat != null) {
                if (b.terrainGo != null)
                    cat.RebindPlayerShaders(b.terrainGo);
                if (b.propsGo != null)
                    cat.RebindPlayerShaders(b.propsGo);
                b.shadersRebound = true;
            }
            if (b.terrainGo != null && !b.terrainGo.activeSelf)
                b.terrainGo.SetActive(true);
            // Props count as active only when they were requested and a props object exists.
            b.propsActive = enableProps && b.propsGo != null;
            if (b.propsGo != null) {
                if (b.propsActive) {
                    // Portões/arcos largos exigem colisor ANTES de SetActive — senão o
                    // player trava no FBX da passagem (ex.: cj_jang_gate26 trig_gate26).
                    if (enablePropColliders && !b.solidCollidersEnsured) {
                        // The synchronous path gives the call an unlimited budget. Otherwise the
                        // bucket waits for PumpPendingOuterRegions, which works in small slices.
                        if (syncSolidCollidersNow)
                            EnsureBucketMissingSolidColliders(b, int.MaxValue);
                        else
                            _pendingSolidColliderRegions.Enqueue(b);
                    }
                    // Collider state is set before props become visible, as the gate comment above
                    // requires.
                    SetBucketPropColliders(b, enablePropColliders);
                    if (!b.propsGo.activeSelf) b.propsGo.SetActive(true);
                    if (!b.propsOptimized)
                        OptimizeRegionPropsOnce(b);
                } else if (b.propsGo.activeSelf) {
                    b.propsGo.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Drains the two queues within separate 2 ms stopwatch budgets: solid collider work first,
        /// then at most maxPerFrame queued region activations.
        /// </summary>
        private void PumpPendingOuterRegions(int maxPerFrame = 1) {
            if (_pendingSolidColliderRegions.Count > 0) {
                var colliderSw = System.Diagnostics.Stopwatch.StartNew();
                // A bucket leaves the queue only when the call returns true. Otherwise it stays at
                // the head and is retried until the time budget runs out.
                while (_pendingSolidColliderRegions.Count > 0 && colliderSw.ElapsedMilliseconds < 2L) {
                    var b = _pendingSolidColliderRegions.Peek();
                    // Buckets already handled, or hidden again since they were queued, are dropped
                    // without work.
                    if (b == null || b.solidCollidersEnsured || !b.isActive || !b.propsActive) {
                        _pendingSolidColliderRegions.Dequeue();
                        continue;
                    }
                    if (EnsureBucketMissingSolidColliders(b, 20))
                        _pendingSolidColliderRegions.Dequeue();
                }
            }

            // The catalog and stopwatch are set up only when visual work is queued.
            if (_pendingOuterVisualRegions.Count == 0) return;

            var cat = RensarenDatabase.Instance?.Catalog;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int done = 0;
            // The radius from the last streaming update is reused. Before any update it defaults
            // to 5,760,000, which is 2400 squared.
            float heavySq = _lastPropActivateSq > 1f ? _lastPropActivateSq : 5_760_000f;
            while (_pendingOuterVisualRegions.Count > 0 && done < maxPerFrame && sw.ElapsedMilliseconds < 2L) {
                var b = _pendingOuterVisualRegions.Dequeue();
                if (b == null || b.isActive) continue;

                // Prioriza por distância do player (recalculada na hora de consumir).
                float dSq = 1e12f;
                // Distance is measured again at dequeue time because the player may have moved
                // since queueing. With no player it stays at 1e12, so props stay off.
                if (_playerGo != null) {
                    var p = _playerGo.transform.position;
                    float px = p.x < b.minX ? b.minX - p.x : (p.x > b.maxX ? p.x - b.maxX : 0f);
                    float pz = p.z < b.minZ ? b.minZ - p.z : (p.z > b.maxZ ? p.z - b.maxZ : 0f);
                    dSq = px * px + pz * pz;
                }

                // Props follow the prop radius and colliders the fixed 2200 range (4,840,000
                // squared), as in UpdateRegionStreaming.
                bool props = b.propsGo != null && dSq <= heavySq;
                bool collider = props && dSq <= 2200f * 2200f;
                ActivateRegionBucket(b, props, collider, cat);
                done++;
            }
        }

        /// <summary>
        /// Decides visibility for every bucket from its XZ distance to focusPos. force applies
        /// plain thresholds and activates at once. A normal update uses wider hide radii for
        /// already-active buckets and queues new far ones. initialFastPass shows only nearby
        /// buckets and queues the rest.
        /// </summary>
        private void UpdateRegionStreaming(RensarenCityDef city, Vector3 focusPos, bool force = false, bool initialFastPass = false) {
            if (city == null || _regionBuckets.Count == 0) return;

            // 25,600 is 160 squared, so without force nothing happens until the focus has moved
            // 160 units in XZ since the last stream.
            if (!force) {
                float dmx = focusPos.x - _lastStreamPos.x;
                float dmz = focusPos.z - _lastStreamPos.z;
                // Igual ao refresh de visibilidade do grass: não religa BGs em todo passo de 0,1m.
                if (dmx * dmx + dmz * dmz < 25600f) return;
            }
            _lastStreamPos = focusPos;

            var cam = RensarenGameFlowManager.GetCachedMainCamera();
            // A camera with far clip of 1000 or less, or no camera, counts as 6000.
            float camFar = cam != null && cam.farClipPlane > 1000f ? cam.farClipPlane : 6000f;
            float bgMul = RensarenWorldWindowsUI.OptBgSightMultiplier;
            // Example: far 6000 and multiplier 1 give 6650, clamped to 5800, and a hide radius of
            // 6550. Far 2000 gives 2650, clamped up to 3200.
            float outerR = Mathf.Clamp((camFar + 650f) * bgMul, 3200f, 5800f);
            float hideR = outerR + 750f;
            float outerSq = outerR * outerR;
            float hideSq = hideR * hideR;
            // The prop radius is 44% of the outer radius, clamped to 1650–2350: 5800 gives 2552,
            // clamped to 2350, with props hidden beyond 2800.
            float propR = Mathf.Clamp(outerR * 0.44f, 1650f, 2350f);
            float propHideR = propR + 450f;
            float heavySq = propR * propR;
            float heavyHideSq = propHideR * propHideR;
            // This is stored for PumpPendingOuterRegions so queued buckets use the same prop
            // radius.
            _lastPropActivateSq = heavySq;

            var catalog = RensarenDatabase.Instance?.Catalog;

            // Only a forced pass without the fast pass leaves this null, so every bucket in range
            // is activated synchronously.
            List<(float dSq, RensarenRegionStreamBucket b)> deferred = null;
            if (initialFastPass || !force)
                deferred = new List<(float dSq, RensarenRegionStreamBucket b)>();

            // The fast pass drops earlier queued work because it queues every far bucket again
            // itself.
            if (initialFastPass) {
                _pendingOuterVisualRegions.Clear();
                _pendingSolidColliderRegions.Clear();
            }

            for (int i = 0; i < _regionBuckets.Count; i++) {
                var b = _regionBuckets[i];
                // Distance from a point to the bucket's square, 0 inside it. Focus x=100 against a
                // square at 1920–3840, with z inside, gives 1820, so dSq is 3,312,400.
                float px = focusPos.x < b.minX ? b.minX - focusPos.x : (focusPos.x > b.maxX ? focusPos.x - b.maxX : 0f);
                float pz = focusPos.z < b.minZ ? b.minZ - focusPos.z : (focusPos.z > b.maxZ ? focusPos.z - b.maxZ : 0f);
                float dSq = px * px + pz * pz;

                bool shouldShow;
                // The gap between the show and hide radii keeps a bucket near the edge from
                // toggling every update.
                if (force) shouldShow = dSq <= outerSq;
                else if (b.isActive) shouldShow = dSq <= hideSq;
                else shouldShow = dSq <= outerSq;

                // Props use the same kind of gap: active props stay until the prop hide radius,
                // and new props need the prop radius.
                bool propsHere = force
                    ? dSq <= heavySq
                    : (shouldShow && (b.propsActive ? dSq <= heavyHideSq : dSq <= heavySq));

                bool collidersHere = propsHere && dSq <= 2200f * 2200f;

                // The fast pass hides anything beyond 1350 and queues it, so only the nearby area
                // loads during the first frame.
                if (initialFastPass && shouldShow && dSq > 1350f * 1350f) {
                    b.isActive = false;
                    b.propsActive = false;
                    if (b.terrainGo != null && b.terrainGo.activeSelf) b.terrainGo.SetActive(false);
                    if (b.propsGo != null && b.propsGo.activeSelf) b.propsGo.SetActive(false);
                    deferred!.Add((dSq, b));
                    continue;
                }

                if (shouldShow) {
                    if (!force && !b.isActive && !collidersHere && deferred != null) {
                        deferred.Add((dSq, b));
                    } else {
                        // Near buckets in the fast pass build solid colliders synchronously, so
                        // collision there is ready at once.
                        bool syncPropColliders = initialFastPass && dSq <= 1350f * 1350f;
                        ActivateRegionBucket(b, propsHere, collidersHere, catalog, syncPropColliders);
                    }
                } else {
                    // Out-of-range buckets are hidden. Their cached collider and shader state is
                    // kept for the next activation.
                    b.isActive = false;
                    b.propsActive = false;
                    if (b.terrainGo != null && b.terrainGo.activeSelf) b.terrainGo.SetActive(false);
                    if (b.propsGo != null && b.propsGo.activeSelf) b.propsGo.SetActive(false);
                }
            }

            // Queued buckets are sorted nearest first and appended after existing entries. A
            // bucket queued twice is skipped at its later dequeue once it is active.
            if (deferred != null && deferred.Count > 0) {
                deferred.Sort((a, c) => a.dSq.CompareTo(c.dSq));
                for (int i = 0; i < deferred.Count; i++)
                    _pendingOuterVisualRegions.Enqueue(deferred[i].b);
            }

            // A forced pass may toggle many objects at once, so transforms are synced for
            // immediate physics queries.
            if (force) Physics.SyncTransforms();
        }
    }
}
