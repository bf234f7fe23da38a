/*
 * Drives short-lived, world-anchored effects that update themselves each frame and destroy their
 * own GameObject when finished. Two UI behaviours project a world point to the screen through the
 * flow manager's camera, then rise, scale and fade the element over a fixed lifetime. The ribbon
 * samples a weapon's hilt and tip in world space, keeps a rolling list of recent slices and
 * rebuilds a strip mesh from them every frame. The orb flies along a cubic Bézier curve to a point
 * above its target, turns its quads toward the main camera and can spawn a burst when it arrives.
 */
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    /// <summary>镜头空间连击数字。</summary>
    public class RensarenPk2HitCountBehaviour : MonoBehaviour
    {
        /// <summary>
        /// The anchor never changes; each frame's rise is added to a copy of it.
        /// </summary>
        private Vector3 _worldOrigin;
        private float _elapsed;
        private float _jitterX;
        private bool _isCrit;
        private CanvasGroup _cg;

        public void Init(Vector3 pos, bool isCrit)
        {
            _worldOrigin = pos;
            _isCrit = isCrit;
            // Horizontal pixel offset, picked once from [-18, 18], so numbers spawned at the same
            // point land at different x positions.
            _jitterX = Random.Range(-18f, 18f);
            // If there is no CanvasGroup, alpha changes are skipped and only position and scale
            // animate.
            _cg = GetComponent<CanvasGroup>();
            // Places the number before its first LateUpdate.
            UpdateVisual();
        }

        private void LateUpdate()
        {
            _elapsed += Time.deltaTime;
            // Lifetime matches the fade end: 0.65 + 0.5 = 1.15 s for crits and 0.5 + 0.42 = 0.92 s
            // otherwise, so the object is destroyed as alpha reaches 0.
            float life = _isCrit ? 1.15f : 0.92f;
            if (_elapsed > life) { Destroy(gameObject); return; }
            UpdateVisual();
        }

        private void UpdateVisual()
        {
            Camera cam = RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera;
            // With no camera, the frame's position, scale and alpha stay unchanged; the lifetime
            // check still destroys the object.
            if (cam == null) return;
            // Eases upward from 0 to 22 units (crit) or 16 units over the first 0.85 s, then
            // holds; at 0.425 s a crit has risen 11 units.
            float rise = Mathf.SmoothStep(0f, _isCrit ? 22f : 16f, Mathf.Clamp01(_elapsed / 0.85f));
            Vector3 scr = cam.WorldToScreenPoint(_worldOrigin + Vector3.up * rise);
            if (scr.z <= 0.1f) { if (_cg != null) _cg.alpha = 0f; return; }
            transform.position = new Vector3(scr.x + _jitterX, scr.y, 0);
            float sc;
            // Pop-in: scale goes from 0.55 to a peak of 1.42 (crit) or 1.2 over 0.08 s, then
            // settles to 1 by 0.18 s; a normal hit at 0.04 s has scale 0.875.
            if (_elapsed < 0.08f)
                sc = Mathf.Lerp(0.55f, _isCrit ? 1.42f : 1.2f, _elapsed / 0.08f);
            else if (_elapsed < 0.18f)
                sc = Mathf.Lerp(_isCrit ? 1.42f : 1.2f, 1f, (_elapsed - 0.08f) / 0.1f);
            else
                sc = 1f;
            transform.localScale = new Vector3(sc, sc, 1);
            if (_cg != null)
            {
                float fadeStart = _isCrit ? 0.65f : 0.5f;
                float fadeDur = _isCrit ? 0.5f : 0.42f;
                // Alpha stays at 1 until fadeStart; a normal hit at 0.71 s gives (0.71 − 0.5) /
                // 0.42 = 0.5, so alpha is 0.5.
                _cg.alpha = 1f - Mathf.Clamp01((_elapsed - fadeStart) / fadeDur);
            }
        }
    }

    /// <summary>
    /// World-anchored Text that rises at a constant 14 units per second, fades out, and is
    /// destroyed after 1.05 s.
    /// </summary>
    public class RensarenFloatingLabelBehaviour : MonoBehaviour
    {
        private Vector3 _worldOrigin;
        private float _elapsed;

        public void Init(Vector3 pos)
        {
            _worldOrigin = pos;
            UpdatePos();
        }

        private void LateUpdate()
        {
            _elapsed += Time.deltaTime;
            if (_elapsed > 1.05f) { Destroy(gameObject); return; }
            UpdatePos();
        }

        private void UpdatePos()
        {
            Camera cam = RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera;
            if (cam == null) return;
            // Linear rise: at 0.5 s the label sits 7 units above its origin.
            Vector3 w = _worldOrigin + Vector3.up * (_elapsed * 14f);
            Vector3 scr = cam.WorldToScreenPoint(w);
            // Only the Text alpha is zeroed when the point is behind the camera; the position
            // keeps its last value.
            if (scr.z <= 0.1f) { Text ht = GetComponent<Text>(); if (ht != null) { Color hc = ht.color; hc.a = 0f; ht.color = hc; } return; }
            transform.position = new Vector3(scr.x, scr.y, 0);
            Text t = GetComponent<Text>();
            if (t != null)
            {
                Color c = t.color;
                // Alpha is 1 until 0.55 s and reaches 0 at 1.05 s, the moment of destruction; at
                // 0.8 s it is 0.5.
                c.a = 1f - Mathf.Clamp01((_elapsed - 0.55f) / 0.5f);
                t.color = c;
            }
        }
    }

    /// <summary>
    /// Trail strip swept between a weapon's hilt and tip.
    /// </summary>
    public class RensarenWeaponMirageRibbon : MonoBehaviour
    {
        private Transform _weaponTf;
        /// <summary>
        /// Hilt and tip are in the weapon's local space and are turned into world points each
        /// frame, so the trail follows the animated weapon.
        /// </summary>
        private Vector3 _localHilt;
        private Vector3 _localTip;
        /// <summary>
        /// Once false it never becomes true again; it stops sampling only, and existing slices
        /// still age out.
        /// </summary>
        private bool _emitting = true;
        private float _activeDur;
        private float _trailLife;
        private float _elapsed;
        private Mesh _mesh;
        private Material _mat;
        private readonly System.Collections.Generic.List<Slice> _slices = new System.Collections.Generic.List<Slice>(36);
        /// <summary>
        /// One world-space sample of hilt and tip, stamped with Time.time.
        /// </summary>
        private struct Slice
        {
            public Vector3 hilt;
            public Vector3 tip;
            public float time;
        }

        public void Init(Transform weaponTf, Vector3 localHilt, Vector3 localTip, Texture2D tex, Color col, float activeDur, float trailLife)
        {
            _weaponTf = weaponTf;
            _localHilt = localHilt;
            _localTip = localTip;
            // Active time is at least 0.1 s; trail life is held to the range 0.08–0.35 s.
            _activeDur = Mathf.Max(0.1f, activeDur);
            _trailLife = Mathf.Clamp(trailLife, 0.08f, 0.35f);
            // This component creates and owns the mesh and material, and OnDestroy releases them.
            _mesh = new Mesh { name = "RensarenWeaponMirageRibbonMesh" };
            _mesh.MarkDynamic();
            MeshFilter mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _mat = RensarenEfpRuntime.MakeEfpMaterial(tex, col, true, 1.48f, 1f);
            mr.sharedMaterial = _mat;
        }

        public void StopEmitting() => _emitting = false;

        private void LateUpdate()
        {
            _elapsed += Time.deltaTime;
            float ct = Time.time;
            // Sampling stops for good when StopEmitting is called, when the active time passes, or
            // when the weapon is destroyed or inactive.
            if (_emitting && _elapsed <= _activeDur && _weaponTf != null && _weaponTf.gameObject.activeInHierarchy)
            {
                Vector3 h = _weaponTf.TransformPoint(_localHilt);
                Vector3 tp = _weaponTf.TransformPoint(_localTip);
                // A new slice is added only if the tip or hilt moved more than 0.2 units (squared
                // 0.04). The oldest slice is dropped beyond 48.
                if (_slices.Count == 0
                    || (tp - _slices[_slices.Count - 1].tip).sqrMagnitude > 0.04f
                    || (h - _slices[_slices.Count - 1].hilt).sqrMagnitude > 0.04f)
                {
                    _slices.Add(new Slice { hilt = h, tip = tp, time = ct });
                    if (_slices.Count > 48)
                        _slices.RemoveAt(0);
                }
            }
            else
                _emitting = false;

            // Slices are appended in time order, so expired ones are always at the front.
            while (_slices.Count > 0 && ct - _slices[0].time > _trailLife)
                _slices.RemoveAt(0);

            // The object is removed only after emission has stopped and fewer than two slices
            // remain. While it is still emitting, the mesh is cleared instead.
            if (!_emitting && _slices.Count < 2)
            {
                Destroy(gameObject);
                return;
            }
            if (_slices.Count < 2)
            {
                _mesh.Clear();
                return;
            }

            // Each slice gives two vertices (hilt at even indices, tip at odd) and each gap gives
            // two triangles; n = 3 gives 6 vertices and 12 indices.
            int n = _slices.Count;
            var verts = new Vector3[n * 2];
            var uvs = new Vector2[n * 2];
            var cols = new Color[n * 2];
            var tris = new int[(n - 1) * 6];
            for (int i = 0; i < n; i++)
            {
                // U is the normalized age. Alpha is (1 − age)^1.35, with the hilt edge at 85% of
                // it; age 0.5 gives about 0.39.
                float age = Mathf.Clamp01((ct - _slices[i].time) / _trailLife);
                float a = Mathf.Pow(1f - age, 1.35f);
                verts[i * 2] = _slices[i].hilt;
                verts[i * 2 + 1] = _slices[i].tip;
                uvs[i * 2] = new Vector2(age, 0f);
                uvs[i * 2 + 1] = new Vector2(age, 1f);
                cols[i * 2] = new Color(1f, 1f, 1f, a * 0.85f);
                cols[i * 2 + 1] = new Color(1f, 1f, 1f, a);
                if (i < n - 1)
                {
                    int vi = i * 2;
                    int ti = i * 6;
                    tris[ti] = vi;
                    tris[ti + 1] = vi + 2;
                    tris[ti + 2] = vi + 1;
                    tris[ti + 3] = vi + 1;
                    tris[ti + 4] = vi + 2;
                    tris[ti + 5] = vi + 3;
                }
            }
            // Clearing first stops the previous triangles from pointing at vertices the new,
            // shorter array no longer has.
            _mesh.Clear();
            _mesh.vertices = verts;
            _mesh.uv = uvs;
            _mesh.colors = cols;
            _mesh.triangles = tris;
            _mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_mat != null) Destroy(_mat);
        }
    }

    /// <summary>
    /// Orb that waits out a delay, arcs to a point above its target and then removes itself.
    /// </summary>
    public class RensarenKillSpiritOrbBehaviour : MonoBehaviour
    {
        private Vector3 _p0;
        private Vector3 _p1;
        private Transform _target;
        private float _delay;
        private float _dur;
        private float _t;
        private float _baseSize;
        private Color _col;
        private string _arriveEfp;
        private Transform _q1;
        private Transform _q2;
        private Material _m1;
        private Material _m2;
        private Material _mTr;
        private bool _playArriveBurst;
        private bool _started;

        public void Init(Vector3 startPos, Vector3 burstOffset, Transform target, float delay, float dur, float size, Color col, string arriveEfp,
            Transform q1, Transform q2, Material m1, Material m2, Material mTr, bool playArriveBurst)
        {
            _p0 = startPos;
            // The start point plus the burst offset becomes the curve's first control point.
            _p1 = startPos + burstOffset;
            _target = target;
            // Delay is at least 0 and duration at least 0.35 s.
            _delay = Mathf.Max(0f, delay);
            _dur = Mathf.Max(0.35f, dur);
            _baseSize = size;
            _col = col;
            _arriveEfp = arriveEfp;
            _q1 = q1;
            _q2 = q2;
            _m1 = m1;
            _m2 = m2;
            _mTr = mTr;
            _playArriveBurst = playArriveBurst;
            // For a delay of 0.001 s or less, flight starts at once and the quads' active state is
            // left as given.
            if (_delay > 0.001f)
            {
                if (_q1 != null) _q1.gameObject.SetActive(false);
                if (_q2 != null) _q2.gameObject.SetActive(false);
            }
            else _started = true;
        }

        private void Update()
        {
            // If the target is lost at any point, the orb is destroyed without a burst.
            if (_target == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            if (!_started)
            {
                _delay -= dt;
                if (_delay > 0f) return;
                _started = true;
                if (_q1 != null) _q1.gameObject.SetActive(true);
                if (_q2 != null) _q2.gameObject.SetActive(true);
            }
            _t += dt;
            float u = Mathf.Clamp01(_t / _dur);
            // Remaps time: the first 35% covers a quarter of the curve linearly, then the rest
            // eases in with power 1.65; u = 0.675 gives u2 ≈ 0.489.
            float u2 = u < 0.35f
                ? (u / 0.35f) * 0.25f
                : 0.25f + Mathf.Pow((u - 0.35f) / 0.65f, 1.65f) * 0.75f;
            // The endpoint is re-read each frame, so it tracks a moving target; the second control
            // point lies 58% of the way toward it, lifted 7.5 units, which bows the path upward.
            Vector3 preTarget = _target.position + Vector3.up * 10.5f;
            Vector3 ctrl = Vector3.Lerp(_p1, preTarget, 0.58f) + Vector3.up * 7.5f;
            float tt = 1f - u2;
            Vector3 pos = (tt * tt * tt) * _p0
                        + (3f * tt * tt * u2) * _p1
                        + (3f * tt * u2 * u2) * ctrl
                        + (u2 * u2 * u2) * preTarget;
            transform.position = pos;
            Camera cam = RensarenGameFlowManager.GetCachedMainCamera();
            if (cam != null)
            {
                Quaternion bill = cam.transform.rotation;
                // The pulse swings between 0.6 and 1.1, phase-shifted by size. In the last 15% of
                // u, both quads shrink to 35% of their size.
                float pulse = 0.85f + 0.25f * Mathf.Sin(Time.time * 18f + _baseSize * 5f);
                float fadeNear = u > 0.85f ? Mathf.Lerp(1f, 0.35f, (u - 0.85f) / 0.15f) : 1f;
                if (_q1 != null)
                {
                    _q1.rotation = bill;
                    _q1.localScale = Vector3.one * (_baseSize * pulse * fadeNear);
                }
                if (_q2 != null)
                {
                    _q2.rotation = bill;
                    _q2.localScale = Vector3.one * (_baseSize * 0.62f * fadeNear);
                }
            }
            if (u >= 1f)
            {
                if (_playArriveBurst && _target != null)
                {
                    Vector3 burstPos = _target.position + Vector3.up * 10.5f;
                    // If no effect name is given, or the named effect fails to spawn, a hit burst
                    // plays at the target's position instead.
                    if (string.IsNullOrEmpty(_arriveEfp)
                        || !RensarenEfpRuntime.SpawnPhaseEfp(_arriveEfp, burstPos, Quaternion.identity, _col, 0.55f, _target, 0.75f))
                        RensarenVfxPlayer.SpawnHitBurst(_target.position, _col, 3.6f);
                }
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Destroys the three materials handed over in Init, so the caller gives up ownership of
        /// them.
        /// </summary>
        private void OnDestroy()
        {
            if (_m1 != null) Destroy(_m1);
            if (_m2 != null) Destroy(_m2);
            if (_mTr != null) Destroy(_mTr);
        }
    }
}
