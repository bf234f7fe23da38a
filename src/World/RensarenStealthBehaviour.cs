/*
 * Makes an object look translucent for a time by swapping its renderers' shared materials for
 * tinted see-through ones. The saved originals go back when the timer ends, when Restore is
 * called, or when the component is destroyed. While already active, Activate only resets the
 * timer, so originals are captured once per activation. Renderers added after activation are
 * neither changed nor restored.
 */
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>Tàng hình: thay material bằng bản EFP trong suốt màu xanh nhạt, khôi phục khi hết giờ.</summary>
    public class RensarenStealthBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Holds each renderer's original shared material array. Restore skips renderers that were
        /// destroyed in the meantime.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _orig = new Dictionary<Renderer, Material[]>();
        private float _rem;
        private bool _active;

        public void Activate(float sec)
        {
            _rem = sec;
            if (_active) return;
            _active = true;
            _orig.Clear();
            // One untextured material shared by every slot whose original has no _BaseMap or
            // _MainTex texture.
            var solidFreeW = RensarenEfpRuntime.MakeEfpMaterial(null, new Color(0.55f, 0.78f, 1f, 0.34f), false, -1f, 1f);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers keep their own materials.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (r.GetComponentInParent<RensarenEfpGraphInstance>() != null)
                    continue; // EFP runtime owns these meshes/materials; leave alpha/blend state untouched.
                var arr = r.sharedMaterials;
                _orig[r] = arr;
                var mats = new Material[arr.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    var sm = arr[i];
                    Texture2D mask = null;
                    if (sm != null)
                    {
                        // Textured slots keep their texture as a mask, checking _BaseMap first and
                        // then _MainTex.
                        if (sm.HasProperty("_BaseMap")) mask = sm.GetTexture("_BaseMap") as Texture2D;
                        if (mask == null && sm.HasProperty("_MainTex")) mask = sm.GetTexture("_MainTex") as Texture2D;
                    }
                    mats[i] = mask != null
                        ? RensarenEfpRuntime.MakeEfpMaterial(mask, new Color(0.62f, 0.84f, 1f, 0.36f), false, -1f, 1f)
                        : solidFreeW;
                }
                r.sharedMaterials = mats;
            }
        }

        void Update()
        {
            if (!_active) return;
            _rem -= Time.deltaTime;
            if (_rem <= 0f) Restore();
        }

        public void Restore()
        {
            if (!_active) return;
            _active = false;
            foreach (var kv in _orig)
            {
                if (kv.Key != null)
                    kv.Key.sharedMaterials = kv.Value;
            }
            _orig.Clear();
        }

        /// <summary>
        /// Ensures the original materials return even if the object is destroyed mid-stealth.
        /// </summary>
        void OnDestroy() { Restore(); }
    }
}
