/*
 * Spawns short-lived effect objects for movement clicks, hits, casts, skill impacts, level-ups,
 * kill rewards and floating damage numbers, building each from quads, trails, lights or UI images.
 * Textures are looked up in the database catalog through ResolveVfxTex, and every lookup falls
 * back to a soft-glow or ring texture generated in code, so an effect still appears when a catalog
 * image is missing. The generated textures, the slash ribbon mesh and the shaders are held in
 * static fields, built on first use and then reused. Each spawned object gets a lifetime or motion
 * component that receives its duration and scale values, and the larger effects such as skill
 * impacts are assembled from the primitive helpers near the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// RensarenVfxPlayer — fallback VFX kiểu RENSAREN: quầng quang, ring đất, beam, shockwave.
    /// </summary>
    public static class RensarenVfxPlayer
    {
        /// <summary>
        /// Lazily filled caches shared by every caller. Each getter builds its value only when the
        /// field compares equal to null, so a destroyed texture or mesh is rebuilt on the next
        /// request.
        /// </summary>
        private static Shader _additiveShader;
        private static Shader _alphaShader;
        private static Texture2D _softGlowTex;
        private static Texture2D _ringTex;
        private static Mesh _cachedSlashRibbonMesh;

        /// <summary>
        /// Shader.Find returns null when a shader is not in the build, so each ?? chain keeps the
        /// first name that exists. The additive and alpha choices are cached separately.
        /// </summary>
        private static Shader GetParticleShader(bool additive)
        {
            if (additive)
            {
                if (_additiveShader == null)
                {
                    _additiveShader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                                  ?? Shader.Find("Particles/Standard Unlit")
                                  ?? Shader.Find("Sprites/Default")
                                  ?? Shader.Find("Universal Render Pipeline/Unlit");
                }
                return _additiveShader;
            }
            if (_alphaShader == null)
            {
                _alphaShader = Shader.Find("Sprites/Default")
                            ?? Shader.Find("Universal Render Pipeline/Unlit");
            }
            return _alphaShader;
        }

        /// <summary>
        /// A null texture is replaced by the generated soft glow, so callers can pass an unresolved
        /// ResolveVfxTex result directly. Blending defaults to additive.
        /// </summary>
        private static Material MakeVfxMaterial(Texture2D tex, Color tint, bool additive = true)
        {
            return RensarenEfpRuntime.MakeEfpMaterial(tex ?? GetSoftGlowTexture(), tint, additive);
        }

        /// <summary>
        /// Builds a 64×64 white texture once, with alpha falling off from the centre. Distance is
        /// normalised so the inscribed circle has radius 1, and alpha is (1 − d)², giving 1 at the
        /// centre, 0.25 at half radius and 0 at the circle edge and in the corners.
        /// </summary>
        internal static Texture2D GetSoftGlowTexture()
        {
            if (_softGlowTex != null) return _softGlowTex;
            int sz = 64;
            var t = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            var pix = new Color[sz * sz];
            // The centre sits between pixels: (64 − 1) / 2 = 31.5, so the four middle pixels are
            // equally bright.
            float cx = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    float dx = (x - cx) / cx;
                    float dy = (y - cx) / cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a; // mềm hơn về rìa
                    pix[y * sz + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(pix);
            t.Apply();
            _softGlowTex = t;
            return t;
        }

        /// <summary>
        /// Builds a 128×128 white ring mask once. Alpha combines a bright Gaussian band at
        /// normalised radius 0.80, a weaker inner halo at 0.56 scaled to 0.55, and a tick pattern,
        /// and is forced to zero from radius 0.98 outward.
        /// </summary>
        public static Texture2D GetRingTexture()
        {
            if (_ringTex != null) return _ringTex;
            int sz = 128;
            var t = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            var pix = new Color[sz * sz];
            float cx = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    float dx = (x - cx) / cx;
                    float dy = (y - cx) / cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Peak of 1 at d = 0.80 with width 0.075. At d = 0.80 the halo term is about
                    // exp(−19), so alpha there is 1.
                    float core = Mathf.Exp(-Mathf.Pow((d - 0.80f) / 0.075f, 2f));
                    float halo = Mathf.Exp(-Mathf.Pow((d - 0.56f) / 0.055f, 2f)) * 0.55f;
                    // Inside the band from 0.58 to 0.78, sin(12θ) gives twelve lobes around the
                    // circle, each ranging from 0 to 0.7. The lobes are multiplied by the core
                    // term below, so they show only where the core band already has some strength.
                    float tick = (d > 0.58f && d < 0.78f) ? (0.35f + 0.35f * Mathf.Sin(Mathf.Atan2(dy, dx) * 12f)) : 0f;
                    float a = d < 0.98f ? Mathf.Clamp01((core + halo) + tick * core) : 0f;
                    pix[y * sz + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(pix);
            t.Apply();
            _ringTex = t;
            return t;
        }

        // ============================================================
        // PUBLIC ENTRY POINTS

        /// <summary>
        /// Resolve .ddj/.png UI texture for skill VFX.
        /// </summary>
        public static Texture2D ResolveVfxTex(string key)
        {
            // Returns null when the key is empty or when the database or catalog is not available,
            // and callers supply their own fallback texture.
            if (string.IsNullOrEmpty(key)) return null;
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) return null;
            // Normalises the key: backslashes become forward slashes, leading slashes are removed,
            // and a trailing .ddj or .png (four characters) is cut off. For example,
            // "effects\\foo.ddj" becomes "effects/foo".
            string trimmed = key.Replace('\\', '/').TrimStart('/');
            if (trimmed.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase)
                || trimmed.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(0, trimmed.Length - 4);
            // Tries the name with .png first and then without any extension, because catalog
            // sprites can be registered either way.
            var sp = cat.GetUiSprite(trimmed + ".png") ?? cat.GetUiSprite(trimmed);
            if (sp != null && sp.texture != null) return sp.texture;
            // Some builds ship effects under vfx/ only even if script says effect_ file
            if (!trimmed.StartsWith("vfx/", StringComparison.OrdinalIgnoreCase))
            {
                int slash = trimmed.LastIndexOf('/');
                string tail = slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
                sp = cat.GetUiSprite("vfx/" + tail + ".png") ?? cat.GetUiSprite("vfx/" + tail);
                if (sp != null && sp.texture != null) return sp.texture;
            }
            return null;
        }

        /// <summary>Parse #RRGGBB hoặc trả fallback.</summary>
        public static Color ParseHexColor(string hex, Color fallback)
        {
            // Any string that TryParseHtmlString accepts is used as given, such as #RRGGBB or
            // #RRGGBBAA. Null, empty or unparsable input returns the fallback colour unchanged.
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color c))
                return c;
            return fallback;
        }

        /// <summary>
        /// Puts a flat ring slightly above the clicked point. The catalog's selection-ring material
        /// is shared as-is, while the fallback builds a new tinted ring material on each call.
        /// </summary>
        public static void SpawnMoveIndicator(Vector3 pos)
        {
            GameObject root = new GameObject("Vfx_ClickMove");
            root.transform.position = pos + Vector3.up * 0.35f;

            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
            ring.transform.SetParent(root.transform, false);
            // A 90° turn about X lays the quad flat so it faces upward.
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ring.transform.localScale = new Vector3(9f, 9f, 1f);
            MeshRenderer rr = ring.GetComponent<MeshRenderer>();
            Material tplRing = RensarenDatabase.Instance.Catalog?.selectionRingMat;
            if (tplRing != null)
                rr.sharedMaterial = tplRing;
            else
                rr.material = MakeVfxMaterial(GetRingTexture(), new Color(0.45f, 0.92f, 1f, 0.85f));

            // The lifetime component receives a duration of 0.55 s and start and end scale values
            // of 1.25 and 0.2.
            var life = root.AddComponent<RensarenTimedExpandFade>();
            life.Init(0.55f, 1.25f, 0.2f);
        }

        /// <summary>
        /// Pairs an upright burst with a flat ring. With the default scale of 6, the burst is 8.7
        /// units at 8.5 units up and the ring is 6.9 units just above the ground.
        /// </summary>
        public static void SpawnHitBurst(Vector3 pos, Color col, float scale = 6f)
        {
            Texture2D burstTex = ResolveVfxTex("vfx/demage") ?? GetSoftGlowTexture();
            SpawnBillboardBurst(pos + Vector3.up * 8.5f, col, scale * 1.45f, 0.30f, burstTex, 0.6f, 1.85f);

            Texture2D ringTex = ResolveVfxTex("vfx/circle_double") ?? GetRingTexture();
            SpawnGroundRing(pos + Vector3.up * 0.45f, col, scale * 1.15f, 0.34f, ringTex, 110f);
        }

        /// <summary>
        /// Level-up feedback: the level-up EFP on an anchor that follows the character, plus a fading point light.
        /// </summary>
        public static void SpawnLevelUpPillar(Transform follow, float scale = 1f)
        {
            // Scale is clamped to 0.45–1.5. Light range follows the clamped scale, but intensity
            // uses the narrower clamp 0.65–1.15. For example, scale 2 gives range 78 and intensity
            // 5.98, while scale 0.3 gives range 23.4 and intensity 3.38.
            if (follow == null) return;
            float clampedScale = Mathf.Clamp(scale, 0.45f, 1.5f);
            // The anchor copies only the character's position, so the effect stays upright while
            // the character turns. It is destroyed after 3.85 s, which also removes the light
            // parented to it, and 3.65 s is passed to the EFP spawn.
            GameObject anchor = new GameObject("RensarenLevelUpAnchor");
            anchor.transform.position = follow.position;
            anchor.transform.rotation = Quaternion.identity;
            anchor.transform.localScale = Vector3.one * clampedScale;
            var followBehaviour = anchor.AddComponent<RensarenFollowPosOnly>();
            followBehaviour.target = follow;
            UnityEngine.Object.Destroy(anchor, 3.85f);
            RensarenEfpRuntime.SpawnPhaseEfp(
                "system/system_levelup.efp",
                follow.position,
                Quaternion.identity,
                Color.white,
                3.65f,
                anchor.transform);

            // The light sits 11.5 units above the anchor and is handed to a fade component with
            // 2.75 s and its starting intensity.
            var lightObj = new GameObject("RensarenLevelUpLight");
            lightObj.transform.SetParent(anchor.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 11.5f, 0f);
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.90f, 0.48f);
            light.range = 52f * clampedScale;
            light.intensity = 5.2f * Mathf.Clamp(clampedScale, 0.65f, 1.15f);
            var fade = lightObj.AddComponent<RensarenLevelUpLightFade>();
            fade.Init(light, 2.75f, light.intensity);
        }

        /// <summary>
        /// Reward orbs that burst out of a killed mob and fly to the player (EXP, SP, berserk).
        /// </summary>
        public static void SpawnKillSpiritOrbs(Vector3 mobCorePos, Transform playerTarget, long expGain, int spExpGain, int zerkGain, bool isUniqueBoss = false)
        {
            // The local function captures mobCorePos, playerTarget and isUniqueBoss. It builds one
            // orb from an outer quad, a core quad at 65% of the outer size, and a trail, then
            // hands their transforms and materials to the orb behaviour.
            void EmitOrb(int idx, int total, Texture2D outerTex, Texture2D coreTex, Color col, float size, float delay, string arriveEfp)
            {
                GameObject orb = new GameObject($"RensarenKillOrb_{idx}");
                orb.transform.position = mobCorePos;

                GameObject outer = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(outer.GetComponent<Collider>());
                outer.transform.SetParent(orb.transform, false);
                outer.transform.localScale = Vector3.one * size;
                MeshRenderer outerMr = outer.GetComponent<MeshRenderer>();
                outerMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outerMr.receiveShadows = false;
                // Three separate materials are created per orb and passed to the behaviour
                // together with the transforms.
                Material outerMat = RensarenEfpRuntime.MakeEfpMaterial(outerTex, col, true, 1.85f, 1f);
                outerMr.material = outerMat;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(core.GetComponent<Collider>());
                core.transform.SetParent(orb.transform, false);
                core.transform.localScale = Vector3.one * (size * 0.65f);
                MeshRenderer coreMr = core.GetComponent<MeshRenderer>();
                coreMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                coreMr.receiveShadows = false;
                Material coreMat = RensarenEfpRuntime.MakeEfpMaterial(coreTex, Color.white, true, 2.2f, 1f);
                coreMr.material = coreMat;

                TrailRenderer tr = orb.AddComponent<TrailRenderer>();
                tr.time = 0.28f;
                tr.minVertexDistance = 0.35f;
                tr.startWidth = size * 0.42f;
                tr.endWidth = 0.02f;
                tr.numCapVertices = 2;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                Material trailMat = RensarenEfpRuntime.MakeEfpMaterial(GetSoftGlowTexture(), col, true, 1.65f, 1f);
                tr.material = trailMat;
                var grad = new Gradient();
                grad.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(col, 0.35f),
                        new GradientColorKey(col, 1f),
                    },
                    new[]
                    {
                        new GradientAlphaKey(0.95f, 0f),
                        new GradientAlphaKey(0.6f, 0.5f),
                        new GradientAlphaKey(0f, 1f),
                    });
                tr.colorGradient = grad;

                // Orbs are spread evenly around a circle by index, each jittered by up to ±0.45
                // rad. With 7 orbs, orb 2 starts at about 1.80 rad. Bosses burst wider (radius
                // 14–26) and higher (up to 22) than normal mobs (radius 8–16, height up to 15).
                float ang = idx / (float)Mathf.Max(1, total) * Mathf.PI * 2f + UnityEngine.Random.Range(-0.45f, 0.45f);
                float radius = isUniqueBoss ? UnityEngine.Random.Range(14f, 26f) : UnityEngine.Random.Range(8f, 16f);
                Vector3 burstOffset = new Vector3(
                    Mathf.Cos(ang) * radius,
                    UnityEngine.Random.Range(6f, isUniqueBoss ? 22f : 15f),
                    Mathf.Sin(ang) * radius);
                float travelSec = UnityEngine.Random.Range(0.72f, 1.15f);
                // Only the first and last orb in the combined sequence receive true for the final
                // argument.
                orb.AddComponent<RensarenKillSpiritOrbBehaviour>().Init(mobCorePos, burstOffset, playerTarget, delay, travelSec,
                    size, col, arriveEfp, outer.transform, core.transform, outerMat, coreMat, trailMat,
                    idx == 0 || idx == total - 1);
            }

            // Nothing is spawned without a target, because every orb flies toward the player.
            if (playerTarget == null) return;

            Texture2D expTex = ResolveVfxTex("vfx/exp") ?? GetSoftGlowTexture();
            Texture2D expCoreTex = ResolveVfxTex("vfx/exp-1") ?? expTex;
            Texture2D spTex = ResolveVfxTex("vfx/sp") ?? GetSoftGlowTexture();
            Texture2D spCoreTex = ResolveVfxTex("vfx/sp-1") ?? spTex;
            Texture2D zerkTex = ResolveVfxTex("vfx/n-light-02red") ?? ResolveVfxTex("vfx/eu_multi_shine") ?? GetSoftGlowTexture();

            // Orb counts come from the gains unless the mob is a unique boss. For example, expGain
            // 60000, spExpGain 500 and zerkGain 0 give 5 + 2 + 0 = 7 orbs. Berserk orbs appear
            // only when zerkGain is positive or the mob is a boss.
            int expCount = isUniqueBoss ? 9 : (expGain >= 50000L ? 5 : 3);
            int spCount = isUniqueBoss ? 6 : (spExpGain >= 1000 ? 3 : 2);
            int zerkCount = isUniqueBoss ? 4 : (zerkGain >= 50 ? 2 : (zerkGain > 0 ? 1 : 0));
            int total = expCount + spCount + zerkCount;

            // orbIdx keeps running across all three loops, so the angles and the first and last
            // flags are spread over the whole set. Each group also starts a little later (0, 0.06
            // and 0.12 s) and staggers its own orbs.
            int orbIdx = 0;
            for (int j = 0; j < expCount; j++, orbIdx++)
                EmitOrb(orbIdx, total, expTex, expCoreTex, new Color(0.45f, 1f, 0.78f, 1f),
                    isUniqueBoss ? 4.2f : 3.2f, j * 0.055f, "battle/hwan_bws.efp");
            for (int j = 0; j < spCount; j++, orbIdx++)
                EmitOrb(orbIdx, total, spTex, spCoreTex, new Color(1f, 0.78f, 0.26f, 1f),
                    isUniqueBoss ? 4f : 3f, 0.06f + j * 0.065f, "battle/hwan_rws.efp");
            for (int j = 0; j < zerkCount; j++, orbIdx++)
                EmitOrb(orbIdx, total, zerkTex, spCoreTex, new Color(1f, 0.36f, 0.52f, 1f),
                    isUniqueBoss ? 4.8f : 3.6f, 0.12f + j * 0.08f, "battle/hwan_v.efp");
        }

        /// <summary>
        /// Passes a null skill, so the projectile takes the generic "bolt" look with the given
        /// colour.
        /// </summary>
        public static void SpawnProjectile(Vector3 from, Vector3 to, Color col, float duration = 0.24f)
        {
            SpawnSkillProjectile(null, from, to, col, duration);
        }

        /// <summary>
        /// Chooses the textures, tint and size used by SpawnPk2HitCount. Block, BlockPlayer, Miss,
        /// MissPlayer and Resist show one status image; the other kinds show digits.
        /// </summary>
        public enum RensarenHitCountKind
        {
            PlayerToMobNormal,   // tấn công cơ bản
            PlayerToMobCrit,     // chí mạng
            MobToPlayerNormal,   // mob → player
            MobToPlayerCrit,
            DotTick,
            Block,
            BlockPlayer,
            Miss,
            MissPlayer,
            Resist,
        }

        public static void SpawnPk2HitCount(
            Vector3 worldPos,
            int damage,
            RensarenHitCountKind kind,
            Color? customTint = null)
        {
            // Both this and the parent lookup return before anything is created, so nothing needs
            // cleaning up on these paths.
            if (!RensarenWorldWindowsUI.OptShowDamageNumbers) return;

            // Parent inside the world nameplate layer (or the world HUD canvas); if neither exists nothing spawns.
            var wm = RensarenWorldManager.Instance;
            Transform parent = wm != null ? (wm.WorldNameplateLayer ?? wm.WorldHudCanvas?.transform) : null;
            if (parent == null)
            {
                return;
            }

            var catalog = RensarenDatabase.Instance?.Catalog;

            GameObject go = new GameObject("Pk2HitCount");
            go.transform.SetParent(parent, false);
            RectTransform grt = go.AddComponent<RectTransform>();
            grt.sizeDelta = new Vector2(180f, 52f);
            grt.pivot = new Vector2(0.5f, 0.5f);
            CanvasGroup grp = go.AddComponent<CanvasGroup>();
            grp.interactable = false;
            grp.blocksRaycasts = false;

            // Only the two Crit kinds count as critical. They add a banner, use taller digits and
            // get extra height.
            bool isCritical = kind == RensarenHitCountKind.PlayerToMobCrit ||
                              kind == RensarenHitCountKind.MobToPlayerCrit;

            if (kind == RensarenHitCountKind.Block ||
                kind == RensarenHitCountKind.BlockPlayer ||
                kind == RensarenHitCountKind.Miss ||
                kind == RensarenHitCountKind.MissPlayer ||
                kind == RensarenHitCountKind.Resist)
            {
                // Each status kind maps to one hitcount image. Only Resist adds a shadow layer,
                // placed 1.4 units offset behind the banner in translucent black.
                string textureName = kind == RensarenHitCountKind.Block ? "interface/hitcount/blocking_player.png" :
                    kind == RensarenHitCountKind.BlockPlayer ? "interface/hitcount/blocking_enemy.png" :
                    kind == RensarenHitCountKind.Miss ? "interface/hitcount/miss_player.png" :
                    kind == RensarenHitCountKind.MissPlayer ? "interface/hitcount/miss_enemy.png" :
                    "interface/hitcount/resist.png";
                string shadowTextureName = kind == RensarenHitCountKind.Resist ? "interface/hitcount/resist_shadow.png" : null;
                Color statusTint = customTint ?? (kind == RensarenHitCountKind.Resist ? new Color(0.86f, 0.9f, 1f, 1f) : Color.white);
                // Resist is 88×31, the two block kinds are 76×29, and the two miss kinds are
                // 56×26.
                Vector2 statusSize = kind == RensarenHitCountKind.Resist ? new Vector2(88f, 31f) :
                    (kind == RensarenHitCountKind.Block || kind == RensarenHitCountKind.BlockPlayer ? new Vector2(76f, 29f) : new Vector2(56f, 26f));
                var statusSprite = catalog != null ? catalog.GetUiSprite(textureName) : null;
                if (statusSprite != null)
                {
                    if (!string.IsNullOrEmpty(shadowTextureName))
                    {
                        Sprite shadowSprite = catalog != null ? catalog.GetUiSprite(shadowTextureName) : null;
                        if (shadowSprite != null)
                            CreateHitCountLayer(grt, "Shadow", shadowSprite, new Vector2(1.4f, -1.4f), statusSize, new Color(0f, 0f, 0f, 0.72f));
                    }
                    CreateHitCountLayer(grt, "Banner", statusSprite, Vector2.zero, statusSize, statusTint);
                    grt.gameObject.AddComponent<RensarenPk2HitCountBehaviour>().Init(worldPos + Vector3.up * 15f, isCritical);
                }
                else
                {
                    // Without the status image, the empty UI object is removed and a text label is
                    // shown 10 units up. SpawnFloatingDamage adds a further 17.
                    UnityEngine.Object.Destroy(go);
                    string fallback = kind == RensarenHitCountKind.Resist ? "Kháng!" :
                        (kind == RensarenHitCountKind.Block || kind == RensarenHitCountKind.BlockPlayer ? "Đỡ đòn!" : "Trượt");
                    SpawnFloatingDamage(worldPos + Vector3.up * 10f, fallback, statusTint);
                }
                return;
            }

            // Negative damage is drawn as 0.
            string dmg = Mathf.Max(0, damage).ToString();
            // True for the two MobToPlayer kinds, which select the enemy digit skin and keep white
            // as the default tint.
            bool toMob = kind == RensarenHitCountKind.MobToPlayerNormal ||
                         kind == RensarenHitCountKind.MobToPlayerCrit;
            string skinPrefix = toMob ? "interface/hitcount/hitcount_enemy_"
                : "interface/hitcount/hitcount_player_";
            // A customTint always wins. Otherwise DoT ticks are orange, player criticals are
            // yellow, and everything else is white.
            Color tint = customTint
                ?? (toMob ? Color.white
                : kind == RensarenHitCountKind.DotTick ? new Color(1f, 0.72f, 0.30f, 1f)
                : isCritical ? new Color(1f, 0.91f, 0.23f, 1f)
                : Color.white);

            // Digit height: normal 24, critical 31, DoT 20; pitch is 80% of the digit width.
            float charH = isCritical ? 31f : (kind == RensarenHitCountKind.DotTick ? 20f : 24f);
            // Digits are laid out centred on the origin. For 1234 at normal size: height 24, width
            // 14.4, pitch 11.52, total width 3 × 11.52 + 14.4 = 48.96, first centre −17.28. The
            // digits then sit at −17.28, −5.76, 5.76 and 17.28.
            float charW = charH * 0.6f;        // PK2 numbers are thinner than tall
            float spacing = charW * 0.8f;
            float totalW = (dmg.Length - 1) * spacing + charW;
            float startX = -totalW * 0.5f + charW * 0.5f;

            bool anyDigit = false;

            // ---- Critical banner above the digits ----
            if (isCritical)
            {
                // Separate faces for player-inflicted vs mob-inflicted criticals.
                Sprite critSp = catalog != null
                    ? (catalog.GetUiSprite(toMob
                        ? "interface/hitcount/critical_enemy.png"
                        : "interface/hitcount/critical_player.png")
                       ?? catalog.GetUiSprite("interface/hitcount/critical.png"))
                    : null;
                // Without any critical image, the digits are still drawn with critical sizing and
                // tint.
                if (critSp != null)
                {
                    Vector2 bannerSz = new Vector2(88f, 22f);
                    // The banner's centre is half a digit height plus 9 above centre, which is
                    // 24.5 for critical 31-unit digits.
                    Vector2 bannerPos = new Vector2(0f, charH * 0.5f + 9f);
                    CreateHitCountLayer(grt, "CritBanner", critSp, bannerPos, bannerSz,
                        toMob ? Color.white : new Color(1f, 0.91f, 0.23f, 1f));
                }
            }

            for (int i = 0; i < dmg.Length; i++)
            {
                char c = dmg[i];
                if (c < '0' || c > '9') continue;
                // Looks for the skin-specific digit first and then the generic hitcount digit. A
                // digit with no sprite leaves a gap at its slot, because positions come from the
                // character index.
                Sprite dSp = catalog != null
                    ? (catalog.GetUiSprite($"{skinPrefix}{c}.png")
                       ?? catalog.GetUiSprite($"interface/hitcount/hitcount_{c}.png"))
                    : null;
                if (dSp == null) continue;
                anyDigit = true;
                Vector2 pos = new Vector2(startX + i * spacing, 0f);
                Vector2 cSz = new Vector2(charW, charH);
                CreateHitCountLayer(grt, $"D_{i}", dSp, pos, cSz, tint);
            }

            // If no digit image was found, the UI object is discarded and a text label is shown
            // instead.
            if (!anyDigit)
            {
                UnityEngine.Object.Destroy(go);
                SpawnFloatingDamage(worldPos, isCritical ? $"CHÍ MẠNG -{damage}" : $"-{damage}", tint, isCritical);
                return;
            }

            var beh = go.AddComponent<RensarenPk2HitCountBehaviour>();
            // Critical numbers start 17.5 units above the hit point instead of 15, which leaves
            // room for the banner.
            Vector3 wpos = worldPos + Vector3.up * (isCritical ? 17.5f : 15f);
            beh.Init(wpos, isCritical);
        }

        /// <summary>
        /// Each layer is anchored and pivoted at the centre of the parent, so pos is an offset from
        /// the hit-count centre. preserveAspect keeps the sprite's proportions inside the requested
        /// size.
        /// </summary>
        private static void CreateHitCountLayer(RectTransform parent, string name, Sprite sp,
            Vector2 pos, Vector2 size, Color tint)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            var crt = child.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(0.5f, 0.5f);
            crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            crt.anchoredPosition = pos;
            crt.sizeDelta = size;
            var img = child.AddComponent<UnityEngine.UI.Image>();
            img.sprite = sp;
            img.color = tint;
            img.raycastTarget = false;
            img.preserveAspect = true;
        }

        // -------- Legacy floating text (gold, HP potion, quest alerts) --------
        /// <summary>
        /// Cho combat damage/miss/block ưu tiên <see cref="SpawnPk2HitCount"/> (texture PK2); hàm này là fallback chữ.
        /// Vẫn giữ cho gold pickup, potion HP/MP, quest alert và các tin hệ thống ngắn không có texture PK2.
        /// </summary>
        public static void SpawnFloatingDamage(Vector3 worldPos, string text, Color col, bool isCrit = false)
        {
            // Shares the damage-number option with the hit counts, so gold, potion and quest text
            // are hidden too when it is off.
            if (!RensarenWorldWindowsUI.OptShowDamageNumbers) return;
            // Parent inside WorldNameplateLayer so WorldToScreenPoint projects to the correct pixel.
            var wm = RensarenWorldManager.Instance;
            Transform parent = wm != null ? (wm.WorldNameplateLayer ?? wm.WorldHudCanvas?.transform) : null;
            if (parent == null)
            {
                return;
            }

            GameObject go = new GameObject("FloatText");
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // The rect is drawn at half scale, so the font sizes of 25 or 34 appear about half as
            // large on screen.
            rt.sizeDelta = new Vector2(440f, 64f);
            rt.localScale = new Vector3(0.5f, 0.5f, 1f);

            Text txt = go.AddComponent<Text>();
            txt.font = RensarenUiFactory.DefaultFont;
            txt.fontSize = isCrit ? 34 : 25;
            txt.fontStyle = isCrit ? FontStyle.Bold : FontStyle.Normal;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Overflow;
            txt.color = col;
            // When CurrentLanguageId is 5 the text is shown as given. For any other id it passes
            // through TranslateUiText.
            txt.text = RensarenLocalization.CurrentLanguageId == 5 ? text : RensarenLocalization.TranslateUiText(text);
            txt.raycastTarget = false;

            // An Outline and a Shadow are stacked so the text stays readable against bright
            // effects.
            Outline outln = go.AddComponent<Outline>();
            outln.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outln.effectDistance = new Vector2(1.2f, -1.2f);
            Shadow shdw = go.AddComponent<Shadow>();
            shdw.effectColor = new Color(0f, 0f, 0f, 0.92f);
            shdw.effectDistance = new Vector2(1.8f, -2.2f);

            var beh = go.AddComponent<RensarenFloatingLabelBehaviour>();
            Vector3 wpos = worldPos + Vector3.up * 17f;
            beh.Init(wpos);
        }

        public static void SpawnCastVisual(RensarenSkillDef sk, RensarenCharacterAssembler asm, float castSec)
        {
            // Returns early when OptEffectMode is 1 or higher, or when the skill or character is
            // missing.
            if (sk == null || asm == null || RensarenWorldWindowsUI.OptEffectMode >= 1) return;
            Vector3 feet = asm.transform.position;
            Color cCol = ParseHexColor(sk.castColorHex, new Color(0.45f, 0.85f, 1f));
            cCol.a = 0.92f;
            // The ring lasts at least 0.28 s, even for instant casts.
            float dur = Mathf.Max(0.28f, castSec);
            Texture2D ringTex = ResolveVfxTex(sk.castTex) ?? ResolveVfxTex("vfx/eu_circle") ?? ResolveVfxTex("vfx/circle_double") ?? GetRingTexture();
            // The ring is parented to the character so it moves with them. Its size is 70% of the
            // AoE radius, capped at 36. For example, radius 30 gives 21 and radius 60 gives 36,
            // and skills with no radius (1 or less) use 14.
            SpawnGroundRing(feet + Vector3.up * 0.45f, cCol, sk.aoeRadius > 1f ? Mathf.Min(36f, sk.aoeRadius * 0.7f) : 14f, dur, ringTex, 150f, asm.transform);

            // Hand orbs are added only for magic skills and for buff, heal and imbue types. The
            // left-hand orb is skipped when it resolves to the same transform as the right.
            if (sk.isMagic || sk.skillType == "buff" || sk.skillType == "heal" || sk.skillType == "imbue")
            {
                Texture2D glow = ResolveVfxTex(sk.castTex) ?? GetSoftGlowTexture();
                Transform hand = asm.GetWeaponOrHandTransform(false);
                Transform handL = asm.GetWeaponOrHandTransform(true);
                if (hand != null) SpawnAttachedGlowOrb(hand, cCol, 3.6f, dur, glow);
                if (handL != null && handL != hand) SpawnAttachedGlowOrb(handL, cCol, 3.2f, dur, glow);
            }
        }

        /// <summary>
        /// Weapon-mounted mirage ribbon (buff skill).
        /// Lives under the weapon bone so it tracks the weapon pose; additive, tinted by the skill's mirage colour.
        /// </summary>
        public static RensarenWeaponMirageRibbon SpawnContinuousMirageRibbon(
            RensarenSkillDef sk, RensarenCharacterAssembler asm, float activeDur, bool leftHand = false)
        {
            // Returns null, creating nothing, when the duration is 0.05 s or less or when no blade
            // segment can be found on the chosen hand.
            if (asm == null || activeDur <= 0.05f) return null;
            if (!asm.TryGetWeaponBladeSegment(leftHand, out Transform weaponBone,
                out Vector3 root, out Vector3 tip) || weaponBone == null)
                return null;

            // Colour falls back from mirageHex to castColorHex to gold. Alpha uses mirageAlpha
            // (clamped) only above 0.05, and 0.65 otherwise.
            Color mCol = sk != null
                ? ParseHexColor(sk.mirageHex, ParseHexColor(sk.castColorHex, new Color(1f, 0.85f, 0.45f)))
                : new Color(1f, 0.92f, 0.65f);
            float mAlpha = (sk != null && sk.mirageAlpha > 0.05f)
                ? Mathf.Clamp01(sk.mirageAlpha) : 0.65f;
            mCol.a = mAlpha;
            Texture2D mTex = sk != null
                ? (ResolveVfxTex(sk.mirageTex) ?? ResolveVfxTex("vfx/etc_mirage_sword_smash"))
                : ResolveVfxTex("vfx/etc_mirage_sword_normal");
            // mirageLen is divided by 750 and clamped to 0.12–0.28. For example, 150 gives 0.2, 60
            // gives 0.12 and 300 gives 0.28. Values of 10 or less use 0.16.
            float ribbonLen = (sk != null && sk.mirageLen > 10)
                ? Mathf.Clamp(sk.mirageLen / 750f, 0.12f, 0.28f) : 0.16f;

            var host = new GameObject(leftHand ? "Vfx_WeaponMirageRibbon_L" : "Vfx_WeaponMirageRibbon");
            var ribbon = host.AddComponent<RensarenWeaponMirageRibbon>();
            ribbon.Init(weaponBone, root, tip, mTex ?? GetSoftGlowTexture(), mCol, activeDur,
                ribbonLen);
            return ribbon;
        }

        /// <summary>
        /// Mirage / slash trail: weapon ribbon plus, for non-weapon skills, an additive slash arc behind the character.
        /// </summary>
        public static void SpawnMirageSlashTrail(RensarenSkillDef sk, RensarenCharacterAssembler asm,
                                                 float dur = 0.42f,
                                                 float slashRotDeg = float.NaN)
        {
            if (asm == null) return;
            Color mCol = sk != null
                ? ParseHexColor(sk.mirageHex, ParseHexColor(sk.castColorHex, new Color(1f, 0.85f, 0.45f)))
                : new Color(1f, 0.92f, 0.65f);
            // Same colour chain as the ribbon, but the default alpha here is 0.72. The ribbon call
            // below recomputes its own colour and uses 0.65.
            mCol.a = (sk != null && sk.mirageAlpha > 0.05f) ? Mathf.Clamp01(sk.mirageAlpha) : 0.72f;
            Texture2D mTex = sk != null
                ? (ResolveVfxTex(sk.mirageTex) ?? ResolveVfxTex("vfx/etc_mirage_sword_smash"))
                : ResolveVfxTex("vfx/etc_mirage_sword_normal");

            // Primary weapon visual: blade ribbon tracks the actual sword mesh (not a screen-space quad).
            SpawnContinuousMirageRibbon(sk, asm, Mathf.Max(0.24f, dur));

            // Secondary slash arc behind the character, skipped for weapon skills.
            bool weaponSkill = sk != null && sk.baseCode != null &&
                (sk.baseCode.Contains("DOWNATTACK") || sk.baseCode.Contains("SMASH_") ||
                 sk.baseCode.Contains("CHAIN_") || sk.baseCode.Contains("SPECIAL_"));
            if (!weaponSkill)
            {
                // The arc is centred 10.2 units up and 1.4 units behind the character, facing
                // backwards.
                Vector3 back = -asm.transform.forward;
                Vector3 mid = asm.transform.position + Vector3.up * 10.2f + back * 1.4f;
                GameObject go = new GameObject("Vfx_SlashArc");
                go.transform.position = mid;
                // Without an angle the arc gets a random roll of ±32°. A given angle is offset by
                // −45°, so 90 rolls it by 45°.
                float zOff = float.IsNaN(slashRotDeg) ? UnityEngine.Random.Range(-32f, 32f) : (slashRotDeg - 45f);
                go.transform.rotation = Quaternion.LookRotation(back, Vector3.up) * Quaternion.AngleAxis(zOff, Vector3.forward);

                // The mesh is cached, so the first call's arguments fix its shape for all later
                // calls.
                go.AddComponent<MeshFilter>().sharedMesh = CreateCurvedSlashRibbonMesh(16, 6.4f, 11.4f, -66f, 66f);
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.material = MakeVfxMaterial(mTex ?? GetSoftGlowTexture(), mCol, true);

                var lifeSlash = go.AddComponent<RensarenTimedExpandFade>();
                lifeSlash.Init(0.24f, 0.88f, 1.18f);
            }
        }

        /// <summary>Cached double-sided curved ribbon mesh for the slash arc.</summary>
        private static Mesh CreateCurvedSlashRibbonMesh(int segs, float innerR, float outerR,
                                                       float startDeg, float endDeg)
        {
            // Later calls return the cached mesh whatever arguments they pass.
            if (_cachedSlashRibbonMesh != null) return _cachedSlashRibbonMesh;

            // Each of the segs + 1 steps adds an inner and an outer vertex. With 16 segments that
            // makes 34 vertices and 16 × 12 = 192 indices, holding a front and a back pair of
            // triangles per quad.
            int vc = (segs + 1) * 2;
            var verts = new Vector3[vc];
            var uvs = new Vector2[vc];
            var tris = new int[segs * 12];
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                float aDeg = Mathf.Lerp(startDeg, endDeg, t);
                float aRad = aDeg * Mathf.Deg2Rad;
                // The inner edge moves from outerR − 0.6 at both tips to innerR in the middle.
                // With the arc's values, the band is 0.6 thick at the ends and 5.0 thick at the
                // centre angle.
                float curve = Mathf.Sin(t * Mathf.PI);
                float r = Mathf.Lerp(outerR - 0.6f, innerR, Mathf.Pow(curve, 0.45f));
                // Angle 0 points along +Z in the XZ plane, so the arc sweeps symmetrically across
                // the object's forward axis.
                float cx = Mathf.Sin(aRad);
                float cz = Mathf.Cos(aRad);
                verts[i * 2] = new Vector3(cx * r, 0f, cz * r);
                verts[i * 2 + 1] = new Vector3(cx * outerR, 0f, cz * outerR);
                uvs[i * 2] = new Vector2(t, 0f);
                uvs[i * 2 + 1] = new Vector2(t, 1f);
                if (i < segs)
                {
                    int v0 = i * 2;
                    // Each segment owns 12 index slots starting at i × 12: six for the front
                    // winding and six for the reversed back winding.
                    int q = i * 2 * 6;
                    tris[q] = v0;
                    tris[q + 1] = v0 + 2;
                    tris[q + 2] = v0 + 1;
                    tris[q + 3] = v0 + 1;
                    tris[q + 4] = v0 + 2;
                    tris[q + 5] = v0 + 3;
                    // Back faces so the ribbon is visible from both sides
                    int q2 = q + 6;
                    tris[q2] = v0;
                    tris[q2 + 1] = v0 + 1;
                    tris[q2 + 2] = v0 + 2;
                    tris[q2 + 3] = v0 + 1;
                    tris[q2 + 4] = v0 + 3;
                    tris[q2 + 5] = v0 + 2;
                }
            }
            var mesh = new Mesh { name = "RensarenCurvedSlashRibbon" };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _cachedSlashRibbonMesh = mesh;
            return mesh;
        }

        public static void SpawnSkillProjectile(RensarenSkillDef sk, Vector3 from, Vector3 to,
                                                Color fallbackCol,
                                                float duration = 0.22f)
        {
            // Colour falls back from castColorHex to hitColorHex to the caller's colour, and alpha
            // is always forced to 1.
            Color pCol = sk != null
                ? ParseHexColor(sk.castColorHex, ParseHexColor(sk.hitColorHex, fallbackCol))
                : fallbackCol;
            pCol.a = 1f;
            Texture2D tex = sk != null
                ? (ResolveVfxTex(sk.hitTex) ?? ResolveVfxTex(sk.castTex) ?? GetSoftGlowTexture())
                : GetSoftGlowTexture();
            // A null skill or null vfxKind gives "bolt". Arrow and wave kinds get a smaller 3.4
            // head, and only arrow gets the thin 1.4 trail.
            var vfxKind = sk?.vfxKind ?? "bolt";
            GameObject p = new GameObject("Vfx_Proj_" + vfxKind);
            p.transform.position = from;
            // Points the root at the target so the trail starts along the flight line. The head
            // quad is then billboarded to face the camera.
            p.transform.LookAt(to);
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(p.transform, false);
            core.transform.localScale = vfxKind == "arrow" || vfxKind == "wave"
                ? new Vector3(3.4f, 3.4f, 1f)
                : new Vector3(5.8f, 5.8f, 1f);
            core.GetComponent<MeshRenderer>().material = MakeVfxMaterial(tex, pCol, true);
            core.AddComponent<RensarenBillboardFaceCamera>();

            TrailRenderer tr = p.AddComponent<TrailRenderer>();
            tr.time = 0.16f;
            tr.startWidth = vfxKind == "arrow" ? 1.4f : 3.2f;
            tr.endWidth = 0.2f;
            tr.material = MakeVfxMaterial(GetSoftGlowTexture(), pCol, true);
            tr.startColor = pCol;
            tr.endColor = new Color(pCol.r, pCol.g, pCol.b, 0f);

            // Movement from start to target over the given duration is handed to the flight
            // component, together with the skill and colour.
            var fly = p.AddComponent<RensarenSkillProjectileFlight>();
            fly.Init(sk, from, to, duration, pCol);
        }

        public static void SpawnSkillImpactVfx(RensarenSkillDef sk, Vector3 targetPos, bool isAoE = false)
        {
            // Without a skill, a generic golden hit burst at scale 5.5 is shown.
            if (sk == null)
            {
                SpawnHitBurst(targetPos, new Color(1f, 0.85f, 0.35f), 5.5f);
                return;
            }
            Color cCol = ParseHexColor(sk.castColorHex, new Color(1f, 0.82f, 0.35f));
            Color hCol = ParseHexColor(sk.hitColorHex, cCol);
            cCol.a = 0.95f;
            hCol.a = 0.95f;
            // The hit texture drives bursts and beams, and the cast texture drives rings. Each
            // falls back to a catalog default and then to a generated texture.
            Texture2D hitTex = ResolveVfxTex(sk.hitTex) ?? ResolveVfxTex("vfx/demage") ?? GetSoftGlowTexture();
            Texture2D ringTex = ResolveVfxTex(sk.castTex) ?? ResolveVfxTex("vfx/circle_double") ?? GetRingTexture();
            // For AoE hits, 60% of the radius is clamped to 10–34. For example, radius 40 gives
            // 24, radius 10 gives 10 and radius 80 gives 34. Single-target hits use 11.
            float blastScale = isAoE && sk.aoeRadius > 1f ? Mathf.Clamp(sk.aoeRadius * 0.6f, 10f, 34f) : 11f;
            // A null vfxKind becomes "slash", which has no case of its own and so uses the default
            // burst and ring.
            switch (sk.vfxKind ?? "slash")
            {
                case "meteor":
                    SpawnMeteorDrop(targetPos, cCol, hCol, hitTex, ringTex, blastScale);
                    break;
                case "pillar":
                    // The pillar passes the cast colour as its ring tint and the hit colour as its
                    // beam tint. The heal and holy case below swaps them.
                    SpawnElementalPillar(targetPos, cCol, hCol, hitTex, ringTex, blastScale, 0.48f);
                    break;
                case "nova":
                case "frost":
                    SpawnBillboardBurst(targetPos + Vector3.up * 8.5f, hCol, blastScale * 1.15f, 0.42f, hitTex, 0.6f, 1.75f);
                    SpawnGroundRing(targetPos + Vector3.up * 0.45f, cCol, blastScale * 1.6f, 0.55f, ringTex, 135f);
                    SpawnRadialSpikes(targetPos, hCol, 6, blastScale * 0.55f, 0.45f, hitTex);
                    break;
                case "note":
                    SpawnGroundRing(targetPos + Vector3.up * 0.55f, cCol, blastScale * 1.5f, 0.55f, ringTex, 180f);
                    SpawnGroundRing(targetPos + Vector3.up * 4.5f, hCol, blastScale * 1.25f, 0.48f, ringTex, -160f);
                    SpawnBillboardBurst(targetPos + Vector3.up * 9f, cCol, 9f, 0.40f, hitTex, 0.6f, 1.5f);
                    break;
                case "heal":
                case "holy":
                    SpawnGroundRing(targetPos + Vector3.up * 0.45f, hCol, 15f, 0.85f, ringTex, 95f);
                    SpawnElementalPillar(targetPos, hCol, cCol, hitTex, ringTex, 10f, 0.65f);
                    break;
                case "curse":
                    SpawnGroundRing(targetPos + Vector3.up * 0.45f, cCol, 14f, 0.65f, ringTex, -120f);
                    SpawnBillboardBurst(targetPos + Vector3.up * 9f, hCol, 10f, 0.48f, hitTex, 0.6f, 1.65f);
                    break;
                case "spin":
                    // A fast 540°/s spin ring is raised to waist height and prefers the skill's
                    // mirage texture.
                    SpawnGroundRing(targetPos + Vector3.up * 6.5f, cCol, blastScale * 1.4f, 0.36f, ResolveVfxTex(sk.mirageTex) ?? ringTex, 540f);
                    SpawnBillboardBurst(targetPos + Vector3.up * 8.5f, hCol, 10f, 0.3f, hitTex, 0.7f, 1.75f);
                    break;
                case "wall":
                case "aura":
                case "speed":
                case "imbue":
                case "stealth":
                    SpawnGroundRing(targetPos + Vector3.up * 0.5f, cCol, 14f, 0.75f, ringTex, 120f);
                    SpawnGroundRing(targetPos + Vector3.up * 7.5f, hCol, 12f, 0.6f, ringTex, -140f);
                    SpawnBillboardBurst(targetPos + Vector3.up * 9.5f, cCol, 11f, 0.45f, hitTex, 0.7f, 1.5f);
                    break;
                default:
                    // Single-target hits use a fixed burst of 9 and a ring of 9.5. AoE hits scale
                    // both from blastScale.
                    SpawnBillboardBurst(targetPos + Vector3.up * 8.5f, hCol, isAoE ? blastScale : 9f, 0.30f, hitTex, 0.6f, 1.75f);
                    SpawnGroundRing(targetPos + Vector3.up * 0.45f, cCol, isAoE ? blastScale * 1.35f : 9.5f, 0.34f, ringTex, 120f);
                    break;
            }
        }

        // =========================================================================
        // Primitives
        static void SpawnBillboardBurst(Vector3 pos, Color col, float scale, float dur, Texture2D tex, float s0, float s1)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.name = "Vfx_Burst";
            q.transform.position = pos;
            q.transform.localScale = Vector3.one * scale;
            q.GetComponent<MeshRenderer>().material = MakeVfxMaterial(tex, col, true);
            q.AddComponent<RensarenBillboardFaceCamera>();
            var life = q.AddComponent<RensarenTimedExpandFade>();
            life.Init(dur, s0, s1);
        }

        /// <summary>
        /// When follow is given, the ring is parented to it first. Position and rotation are then
        /// set in world space, so pos is still a world point, but localScale becomes relative to
        /// the parent's scale.
        /// </summary>
        static void SpawnGroundRing(Vector3 pos, Color col, float scale, float dur, Texture2D tex, float spinDegPerSec, Transform follow = null)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.name = "Vfx_Ring";
            if (follow != null) q.transform.SetParent(follow, false);
            q.transform.position = pos;
            q.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            q.transform.localScale = Vector3.one * scale;
            q.GetComponent<MeshRenderer>().material = MakeVfxMaterial(tex ?? GetRingTexture(), col, true);
            var life = q.AddComponent<RensarenSpinExpandFade>();
            // Every ring passes 0.45 and 1.35 as its scale values, along with its own duration and
            // spin rate. A negative spin turns the ring the other way.
            life.Init(dur, 0.45f, 1.35f, spinDegPerSec);
        }

        /// <summary>
        /// The ring lasts 0.14 s longer than the beams and is 1.65 times the pillar width.
        /// </summary>
        static void SpawnElementalPillar(Vector3 pos, Color cCol, Color hCol, Texture2D hTex, Texture2D rTex, float width, float dur = 0.48f)
        {
            SpawnGroundRing(pos + Vector3.up * 0.45f, cCol, width * 1.65f, dur + 0.14f, rTex, 150f);
            // The hit texture is used for the beams unless it is null or the generated soft glow.
            // In that case the catalog lightning texture is tried first.
            Texture2D bt = hTex != null && hTex != GetSoftGlowTexture() ? hTex : (ResolveVfxTex("vfx/lightning") ?? GetSoftGlowTexture());
            for (int i = 0; i < 2; i++)
            {
                GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                q.name = "Vfx_BeamPlane";
                q.transform.position = pos + Vector3.up * 12f;
                // The two beam planes are rotated 90° apart (22° and 112°), so the column reads
                // from any horizontal viewing angle. The second plane is tinted 45% toward white.
                q.transform.rotation = Quaternion.Euler(0f, i * 90f + 22f, 0f);
                // Beams are 26 units tall, centred 12 units up, and at least 8 units wide.
                q.transform.localScale = new Vector3(Mathf.Max(8f, width * 0.85f), 26f, 1f);
                q.GetComponent<MeshRenderer>().material = MakeVfxMaterial(bt, i == 0 ? hCol : Color.Lerp(hCol, Color.white, 0.45f), true);
                var life = q.AddComponent<RensarenTimedExpandFade>();
                life.Init(dur, 0.7f, 1.35f);
            }
            SpawnBillboardBurst(pos + Vector3.up * 10f, Color.Lerp(cCol, Color.white, 0.35f), width * 1.2f, dur * 0.85f, hTex, 0.55f, 1.55f);
        }

        static void SpawnMeteorDrop(Vector3 targetPos, Color cCol, Color hCol, Texture2D hTex, Texture2D rTex, float blastScale)
        {
            SpawnGroundRing(targetPos + Vector3.up * 0.45f, cCol, blastScale * 1.6f, 0.65f, rTex, 190f);
            // The meteor starts 38 units above the target and offset sideways, then flies to 3
            // units above the target in 0.24 s. blastScale × 1.1 is also passed to the flight
            // component.
            Vector3 from = targetPos + new Vector3(-9f, 38f, -7f);
            GameObject root = new GameObject("Vfx_Meteor");
            root.transform.position = from;
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(root.transform, false);
            q.transform.localScale = new Vector3(11f, 11f, 1f);
            q.GetComponent<MeshRenderer>().material = MakeVfxMaterial(hTex, cCol, true);
            q.AddComponent<RensarenBillboardFaceCamera>();
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(root.transform, false);
            core.transform.localScale = new Vector3(6.5f, 6.5f, 1f);
            core.GetComponent<MeshRenderer>().material = MakeVfxMaterial(GetSoftGlowTexture(), Color.Lerp(hCol, Color.white, 0.55f), true);
            core.AddComponent<RensarenBillboardFaceCamera>();
            TrailRenderer tr = root.AddComponent<TrailRenderer>();
            tr.time = 0.28f;
            tr.startWidth = 6.5f;
            tr.endWidth = 0.6f;
            tr.material = MakeVfxMaterial(GetSoftGlowTexture(), cCol, true);
            tr.startColor = cCol;
            tr.endColor = new Color(hCol.r, hCol.g, hCol.b, 0f);
            root.AddComponent<RensarenSkillProjectileFlight>().Init(null, from, targetPos + Vector3.up * 3f, 0.24f, hCol, blastScale * 1.1f);
        }

        /// <summary>
        /// Places count bursts evenly around a circle at 5.5 units up. With count 6 they sit 60°
        /// apart.
        /// </summary>
        static void SpawnRadialSpikes(Vector3 pos, Color col, int count, float radius, float dur, Texture2D tex)
        {
            for (int i = 0; i < count; i++)
            {
                float a = (i / (float)count) * Mathf.PI * 2f;
                Vector3 off = new Vector3(Mathf.Cos(a) * radius, 5.5f, Mathf.Sin(a) * radius);
                SpawnBillboardBurst(pos + off, col, 6.2f, dur, tex, 0.5f, 1.35f);
            }
        }

        /// <summary>
        /// The orb is parented at the bone's origin, so it follows the hand through animation.
        /// </summary>
        static void SpawnAttachedGlowOrb(Transform parentBone, Color col, float size, float dur, Texture2D tex)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.name = "Vfx_HandOrb";
            q.transform.SetParent(parentBone, false);
            q.transform.localPosition = Vector3.zero;
            q.transform.localScale = Vector3.one * size;
            q.GetComponent<MeshRenderer>().material = MakeVfxMaterial(tex, col, true);
            q.AddComponent<RensarenBillboardFaceCamera>();
            var life = q.AddComponent<RensarenTimedExpandFade>();
            life.Init(dur, 0.7f, 1.3f);
        }

        /// <summary>
        /// Adds the aura component to the player at most once, no matter how often it is called. It
        /// does nothing while there is no player controller.
        /// </summary>
        public static void EnsureBuffAuraEmitter(RensarenWorldManager wm)
        {
            if (wm?.PlayerCtrl == null) return;
            if (wm.PlayerCtrl.GetComponent<RensarenBuffAuraBehaviour>() == null)
                wm.PlayerCtrl.gameObject.AddComponent<RensarenBuffAuraBehaviour>();
        }

        private static readonly Dictionary<string, Material> _matCache
            = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Copies the target's position each frame without inheriting its rotation or scale.</summary>
        private class RensarenFollowPosOnly : MonoBehaviour
        {
            /// <summary>
            /// Copying in LateUpdate uses the target's position after its movement for the frame.
            /// Rotation and scale stay as they were set when the object was created.
            /// </summary>
            public Transform target;

            private void LateUpdate()
            {
                if (target != null)
                    transform.position = target.position;
            }
        }
    }
}
