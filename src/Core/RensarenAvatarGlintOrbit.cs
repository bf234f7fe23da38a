/*
 * Animates six glowing sprite quads that circle a tracked bone and always face a camera. Configure
 * builds the quads as children of this object, gives them materials and records each one's fixed
 * orbit parameters. After that, LateUpdate runs every frame: it moves this object onto the bone,
 * measured in the parent's local space, then sets each quad's orbit position, bob, pulsing scale
 * and billboard rotation from unscaled time. If Configure has not run, or found no texture, the
 * list stays empty and LateUpdate does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.World;
namespace RENSAREN.Core
{
    public class RensarenAvatarGlintOrbit : MonoBehaviour
    {
        /// <summary>
        /// Per-quad orbit data, fixed at creation: phase is the starting angle, baseY the height
        /// offset, radius the orbit radius and baseScale the size before pulsing.
        /// </summary>
        private readonly List<(Transform xf, float phase, float baseY, float radius, float baseScale)> _glints =
            new List<(Transform, float, float, float, float)>();
        private Transform _bone;
        private Camera _cachedCam;
        /// <summary>
        /// Shared by every instance so that the camera search does not allocate; it only ever
        /// grows.
        /// </summary>
        private static Camera[] _orbitCamBuf = new Camera[8];
        public void Configure(Transform bone, Color col, List<Material> matTracker)
        {
            _bone = bone;
            Texture2D texStar = RensarenEfpRuntime.ResolveVfxTexture("vfx/01diamond") ?? RensarenEfpRuntime.ResolveVfxTexture("vfx/light-001_blue");
            Texture2D texPuff = RensarenEfpRuntime.ResolveVfxTexture("vfx/oura_18") ?? texStar;
            // With no star texture no quads are created, so the component stays inert.
            if (texStar == null) return;
            for (int i = 0; i < 6; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var col2 = go.GetComponent<Collider>();
                if (col2 != null) UnityEngine.Object.Destroy(col2);
                go.name = "AlchSpark_" + i;
                go.layer = gameObject.layer;
                go.transform.SetParent(transform, false);
                var mr = go.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Even indices use the star texture and odd indices the puff texture, which falls
                // back to the star when missing.
                var texture = (i % 2 == 0) ? texStar : texPuff;
                var m = RensarenEfpRuntime.MakeEfpMaterial(texture, col, true, 1.65f, 1f);
                matTracker?.Add(m);
                mr.sharedMaterial = m;
                // Phases are spaced 60° apart, and height cycles -2.1, 0, 2.1 (i=0 → -2.1, i=4 →
                // 0), so the six quads form three height bands.
                _glints.Add((go.transform, i * Mathf.PI * 2f / 6f, (i % 3 - 1) * 2.1f, 4.4f, (i % 2 == 0) ? 1.8f : 2.5f));
            }
        }
        private void LateUpdate()
        {
            Transform en = transform.parent;
            if (en == null || _glints.Count == 0) return;
            // Without a bone, a fixed point 10.5 units above the parent origin is used.
            Vector3 follow = (_bone != null) ? en.InverseTransformPoint(_bone.position) : new Vector3(0f, 10.5f, 0f);
            transform.localPosition = follow;
            transform.localRotation = Quaternion.identity;
            Camera cam = _cachedCam;
            if (cam == null)
            {
                if (gameObject.layer == 29 || gameObject.layer == 30)
                {
                    int bit = 1 << gameObject.layer;
                    int count = Camera.allCamerasCount;
                    // The buffer grows to at least the current camera count, so GetAllCameras can
                    // fill it.
                    if (_orbitCamBuf.Length < count) _orbitCamBuf = new Camera[Mathf.Max(8, count)];
                    int n = Camera.GetAllCameras(_orbitCamBuf);
                    for (int i = 0; i < n; i++)
                        if (_orbitCamBuf[i] != null && (_orbitCamBuf[i].cullingMask & bit) != 0) { cam = _orbitCamBuf[i]; break; }
                }
                if (cam == null) cam = Camera.main;
                // Cached, so the search runs again only once the cached camera is destroyed.
                _cachedCam = cam;
            }
            Quaternion look = cam != null ? cam.transform.rotation : Quaternion.identity;
            float t = Time.unscaledTime;
            for (int i = 0; i < _glints.Count; i++)
            {
                var g = _glints[i];
                if (g.xf == null) continue;
                float ang = t * 1.45f + g.phase;
                g.xf.localPosition = new Vector3(
                    Mathf.Cos(ang) * g.radius,
                    g.baseY + Mathf.Sin(t * 2.1f + g.phase) * 0.7f,
                    Mathf.Sin(ang) * g.radius);
                // Scale multiplier swings between 0.37 and 1.07; for example, a star quad with
                // base 1.8 ranges from about 0.67 to 1.93.
                float pulse = 0.72f + 0.35f * Mathf.Sin(t * 3.8f + g.phase);
                g.xf.localScale = Vector3.one * (g.baseScale * pulse);
                // Sets world rotation to the camera's rotation, so each quad faces the view
                // whatever the parent's orientation.
                g.xf.rotation = look;
            }
        }
    }
}
