/*
 * Gives the character's body and attached equipment their own copies of their materials and tunes
 * each copy. It also builds a per-character face mesh whose eye and mouth UV rectangles and mouth
 * morph weights are measured from the geometry around the nose tip, then animates blinking and
 * mouth opening each frame through the face material vector and vertex offsets. Finally it sets
 * hand poses: it places a polearm along the shaft, can rotate the main weapon so it spans both
 * hands, and curls the fingers to a grip or relaxed pose. SetupCharacterMaterialsAndFace fills
 * _faceMat, _faceSmr and the morph arrays that UpdateFacialExpressions and
 * SetPortraitExpressionOverride read. While _portraitExprOverride is set, the per-frame face
 * update does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        /// <summary>
        /// Overlapping triggers merge instead of replacing each other: the stronger impulse and the
        /// longer remaining timer win. For example, a 0.5 trigger during an active 0.8 one leaves
        /// the impulse at 0.8. UpdateFacialExpressions consumes both values.
        /// </summary>
        public void TriggerMouthExpression(float strength, float duration)
        {
            _mouthActionImpulse = Mathf.Max(_mouthActionImpulse, Mathf.Clamp01(strength));
            // The duration is bounded to 0.12–1.2 s, so a request of 0.05 becomes 0.12 and a
            // request of 3 becomes 1.2.
            _mouthActionTimer = Mathf.Max(_mouthActionTimer, Mathf.Clamp(duration, 0.12f, 1.2f));
        }

        /// <summary>
        /// Holds the face at a fixed blink and mouth amount. After this call
        /// UpdateFacialExpressions returns early, and nothing here clears _portraitExprOverride.
        /// </summary>
        public void SetPortraitExpressionOverride(float blink, float mouth)
        {
            _portraitExprOverride = true;
            _portraitBlinkOverride = Mathf.Clamp01(blink);
            _portraitMouthOverride = Mathf.Clamp01(mouth);
            if (_faceMat != null && _faceMat.HasProperty(PropFaceExpr))
            {
                // Uses the same packing as the per-frame update: x is blink, y is mouth, z is
                // fixed at 1 and w is the mirror U.
                _faceMat.SetVector(PropFaceExpr, new Vector4(
                    _portraitBlinkOverride, _portraitMouthOverride, 1f, _faceMirrorU));
            }
            // Vertices are re-uploaded only when the mouth value moved more than 0.01 since the
            // last write. Setup leaves _lastMorphMouth at -1, so the first call after setup always
            // writes. The index array is empty when setup found no mouth band.
            if (_faceRuntimeMesh != null && _mouthMorphIndices != null && _mouthMorphIndices.Length > 0
                && Mathf.Abs(_portraitMouthOverride - _lastMorphMouth) > 0.01f)
            {
                _lastMorphMouth = _portraitMouthOverride;
                // Each offset scales with openness times the vertex weight. At mouth 1 and weight
                // 1 a vertex moves 0.036 down in y and 0.020 along +z; at mouth 0.5 and weight 0.5
                // it moves 0.009 and 0.005. The per-frame update uses the larger factors 0.042 and
                // 0.024.
                float downY = -0.036f * _portraitMouthOverride;
                float backZ = 0.020f * _portraitMouthOverride;
                for (int i = 0; i < _mouthMorphIndices.Length; i++)
                {
                    int v = _mouthMorphIndices[i];
                    float w = _mouthMorphWeights[i];
                    Vector3 b = _faceBaseVerts[v];
                    // Each position is rebuilt from the untouched base vertex, so repeated calls
                    // never accumulate offsets.
                    _faceWorkVerts[v] = new Vector3(b.x, b.y + downY * w, b.z + backZ * w);
                }
                _faceRuntimeMesh.vertices = _faceWorkVerts;
            }
        }

        /// <summary>
        /// Replaces every renderer's materials under an attached equipment object with tuned
        /// copies, which are recorded in _runtimeMaterials. A null object returns at once, and a
        /// null path is treated as empty, so no keyword matches.
        /// </summary>
        void EnhanceAttachedEquipmentMaterials(GameObject go, string bsrPath)
        {
            if (go == null) return;
            string pathLower = (bsrPath ?? "").ToLowerInvariant();
            // Staff, bow and harp paths get lower smoothness and metallic (0.24 and 0.36) than
            // other equipment (0.48 and 0.48).
            bool isStaffOrBowVis = pathLower.Contains("tstaff_") || pathLower.Contains("staff_")
                || pathLower.Contains("bow_") || pathLower.Contains("harp");
            float baseSmooth = isStaffOrBowVis ? 0.24f : 0.48f;
            float baseMetal = isStaffOrBowVis ? 0.36f : 0.48f;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Material[] ms = r.sharedMaterials;
                if (ms == null || ms.Length == 0) continue;
                // The output array has one slot per source slot, so null source materials stay
                // null slots.
                Material[] custom = new Material[ms.Length];
                for (int j = 0; j < ms.Length; j++)
                {
                    Material src = ms[j];
                    if (src == null) continue;
                    Material m = new Material(src);
                    _runtimeMaterials.Add(m);
                    TuneMaterialSurface(m, 0.74f, 0.74f, baseMetal, baseSmooth, 0f, 0.24f, 0.88f, -1f);
                    // Weapon and shield paths additionally choose between alpha-cutout and
                    // opaque-with-alpha-as-specular, and they render both faces.
                    if (pathLower.Contains("/weapon/") || pathLower.Contains("/shield/")
                        || pathLower.Contains("spear_") || pathLower.Contains("tblade_") || pathLower.Contains("blade_")
                        || pathLower.Contains("bow_") || pathLower.Contains("sword_") || pathLower.Contains("shield_"))
                    {
                        // The texture name is taken from _BaseMap when that property holds a
                        // texture, otherwise from mainTexture, otherwise it is empty, so only path
                        // keywords can match.
                        string baseName = m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null
                            ? m.GetTexture("_BaseMap").name.ToLowerInvariant()
                            : (m.mainTexture != null ? m.mainTexture.name.ToLowerInvariant() : "");
                        // The shield_08 case applies when the path is under /china/ or carries
                        // neither /europe/ nor eu_, and either the path or the texture name
                        // contains shield_08.
                        bool chinaShield08Decal =
                            (pathLower.Contains("/china/") || (!pathLower.Contains("/europe/") && !pathLower.Contains("eu_"))) &&
                            (pathLower.Contains("shield_08") || baseName.Contains("shield_08"));
                        bool alphaCut = chinaShield08Decal
                            || baseName.Contains("bow1_2_3_4")
                            || baseName.Contains("cha_arrow");
                        if (alphaCut)
                        {
                            // Cutout mode turns clipping on at a 0.35 threshold, enables the
                            // alpha-test keyword and stops the alpha channel from driving
                            // specular.
                            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
                            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.35f);
                            m.EnableKeyword("_ALPHATEST_ON");
                            if (m.HasProperty("_UseAlphaAsSpec")) m.SetFloat("_UseAlphaAsSpec", 0f);
                        }
                        else
                        {
                            // Non-cutout materials switch clipping off and let the alpha channel
                            // serve as specular instead of transparency.
                            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
                            m.DisableKeyword("_ALPHATEST_ON");
                            if (m.HasProperty("_UseAlphaAsSpec")) m.SetFloat("_UseAlphaAsSpec", 1f);
                        }
                        // In Unity's CullMode, 0 means Off, so both sides of the faces are drawn.
                        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                    }
                    custom[j] = m;
                }
                // The array is assigned once, after every slot is processed, so the renderer never
                // holds a half-built list.
                r.sharedMaterials = custom;
            }
        }
        /// <summary>
        /// Resets all face animation state, then copies and tunes the materials of each body
        /// renderer by a category taken from its name. It records the face renderer and material,
        /// then builds the expression rig from them.
        /// </summary>
        private void SetupCharacterMaterialsAndFace()
        {
            _faceSmr = null;
            _faceMat = null;
            _faceMirrorU = 0f;
            // The first blink comes 1.8–3.8 s after setup. A phase of -1 means no blink is
            // running.
            _blinkTimer = UnityEngine.Random.Range(1.8f, 3.8f);
            _blinkPhase = -1f;
            _blinkDoublePending = false;
            _blinkAmount = 0f;
            _mouthOpen = 0f;
            _mouthActionImpulse = 0f;
            _mouthActionTimer = 0f;
            // A value of -1 ensures the first morph comparison exceeds its threshold for any mouth
            // value of 0 or more.
            _lastMorphMouth = -1f;
            // A null _meta or an empty source path yields an empty string, so isOracleBody is
            // false.
            string bodyPathLower = (_meta != null && !string.IsNullOrEmpty(_meta.sourceBsr) ? _meta.sourceBsr : "").ToLowerInvariant();
            bool isOracleBody = bodyPathLower.Contains("europewoman_oracle");

            for (int i = 0; i < _bodyRenderers.Count; i++)
            {
                SkinnedMeshRenderer smr = _bodyRenderers[i].smr;
                if (smr == null) continue;

                string smrNameLower = smr.name.ToLowerInvariant();
                // Face is tested before hair in the branch below, so a name containing both "face"
                // and "hair" gets face tuning.
                bool isFaceRenderer = smrNameLower.Contains("face");
                bool isHairRenderer = smrNameLower.Contains("hair") || smrNameLower.Contains("ponytail") || smrNameLower.Contains("bang");

                Material[] ms = smr.sharedMaterials;
                if (ms == null || ms.Length == 0) continue;
                Material[] customized = new Material[ms.Length];

                for (int j = 0; j < ms.Length; j++)
                {
                    Material src = ms[j];
                    if (src == null) continue;

                    Material m = new Material(src);
                    _runtimeMaterials.Add(m);

                    if (isFaceRenderer)
                    {
                        TuneMaterialSurface(m, 0.42f, 0.12f, 0.16f, 0.0f, 0.22f, 0.10f, 0.94f, -1f);
                        // _faceMat becomes the first non-null material copy found on any
                        // face-named renderer.
                        if (_faceMat == null) _faceMat = m;
                    }
                    else if (isHairRenderer)
                    {
                        TuneMaterialSurface(m, 0.56f, 0.42f, 0.32f, 0.06f, 0.00f, 0.20f, 0.90f, 0.34f);
                    }
                    else
                    {
                        TuneMaterialSurface(m, 0.46f, 0.24f, 0.16f, 0.0f, 0.22f, 0.10f, 0.94f, -1f);
                    }
                    customized[j] = m;
                }
                // Source slots that were null remain null in the customized array.
                smr.sharedMaterials = customized;

                if (isFaceRenderer && _faceSmr == null)
                {
                    // Only the first face renderer that has a non-empty material array is kept;
                    // later ones are tuned but not rigged.
                    _faceSmr = smr;
                }
            }
            // The rig needs both _faceSmr and _faceMat and returns early if either is missing.
            SetupFaceExpressionRig(isOracleBody);
        }

        /// <summary>
        /// Clones the face mesh so it can be edited and finds the nose tip. It measures the eye and
        /// mouth UV rectangles from vertex bands set relative to the nose height, selects weighted
        /// vertices below the mouth for morphing, and writes the rectangles and a neutral
        /// expression to the face material.
        /// </summary>
        private void SetupFaceExpressionRig(bool isOracle)
        {
            if (_faceSmr == null || _faceSmr.sharedMesh == null || _faceMat == null) return;

            // Instantiating gives this character its own mesh, so vertex morphs never touch the
            // shared asset. MarkDynamic hints that the vertices will change often.
            _faceRuntimeMesh = Instantiate(_faceSmr.sharedMesh);
            _faceRuntimeMesh.name = _faceSmr.sharedMesh.name + "_LiveFace";
            _faceRuntimeMesh.MarkDynamic();
            _faceSmr.sharedMesh = _faceRuntimeMesh;
            // _faceBaseVerts stays the unmodified reference; only _faceWorkVerts is edited and
            // uploaded.
            _faceBaseVerts = _faceRuntimeMesh.vertices;
            _faceWorkVerts = (Vector3[])_faceBaseVerts.Clone();
            Vector2[] uvs = _faceRuntimeMesh.uv;
            // Measurement needs exactly one UV per vertex. Otherwise the mesh swap stays in place
            // but no rectangles are written.
            if (_faceBaseVerts == null || uvs == null || uvs.Length != _faceBaseVerts.Length) return;

            // The nose tip is the front vertex (z < -0.2) near the centre line (|x| < 0.08) with
            // the smallest z. Its y and u become the reference for every band below. If no vertex
            // qualifies, noseMinZ stays at 999 and the rig stops.
            float noseMinZ = 999f;
            float noseAvgY = 15.72f;
            float noseCenterU = 0.633f;
            for (int i = 0; i < _faceBaseVerts.Length; i++)
            {
                Vector3 v = _faceBaseVerts[i];
                if (v.z < -0.2f && Mathf.Abs(v.x) < 0.08f && v.z < noseMinZ)
                {
                    noseMinZ = v.z;
                    noseAvgY = v.y;
                    noseCenterU = uvs[i].x;
                }
            }
            if (noseMinZ > 100f) return;

            float leMinU = 999f, leMaxU = -999f, leMinV = 999f, leMaxV = -999f;
            float reMinU = 999f, reMaxU = -999f, reMinV = 999f, reMaxV = -999f;
            float moMinU = 999f, moMaxU = -999f, moMinV = 999f, moMaxV = -999f;
            float moMinY = 999f, moMaxY = -999f;
            // eyeCount counts eye-band vertices and mouthCount counts mouth-band vertices; each only
            // decides whether its rect is measured or left at the fixed fallback.
            int eyeCount = 0, mouthCount = 0;
            // Only front vertices count. The eye band is 0.14–0.46 above nose y with |x| from 0.08
            // to 0.48; the mouth band is 0.10–0.36 below with |x| at most 0.22. For a nose y of
            // 15.72 these give eye y 15.86–16.18 and mouth y 15.36–15.62.
            for (int i = 0; i < _faceBaseVerts.Length; i++)
            {
                Vector3 v = _faceBaseVerts[i];
                if (v.z >= -0.2f) continue;
                Vector2 uv = uvs[i];
                float ax = Mathf.Abs(v.x);
                if (v.y >= noseAvgY + 0.14f && v.y <= noseAvgY + 0.46f && ax >= 0.08f && ax <= 0.48f)
                {
                    if (uv.x < leMinU) leMinU = uv.x;
                    if (uv.x > leMaxU) leMaxU = uv.x;
                    if (uv.y < leMinV) leMinV = uv.y;
                    if (uv.y > leMaxV) leMaxV = uv.y;
                    eyeCount++;
                }
                if (v.y >= noseAvgY - 0.36f && v.y <= noseAvgY - 0.10f && ax <= 0.22f)
                {
                    if (uv.x < moMinU) moMinU = uv.x;
                    if (uv.x > moMaxU) moMaxU = uv.x;
                    if (uv.y < moMinV) moMinV = uv.y;
                    if (uv.y > moMaxV) moMaxV = uv.y;
                    if (v.y < moMinY) moMinY = v.y;
                    if (v.y > moMaxY) moMaxY = v.y;
                    mouthCount++;
                }
            }

            // Rectangles are packed as (uMin, uMax, vMin, vMax). These are the values used when
            // the band is empty.
            Vector4 eyeRect = new Vector4(0.560f, 0.710f, 0.728f, 0.778f);
            if (eyeCount > 0)
            {
                // The rectangle is centred on the measured V with a half-height of 0.025 (the top
                // is 0.026 unless the body is oracle). The measured U range is padded by 0.010 on
                // the left and 0.008 on the right.
                float eyeV = 0.5f * (leMinV + leMaxV);
                float uMin = leMinU - 0.010f;
                float uMax = leMaxU + 0.008f;
                // When the whole measured U range lies on one side of the nose U (within 0.005),
                // the padded edge nearest the nose is kept at least 0.007 away from it. Example:
                // nose 0.633 and leMinU 0.640 give uMin = max(0.630, 0.640) = 0.640. A range
                // spanning both sides gets no clamp.
                bool crossesLeft = leMinU >= noseCenterU - 0.005f;
                bool crossesRight = leMaxU <= noseCenterU + 0.005f;
                if (crossesLeft) uMin = Mathf.Max(uMin, noseCenterU + 0.007f);
                else if (crossesRight) uMax = Mathf.Min(uMax, noseCenterU - 0.007f);
                float vMax = eyeV + (isOracle ? 0.025f : 0.026f);
                float vMin = eyeV - 0.025f;
                eyeRect = new Vector4(uMin, uMax, vMin, vMax);
            }

            // The mouth rectangle is always centred horizontally on the nose U; the fallback has a
            // half-width of 0.024.
            Vector4 mouthRect = new Vector4(noseCenterU - 0.024f, noseCenterU + 0.024f, 0.562f, 0.606f);
            if (mouthCount > 0)
            {
                float rawV = 0.5f * (moMinV + moMaxV);
                // The measured V centre is kept within 0.556–0.604. The half-width is 1.15 times
                // the larger U extent from the nose, bounded to 0.018–0.032; an extent of 0.02
                // gives 0.023.
                float centerV = Mathf.Clamp(rawV, 0.556f, 0.604f);
                float uSpan = Mathf.Max(Mathf.Abs(moMaxU - noseCenterU), Mathf.Abs(noseCenterU - moMinU));
                float halfU = Mathf.Clamp(uSpan * 1.15f, 0.018f, 0.032f);
                mouthRect = new Vector4(noseCenterU - halfU, noseCenterU + halfU, centerV - 0.022f, centerV + 0.022f);

                // Morph vertices lie deeper at the front (z < -0.36), within |x| 0.165, and from
                // 0.20 to 0.005 below the mouth band's centre y. The weight is a cosine falloff
                // across x multiplied by a smoothstep that rises toward centerY - 0.04. Example: x
                // = 0.0825 gives cos(π/4) = 0.707, and at y = centerY - 0.04 the closure is 1, so
                // w = 0.707. Weights of 0.04 or less are dropped, and mouthCap is only the
                // starting capacity.
                float centerY = 0.5f * (moMinY + moMaxY);
                int mouthCap = 16;
                System.Collections.Generic.List<int> mo = new System.Collections.Generic.List<int>(mouthCap);
                System.Collections.Generic.List<float> mw = new System.Collections.Generic.List<float>(mouthCap);
                for (int i = 0; i < _faceBaseVerts.Length; i++)
                {
                    Vector3 bv = _faceBaseVerts[i];
                    if (bv.z >= -0.36f) continue;
                    float xAxis = Mathf.Abs(bv.x);
                    if (xAxis > 0.165f) continue;
                    if (bv.y < centerY - 0.20f || bv.y > centerY - 0.005f) continue;
                    float lateral = Mathf.Cos((xAxis / 0.165f) * Mathf.PI * 0.5f);
                    float closure = Mathf.InverseLerp(centerY - 0.20f, centerY - 0.04f, bv.y);
                    closure = Mathf.SmoothStep(0f, 1f, closure);
                    float w = lateral * closure;
                    if (w > 0.04f)
                    {
                        mo.Add(i);
                        mw.Add(w);
                    }
                }
                // The two arrays are parallel: entry i of the weights belongs to vertex index
                // entry i.
                _mouthMorphIndices = mo.ToArray();
                _mouthMorphWeights = mw.ToArray();
            }

            // Only the oracle body passes its nose U as the mirror value; all others pass 0.
            _faceMirrorU = isOracle ? noseCenterU : 0f;

            // Each write is guarded by HasProperty, so a face shader without these properties
            // simply skips them.
            if (_faceMat.HasProperty(PropFaceEyeRect)) _faceMat.SetVector(PropFaceEyeRect, eyeRect);
            if (_faceMat.HasProperty(PropFaceMouthRect)) _faceMat.SetVector(PropFaceMouthRect, mouthRect);
            if (_faceMat.HasProperty(PropFaceExpr)) _faceMat.SetVector(PropFaceExpr, new Vector4(0f, 0f, 1f, _faceMirrorU));
        }

        /// <summary>
        /// Runs per frame. It does nothing without a face material, during a portrait override or
        /// frozen animation, or when the frame time is 0 or longer than 0.25 s. It advances the
        /// blink state, chooses and smooths a mouth target, writes the shader vector and morphs the
        /// mouth vertices.
        /// </summary>
        private void UpdateFacialExpressions()
        {
            if (_faceMat == null) return;
            if (_portraitExprOverride) return;
            if (_animFrozen) return;
            float dt = Time.deltaTime;
            if (dt <= 0f || dt > 0.25f) return;

            // A negative phase means waiting: the timer counts down, and at zero a blink starts.
            // With a 22% chance that blink is marked to be followed quickly by another.
            if (_blinkPhase < 0f)
            {
                _blinkTimer -= dt;
                _blinkAmount = 0f;
                if (_blinkTimer <= 0f)
                {
                    _blinkPhase = 0f;
                    if (!_blinkDoublePending && UnityEngine.Random.value < 0.22f)
                        _blinkDoublePending = true;
                }
            }
            else
            {
                // The blink closes over 0.065 s, stays shut for 0.045 s and reopens over 0.095 s,
                // ending at 0.205 s. Example: a phase of 0.1575 gives (0.1575 - 0.11) / 0.095 =
                // 0.5, so blink is 0.5.
                _blinkPhase += dt;
                if (_blinkPhase < 0.065f)
                    _blinkAmount = Mathf.SmoothStep(0f, 1f, _blinkPhase / 0.065f);
                else if (_blinkPhase < 0.110f)
                    _blinkAmount = 1f;
                else if (_blinkPhase < 0.205f)
                    _blinkAmount = Mathf.SmoothStep(1f, 0f, (_blinkPhase - 0.065f - 0.045f) / 0.095f);
                else
                {
                    _blinkAmount = 0f;
                    _blinkPhase = -1f;
                    // A pending double gets its second blink after 0.14–0.24 s; otherwise the next
                    // blink waits 2.8–5.6 s.
                    if (_blinkDoublePending)
                    {
                        _blinkDoublePending = false;
                        _blinkTimer = UnityEngine.Random.Range(0.14f, 0.24f);
                    }
                    else
                        _blinkTimer = UnityEngine.Random.Range(2.8f, 5.6f);
                }
            }

            // Priority order is an active mouth action, then running, then death or forced-closed
            // eyes, then idle.
            float mouthTarget = 0f;
            if (_mouthActionTimer > 0f)
            {
                _mouthActionTimer -= dt;
                // The action holds the full impulse until only 0.35 s remain, then falls off along
                // a sine. With 0.175 s left, decay is 0.5 and sin(π/4) = 0.707, so the target is
                // 0.707 × impulse.
                float decay = Mathf.Clamp01(_mouthActionTimer / 0.35f);
                float envelope = Mathf.Sin(decay * Mathf.PI * 0.5f);
                mouthTarget = _mouthActionImpulse * envelope;
                if (_mouthActionTimer <= 0f)
                    _mouthActionImpulse = 0f;
            }
            else if (_curActionStateName == "run")
            {
                // While running, the mouth swings between 0.02 and 0.12.
                mouthTarget = 0.07f + 0.05f * Mathf.Sin(Time.time * 4.2f);
            }
            else if (_curActionStateName == "die" || _curActionStateName == "downdie" || _eyesForcedClosed)
            {
                // Death states open the mouth to 0.35 and forced-closed eyes to 0.03. Both set
                // blink to 1 for this frame over whatever the blink machine produced.
                mouthTarget = _curActionStateName == "die" || _curActionStateName == "downdie" ? 0.35f : 0.03f;
                _blinkAmount = 1f;
            }
            else
            {
                // Idle mouth drifts between 0 and 0.03.
                mouthTarget = 0.015f + 0.015f * Mathf.Sin(Time.time * 1.35f);
            }
            // The mouth opens faster than it closes. Each step is a fixed rate plus a fraction of
            // the remaining gap. Example: dt 0.02, target 0.35 and current 0 give 0.112 + 0.112,
            // so the mouth moves to 0.224. MoveTowards never overshoots the target.
            float speed = mouthTarget > _mouthOpen ? 16f : 9f;
            _mouthOpen = Mathf.MoveTowards(_mouthOpen, mouthTarget, dt * speed * 0.35f + Mathf.Abs(mouthTarget - _mouthOpen) * Mathf.Clamp01(dt * speed));

            if (_faceMat.HasProperty(PropFaceExpr))
            {
                _faceMat.SetVector(PropFaceExpr, new Vector4(_blinkAmount, _mouthOpen, 1f, _faceMirrorU));
            }

            // The 0.008 threshold skips re-uploading vertices on tiny changes. The offsets here
            // are larger than the portrait ones.
            if (_faceRuntimeMesh != null && _mouthMorphIndices != null && _mouthMorphIndices.Length > 0
                && Mathf.Abs(_mouthOpen - _lastMorphMouth) > 0.008f)
            {
                _lastMorphMouth = _mouthOpen;
                float downY = -0.042f * _mouthOpen;
                float backZ = 0.024f * _mouthOpen;
                for (int i = 0; i < _mouthMorphIndices.Length; i++)
                {
                    int v = _mouthMorphIndices[i];
                    float w = _mouthMorphWeights[i];
                    Vector3 b = _faceBaseVerts[v];
                    _faceWorkVerts[v] = new Vector3(b.x, b.y + downY * w, b.z + backZ * w);
                }
                _faceRuntimeMesh.vertices = _faceWorkVerts;
            }
        }

        /// <summary>
        /// Adjusts the hands every frame. It bends the left arm for one staff run clip and keeps
        /// the mid-hand bones near their bind x and z. It slides a right-held polearm to follow the
        /// hand, may rotate the main weapon to reach the other palm, and finally poses both hands'
        /// fingers.
        /// </summary>
        private void ApplyHandGripsAndPinSockets()
        {
            if (_charRoot == null) return;

            // Only for female hands with a left weapon while that run clip plays on a playing
            // legacy animation. Upper arm and forearm get extra local rotations, and the Slerp at
            // 0.36 pulls the hand 64% back toward its bind rotation.
            if (_isFemaleHand && _hasLeftWeapon && _lUpperArm != null && _lForearm != null && _lHand != null
                && _legacyAnim != null && _legacyAnim.isPlaying && Time.deltaTime > 0f
                && string.Equals(_curLocomotionClipName, "europe_woman_fighter_tstaff_run", StringComparison.OrdinalIgnoreCase))
            {
                _lUpperArm.localRotation = _lUpperArm.localRotation * Quaternion.Euler(-28f, 0f, 0f);
                _lForearm.localRotation = _lForearm.localRotation * Quaternion.Euler(0f, 16f, 0f);
                _lHand.localRotation = Quaternion.Slerp(_lHandBindLocalRot, _lHand.localRotation, 0.36f);
            }

            // The animated y is kept, but a NaN value or one outside -11.5..4.5 falls back to the
            // bind y; x and z are always the bind values.
            if (_hasRHandMidBind && _rHandMid != null)
            {
                float hmy = _rHandMid.localPosition.y;
                if (float.IsNaN(hmy) || hmy < -11.5f || hmy > 4.5f) hmy = _rHandMidBindLocalPos.y;
                _rHandMid.localPosition = new Vector3(_rHandMidBindLocalPos.x, hmy, _rHandMidBindLocalPos.z);
            }
            if (_hasLHandMid2Bind && _lHandMid2 != null)
            {
                float hmy = _lHandMid2.localPosition.y;
                // The left bone uses a symmetric ±6.5 range for the same fallback.
                if (float.IsNaN(hmy) || hmy < -6.5f || hmy > 6.5f) hmy = _lHandMid2BindLocalPos.y;
                _lHandMid2.localPosition = new Vector3(_lHandMid2BindLocalPos.x, hmy, _lHandMid2BindLocalPos.z);
            }

            bool holdR = _hasRightWeapon;
            bool holdL = _hasLeftWeapon;

            // poleMHandOffset is how far the right mid-hand bone has moved in y from bind;
            // negative values mean lower.
            float mainGripR = _mainWeaponBaseRadius;
            float poleMHandOffset = 0f;
            if (_mainWeaponGo != null)
            {
                if (_mainWeaponIsPolearm && _rHandMid != null && !_mainWeaponIsLeft)
                {
                    poleMHandOffset = _rHandMid.localPosition.y - (_hasRHandMidBind ? _rHandMidBindLocalPos.y : 0f);

                    // The shaft direction is expressed in hand space. The offset is divided by its
                    // y part to get a height along the shaft, bounded to -11.5..5.5. A shaft with
                    // |y| of 0.25 or less gets height 0, which avoids dividing by a small number.
                    Vector3 shaftInHand = _mainWeaponMHandToSock.MultiplyVector(_mainWeaponSockInvRot * Vector3.forward);
                    float normalizedHeight = Mathf.Abs(shaftInHand.y) > 0.25f
                        ? Mathf.Clamp(-poleMHandOffset / shaftInHand.y, -11.5f, 5.5f)
                        : 0f;
                    // featPoleH is 0 at bind and 1 at an offset of -9.13 or lower; an offset of
                    // -4.565 gives 0.5. The grip radius blends from base toward base plus delta
                    // and stays within 0.12–0.26.
                    float featPoleH = Mathf.Clamp01((-poleMHandOffset) / 9.13f);
                    mainGripR = Mathf.Clamp(_mainWeaponBaseRadius + _mainWeaponPoleRadiusDelta * featPoleH, 0.12f, 0.26f);

                    // The target lateral and forward positions grow with the radius. For a female
                    // hand at radius 0.18 they are 0.85 and 0.045 + 0.1728 = 0.2178.
                    float targetMHandLateral = (_isFemaleHand ? 0.85f : 0.90f) + (mainGripR - 0.18f) * 0.45f;
                    float targetMHandForward = (_isFemaleHand ? 0.045f : 0.025f) + mainGripR * 0.96f;

                    Vector2 targetXY = _mainWeaponRawCenterXY + _mainWeaponPoleSlantDelta * featPoleH;
                    Vector3 rawPosInLocal = _mainWeaponMHandToSock.MultiplyPoint3x4(
                        _mainWeaponSockInvRot * new Vector3(targetXY.x, targetXY.y, normalizedHeight));
                    // Only x and z are corrected toward the targets; y follows the shaft height.
                    // The inverse matrix maps the correction back into the weapon's parent space.
                    Vector3 delta = new Vector3(targetMHandLateral - rawPosInLocal.x, 0f, targetMHandForward - rawPosInLocal.z);
                    _mainWeaponGo.transform.localPosition = _mainWeaponMHandToSock.inverse.MultiplyVector(delta);

                    // These hand-space points feed the two-handed pin below and are refreshed only
                    // in this polearm branch.
                    _mainAnchorLocalInHand = new Vector3(targetMHandLateral, rawPosInLocal.y, targetMHandForward);
                    _otherPalmLocalInHand = new Vector3(targetMHandLateral, 0f, targetMHandForward);
                }
                else
                {
                    _mainWeaponGo.transform.localPosition = _mainWeaponBaseLocalPos;
                }
                _mainWeaponGo.transform.localRotation = _mainWeaponBaseLocalRot;

                bool nasrunLoco = _curActionStateName == "avatar_fly" || _curActionStateName == "nasrun_run" || _curActionStateName == "nasrun_idle";
                // Two-handed pinning is skipped during the nasrun or avatar_fly states, when the
                // polearm hand has dropped more than 5 below bind, with an offhand weapon or
                // shield, when the weapon disallows two hands, or when either hand is missing.
                bool lowerRWeaponPermanently = _mainWeaponIsPolearm && !_mainWeaponIsLeft && poleMHandOffset < -5.0f;
                bool pinMainTwoHanded = !nasrunLoco && !lowerRWeaponPermanently
                    && _mainWeaponAllows2H
                    && _offhandWeaponGo == null && _shieldGo == null
                    && _mainAnchorHand != null && _mainOtherHand != null;
                if (pinMainTwoHanded)
                {
                    Vector3 anchorW = _mainAnchorHand.TransformPoint(_mainAnchorLocalInHand);
                    Vector3 palmW = _mainOtherHand.TransformPoint(_otherPalmLocalInHand);
                    Vector3 gap = palmW - anchorW;
                    float gapLen = gap.magnitude;

                    Vector3 curDir = (_mainWeaponGo.transform.rotation * Vector3.forward).normalized;
                    // handDist scales the minimum palm spacing; without a matching f1 it is 1.
                    // minSpan is at least 0.4, or 72% of handDist when that is larger.
                    float handDist = (_rightHand.f1 != null && !_mainWeaponIsLeft)
                        ? Vector3.Distance(_mainAnchorHand.position, _rightHand.f1.position)
                        : (_leftHand.f1 != null && _mainWeaponIsLeft)
                            ? Vector3.Distance(_mainAnchorHand.position, _leftHand.f1.position)
                            : 1f;
                    float minSpan = Mathf.Max(0.4f, handDist * 0.72f);

                    if (gapLen >= minSpan && gapLen > 0.01f)
                    {
                        Vector3 targetDir = gap / gapLen;
                        float dot = Vector3.Dot(curDir, targetDir);
                        float absDot = Mathf.Abs(dot);

                        float perp = Vector3.Dot(gap, curDir);
                        float lateral = (gap - curDir * perp).magnitude;
                        // The weapon is nudged only when it already points nearly along the palm
                        // gap (|cos| above 0.966, about 15°) and the gap's sideways distance from
                        // its axis is under 1.35. Example: absDot 0.976 gives an alignment blend
                        // of 0.5, and a lateral of 0.5 gives 1, so blend is 0.5.
                        if (absDot > 0.966f && lateral < 1.35f)
                        {
                            float alignBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.966f, 0.986f, absDot));
                            float lateralBlend = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.85f, 1.35f, lateral));
                            float blend = alignBlend * lateralBlend;

                            if (blend > 0.001f)
                            {
                                // If the weapon points away from the gap, its reversed axis is
                                // used, so the rotation is always the smaller one.
                                Vector3 fromDir = dot >= 0f ? curDir : -curDir;
                                Quaternion deltaRot = Quaternion.FromToRotation(fromDir, targetDir);
                                Quaternion partialDelta = Quaternion.Slerp(Quaternion.identity, deltaRot, blend);
                                // The rotation pivots about the anchor point: the offset from it
                                // is rotated by the same partial delta, so the anchor hand's grip
                                // point stays fixed.
                                Vector3 toPivot = _mainWeaponGo.transform.position - anchorW;
                                _mainWeaponGo.transform.rotation = partialDelta * _mainWeaponGo.transform.rotation;
                                _mainWeaponGo.transform.position = anchorW + partialDelta * toPivot;

                                // At a blend of 0.55 or more the other hand counts as holding and
                                // curls into a grip.
                                if (blend >= 0.55f)
                                {
                                    if (_mainWeaponIsLeft) holdR = true;
                                    else holdL = true;
                                }
                            }
                        }
                    }
                }
            }
            // A polearm grips with the radius computed above, any other main weapon with its base
            // radius. A hand with its own weapon uses that weapon's radius.
            float polearmGrip = _mainWeaponIsPolearm ? mainGripR : _mainWeaponBaseRadius;
            float gripR = _mainWeaponIsLeft ? (_hasRightWeapon ? _rWeaponRadius : polearmGrip)
                          : (_mainWeaponGo != null ? polearmGrip : _rWeaponRadius);
            float gripL = _mainWeaponIsLeft ? (_mainWeaponGo != null ? polearmGrip : _lWeaponRadius)
                          : (_hasLeftWeapon ? _lWeaponRadius : polearmGrip);
            ApplyOpenHandGrip(ref _rightHand, holdR, gripR, false, _isFemaleHand);
            ApplyOpenHandGrip(ref _leftHand, holdL, gripL, true, _isFemaleHand);
        }

        /// <summary>
        /// Does nothing for invalid bones. A holding hand maps the radius 0.12..0.26 to a thickness
        /// of 0..1, and thicker grips curl less. Example: radius 0.19 gives 0.5, so a female hand
        /// gets -61, -84, -56 and -78 degrees.
        /// </summary>
        static void ApplyOpenHandGrip(ref HandBones hb, bool holdingWeapon, float gripRadius, bool isLeft, bool isFemale)
        {
            if (!hb.Valid) return;
            if (holdingWeapon)
            {
                float thick01 = Mathf.Clamp01((Mathf.Clamp(gripRadius, 0.12f, 0.26f) - 0.12f) / 0.14f);
                float t0Ang = isFemale ? Mathf.Lerp(-70f, -52f, thick01) : Mathf.Lerp(-78f, -60f, thick01);
                float i0Ang = isFemale ? Mathf.Lerp(-94f, -74f, thick01) : Mathf.Lerp(-104f, -84f, thick01);
                float m0Ang = t0Ang + (isFemale ? 5.0f : 3.5f);
                float r0Ang = i0Ang + (isFemale ? 6.0f : 7.0f);
                float sign = isLeft ? -1f : 1f;

                float spadeYaw = isFemale ? Mathf.Lerp(52f, 72f, thick01) : Mathf.Lerp(42f, 64f, thick01);
                float spadePitch = isFemale ? Mathf.Lerp(38f, 28f, thick01) : Mathf.Lerp(44f, 32f, thick01);
                float palmWrap = isFemale ? Mathf.Lerp(-42f, -50f, thick01) : Mathf.Lerp(-46f, -54f, thick01);
                // Here the Euler term is multiplied before the bind rotation, so it turns in the
                // parent's frame. The sign mirrors the roll for the left hand. The other bones are
                // set absolutely, not relative to their bind pose.
                if (hb.f0 != null) hb.f0.localRotation = Quaternion.Euler(0f, -spadeYaw, sign * -spadePitch) * hb.f0BindLocalRot;
                if (hb.f01 != null) hb.f01.localRotation = Quaternion.Euler(0f, palmWrap, 0f);

                if (hb.f1 != null) hb.f1.localRotation = Quaternion.Euler(0f, t0Ang, 0f);
                if (hb.f11 != null) hb.f11.localRotation = Quaternion.Euler(0f, i0Ang, 0f);
                if (hb.f2 != null) hb.f2.localRotation = Quaternion.Euler(0f, m0Ang, 0f);
                if (hb.f21 != null) hb.f21.localRotation = Quaternion.Euler(0f, r0Ang, 0f);
                return;
            }

            // An open hand uses fixed relaxed angles plus a sine sway of up to 2.2°, scaled per
            // bone, with the left hand phase-shifted by 0.6 rad. The roll signs are mirrored
            // between hands.
            float s = isLeft ? 1f : -1f;
            float idleBreath = Mathf.Sin(Time.time * 1.45f + (isLeft ? 0.6f : 0f)) * 2.2f;
            float t0 = isFemale ? -16f : -21f;
            float i0 = isFemale ? -23f : -29f;
            float m0 = isFemale ? -28f : -33f;
            float r0 = isFemale ? -39f : -45f;

            t0 += idleBreath * 0.7f;
            i0 += idleBreath;
            m0 += idleBreath * 0.9f;
            r0 += idleBreath * 1.1f;

            // This time the bind rotation comes first, so the offset turns in the bone's own
            // frame.
            if (hb.f0 != null) hb.f0.localRotation = hb.f0BindLocalRot * Quaternion.Euler(s * -6.0f, -10f, s * -12.0f);
            if (hb.f01 != null) hb.f01.localRotation = Quaternion.Euler(0f, -15f, s * 7.0f);

            if (hb.f1 != null) hb.f1.localRotation = Quaternion.Euler(0f, t0, s * 3.5f);
            if (hb.f11 != null) hb.f11.localRotation = Quaternion.Euler(0f, i0, 0f);
            if (hb.f2 != null) hb.f2.localRotation = Quaternion.Euler(0f, m0, s * -3.0f);
            if (hb.f21 != null) hb.f21.localRotation = Quaternion.Euler(0f, r0, 0f);
        }
    }
}
