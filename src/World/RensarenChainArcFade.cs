/*
 * Fades a line renderer's colour from opaque to fully transparent over a set time, then destroys
 * its own game object. Init must supply the renderer, colour and duration before fading works.
 */
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>LoL-style chain lightning: tia sáng ngắn tại mỗi mob, mờ dần rồi biến mất.</summary>
    public class RensarenChainArcFade : MonoBehaviour
    {
        LineRenderer _lr;
        Material _mat;
        float _t;
        float _dur;
        Color _col;

        public void Init(LineRenderer lr, Material mat, float dur, Color col)
        {
            _lr = lr;
            _mat = mat;
            // Duration is floored at 0.08 s, so a zero or negative value cannot reach the division
            // in Update.
            _dur = Mathf.Max(0.08f, dur);
            _col = col;
        }

        void Update()
        {
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / _dur);
            if (_lr != null)
            {
                var c = new Color(_col.r, _col.g, _col.b, 1f - u);
                _lr.startColor = c;
                _lr.endColor = c;
            }
            if (_t >= _dur)
                Destroy(gameObject);
        }
    }
}
