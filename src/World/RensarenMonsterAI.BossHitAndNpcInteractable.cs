/*
 * Drives two world-object behaviours and a small visual helper. The boss-hit path plays the
 * skill's hit sound, then passes a callback to the player-hit routine that rolls the skill's
 * knockback and status effects. The NPC component sets up a collider, an idle animation and a
 * screen-space nameplate with a quest badge, or, for a teleport gate, a larger collider, layered
 * spinning glyph quads and a fixed-colour plate. LateUpdate moves the plate each frame and snaps
 * the NPC to the ground once when it first comes near the camera. The plate lives under a separate
 * UI parent, so OnDestroy removes it explicitly.
 */
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        void ApplyBossHit(RensarenWorldManager wm, RensarenMobSkillDef pkSk, int raw, bool isMagic, bool forceNormalClient, int bMin, Vector3 away,
            string hitEfp, string fallbackStatus = "", float fallbackStatusChance = 0f)
        {
            // Does nothing once this monster or the player is dead, or while the world manager,
            // its stats or its player controller is missing.
            if (IsDead || wm == null || wm.Stats == null || wm.PlayerCtrl == null || wm.Stats.IsDead)
                return;
            if (pkSk != null && string.IsNullOrEmpty(pkSk.sfxHit) == false)
                RensarenAudioManager.Instance?.PlaySfxPitch(pkSk.sfxHit, 0.72f, 0.94f, 1.06f);
            // Statuses are passed as a callback, so they are applied only through the player-hit
            // routine rather than here.
            ApplyBossHitToPlayer(wm, raw, isMagic, forceNormalClient, hitEfp,
                () => ApplyMobSkillStatusesFromDef(wm, bMin, pkSk, away, fallbackStatus, fallbackStatusChance));
        }

        // Mob skill: knockback and status chances, applied after the boss hit lands.
        void ApplyMobSkillStatusesFromDef(RensarenWorldManager wm, int rawHit, RensarenMobSkillDef pkSk, Vector3 away, string fallbackStatus, float fallbackStatusChance)
        {
            // The incoming value is divided by six and floored at 18, for example 300 gives 50 and
            // 60 gives 18. It is passed as the strength of every status applied below.
            int bMin = Mathf.Max(18, rawHit / 6);
            // Knockback needs a distance above one unit and passes a 60% roll.
            if (pkSk != null && pkSk.knockbackDist > 1f && UnityEngine.Random.value < 0.6f)
                wm.PlayerCtrl.ApplyKnockback(away, pkSk.knockbackDist);

            bool applied = false;
            if (pkSk != null && string.IsNullOrEmpty(pkSk.statusEffect) == false)
            {
                // A chance of zero or less in the definition falls back to 40%. Range(0, 100)
                // returns 0 to 99, so a clamped chance of c percent succeeds in exactly c of 100
                // cases.
                int c = pkSk.statusChancePct > 0 ? pkSk.statusChancePct : 40;
                if (UnityEngine.Random.Range(0, 100) < Mathf.Clamp(c, 1, 100))
                {
                    // Durations of 0.5 s or less are treated as unset and become 6 s.
                    float d = pkSk.statusDurationSec > 0.5f ? pkSk.statusDurationSec : 6f;
                    wm.Stats.ApplyBadStatus(pkSk.statusEffect, d, bMin, 0, transform.position);
                    applied = true;
                }
            }

            // The fallback status is rolled only when the primary status did not land, whether it
            // was missing or failed its roll. Its chance is a 0 to 1 fraction, not a percent, and
            // it lasts a fixed 5 s.
            if (!applied && string.IsNullOrEmpty(fallbackStatus) == false && UnityEngine.Random.value < fallbackStatusChance)
                wm.Stats.ApplyBadStatus(fallbackStatus, 5f, bMin, 0, transform.position);

            // The second status is rolled independently of the first, defaults to 25% and always
            // lasts 6 s.
            if (pkSk != null && string.IsNullOrEmpty(pkSk.status2Effect) == false)
            {
                int c = pkSk.status2ChancePct > 0 ? pkSk.status2ChancePct : 25;
                if (UnityEngine.Random.Range(0, 100) < Mathf.Clamp(c, 1, 100))
                    wm.Stats.ApplyBadStatus(pkSk.status2Effect, 6f, bMin, 0, transform.position);
            }
        }
    }

    /// <summary>
    /// NPC world interactable: nameplate with quest badge above the model, idle animation.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public class RensarenNpcInteractable : MonoBehaviour
    {
        public RensarenNpcSpawnDef NpcDef { get; private set; }
        public bool IsTeleportGate { get; private set; }
        public RensarenCityDef GateCityDef { get; private set; }
        UnityEngine.UI.Text _nameLabel;
        UnityEngine.UI.Text _questBadge;
        Transform _worldRoot;
        RectTransform _plateRt;
        /// <summary>
        /// Set once so the ground snap in LateUpdate runs at most once for this NPC.
        /// </summary>
        bool _regroundedNearPlayer;
        /// <summary>
        /// Height above the pivot at which the nameplate is projected. CreateNameplate overwrites
        /// this default.
        /// </summary>
        float _plateYOffset = 22f;

        public void InitNpc(RensarenNpcSpawnDef def, Transform plateParent)
        {
            NpcDef = def;
            _worldRoot = transform;
            EnsureCollider(24f, 11f);
            PlayIdleAnimation();
            // Spreads plate heights over three levels so neighbouring NPCs' names overlap less.
            // For example, objId 7 gives 7 % 3 = 1, so the offset is 1.6 and the plate sits at
            // 23.1.
            float stagger = Mathf.Abs(def.objId) % 3 * 1.6f;
            CreateNameplate(plateParent, def.name, GetNpcColor(def.role), 21.5f + stagger);
            RefreshQuestBadge();
        }

        public void InitGate(RensarenCityDef city, Transform plateParent)
        {
            IsTeleportGate = true;
            GateCityDef = city;
            // Gates have no spawn definition, so one is built from the city data so that code
            // reading NpcDef works for gates too.
            NpcDef = new RensarenNpcSpawnDef
            {
                objId = city.gateId,
                code = city.gateCode,
                name = city.name + " — Cổng Dịch Chuyển",
                cityId = city.id,
                role = "teleport",
                greeting = "Đây là Cánh Cổng Không Gian tại " + city.name + ". Ngươi có thể chỉ định nơi đây làm điểm hồi thành / hồi sinh hoặc di chuyển tức thời tới các thành thị khác trên Con Đường Tơ Lụa.",
                mapIcon = "interface/worldmap/map/xy_ferry.ddj"
            };

            _worldRoot = transform;
            // The gate collider is much larger than an NPC's (82 by 46 against 24 by 11), which
            // gives it a larger target to hit.
            EnsureCollider(82f, 46f);
            PlayIdleAnimation();
            EnsurePortalVisuals();
            // Gates get no quest badge refresh here, and RefreshQuestBadge also skips them.
            CreateNameplate(plateParent, NpcDef.name, RensarenUiFactory.RensarenOwnerGuildColor, 34f);
        }

        /// <summary>Layered additive glyph rings around the teleport gate.</summary>
        void EnsurePortalVisuals()
        {
            var cat = RensarenDatabase.Instance?.Catalog;
            var addBase = Resources.Load<Material>("RENSAREN/RensarenVfxAddBase");
            // Prefers the shader of the additive base material and otherwise tries three shaders
            // by name. With none found, the gate gets no glyph visuals at all.
            Shader sh = addBase != null ? addBase.shader
                : (Shader.Find("RENSAREN/VfxAdditive") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
            if (sh == null)
                return;

            // Any of these textures can be null when the catalog or sprite is missing. The calls
            // below substitute the ring where they can, and a null ring leaves a tint-only quad.
            Texture2D ring = LoadPortalTex("vfx/portal_outcircle.png", cat);
            Texture2D runes = LoadPortalTex("vfx/portal_outsymbol.png", cat);
            Texture2D twirl = LoadPortalTex("vfx/portal_twirl.png", cat);

            Quaternion flat = Quaternion.Euler(90f, 0f, 0f);
            // The three ground layers are raised in small steps (0.45, 0.58, 0.72) so they sit at
            // distinct heights, and they spin at different rates and directions.
            SpawnPortalVfxQuad("PortalGroundOuter", new Vector3(0f, 0.45f, 0f), flat, 24f, ring,
                new Color(0.32f, 0.86f, 1f, 0.85f), 22f, false, cat, addBase, sh);
            SpawnPortalVfxQuad("PortalGroundRune", new Vector3(0f, 0.58f, 0f), flat, 21f, runes,
                new Color(0.55f, 0.94f, 1f, 0.92f), -34f, true, cat, addBase, sh);
            SpawnPortalVfxQuad("PortalGroundTwirl", new Vector3(0f, 0.72f, 0f), flat, 16f, twirl ?? ring,
                new Color(0.28f, 0.76f, 1f, 0.72f), 58f, false, cat, addBase, sh);
            SpawnPortalVfxQuad("PortalHaloMid", new Vector3(0f, 11.5f, 0f), flat, 15.5f, runes ?? ring,
                new Color(0.45f, 0.92f, 1f, 0.55f), 46f, true, cat, addBase, sh);
            SpawnPortalVfxQuad("PortalHaloTop", new Vector3(0f, 20.5f, 0f), flat, 10.5f, ring,
                new Color(0.62f, 0.96f, 1f, 0.45f), -64f, false, cat, addBase, sh);
            // The two vortex quads stand upright at 0° and 90° about Y and form a cross. Their
            // opposite spin signs make them turn against each other.
            SpawnPortalVfxQuad("PortalVortexA", new Vector3(0f, 11.5f, 0f), Quaternion.Euler(0f, 0f, 0f), 17.5f, runes ?? ring,
                new Color(0.35f, 0.88f, 1f, 0.65f), 38f, true, cat, addBase, sh);
            SpawnPortalVfxQuad("PortalVortexB", new Vector3(0f, 11.5f, 0f), Quaternion.Euler(0f, 90f, 0f), 17.5f, runes ?? ring,
                new Color(0.35f, 0.88f, 1f, 0.65f), -38f, true, cat, addBase, sh);
        }

        Texture2D LoadPortalTex(string rel, RensarenAssetCatalog cat)
        {
            Sprite sp = cat != null ? cat.GetUiSprite(rel) : null;
            return sp != null ? sp.texture : null;
        }

        Material MakePortalAdditiveMat(Texture2D tex, Color tint, float boost, Material addBase, Shader sh)
        {
            // Copies the base material when there is one, so its settings carry over. Otherwise a
            // plain material is built from the fallback shader.
            Material m = addBase != null ? new Material(addBase) : new Material(sh);
            if (tex != null)
            {
                // Every property is set only if the shader declares it, so the same call works for
                // any of the fallback shaders.
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                m.mainTexture = tex;
            }
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
            if (m.HasProperty("_Boost")) m.SetFloat("_Boost", boost);
            // 3100 places these quads after the default transparent queue (3000), so they draw
            // over ordinary transparent geometry.
            m.renderQueue = 3100;
            return m;
        }

        Transform SpawnPortalVfxQuad(string qName, Vector3 localPos, Quaternion localRot, float sz,
            Texture2D tex, Color col, float spinDegPerSec, bool pulse, RensarenAssetCatalog cat, Material addBase, Shader sh)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = qName;
            // The primitive's built-in collider is removed, so the glyph quads add no collision or
            // hit area beyond the gate's own capsule.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            // Scales only X and Y, because a quad is flat and sz is its side length in world
            // units.
            go.transform.localScale = new Vector3(sz, sz, 1f);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = MakePortalAdditiveMat(tex, col, 1.65f, addBase, sh);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The spin component reads localScale in Start, so the scale set above becomes its
            // pulse base.
            var spin = go.AddComponent<RensarenPortalVfxSpin>();
            spin.spinDegPerSec = spinDegPerSec;
            spin.pulseScale = pulse;
            return go.transform;
        }

        static Color GetNpcColor(string role)
        {
            switch (role)
            {
                case "teleport":
                case "ferry":
                case "flyship":
                    return RensarenUiFactory.RensarenOwnerGuildColor;
                default:
                    return RensarenUiFactory.RensarenNpcNameColor;
            }
        }

        void EnsureCollider(float height, float radius)
        {
            // An existing collider of any type is kept, and the given size is then ignored.
            if (GetComponent<Collider>() != null)
                return;
            var cap = gameObject.AddComponent<CapsuleCollider>();
            // Centring at half the height makes the capsule's bottom rest at the object's pivot.
            cap.center = new Vector3(0f, height * 0.5f, 0f);
            cap.height = height;
            cap.radius = radius;
        }

        void PlayIdleAnimation()
        {
            // Without model metadata there are no clips, so the model is left unanimated.
            var meta = GetComponent<RensarenModelMetadata>();
            if (meta == null)
                return;
            var anim = GetComponent<Animation>();
            if (anim == null) anim = gameObject.AddComponent<Animation>();
            // Animation is skipped while no renderer is visible, and the skinned meshes below are
            // set not to update off screen.
            anim.cullingType = AnimationCullingType.BasedOnRenderers;
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                if (renderers[ri] == null)
                    continue;
                renderers[ri].updateWhenOffscreen = false;
                renderers[ri].lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderers[ri].reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            if (meta.clips != null)
            {
                foreach (var clip in meta.clips)
                {
                    if (clip == null)
                        continue;
                    // Clips are registered under their own names, and a name already present is
                    // not added twice.
                    if (anim.GetClip(clip.name) == null)
                        anim.AddClip(clip, clip.name);
                }
            }

            // Попытка найти idle / stand
            var idle = meta.GetActionClip("default")
                ?? meta.FindClip("stand")
                ?? (meta.clips != null && meta.clips.Count > 0 ? meta.clips[0] : null);
            // The idle clip is chosen in order: the "default" action clip, a "stand" clip, then
            // the first listed clip. Both the clip and its animation state are set to loop.
            if (idle != null)
            {
                idle.wrapMode = WrapMode.Loop;
                anim[idle.name].wrapMode = WrapMode.Loop;
                anim.Play(idle.name);
            }
        }

        void CreateNameplate(Transform plateParent, string labelText, Color col, float yOffset)
        {
            // With no UI parent, no plate or labels are made, so both Refresh methods later return
            // early and LateUpdate does nothing.
            if (plateParent == null)
                return;
            var plate = new GameObject("NpcPlate_" + labelText);
            plate.transform.SetParent(plateParent, false);
            var pr = plate.AddComponent<RectTransform>();
            pr.sizeDelta = new Vector2(240f, 44f);

            var nameObj = new GameObject("Name");
            nameObj.transform.SetParent(plate.transform, false);
            var nr = nameObj.AddComponent<RectTransform>();
            // The text is laid out at 460 by 40 and scaled by half, so it fills 230 by 20 inside
            // the 240 by 44 plate.
            nr.sizeDelta = new Vector2(460f, 40f);
            nr.localScale = new Vector3(0.5f, 0.5f, 1f);
            _nameLabel = nameObj.AddComponent<UnityEngine.UI.Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_nameLabel, 22, col);
            _nameLabel.text = labelText;
            // Tagged so the localization pass leaves the name text alone, and RefreshNameplateText
            // sets it instead.
            nameObj.AddComponent<RensarenSkipLocalizationTag>();

            var badgeObj = new GameObject("QuestBadge");
            badgeObj.transform.SetParent(plate.transform, false);
            var badgeRt = badgeObj.AddComponent<RectTransform>();
            // Places the badge 20 units above the centre of the name.
            badgeRt.anchoredPosition = new Vector2(0f, 20f);
            badgeRt.sizeDelta = new Vector2(40f, 24f);
            _questBadge = badgeObj.AddComponent<UnityEngine.UI.Text>();
            _questBadge.font = _nameLabel.font;
            _questBadge.fontSize = 18;
            _questBadge.fontStyle = FontStyle.Bold;
            _questBadge.alignment = TextAnchor.MiddleCenter;
            _questBadge.raycastTarget = false;
            var badgeOutline = badgeObj.AddComponent<UnityEngine.UI.Outline>();
            badgeOutline.effectColor = Color.black;
            badgeOutline.effectDistance = new Vector2(1.2f, -1.2f);
            _questBadge.text = "";

            // The plate is stored last, and LateUpdate starts positioning it only once this is
            // set.
            _plateRt = pr;
            _plateYOffset = yOffset;
        }

        public void RefreshNameplateText()
        {
            if (_nameLabel == null) return;
            if (IsTeleportGate && GateCityDef != null)
            {
                // Rebuilds the gate name with the translated suffix and writes it back into
                // NpcDef, so later reads of the name match the label.
                string newName = GateCityDef.name + " — " + RensarenLocalization.TranslateUiText("Cổng Dịch Chuyển");
                if (NpcDef != null) NpcDef.name = newName;
                _nameLabel.text = newName;
            }
            else if (NpcDef != null)
            {
                _nameLabel.text = NpcDef.name;
            }
        }

        public void RefreshQuestBadge()
        {
            if (_questBadge == null || NpcDef == null || IsTeleportGate)
                return;
            var wm = RensarenWorldManager.Instance;
            if (wm == null || wm.Stats?.CharData == null)
            {
                _questBadge.text = "";
                return;
            }
            // State 2 shows "?" and state 1 shows "!", both in the same yellow. Any other value
            // clears the badge.
            int state = wm.GetNpcQuestBadgeState(NpcDef.code);
            if (state == 2)
            {
                _questBadge.text = "?";
                _questBadge.color = new Color(1f, 0.88f, 0.15f, 1f);
            }
            else if (state == 1)
            {
                _questBadge.text = "!";
                _questBadge.color = new Color(1f, 0.88f, 0.15f, 1f);
            }
            else
            {
                _questBadge.text = "";
            }
        }

        /// <summary>
        /// Plate positions hold screen pixels, set in LateUpdate, so they can be compared directly
        /// with the screen position. The test box is ±108 by ±18 (216 by 36 pixels) around the
        /// plate centre, and the first gate in ActiveNpcs order that matches is returned.
        /// </summary>
        public static RensarenNpcInteractable FindGateByNameplateAtScreenPos(Vector2 screenPos)
        {
            var wm = RensarenWorldManager.Instance;
            if (wm == null) return null;
            for (int i = 0; i < wm.ActiveNpcs.Count; i++)
            {
                var inst = wm.ActiveNpcs[i];
                if (inst == null || !inst.IsTeleportGate || inst._plateRt == null || !inst._plateRt.gameObject.activeInHierarchy)
                    continue;
                Vector3 p = inst._plateRt.position;
                if (Mathf.Abs(screenPos.x - p.x) <= 108f && Mathf.Abs(screenPos.y - p.y) <= 18f)
                    return inst;
            }
            return null;
        }

        void LateUpdate()
        {
            if (_plateRt == null)
                return;
            var cam = RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera;
            if (cam == null)
                return;
            // When NPC names are switched off, every plate is hidden except a gate's.
            if (!RensarenWorldWindowsUI.OptShowNpcNames && !IsTeleportGate)
            {
                if (_plateRt.gameObject.activeSelf)
                    _plateRt.gameObject.SetActive(false);
                return;
            }
            Vector3 camPos = cam.transform.position;
            Vector3 worldPos = transform.position;
            Vector3 to = worldPos - camPos;
            float sqr = to.sqrMagnitude;

            // The one-time ground snap runs once the NPC is within 260 units of the camera,
            // measured from the camera and not the player.
            if (!_regroundedNearPlayer && !IsTeleportGate && sqr < 260 * 260f && NpcDef != null)
            {
                _regroundedNearPlayer = true;
                // Boat-type NPCs (ferry, flyship, or a code containing WATERMAN) snap to a dock or
                // ground point, but only when that point is within 42 units. After any move the
                // camera vector is recomputed so the checks below use the new position.
                if (NpcDef.role == "ferry" || NpcDef.role == "flyship" ||
                    (NpcDef.code != null && NpcDef.code.IndexOf("WATERMAN", System.StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Vector3 d0 = RensarenWorldManager.SampleDockOrGroundPos(worldPos, worldPos.y);
                    if (Vector3.Distance(d0, worldPos) <= 42f)
                    {
                        worldPos = d0;
                        transform.position = worldPos;
                        to = worldPos - camPos;
                        sqr = to.sqrMagnitude;
                    }
                }
                else
                {
                    // Other NPCs sample the floor using their spawn height when the definition has
                    // one. The result is applied only if it is a number and differs by more than
                    // 0.2 and no more than 28 units, so tiny changes and large jumps are ignored.
                    float ry = NpcDef.pos != null && NpcDef.pos.Length >= 3 ? NpcDef.pos[1] : worldPos.y;
                    float sy = RensarenWorldManager.SampleNpcFloorY(worldPos, ry);
                    if (!float.IsNaN(sy) && Mathf.Abs(sy - worldPos.y) <= 28f && Mathf.Abs(sy - worldPos.y) > 0.2f)
                    {
                        worldPos.y = sy;
                        transform.position = worldPos;
                        to = worldPos - camPos;
                        sqr = to.sqrMagnitude;
                    }
                }
            }

            // View range scales with the sight option, for example 1.5 gives 397.5 units. The dot
            // test also hides plates more than 12 units behind the camera's view plane.
            float viewDist = 265f * RensarenWorldWindowsUI.OptCharSightMultiplier;
            if (sqr > viewDist * viewDist || Vector3.Dot(cam.transform.forward, to) <= -12f)
            {
                if (_plateRt.gameObject.activeSelf)
                    _plateRt.gameObject.SetActive(false);
                return;
            }
            Vector3 screenPos = cam.WorldToScreenPoint(new Vector3(worldPos.x, worldPos.y + _plateYOffset, worldPos.z));
            // A point behind or almost on the camera plane projects with a depth of 0.5 or less,
            // so its plate is hidden.
            bool wantOn = screenPos.z > 0.5f;
            if (_plateRt.gameObject.activeSelf != wantOn)
                _plateRt.gameObject.SetActive(wantOn);
            if (wantOn)
            {
                // Rounds to whole pixels so the text stays sharp, and writes only when the plate
                // moved more than 0.1 pixel, which avoids setting the position every frame.
                float nx = Mathf.Round(screenPos.x);
                float ny = Mathf.Round(screenPos.y);
                Vector3 cur = _plateRt.position;
                if (Mathf.Abs(cur.x - nx) > 0.1f || Mathf.Abs(cur.y - ny) > 0.1f)
                    _plateRt.position = new Vector3(nx, ny, 0f);
            }
        }

        public void FaceTowards(Vector3 worldTarget)
        {
            if (IsTeleportGate)
                return; // Gates do not turn
            Vector3 dir = worldTarget - transform.position;
            dir.y = 0f;
            // Height is ignored, and a target within 0.5 units horizontally gives no turn, since
            // its direction would be unreliable.
            if (dir.sqrMagnitude <= 0.25f)
                return;
            transform.rotation = RensarenPlayerController.LookRotationVisual(dir.normalized);
        }

        void OnDestroy()
        {
            // The plate lives under the separate UI parent, not this object, so it is not
            // destroyed with the NPC unless removed here.
            if (_plateRt != null) Destroy(_plateRt.gameObject);
        }
    }

    /// <summary>Spins a portal glyph quad and optionally pulses its scale.</summary>
    public class RensarenPortalVfxSpin : MonoBehaviour
    {
        public float spinDegPerSec = 30f;
        public bool pulseScale;
        Vector3 _baseScale;
        float _phase;

        void Start()
        {
            // Read in Start so the scale the spawner sets before the first frame becomes the base
            // for pulsing.
            _baseScale = transform.localScale;
            // A random starting phase between 0 and about 2π keeps the quads from pulsing in step.
            _phase = UnityEngine.Random.Range(0f, 6.28f);
        }

        void Update()
        {
            // Turns the quad in its own plane, and a negative rate turns it the other way.
            transform.Rotate(0f, 0f, spinDegPerSec * Time.deltaTime, Space.Self);
            if (pulseScale)
            {
                // Scale swings ±6.5% around the base, with a period of about 2.4 s (2π / 2.6). Z
                // is left unchanged.
                float k = 1f + 0.065f * Mathf.Sin(Time.time * 2.6f + _phase);
                transform.localScale = new Vector3(_baseScale.x * k, _baseScale.y * k, _baseScale.z);
            }
        }
    }
}
