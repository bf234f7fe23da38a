/*
 * Prepares a spawned monster and its overhead nameplate, then handles aggro and status effects
 * during play. Init records the definition, grade, respawn delay and spawn points, and resets
 * combat and status state. It then measures renderer bounds to size a capsule collider and head
 * height, sets up legacy animation and the graphics enhancer, builds the plate, and hides a unique
 * boss whose world respawn timer is still running. CreatePlate builds the plate once;
 * RefreshPlateGradeVisuals restyles it and can be re-run through RefreshNameplateText. Init must
 * run before the aggro, taunt and status methods, which rely on Def and the plate fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Def must be non-null, because it is read directly. altPositions is a flat array of x, y,
        /// z triples that adds spawn points beside homePos.
        /// </summary>
        public void Init(RensarenMobDef def, Vector3 homePos, float radius, Transform plateParent, int grade = 0,
            float respawnSec = 10f, string zoneName = "", float[] altPositions = null)
        {
            Def = def;
            // Rarity 3 forces grade 3 whatever grade the caller passes, and this initial grade is
            // kept separately from SpawnGrade.
            _initialSpawnGrade = def.rarity == 3 ? 3 : grade;
            SpawnGrade = _initialSpawnGrade;
            // Picks the delay in this order: an argument above one second, then def.respawnSec
            // above one second, then a fixed value by type. For example, with both values at 0 on
            // a giant, the result is 60 seconds.
            RespawnSec = respawnSec > 1f ? respawnSec : (def.respawnSec > 1f ? def.respawnSec : (IsUniqueBoss ? 180f : (IsGiant ? 60f : (IsChampion ? 25f : 10f))));
            SpawnZoneName = string.IsNullOrEmpty(zoneName) ? (def.zoneName ?? "") : zoneName;
            _homePos = homePos;
            // The last safe position starts at home so a fallback position exists before the mob
            // first moves.
            _lastSafeMobPos = homePos;
            _checkedInitialGroundLift = false;

            _altHomePositions = null;
            // At least one full triple is needed. Entry 0 of the list is homePos itself, so
            // _altSpawnIdx 0 means the home point. For example, 7 floats give capacity 3, two
            // added points and an ignored trailing float.
            if (altPositions != null && altPositions.Length >= 3)
            {
                _altHomePositions = new List<Vector3>(altPositions.Length / 3 + 1);
                _altHomePositions.Add(homePos);
                // The pi + 2 bound stops the loop from reading a partial triple at the end of the
                // array.
                for (int pi = 0; pi + 2 < altPositions.Length; pi += 3)
                    _altHomePositions.Add(new Vector3(altPositions[pi], altPositions[pi + 1], altPositions[pi + 2]));
            }
            
            _altSpawnIdx = 0;
            NextRespawnTime = 0f;

            // The patrol radius never drops below 20, even when the caller passes 0 or a negative
            // value.
            _patrolRadius = Mathf.Max(20f, radius);
            _isReturning = false;
            AiState = RensarenMonsterState.Idle;
            // A random breathing phase, which is also passed to the graphics enhancer, keeps
            // nearby mobs from moving in step.
            _mobBreathPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

            EnhanceMobModelClarity(gameObject);
            ApplyGradeStatsAndScale();
            // Scale is read after ApplyGradeStatsAndScale, so every bounds-to-local conversion
            // below uses the graded scale.
            float ws = transform.localScale.x;
            IsDead = false;
            _statusEffect = ""; _statusTimer = 0f; _statusMaxDuration = 1f; _statusDotDmg = 0;
            _kdEnterTimer = 0f;
            _skillCycleIdx = 0;
            // Each skill gets one cooldown slot. The array is null when the definition lists no
            // skills, so readers must check for null.
            _skillReadyAt = def.skills != null && def.skills.Length > 0 ? new float[def.skills.Length] : null;
            _debuffTimers.Clear(); _debuffMaxTimers.Clear(); _debuffMagnitudes.Clear();

            // ---- Collider + body height (world-scale tuned in ApplyGradeStatsAndScale) ----
            float bodyH = 22f, colR = def.collisionRadius > 1.5f ? Mathf.Clamp(def.collisionRadius / Mathf.Max(0.2f, ws), 6f, 52f) : 10f;
            // The true argument includes inactive children, so hidden parts still count toward the
            // bounds.
            var renderers = GetComponentsInChildren<Renderer>(true);
            if (renderers != null && renderers.Length > 0)
            {
                bool any = false;
                // The default Bounds contains the origin. Seeding from the first valid renderer
                // stops the origin from being merged into the body size.
                Bounds b = new Bounds();
                for (int ri = 0; ri < renderers.Length; ri++)
                {
                    var r = renderers[ri];
                    if (r == null) continue;
                    if (_gradeAuraGo != null && r.transform.IsChildOf(_gradeAuraGo.transform))
                        continue; // gold tier ring/mote/aura overlays must not inflate body height or HP-bar placement
                    if (r.bounds.size.sqrMagnitude < 0.001f)
                        continue; // culled / default mesh bounds
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }

                if (any)
                {
                    // A unique boss whose mesh bottom sits 1 to 28 units below the pivot has its
                    // children raised once. For example, bottomRel -10 with ws 2 gives a local
                    // shift of 5, which is 10 world units.
                    if (IsUniqueBoss && !_appliedVisualGroundLift)
                    {
                        float bottomRel = b.min.y - transform.position.y;
                        if (bottomRel < -1f && bottomRel > -28f)
                        {
                            float shiftLocal = (-bottomRel) / Mathf.Max(0.2f, ws);
                            for (int ci = 0; ci < transform.childCount; ci++)
                            {
                                var ch = transform.GetChild(ci);
                                // The aura child is skipped so it stays on the ground while the
                                // body rises.
                                if (_gradeAuraGo != null && ch == _gradeAuraGo.transform)
                                    continue;
                                ch.localPosition += Vector3.up * shiftLocal;
                            }
                            _appliedVisualGroundLift = true;
                            _visualGroundLiftApplied = -bottomRel;
                            // The bounds are moved by the same amount so the height figures below
                            // use the lifted model.
                            b.center += Vector3.up * (-bottomRel);
                        }
                    }

                    // Height from skinned/bone bounds (do not multiply worldScale twice — bounds already include scale).
                    float topRel = b.max.y - transform.position.y;
                    // bodyH is measured from the pivot to the top. It is capped by the full
                    // vertical span and converted to local units, because the collider lives in
                    // local space. For example, topRel 60, span 50 and ws 2 give 25.
                    bodyH = Mathf.Clamp(topRel, 14f, 220f);
                    float spanH = Mathf.Clamp(b.size.y, 12f, 220f);
                    // The flat radius is 42% of the widest horizontal extent, and it can only
                    // enlarge the radius taken from the definition.
                    float flatR = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z) * 0.42f, 7f, 58f);
                    bodyH = Mathf.Min(spanH, bodyH) / Mathf.Max(0.2f, ws);
                    colR = Mathf.Max(colR, flatR / Mathf.Max(0.2f, ws));

                    // Dividing the world scale by the definition scale removes it to leave the
                    // authoring height. For example, ws 3 and scale 1.5 give a root of 2, so
                    // topRel 80 becomes 40.
                    float mobScale = def.scale > 0.05f ? def.scale : 1f;
                    float authoringRoot = Mathf.Max(0.25f, ws / mobScale);
                    _baseModelHeight = Mathf.Clamp(topRel / authoringRoot, 12f, 195f);
                    // The head lift stays in world units with 5.5 units of headroom, and the
                    // nameplate placement presumably uses it.
                    _headLift = Mathf.Clamp(topRel + 5.5f, 19f, 225f);
                }
            }
            else
            {
                // With no renderers, fixed heights by mob type are used instead, and bodyH keeps
                // its default of 22.
                if (IsUruchiBoss) _baseModelHeight = 86f;
                else if (IsIsyutaruBoss) _baseModelHeight = 54f;
                else _baseModelHeight = IsUniqueBoss ? 38f : 19f;
                _headLift = IsUruchiBoss ? 92f : (IsIsyutaruBoss ? 60f : (IsUniqueBoss ? 44f : ((IsGiant || IsPartyGiant) ? 30f : 21f)));
            }

            // An existing collider is left untouched. Only a mob without one gets a capsule built
            // from the measured height and radius, with minimum sizes.
            if (GetComponent<Collider>() == null)
            {
                var cap = gameObject.AddComponent<CapsuleCollider>();
                // The capsule is centred at half height, so its base sits at the pivot.
                cap.center = new Vector3(0f, bodyH * 0.5f, 0f);
                cap.height = Mathf.Max(18f, bodyH);
                cap.radius = Mathf.Max(8.5f, colR);
            }

            // ---- Animation component ----
            _meta = GetComponent<RensarenModelMetadata>();
            // Mobs without _humanoidAsm use the legacy Animation component. Clips come from
            // RensarenModelMetadata.
            if (_humanoidAsm == null)
            {
                _anim = GetComponent<Animation>();
                if (_anim == null) _anim = gameObject.AddComponent<Animation>();
                // These animation culling and skinned renderer settings stop off-screen mobs from
                // animating or updating skinned bounds, and skip probe lighting.
                _anim.cullingType = AnimationCullingType.BasedOnRenderers;
                var smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int si = 0; si < smrs.Length; si++)
                {
                    if (smrs[si] == null)
                        continue;
                    smrs[si].updateWhenOffscreen = false;
                    smrs[si].lightProbeUsage = LightProbeUsage.Off;
                    smrs[si].reflectionProbeUsage = ReflectionProbeUsage.Off;
                }
                if (_meta?.clips != null)
                    foreach (var c in _meta.clips)
                        if (c != null && _anim.GetClip(c.name) == null) _anim.AddClip(c, c.name);
            }
            // The idle clip is started after the metadata clips are registered, so its name can
            // resolve.
            PlayAnim("stand", true);

            // A first patrol point is chosen from the new home position and radius before the
            // plate is built.
            PickNewPatrolPoint();
            CreatePlate(plateParent);

            if (_humanoidAsm == null)
            {
                _gfxEnhancer = GetComponent<RensarenMobGraphicsEnhancer>();
                if (_gfxEnhancer == null) _gfxEnhancer = gameObject.AddComponent<RensarenMobGraphicsEnhancer>();
                // BSR fur clips (BaseBear_* style) only make sense on mobs that still ship those bones; strip them
                // from odd rigs (e.g. gaia_priest) so floating dressing tricks do not read as “flying heads”.
                bool strayBearBsr = RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(def != null ? def.code : null)
                    || RensarenMobGraphicsEnhancer.ShouldHaveVolumetricFur(def != null ? def.bsr : null);
                // The GameObject name is the identifier used when the definition has no code.
                _gfxEnhancer.Initialize((def != null ? def.code : null) ?? gameObject.name, IsUniqueBoss, strayBearBsr, _mobBreathPhase, _baseModelHeight, false);
                // The overlay is marked dirty and refreshed at once with zero elapsed time, so the
                // status look matches the reset state.
                _mobStatusMpbDirty = true;
                UpdateMonsterStatusVisualOverlay(0f);
            }

            // ---- CẤM SPAWN GIẾT: Kiểm tra trùng lặp tự động ----
            if (IsUniqueBoss)
            {
                // A boss whose world-level respawn is still pending by more than one second starts
                // hidden and dead until that timer runs out.
                float pend = RensarenWorldManager.GetBossRespawnRemaining(def.id);
                if (pend > 1f)
                    StartCoroutine(CoWaitPendingBossRespawn(pend));
            }
        }

        IEnumerator CoWaitPendingBossRespawn(float waitSec)
        {
            // Marking the boss dead and respawning first makes the AI, aggro and status methods
            // ignore it during the wait.
            IsDead = true;
            AiState = RensarenMonsterState.Respawning;
            NextRespawnTime = Time.time + waitSec;

            // The collider and every active renderer are turned off for the wait. FinishRespawn
            // receives the collider so it can switch it back on.
            var col = GetComponent<Collider>();
            if (col != null) col.enabled = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.enabled = false;

            yield return new WaitForSeconds(waitSec);
            FinishRespawn(col);
        }

        // =============================================================
        //  FLOATING NAMEPLATE (Tag Party | Name)
        // =============================================================

        void CreatePlate(Transform plateParent)
        {
            // Without a parent no plate is built, and the plate fields stay null.
            // RefreshPlateGradeVisuals checks _nameLabel before using them.
            if (plateParent == null) return;
            var root = new GameObject("MobPlate_" + Def.code);
            root.transform.SetParent(plateParent, false);
            _plateRt = root.AddComponent<RectTransform>();
            _plateRt.sizeDelta = new Vector2(260f, 34f);

            // Horizontal Layout: [Party Tag] [Name]
            var contentGo = new GameObject("NameRow");
            contentGo.transform.SetParent(root.transform, false);
            _nameRowRt = contentGo.AddComponent<RectTransform>();
            _nameRowRt.anchoredPosition = new Vector2(0f, 6f);
            _nameRowRt.sizeDelta = new Vector2(240f, 18f);
            // The layout group places children by their LayoutElement sizes without stretching
            // them. The fitter shrinks the row to its content, so the row stays centred.
            var contentLayout = contentGo.AddComponent<HorizontalLayoutGroup>();
            contentLayout.spacing = 4f;
            contentLayout.childAlignment = TextAnchor.MiddleCenter;
            contentLayout.childControlWidth = false;
            contentLayout.childControlHeight = false;
            contentLayout.childForceExpandWidth = false;
            contentLayout.childForceExpandHeight = false;

            var contentFitter = contentGo.AddComponent<ContentSizeFitter>();
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            // 1. Party Badge / occasional Normal associates ("A x"; sprite bundle)
            var tagGo = new GameObject("PartyIcon");
            tagGo.transform.SetParent(contentGo.transform, false);
            tagGo.AddComponent<RectTransform>().sizeDelta = new Vector2(15f, 15f);
            // The badge keeps a fixed 15 by 15 slot in the row. It is shown or hidden later in
            // RefreshPlateGradeVisuals.
            var tagLe = tagGo.AddComponent<LayoutElement>(); tagLe.preferredWidth = 15f; tagLe.preferredHeight = 15f;
            _partyBadgeImg = tagGo.AddComponent<Image>();
            _partyBadgeImg.sprite = RensarenUiFactory.GetMobGradeIcon("mob_icon_party");
            _partyBadgeImg.preserveAspect = true;
            _partyBadgeImg.raycastTarget = false;

            // 2. Name Container
            var nameWrap = new GameObject("NameWrap");
            nameWrap.transform.SetParent(contentGo.transform, false);
            nameWrap.AddComponent<RectTransform>().sizeDelta = new Vector2(100f, 18f);
            var nameLe = nameWrap.AddComponent<LayoutElement>();
            nameLe.preferredWidth = 100f;
            nameLe.preferredHeight = 18f;

            // 3. Name Text
            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(nameWrap.transform, false);
            var r3 = nameGo.AddComponent<RectTransform>();
            r3.anchorMin = new Vector2(0.5f, 0.5f);
            r3.anchorMax = new Vector2(0.5f, 0.5f);
            r3.pivot = new Vector2(0.5f, 0.5f);
            r3.anchoredPosition = Vector2.zero;
            // The text is laid out at 460 by 38 and then halved in scale, giving a 230 by 19
            // footprint. For this reason the name width is later taken from half the preferred
            // width.
            r3.sizeDelta = new Vector2(460f, 38f);
            r3.localScale = new Vector3(0.5f, 0.5f, 1f);
            _nameLabel = nameGo.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_nameLabel, 22, Color.white);
            // This tag keeps the mob name as written rather than passing it through localization.
            nameGo.AddComponent<RensarenSkipLocalizationTag>();

            // ---- HP COMPACT 3D BAR (100% parallel to player HUD style; overhead distance = 6.5u) ----
            _hpBgGo = new GameObject("HpBg");
            _hpBgGo.transform.SetParent(root.transform, false);
            _hpBgRt = _hpBgGo.AddComponent<RectTransform>();
            _hpBgRt.anchorMin = new Vector2(0.5f, 0.5f);
            _hpBgRt.anchorMax = new Vector2(0.5f, 0.5f);
            _hpBgRt.pivot = new Vector2(0.5f, 0.5f);
            // The HP bar sits below the name row, which is offset upward by 6.
            _hpBgRt.anchoredPosition = new Vector2(0f, -6.5f); // exactly same Y height as player HP window
            _hpBgRt.sizeDelta = new Vector2(68f, 6f); // Smaller footprint

            var bgImg = _hpBgGo.AddComponent<Image>();
            bgImg.color = new Color(0.04f, 0.04f, 0.05f, 0.94f);
            bgImg.raycastTarget = false;

            _hpBgOutline = _hpBgGo.AddComponent<Outline>();
            _hpBgOutline.effectColor = new Color(0.18f, 0.18f, 0.2f, 0.92f);
            _hpBgOutline.effectDistance = new Vector2(0.85f, -0.85f);

            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(_hpBgGo.transform, false);
            var fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            // A one-pixel inset lets the dark background show as a border around the fill.
            fillRt.offsetMin = new Vector2(1f, 1f);
            fillRt.offsetMax = new Vector2(-1f, -1f);

            _hpFill = fillGo.AddComponent<Image>();
            // The target window sprite is tried first, then a catalog path. With neither sprite,
            // the fill becomes a plain red bar.
            _hpFill.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_hp_208")
                          ?? RensarenDatabase.Instance?.Catalog?.GetUiSprite("interface/targetwindow/tw_hp.png");
            _hpFill.type = Image.Type.Filled;
            _hpFill.fillMethod = Image.FillMethod.Horizontal;
            _hpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _hpFill.color = (_hpFill.sprite != null) ? Color.white : new Color(0.88f, 0.2f, 0.16f, 1f);
            _hpFill.raycastTarget = false;

            // The bar starts hidden and is not shown anywhere in this method.
            _hpBgGo.SetActive(false); // Hidden at start
            RefreshPlateGradeVisuals();
        }

        void RefreshPlateGradeVisuals()
        {
            // Returns early when Init has not run or when no plate was created.
            if (Def == null || _nameLabel == null)
                return;
            // Normal shops / trainers are friendly NPCs: avoid RENSAREN Big Latin professional glyphs and tiny neon text.
            _nameLabel.font = RensarenUiFactory.DefaultFont;
            _nameLabel.fontStyle = FontStyle.Normal;
            _nameLabel.fontSize = 22;
            // Job NPCs (JobNpcRole above 0) show their level after the name, while other mobs show
            // the name only.
            _nameLabel.text = JobNpcRole > 0 ? $"{Def.name} (Lv.{Def.level})" : Def.name;
            var nameTr = _nameLabel.transform.parent as RectTransform;
            var nameLe = nameTr != null ? nameTr.GetComponent<LayoutElement>() : null;
            if (nameTr != null && nameLe != null)
            {
                // Half the preferred width matches the text's 0.5 scale, plus 4 padding, clamped
                // to 32 to 300. For example, a preferred width of 180 gives 94.
                float nameW = Mathf.Clamp(_nameLabel.preferredWidth * 0.5f + 4f, 32f, 300f);
                nameTr.sizeDelta = new Vector2(nameW, 18f);
                nameLe.preferredWidth = nameW;
            }

            if (_partyBadgeImg != null)
            {
                if (JobNpcRole > 0)
                {
                    var cat = RensarenDatabase.Instance?.Catalog;
                    // Roles 1 and 2 get the thief icon and roles 3 and 5 the hunter icon, each
                    // with a fallback path. Any other positive role gets the merchant icon. The
                    // badge hides when no sprite resolves.
                    Sprite icon = JobNpcRole == 1 || JobNpcRole == 2
                        ? cat?.GetUiSprite("interface/ifcommon/com_job_thief.png") ?? cat?.GetUiSprite("interface/ifcommon/com_thief_icon.png")
                        : (JobNpcRole == 3 || JobNpcRole == 5
                            ? cat?.GetUiSprite("interface/ifcommon/com_job_hunter.png") ?? cat?.GetUiSprite("interface/ifcommon/com_hunter_icon.png")
                            : cat?.GetUiSprite("interface/ifcommon/com_job_merchant.png"));

                    _partyBadgeImg.sprite = icon;
                    _partyBadgeImg.gameObject.SetActive(icon != null);
                }
                else
                {
                    // For non-job mobs, the badge appears only on party grades and is reset to the
                    // party icon.
                    bool associate = IsAnyPartyGrade;
                    _partyBadgeImg.gameObject.SetActive(associate);
                    if (associate)
                        _partyBadgeImg.sprite = RensarenUiFactory.GetMobGradeIcon("mob_icon_party");
                }
            }

            // The grade badge and the grade tag are hidden on every refresh.
            if (_gradeBadgeImg != null)
                _gradeBadgeImg.gameObject.SetActive(false);
            if (_gradeTagLabel != null)
                _gradeTagLabel.gameObject.SetActive(false);

            if (_hpBgRt != null)
                _hpBgRt.sizeDelta = new Vector2(68f, 6f);
            if (_hpBgOutline != null)
            {
                // With a t of 0, Lerp returns its first colour, so the outline is reset to dark
                // gray.
                _hpBgOutline.effectColor = UnityEngine.Color.Lerp(
                    new Color(0.18f, 0.18f, 0.2f, 0.92f),
                    new Color(0.92f, 0.78f, 0.38f, 0.92f),
                    0f);
            }

            // The forced rebuild lets the content fitter resize the row in the same frame as the
            // new name width.
            if (_nameRowRt != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_nameRowRt);
        }

        public void RefreshNameplateText() => RefreshPlateGradeVisuals();

        /// <summary>
        /// Only the chase target is set; the last attacker is not recorded and no callout appears.
        /// </summary>
        public void NotifyAggroOnly(Transform attacker)
        {
            if (!IsDead && attacker != null) _chaseTarget = attacker;
        }

        /// <summary>
        /// Returns the first metadata clip whose lowercase name matches the kind. Any other kind
        /// returns null. For "down", a name containing die, wait, damage or up anywhere is rejected
        /// before the suffix check. For example, "orc_down" matches but "orc_downup" does not.
        /// </summary>
        AnimationClip FindExactSubClip(string kind)
        {
            if (_meta?.clips == null) return null;
            foreach (var c in _meta.clips)
            {
                if (c == null) continue;
                string lower = c.name.ToLowerInvariant();
                if (kind == "downwait" && (lower.Contains("downwait") || lower.Contains("down_wait"))) return c;
                if (kind == "downdamage" && (lower.Contains("downdamage") || lower.Contains("down_damage"))) return c;
                if (kind == "downup" && (lower.Contains("downup") || lower.Contains("down_up"))) return c;
                if (kind == "down" && !lower.Contains("die") && !lower.Contains("wait") && !lower.Contains("damage") && !lower.Contains("up"))
                {
                    if (lower.EndsWith("_down") || lower.EndsWith("_down.ban") || lower.Contains("_down_rm") || lower.Contains("_down."))
                        return c;
                }
            }
            return null;
        }

        /// <summary>Taunt: drags aggro and shows floating callout.</summary>
        public void ForceTaunt(Transform taunter)
        {
            if (IsDead || taunter == null)
                return;
            // Setting the last attacker as well as the chase target keeps the taunter recorded
            // even when the chase target is later cleared.
            _chaseTarget = taunter;
            _lastAttacker = taunter;
            RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * 12f, "Khiêu khích!", new Color(1f, 0.55f, 0.25f), false);
        }

        /// <summary>
        /// An in-place insertion sort that orders the first count hits by ascending distance and
        /// leaves the rest of the array untouched.
        /// </summary>
        static void SortMobHitsByDistance(RaycastHit[] arr, int count)
        {
            for (int k = 1; k < count; k++)
            {
                RaycastHit t = arr[k];
                float d = t.distance;
                int j = k - 1;
                for (; j >= 0 && arr[j].distance > d; j--)
                    arr[j + 1] = arr[j];
                arr[j + 1] = t;
            }
        }

        /// <summary>
        /// Unique bosses use 34% of the definition radius, clamped to 3.6 to 8, so 20 gives 6.8.
        /// Other mobs default to 8.5 times 0.38, which is 3.23, when Def is missing.
        /// </summary>
        float GetMobCollisionCapsuleRadius()
        {
            if (IsUniqueBoss)
                return Mathf.Clamp((Def?.collisionRadius ?? 20f) * 0.34f, 3.6f, 8f);
            if (IsGiant || IsPartyGiant)
                return 4.4f;
            if (_humanoidAsm != null)
                return 2.55f;
            return Mathf.Clamp((Def?.collisionRadius ?? 8.5f) * 0.38f, 2.35f, 4.2f);
        }

        /// <summary>Drops the current aggro; the AI heads back home.</summary>
        public void ClearAggro()
        {
            if (IsDead) return;
            // Pointing the patrol target home with a short state timer makes the AI head back
            // soon. The callout appears only if there was aggro to drop.
            bool had = _chaseTarget != null || _lastAttacker != null;
            _chaseTarget = null;
            _lastAttacker = null;
            _patrolTarget = _homePos;
            _stateTimer = 0.25f;
            if (had)
                RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * 12f, "Giảm thù hận!", new Color(0.7f, 0.85f, 1f), false);
        }

        public void ApplyStatusEffect(string effect, float durationSec, Transform attacker, int dotDmgPerSec = 0, int magnitude = 0, bool spreadPoison = false)
        {
            // Names are trimmed and lowercased so matching ignores case and spaces. Dead mobs and
            // empty effects are ignored.
            if (IsDead || string.IsNullOrEmpty(effect)) return;
            string e = effect.Trim().ToLowerInvariant();
            if (e == "knockback") return;
            // Unique bosses resist the listed control effects, and any mob whose definition
            // disallows knockdown resists knockdown. A resist still pulls aggro unless the mob is
            // returning home.
            bool bossKnockLike = IsUniqueBoss && (e == "knockdown" || e == "freeze" || e == "stone"
                || e == "stun" || e == "sleep" || e == "fear" || e == "charm" || e == "root")
                || (e == "knockdown" && Def != null && !Def.canKnockdown);
            if (bossKnockLike)
            {
                if (attacker != null && !_isReturning) _chaseTarget = attacker;
                RensarenVfxPlayer.SpawnPk2HitCount(transform.position + Vector3.up * 26f, 0, RensarenVfxPlayer.RensarenHitCountKind.Resist);
                return;
            }

            // Knockdown time comes from koRecoverMs when it is above 800, clamped to 1.8 to 5
            // seconds, so 3000 gives 3. Otherwise the given duration is clamped to 2.5 to 4.
            float koSec = Def != null && Def.koRecoverMs > 800
                ? Mathf.Clamp(Def.koRecoverMs / 1000f, 1.8f, 5f)
                : Mathf.Clamp(durationSec, 2.5f, 4f);
            // Stun is clamped to 2 to 5 seconds, and every other effect lasts at least one second.
            float dur = e == "stun" ? Mathf.Clamp(durationSec, 2f, 5f)
                : e == "knockdown" ? koSec
                : Mathf.Max(1f, durationSec);

            bool debuffType = e == "division" || e == "decay" || e == "weaken" || e == "impotent"
                || e == "blind" || e == "darkness" || e == "combust" || e == "panic" || e == "disease"
                || e == "parry_down";
            if (debuffType)
            {
                // Debuff timers keep the longer remaining time, the largest full duration and the
                // strongest magnitude. For example, an active 2-second weaken refreshed with 5
                // seconds becomes 5.
                _debuffTimers[e] = Mathf.Max(_debuffTimers.TryGetValue(e, out float a) ? a : 0f, dur);
                _debuffMaxTimers[e] = Mathf.Max(_debuffMaxTimers.TryGetValue(e, out float bd) ? bd : dur, dur);
                if (magnitude > 0)
                    _debuffMagnitudes[e] = Mathf.Max(_debuffMagnitudes.TryGetValue(e, out int mg) ? mg : 0, magnitude);
            }

            // This is true when an active main status is outside the listed debuff names, meaning
            // a control effect is running.
            bool hasControlStatus = _statusTimer > 0f && !string.IsNullOrEmpty(_statusEffect) && (_statusEffect != "division" && _statusEffect != "decay" && _statusEffect != "weaken" && _statusEffect != "impotent" && _statusEffect != "blind" && _statusEffect != "darkness" && _statusEffect != "combust" && _statusEffect != "panic" && _statusEffect != "parry_down");
            bool freezeBlocksFrostbite = _statusTimer > 0f && _statusEffect == "freeze" && e == "frostbite";
            // Most effects replace the main status outright, but a debuff does not replace an
            // active control effect, and frostbite cannot replace a running freeze.
            if (!freezeBlocksFrostbite && (!debuffType || !hasControlStatus))
            {
                _statusEffect = e;
                _statusTimer = dur;
                _statusMaxDuration = dur;
            }
            // Damage over time keeps the highest per-second value rather than stacking.
            if (dotDmgPerSec > 0) _statusDotDmg = Mathf.Max(_statusDotDmg, dotDmgPerSec);
            // A spreading curse carries its spread damage in magnitude.
            if (spreadPoison && magnitude > 0) SpreadStatusDamage(magnitude, e);
            // RENSAREN EFFECT_CH_*.efp.
            if (e != "knockdown" && e != "knockback")
                RensarenEfpRuntime.AttachMonsterStatusVfx(this, e, dur);
            if (e == "knockdown")
            {
                // Knockdown starts a 0.7-second entry timer and plays the down clip once without
                // looping.
                _kdEnterTimer = 0.70f;
                PlayAnim("down", false);
            }
            else if (e == "freeze" || e == "stone")
                SetAnimFrozen(true);
            // Resetting the tick timer makes the first damage tick one second after each new
            // status.
            _dotTimer = 1f;
            // Charm does not record the attacker.
            if (attacker != null && e != "charm") _lastAttacker = attacker;

            // Unknown effects show the raw effect string as passed, before trimming and
            // lowercasing. Magnitude is added to the labels that support it.
            string label = e switch
            {
                "freeze" => "Đóng băng!", "frostbite" => "Tê cóng!",
                "shock" => "Sốc điện!", "burn" => "Bỏng!",
                "poison" => "Trúng độc!", "bleed" => "Chảy máu!",
                "knockdown" => "Hất ngã!", "slow" or "dull" => "Trì độn!",
                "stun" => "Choáng!", "stone" => "Hóa đá!", "zombie" => "Xác sống!",
                "root" => "Trói chân!", "fear" => "Hoảng loạn!", "sleep" => "Ngủ mê!",
                "myopia" or "blind" => magnitude > 0 ? $"Giảm Chính xác -{magnitude}!" : "Loạn thị!", "parry_down" => magnitude > 0 ? $"Giảm Né -{magnitude}!" : "Giảm Né!", "darkness" => "Bóng tối!", "disease" => "Suy yếu!",
                "division" => magnitude > 0 ? $"Phá giáp -{magnitude}%!" : "Phá giáp!", "decay" => magnitude > 0 ? $"Phá thủ VL -{magnitude}!" : "Phá thủ VL!",
                "weaken" => magnitude > 0 ? $"Phá thủ Phép -{magnitude}!" : "Phá thủ Phép!",
                "impotent" => magnitude > 0 ? $"Suy nhược -{magnitude}%!" : "Suy nhược!",
                "combust" => "Khóa hồi máu!", "panic" => "Nhiễu loạn!", "charm" => "Mê hoặc!",
                _ => effect
            };
            Color labelColor = e switch
            {
                "freeze" or "frostbite" => new Color(0.45f, 0.85f, 1f),
                "shock" => new Color(0.95f, 0.92f, 0.35f),
                "burn" => new Color(1f, 0.45f, 0.15f),
                "poison" => new Color(0.55f, 0.95f, 0.32f),
                "bleed" => new Color(0.95f, 0.25f, 0.32f),
                "parry_down" => new Color(1f, 0.34f, 0.30f),
                "blind" => new Color(1f, 0.52f, 0.28f),
                "decay" => new Color(0.32f, 0.68f, 1f),
                "weaken" => new Color(0.38f, 0.55f, 1f),
                "impotent" => new Color(0.82f, 0.42f, 1f),
                "division" => new Color(1f, 0.34f, 0.84f),
                "sleep" or "panic" or "fear" => new Color(0.75f, 0.48f, 1f),
                "charm" => new Color(1f, 0.55f, 0.82f),
                "root" => new Color(0.78f, 0.65f, 0.35f),
                _ => new Color(1f, 0.78f, 0.3f)
            };
            // The label is spawned above the mob in the colour chosen for the effect.
            RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * 12f, label, labelColor, false);
        }
    }
}
