/*
 * Runs a timed circular field around a fixed point. Init grants the harmony-field buff. Each
 * Update then counts the field's time down and tests the player's horizontal distance to the
 * center. Entering re-applies the buff and plays effect, sound and toast. Leaving strips harmony
 * buffs and refreshes stats and buff visuals. Staying keeps the buff's timer equal to the field's.
 * Expiry, death or a lost reference calls Shutdown, which removes the buffs, fades the kept effect
 * and destroys the object.
 */
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// Field theo vị trí, chỉ lên buff khi player đứng trong vòng.
    /// </summary>
    public class RensarenHarmonyFieldBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Holds whichever instance last called Init. It is cleared only if it still points at this
        /// instance.
        /// </summary>
        public static RensarenHarmonyFieldBehaviour ActiveInstance { get; private set; }

        public float RemainingSec => _remainingSec;
        public bool IsPlayerInside => _playerInside;
        public RensarenSkillDef Skill => _sk;

        RensarenWorldManager _wm;
        RensarenSkillDef _sk;
        Vector3 _centerPos;
        /// <summary>
        /// Init overrides these defaults, clamping the radius to at least 20 and the duration to at
        /// least 1s.
        /// </summary>
        float _radius = 60f;
        float _remainingSec = 300f;
        Color _col = Color.yellow;
        RensarenEfpGraphInstance _keepInst;
        /// <summary>
        /// Starts true because Init has already applied the buff, so the first frame inside is not
        /// treated as a fresh entry.
        /// </summary>
        bool _playerInside = true;
        /// <summary>
        /// Blocks repeated Shutdown and stops Update between Shutdown and the deferred Destroy.
        /// </summary>
        bool _shuttingDown;

        public void Init(RensarenWorldManager wm, RensarenSkillDef sk, Vector3 centerPos,
            float radius, float durSec, Color col, RensarenEfpGraphInstance keepInst)
        {
            ActiveInstance = this;
            _wm = wm;
            _sk = sk;
            _centerPos = centerPos;
            _radius = Mathf.Max(20f, radius);
            _remainingSec = Mathf.Max(1f, durSec);
            _col = col;
            _keepInst = keepInst;
            _playerInside = true;
            _shuttingDown = false;
            RensarenCombatSystem.ApplyHarmonyFieldBuff(_wm, _sk, _remainingSec);
        }

        void Update()
        {
            if (_shuttingDown) return;
            if (_wm == null || _wm.Stats == null || _wm.PlayerCtrl == null
                || _wm.Stats.IsDead || _sk == null)
            {
                Shutdown(fadeOut: true);
                return;
            }
            _remainingSec -= Time.deltaTime;
            if (_remainingSec <= 0f)
            {
                Shutdown(fadeOut: true);
                return;
            }

            Vector3 pp = _wm.PlayerCtrl.transform.position;
            float ddx = pp.x - _centerPos.x;
            float ddz = pp.z - _centerPos.z;
            // Height is ignored. With radius 60, offsets dx 30 and dz 50 give 900 + 2500 = 3400,
            // which is within 3600, so the player is inside.
            bool inside = ddx * ddx + ddz * ddz <= _radius * _radius;

            if (inside && !_playerInside)
            {
                _playerInside = true;
                RensarenCombatSystem.ApplyHarmonyFieldBuff(_wm, _sk, _remainingSec);
                if (!string.IsNullOrEmpty(_sk.hitEfp))
                {
                    var asm = _wm.PlayerCtrl.Assembler;
                    Vector3 bLoc = Vector3.zero;
                    bool isRensarenTr = false;
                    // The bone lookup outputs a local offset and a flag, both passed on to the
                    // effect spawn.
                    Transform fb = asm != null ? asm.GetSkillBoneTransform("Bip01", out bLoc, out isRensarenTr) : null;
                    Transform parent = fb != null ? fb : _wm.PlayerCtrl.transform;
                    RensarenEfpRuntime.SpawnPhaseEfp(_sk.hitEfp, parent.TransformPoint(bLoc),
                        _wm.PlayerCtrl.transform.rotation, _col,
                        0f, parent, 1f, 0f, 1f, isRensarenTr, false);
                }
                RensarenAudioManager.Instance?.PlaySfx("csk_heal_johwa_act.wav", 0.88f);
                _wm.Hud?.ShowToast($"{_sk.name}: Đã vào vòng Hòa Hợp (+{_sk.healAmount}% hồi phục, chặn quái ≤Cấp {_sk.resTargetMaxLv})!", true);
            }
            else if (!inside && _playerInside)
            {
                _playerInside = false;
                // Removes every harmony-field buff, not only this skill's. Stats and buff visuals
                // are refreshed only when something was removed.
                int removed = _wm.Stats.ActiveBuffs.RemoveAll(b => b.isHarmonyFieldBuff);
                if (removed > 0)
                {
                    _wm.Stats.Recalculate();
                    RensarenVfxPlayer.EnsureBuffAuraEmitter(_wm);
                    RensarenEfpRuntime.EnsureLoopingBuffEfp(_wm);
                }
                // The radius is shown scaled by 0.1, so 60 appears as 6m.
                _wm.Hud?.ShowToast($"{_sk.name}: Đã rời khỏi vòng Hòa Hợp ({_radius * 0.1f:0.#}m) — quay lại vòng để tiếp tục nhận hiệu ứng!", true);
            }
            else if (inside)
            {
                // Only the first buff from this skill is synced, so it expires together with the
                // field.
                for (int i = 0; i < _wm.Stats.ActiveBuffs.Count; i++)
                {
                    var b = _wm.Stats.ActiveBuffs[i];
                    if (b.isHarmonyFieldBuff && b.skillId == _sk.id)
                    {
                        b.remainingSec = _remainingSec;
                        break;
                    }
                }
            }
        }

        public void Shutdown(bool fadeOut)
        {
            if (_shuttingDown) return;
            _shuttingDown = true;
            // Cleared here as well as in OnDestroy, so a new field started before this object is
            // destroyed keeps its registration.
            if (ActiveInstance == this) ActiveInstance = null;

            if (_wm?.Stats != null)
            {
                int removed = _wm.Stats.ActiveBuffs.RemoveAll(b => b.isHarmonyFieldBuff);
                if (removed > 0)
                {
                    _wm.Stats.Recalculate();
                    RensarenVfxPlayer.EnsureBuffAuraEmitter(_wm);
                    RensarenEfpRuntime.EnsureLoopingBuffEfp(_wm);
                    if (fadeOut) RensarenAudioManager.Instance?.PlayBuffExpire();
                }
            }
            if (fadeOut && _keepInst != null)
            {
                // Detaches the kept effect while keeping its world pose, so it sits outside this
                // object's hierarchy when Destroy runs and can fade over 0.6s.
                _keepInst.transform.SetParent(null, true);
                _keepInst.BeginFadeOut(0.6f);
            }
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Covers destruction that happens without Shutdown.
            if (ActiveInstance == this) ActiveInstance = null;
        }
    }
}
