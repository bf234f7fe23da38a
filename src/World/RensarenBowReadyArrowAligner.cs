/*
 * Pins this object to the right hand every frame and turns it toward the aim target, or toward the
 * caster's facing when there is no target. Near the left hand, the direction can be bent toward
 * that hand. It also billboards and pulses an optional tip flare, and destroys itself once its
 * lifetime runs out or the hand or caster root is gone. Begin must run first: until it does, _life
 * is zero and the first LateUpdate destroys the object.
 */
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Trong thời gian tồn tại: mọi frame ép pose cung tên + luồng dẫn theo
    /// tay phải / mục tiêu; hết thời gian thì tự Destroy.
    /// </summary>
    public class RensarenBowReadyArrowAligner : MonoBehaviour
    {
        Transform _rHand;
        Transform _lHand;
        Transform _casterRoot;
        Transform _aimTargetTf;
        Transform _tipFlare;
        float _life;
        float _t;

        public Camera overrideCamera;

        public void Begin(Transform rHand, Transform lHand, Transform casterRoot, Transform aimTargetTf, Transform tipFlare, float lifeSec)
        {
            _rHand = rHand;
            _lHand = lHand;
            _casterRoot = casterRoot;
            _aimTargetTf = aimTargetTf;
            _tipFlare = tipFlare;
            _life = lifeSec;
            // Pose is applied at once so the object is placed correctly before the first
            // LateUpdate.
            SyncPose();
        }

        void LateUpdate()
        {
            _t += Time.deltaTime;
            if (_t >= _life || _rHand == null || _casterRoot == null)
            {
                Destroy(gameObject);
                return;
            }

            SyncPose();

            if (_tipFlare != null)
            {
                Camera cam = overrideCamera != null ? overrideCamera : Camera.main;
                if (cam != null)
                    _tipFlare.rotation = cam.transform.rotation;
                // k grows from 0 to 1 over 70% of the lifetime, but over no less than 0.25s. With
                // a 2s life the span is 1.4s, so at 0.7s k is 0.5.
                float k = Mathf.Clamp01(_t / Mathf.Max(0.25f, _life * 0.7f));
                float flicker = Mathf.Sin(_t * 28f) * 0.7f;
                // Scale is 3.8 plus up to 2.8 of growth, plus or minus 0.7 of flicker, so it stays
                // between 3.1 and 7.3.
                float scale = 3.8f + k * 2.8f + flicker;
                _tipFlare.localScale = Vector3.one * scale;
            }
        }

        void SyncPose()
        {
            if (_rHand == null || _casterRoot == null) return;

            transform.position = _rHand.position;

            RensarenPlayerController pl = _casterRoot.GetComponent<RensarenPlayerController>();
            // Without a player controller on the root, the fallback is the root's negated forward.
            Vector3 fwd = pl != null ? pl.VisualForward : -_casterRoot.forward;
            if (_aimTargetTf != null)
            {
                // Aims 8.5 units above the target's pivot.
                Vector3 toEnemy = (_aimTargetTf.position + Vector3.up * 8.5f) - _rHand.position;
                // A target within 2 units of the hand is ignored, because its direction would be
                // unstable; the caster-facing fallback is kept.
                if (toEnemy.sqrMagnitude > 4f)
                    fwd = toEnemy.normalized;
            }

            // Guards LookRotation against a near-zero vector.
            if (fwd.sqrMagnitude < 1e-3f) fwd = Vector3.forward;
            fwd.Normalize();

            Vector3 baseF = fwd;

            if (_lHand != null)
            {
                Vector3 toLeft = _lHand.position - _rHand.position;
                if (toLeft.sqrMagnitude > 4f)
                {
                    Vector3 nToLeft = toLeft.normalized;
                    // Blends only when the left hand lies within about 44° of the aim (dot above
                    // 0.72). The slerp weight 0.6 leans the result mostly toward fwd.
                    if (Vector3.Dot(nToLeft, fwd) > 0.72f)
                        baseF = Vector3.Slerp(nToLeft, fwd, 0.6f).normalized;
                }
            }

            transform.rotation = Quaternion.LookRotation(baseF, Vector3.up);
        }
    }
}
