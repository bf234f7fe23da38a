using System;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public class RensarenPersistentWallBehaviour : MonoBehaviour
    {
        float _rem;

        /// <param name="dur">Caster can reissue <c>Cl-Stf-Cast</c> only <b>after</b> wall ends (server rejects
        /// <see cref="RensarenSkillResolver.TryBeginCast"/> while a cast is active). Use Stormy-style duration.</param>
        public void Init(RensarenSkillDef sk, float dur, Color col)
        {
            // Only the duration is used; the skill and colour are accepted but not applied to this
            // object.
            _rem = dur;
        }

        void Update()
        {
            _rem -= Time.deltaTime;
            // Destroys on the first frame the countdown reaches zero or below, so a zero or
            // negative duration removes the wall on its first Update.
            if (_rem <= 0f)
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Win64 <c>0x1407aad72</c> <c>SkillStar::Process</c> — precast <c>EffCore ice_gigongsul_bar_a.eff</c> along caster forward.
    /// Each step lingers for the given time before fading.
    /// </summary>
    public class RensarenGroundIceTrailSpawner : MonoBehaviour
    {
        string _efpPath;
        Vector3 _origin;
        Vector3[] _rayDirs;
        float _speed;
        float _maxDist;
        float _stepDist;
        float _lingerSec;
        int _fadeInMs;
        int _fadeOutMs;
        Color _tint;

        int _totalSteps;
        int _spawnedSteps;
        float _traveled;

        public void Begin(string efpPath, Vector3 originPos, Vector3 baseForward,
            float[] angleOffsetsDeg, float speedUnitsPerSec, float maxDist, float stepDist,
            float lingerSec, int fadeInMs, int fadeOutMs, Color tint)
        {
            _efpPath = efpPath;
            _origin = originPos;

            // Direction is flattened to XZ; a near-vertical or zero forward falls back to world +Z
            // so the fan always lies on the ground.
            Vector3 fwd = baseForward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();

            _rayDirs = new Vector3[angleOffsetsDeg.Length];
            for (int i = 0; i < angleOffsetsDeg.Length; i++)
            {
                // Each offset rotates the flat forward about world Y, e.g. offsets {-30, 0, 30}
                // give three rays fanning 60 degrees in total.
                Vector3 d = Quaternion.Euler(0f, angleOffsetsDeg[i], 0f) * fwd;
                d.y = 0f;
                _rayDirs[i] = d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
            }

            // Floors keep the streak moving and stepped even for zero or tiny inputs: at least 20
            // units/s, 10 units of reach and 4 units per step.
            _speed = Mathf.Max(20f, speedUnitsPerSec);
            _maxDist = Mathf.Max(10f, maxDist);
            _stepDist = Mathf.Max(4f, stepDist);
            _lingerSec = Mathf.Clamp(lingerSec, 0.5f, 8f);
            _fadeInMs = fadeInMs;
            _fadeOutMs = fadeOutMs;
            _tint = tint;

            // Step count is reach over spacing, rounded and held to 1..12, e.g. 60 / 8 = 7.5
            // rounds to 8 rings; a 200-unit reach at 4 units still stops at 12.
            _totalSteps = Mathf.Clamp(Mathf.RoundToInt(_maxDist / _stepDist), 1, 12);
            _spawnedSteps = 0;
            _traveled = 0f;

            // First step at the caster's feet so the streak reads immediately.
            SpawnStepRing(0);
            // Ring 0 is already spawned, so Update starts waiting for ring 1 at one step distance.
            _spawnedSteps = 1;
        }

        void Update()
        {
            if (_spawnedSteps >= _totalSteps)
            {
                Destroy(gameObject);
                return;
            }
            _traveled += _speed * Time.deltaTime;
            // A long frame can pass several thresholds at once; the loop spawns every ring owed so
            // none are skipped at low frame rates.
            while (_spawnedSteps < _totalSteps && _traveled >= _spawnedSteps * _stepDist)
            {
                SpawnStepRing(_spawnedSteps);
                _spawnedSteps++;
            }
            // Destroying here as well as at the top ends the spawner in the same frame as its last
            // ring.
            if (_spawnedSteps >= _totalSteps)
                Destroy(gameObject);
        }

        void SpawnStepRing(int stepIdx)
        {
            float d = stepIdx * _stepDist;
            for (int i = 0; i < _rayDirs.Length; i++)
            {
                Vector3 dir = _rayDirs[i];
                Vector3 pos = _origin + dir * d;
                // Each ring sits 0.15 above sampled terrain so decals follow slopes instead of the
                // caster's height.
                pos.y = RensarenWorldManager.SampleTerrainY(pos, _origin.y) + 0.15f;
                // Win64 EffCore ice_gigongsul_bar_a.eff: default EffMesh aim axis is Z (0.9 ↔ S/N); lab preview must match
                // or the pink decal reads east-west. Slab stays in XZ; one glyph dominates the tile.
                Quaternion step = Quaternion.LookRotation(-dir);
                GameObject h = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                    _efpPath, pos, step, _tint,
                    _lingerSec,
                    null,
                    1f,
                    0f,
                    1f,
                    false,
                    true,
                    1f);
                if (h != null)
                {
                    var inst = h.GetComponent<RensarenEfpGraphInstance>();
                    // Fade times are passed on only when one is positive, leaving the handle's own
                    // fade otherwise.
                    if (inst != null && (_fadeInMs > 0 || _fadeOutMs > 0))
                        inst.SetFadeMs(_fadeInMs, _fadeOutMs);
                }
            }
        }
    }
}
