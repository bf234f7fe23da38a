using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>Tia / xung lan trên mặt đất (tỏa từ tâm), bám theo địa hình thay vì bay thẳng lên trời.</summary>
    public class RensarenRadialWaveMover : MonoBehaviour
    {
        Vector3 _dir;
        float _spd;
        float _t;
        float _dur;

        public void Init(Vector3 dir, float spd, float dur)
        {
            // Direction is normalized so _spd is in units per second whatever length the caller
            // passes.
            _dir = dir.normalized;
            _spd = spd;
            _dur = dur;
        }

        void Update()
        {
            _t += Time.deltaTime;
            Vector3 horiz = _dir * (_spd * Time.deltaTime);
            Vector3 pos = transform.position + horiz;
            // Height is re-sampled each step so the wave hugs the ground, held 0.6 above it.
            float ground = RensarenWorldManager.SampleTerrainY(pos, pos.y, false);
            pos.y = ground + 0.6f;
            transform.position = pos;
            if (_t >= _dur)
                Destroy(gameObject);
        }
    }
}
