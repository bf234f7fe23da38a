/*
 * Places a timed ground trap. After a short arming delay, it calls a callback with the skill, its
 * own position and the first living mob within range, then destroys itself. Each frame it counts
 * down its lifetime and may spin. When a leash distance is set, it also removes itself with a HUD
 * toast once the player is farther away than that distance. The player and the active mob list
 * come from the world manager singleton.
 */
using System;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>Bẫy mạng nhện / cản gas đặt lâu; mob dẫm vào sau một nhịp kích hoạt.</summary>
    public class RensarenGroundTrapBehaviour : MonoBehaviour
    {
        RensarenSkillDef _sk;
        Color _col;
        float _radius;
        float _life = 12f;
        float _leashDist;
        float _armTimer = 0.45f;
        bool _spinSelf = true;
        Action<RensarenSkillDef, Vector3, RensarenMonsterAI> _onTrigger;
        bool _triggered;

        public void Init(RensarenSkillDef sk, Color col, float r, Action<RensarenSkillDef, Vector3, RensarenMonsterAI> cb, float lifeSec = 12f, float leashDist = 0f, bool spinSelf = true)
        {
            _sk = sk;
            _col = col;
            // Whatever the caller passes, the radius never drops below 14 and the lifetime never
            // below 4 seconds.
            _radius = Mathf.Max(14f, r);
            _onTrigger = cb;
            _life = Mathf.Max(4f, lifeSec);
            _leashDist = leashDist;
            _spinSelf = spinSelf;
        }

        void Update()
        {
            if (_triggered) return;
            _life -= Time.deltaTime;
            if (_spinSelf)
                transform.Rotate(0f, 65f * Time.deltaTime, 0f);

            var wm = RensarenWorldManager.Instance;
            
            // Leash check
            if (_leashDist > 1f && wm?.PlayerCtrl != null)
            {
                float pDist = Vector3.Distance(transform.position, wm.PlayerCtrl.transform.position);
                if (pDist > _leashDist)
                {
                    // The toast shows the leash divided by ten as metres, so a leash of 150 reads
                    // as 15m.
                    wm.Hud?.ShowToast($"{_sk?.name ?? "Bẫy"}: Biến mất vì rời xa quá {(_leashDist * 0.1f):0.#}m!", true);
                    Destroy(gameObject);
                    return;
                }
            }

            // The leash check runs before arming, so a trap can vanish during its 0.45 s arming
            // delay, but no mob can trigger it then.
            if (_armTimer > 0f)
            {
                _armTimer -= Time.deltaTime;
                return;
            }
            if (wm?.ActiveMobs != null)
            {
                // Leashed traps use the exact radius, while unleashed ones add 8, so radius 20
                // triggers at 28.
                float trigR = _leashDist > 1f ? _radius : _radius + 8f;
                for (int i = 0; i < wm.ActiveMobs.Count; i++)
                {
                    var mob = wm.ActiveMobs[i];
                    if (mob == null || mob.IsDead) continue;
                    if (Vector3.Distance(transform.position, mob.transform.position) <= trigR)
                    {
                        // Only the first qualifying mob in list order triggers. The flag stops
                        // later frames from running again before the destroy takes effect.
                        _triggered = true;
                        _onTrigger?.Invoke(_sk, transform.position, mob);
                        Destroy(gameObject);
                        return;
                    }
                }
            }
            // Lifetime expiry is only checked once arming is done, because the arming branch
            // returns early.
            if (_life <= 0f)
                Destroy(gameObject);
        }
    }
}
