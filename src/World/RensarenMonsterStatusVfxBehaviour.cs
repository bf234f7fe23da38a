/*
 * Attaches a status-effect visual to a monster and removes it when the duration ends, the host
 * disappears or the monster dies. Init first picks a tint for the status. It then tries a mapped
 * effect file, lifted and scaled from the host's collider height or the monster's definition
 * scale. Failing that, it tries a catalog model for freeze, frostbite or burn. The last resort is
 * a flat textured quad. Update counts down and spins any attached quad or model except for freeze
 * and stone. On expiry it spawns a break effect for freeze or stone, then destroys this object.
 */
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>Hiệu ứng debuff trên mob: EFP trạng thái khi có; mô hình hoặc vòng vector thay thế khi thiếu .efp.</summary>
    public class RensarenMonsterStatusVfxBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Matching is exact and case-sensitive, and unknown names return null. Several statuses
        /// share one file; for example, weaken, decay, division and impotent all map to the disease
        /// effect.
        /// </summary>
        static string MapStatusToEfp(string t)
        {
            switch (t)
            {
                case "freeze": return "battle/status_bad_icing_on.efp";
                case "frostbite": return "battle/status_bad_frostbite.efp";
                case "burn": return "battle/status_bad_burn.efp";
                case "shock": return "battle/status_bad_eshock.efp";
                case "poison": return "battle/status_bad_poison.efp";
                case "bleed": return "battle/status_bad_bleeding.efp";
                case "disease": return "battle/status_bad_disease.efp";
                case "stun": return "battle/status_bad_stun.efp";
                case "sleep": return "battle/status_bad_sleep.efp";
                case "root": return "battle/status_bad_root.efp";
                case "slow":
                case "dull": return "battle/status_bad_blunt.efp";
                case "fear": return "battle/status_bad_confusion.efp";
                case "panic": return "battle/status_bad_panic.efp";
                case "confusion":
                case "charm": return "battle/status_bad_temptation.efp";
                case "blind":
                case "darkness": return "battle/status_bad_blind.efp";
                case "myopia": return "battle/status_bad_myopia.efp";
                case "zombie": return "battle/status_bad_zombie.efp";
                case "stone": return "battle/status_bad_stone_on.efp";
                case "time_bomb":
                case "hide": return "battle/status_bad_hide.efp";
                case "combust": return "battle/status_dark_blaze.efp";
                case "warlock_toxin": return "battle/status_dark_toxin.efp";
                case "weaken":
                case "decay":
                case "division":
                case "impotent": return "battle/status_bad_disease.efp";
                case "parry_down": return "battle/status_bad_blunt.efp";
                default: return null;
            }
        }

        Transform _host;
        RensarenMonsterAI _mob;
        float _rem;
        string _type;
        GameObject _ring;

        /// <summary>
        /// Null or empty input becomes an empty string, which maps to null. Anything else is
        /// trimmed and lowercased before lookup.
        /// </summary>
        public static string MapStatusToEfpPublic(string t)
        {
            return MapStatusToEfp(string.IsNullOrEmpty(t) ? "" : t.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The type is compared exactly as given, with no trimming or lowercasing, so only exact
        /// lowercase names select the matching visuals.
        /// </summary>
        public void Init(Transform host, RensarenMonsterAI mobOrNull, string type, float dur)
        {
            _host = host; _mob = mobOrNull; _type = type; _rem = dur;
            // Knockdown and knockback get no visual, but Update still removes this object when
            // their time runs out.
            if (type == "knockdown" || type == "knockback")
                return;
            Color col;
            switch (type)
            {
                case "freeze": col = new Color(0.35f, 0.85f, 1f, 0.75f); break;
                case "frostbite": col = new Color(0.55f, 0.9f, 1f, 0.55f); break;
                case "burn": col = new Color(1f, 0.45f, 0.12f, 0.72f); break;
                case "shock": col = new Color(0.75f, 0.92f, 1f, 0.55f); break;
                case "poison": col = new Color(0.45f, 0.95f, 0.25f, 0.50f); break;
                case "bleed": col = new Color(0.92f, 0.12f, 0.18f, 0.52f); break;
                case "zombie": col = new Color(0.55f, 0.35f, 0.85f, 0.65f); break;
                case "stone": col = new Color(0.70f, 0.68f, 0.62f, 0.78f); break;
                case "division": col = new Color(0.34f, 0.68f, 1f, 0.66f); break;
                case "decay": col = new Color(0.98f, 0.42f, 0.16f, 0.66f); break;
                case "weaken": col = new Color(0.26f, 0.56f, 1f, 0.66f); break;
                case "impotent": col = new Color(0.95f, 0.22f, 0.26f, 0.66f); break;
                case "parry_down": col = new Color(1f, 0.32f, 0.25f, 0.58f); break;
                case "root": col = new Color(0.85f, 0.65f, 0.25f, 0.62f); break;
                case "sleep": col = new Color(0.55f, 0.65f, 1f, 0.65f); break;
                case "fear":
                case "panic": col = new Color(0.72f, 0.28f, 0.95f, 0.65f); break;
                case "confusion":
                case "charm": col = new Color(1f, 0.48f, 0.78f, 0.7f); break;
                case "myopia":
                case "blind":
                case "darkness": col = new Color(0.35f, 0.25f, 0.55f, 0.65f); break;
                // Any status not listed, such as stun, disease, slow or hide, gets a pale yellow
                // tint.
                default: col = new Color(1f, 0.86f, 0.30f, 0.48f); break;
            }

            string resEfp = MapStatusToEfp(type);
            if (!string.IsNullOrEmpty(resEfp))
            {
                // Mind-type statuses sit at the head height yLift. Movement ones sit lower and
                // smaller. Ground-pinned ones sit at the host's base.
                bool isMindCast = type == "stun" || type == "sleep" || type == "fear" || type == "panic" || type == "charm"
                    || type == "confusion" || type == "blind" || type == "darkness" || type == "myopia" || type == "hide";
                bool isMoveSlow = type == "slow" || type == "dull" || type == "parry_down";
                bool isGroundPinned = type == "root" || type == "freeze" || type == "stone";

                float yLift = 17.5f;
                float scaleMagnitude = 1f;
                if (host != null)
                {
                    bool sizedByCollider = false;
                    var hostCol = host.GetComponent<Collider>();
                    if (hostCol != null)
                    {
                        // Prefer collider height when available (ignores catalog scale fields that can be missing/ignored).
                        if (hostCol.bounds.size.y > 4f)
                        {
                            float boxHeight = hostCol.bounds.size.y;
                            // A collider 20 tall gives a yLift of 21.5 and a scale of about 1.21.
                            // One 40 tall is clamped to a yLift of 34 and a scale of 2.25.
                            yLift = Mathf.Clamp(boxHeight + 1.5f, 14.5f, 34f);
                            if (_mob != null)
                                scaleMagnitude = Mathf.Clamp(boxHeight / 16.5f, 0.85f, 2.25f);
                            sizedByCollider = true;
                        }
                    }
                    if (!sizedByCollider && _mob != null && _mob.Def != null && _mob.Def.scale > 0.1f)
                    {
                        // Fallback for monsters that weren't normalized: assume typical normalized height ~16.5.
                        scaleMagnitude = Mathf.Clamp(_mob.Def.scale, 0.85f, 2.1f);
                    }
                }

                // RENSAREN shows ailments over the whole body, not floating far above the head.
                float yOff = isGroundPinned ? 0f : isMindCast ? yLift : isMoveSlow ? (6.5f * scaleMagnitude) : (8.5f * scaleMagnitude);
                // At scale 1.5, slow-type statuses sit 9.75 up and other non-mind statuses 12.75
                // up. Mind statuses use yLift and ground-pinned ones use 0.
                Vector3 worldAnchor = transform.position + Vector3.up * yOff;
                // Mind statuses only follow half the size change: scale 2 gives 0.72 × 1.5 = 1.08,
                // while other statuses get 0.92 × 2 = 1.84.
                float efxScale = (isMindCast ? 0.72f : isMoveSlow ? 0.76f : 0.92f)
                    * (isMindCast ? Mathf.Lerp(1f, scaleMagnitude, 0.5f) : scaleMagnitude);
                // The effect is parented to this object and lives for the status duration. Init
                // returns only if the spawn reports success; otherwise it falls through to the
                // model and quad fallbacks.
                if (RensarenEfpRuntime.SpawnPhaseEfp(resEfp, worldAnchor, Quaternion.identity, col, dur, transform, efxScale, 0f, 1f, false, true))
                    return;
            }

            // When the catalog model is missing, these branches also fall through to the quad at
            // the end.
            if (type == "freeze" || type == "frostbite")
            {
                var icePrefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/fx_bms/byuk-ice-a.bms");
                if (icePrefab != null)
                {
                    _ring = Instantiate(icePrefab, transform);
                    RensarenEfpRuntime.StripColliders(_ring);
                    _ring.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                    // Freeze uses a larger ice model than frostbite.
                    _ring.transform.localScale = Vector3.one * (type == "freeze" ? 0.58f : 0.38f);
                    RensarenEfpRuntime.ApplyEfpMaterialRecursive(_ring, RensarenEfpRuntime.MakeEfpMaterial(null, col, true, -1f, 1f), false);
                    return;
                }
            }
            else if (type == "burn")
            {
                var firePrefab = RensarenDatabase.Instance?.Catalog?.GetModelPrefab("res/fx_bms/fire-ball.bms");
                if (firePrefab != null)
                {
                    _ring = Instantiate(firePrefab, transform);
                    RensarenEfpRuntime.StripColliders(_ring);
                    _ring.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                    _ring.transform.localScale = Vector3.one * 0.72f;
                    RensarenEfpRuntime.ApplyEfpMaterialRecursive(_ring, RensarenEfpRuntime.MakeEfpMaterial(null, col, true, -1f, 1f), false);
                    return;
                }
            }
            // Last resort: a quad with its collider removed, laid flat by a 90 degree X rotation.
            _ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(_ring.GetComponent<Collider>());
            _ring.transform.SetParent(transform, false);
            // The quad floats at 18.5 with size 8.5 for these head-level statuses. For all others
            // it sits at 0.7 with size 13.
            bool tall = type == "stun" || type == "sleep" || type == "fear" || type == "panic" || type == "charm"
                || type == "blind" || type == "darkness";
            _ring.transform.localPosition = new Vector3(0f, tall ? 18.5f : 0.7f, 0f);
            _ring.transform.localRotation = Quaternion.Euler(90, 0, 0);
            float s = tall ? 8.5f : 13f;
            _ring.transform.localScale = new Vector3(s, s, 1f);
            // Each status picks a texture, and the circle texture is used when the chosen one
            // cannot be resolved.
            Texture2D tex = RensarenEfpRuntime.ResolveVfxTexture(type == "shock" ? "vfx/lightning5" : type == "poison" || type == "disease" ? "vfx/ouras_hue" : type == "charm" ? "vfx/twincle_01" : "vfx/circle_double") ?? RensarenEfpRuntime.ResolveVfxTexture("vfx/circle_double");
            var rq = _ring.GetComponent<Renderer>();
            rq.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(tex, col, true, 1.45f, 1f);
        }

        void Update()
        {
            _rem -= Time.deltaTime;
            // Freeze and stone visuals stay still, while every other attached quad or model spins
            // 140 degrees per second.
            if (_ring != null && _type != "freeze" && _type != "stone")
                _ring.transform.Rotate(0, 140f * Time.deltaTime, 0);
            // With no monster given, only loss of the host or the timer ends the effect.
            bool gone = _host == null || (_mob != null && _mob.IsDead);
            if (_rem <= 0f || gone)
            {
                // Uses the definition scale × 0.9, clamped to 0.85–2, so scale 1.5 gives 1.35.
                // Without a definition it uses 0.9.
                float shatterScale = _mob != null && _mob.Def != null ? Mathf.Clamp(_mob.Def.scale * 0.9f, 0.85f, 2f) : 0.9f;
                // Break effects are spawned unparented at the host's position, because this object
                // is destroyed right after.
                if (_type == "freeze" && _host != null)
                    RensarenEfpRuntime.SpawnPhaseEfp("battle/status_bad_icing_off.efp",
                        _host.position, Quaternion.identity, new Color(0.45f, 0.88f, 1f), 1.35f, null, shatterScale, 0f, 1f, false, false);
                else if (_type == "stone" && _host != null)
                    RensarenEfpRuntime.SpawnPhaseEfp("battle/status_bad_stone_off.efp",
                        _host.position, Quaternion.identity, new Color(0.75f, 0.72f, 0.65f), 1.15f, null, shatterScale, 0f, 1f, false, false);
                Destroy(gameObject);
            }
        }
    }
}
