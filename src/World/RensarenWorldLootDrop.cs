/*
 * Puts a dropped item, gold pile or trade cargo pack into the world with a 3D model, an optional
 * effect and a screen-space name label. Each static Spawn method creates a GameObject at the
 * pop-from point, stores the origin and target, then calls the matching Init method. Init sets a
 * despawn time, adds a sphere collider, builds the visual, requests a drop sound and creates the
 * label. Update moves the drop along its arc and despawns it when its time runs out; LateUpdate
 * places the label on screen and moves it clear of earlier labels. A shared static list of live
 * drops is used for label stacking, screen-point hit tests and refreshing every label's text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.Outer;
using UnityEngine.Rendering;

namespace RENSAREN.World
{
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after scripts with a lower execution
    /// order, so the drop moves and its label is placed after those scripts have run for the frame.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public class RensarenWorldLootDrop : MonoBehaviour
    {
        /// <summary>
        /// Child that holds the model instance or the fallback cylinder; it sits at local zero
        /// under the drop.
        /// </summary>
        private Transform _visualTf;
        /// <summary>
        /// Label object lives under the world nameplate layer, not under this drop, so it has to be
        /// destroyed explicitly in MarkPickedUp and OnDestroy.
        /// </summary>
        private GameObject _labelGo;
        private RectTransform _labelRt;
        private Image _labelBg;
        private Text _labelText;
        /// <summary>
        /// Set only through SetHovered, which skips the update when the value is unchanged, and
        /// read by LateUpdate to keep the label shown while the option is off.
        /// </summary>
        private bool _isHovered;
        
        private float _spawnTime;
        private float _despawnAt;
        /// <summary>
        /// Duration of the landing arc in seconds; after this, Update snaps the drop to its target.
        /// </summary>
        private float _landArcDur = 0.34f;
        private Vector3 _dropOrigin;
        private Vector3 _dropTarget;
        /// <summary>
        /// Screen position where the label was last placed. Drops later in ActiveDrops read it in
        /// LateUpdate to avoid overlapping this label.
        /// </summary>
        private float _lastScreenX;
        private float _lastScreenY;
        /// <summary>
        /// Whether the label was shown on its last placement. FindDropAtScreenPos and the overlap
        /// check in LateUpdate skip drops where this is false.
        /// </summary>
        private bool _labelVisible;
        /// <summary>
        /// Colour the label returns to when it is no longer hovered.
        /// </summary>
        private Color _baseLabelColor = Color.white;
        /// <summary>
        /// Registry of live drops shared by every instance. List order decides stacking, because a
        /// label only moves aside for drops earlier in the list. Hit tests walk the list from the
        /// end, so later drops win.
        /// </summary>
        private static readonly List<RensarenWorldLootDrop> ActiveDrops = new List<RensarenWorldLootDrop>(32);

        public RensarenInvItemEntry ItemEntry { get; private set; }
        public RensarenGameItemDef ItemDef { get; private set; }
        public int GoldAmount { get; private set; }
        /// <summary>
        /// Set only by SpawnTradePackDrop; RefreshNameplateText uses it to choose the badge format.
        /// </summary>
        public bool IsTradeCargoPack { get; private set; }
        public int TradeOriginCityId { get; private set; }
        public bool TradeIsStolen { get; private set; }
        /// <summary>
        /// A unit price of zero or less falls back to the definition price, and to 383 when that is
        /// also not positive. For example, unitPrice 0 with def.price 120 gives 120.
        /// </summary>
        public int TradeUnitPrice { get; private set; }
        public bool IsPickedUp { get; private set; }

        /// <summary>
        /// Returns null without creating anything when the entry or the definition is null. Without
        /// popFrom the drop starts at its target, so there is no visible sideways motion, only the
        /// hop.
        /// </summary>
        public static RensarenWorldLootDrop SpawnItemDrop(Transform parent, Vector3 pos, RensarenInvItemEntry entry, RensarenGameItemDef def, Vector3? popFrom = null)
        {
            if (entry == null || def == null) return null;
            
            var go = new GameObject("LootDrop_" + def.code);
            // The true flag keeps the world position when the object is reparented.
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.position = popFrom ?? pos;
            
            var drop = go.AddComponent<RensarenWorldLootDrop>();
            drop._dropOrigin = popFrom ?? pos;
            drop._dropTarget = pos;
            drop.InitItem(entry, def);
            return drop;
        }

        /// <summary>
        /// Rejects zero or negative amounts and returns null. The amount also becomes part of the
        /// object name.
        /// </summary>
        public static RensarenWorldLootDrop SpawnGoldDrop(Transform parent, Vector3 pos, int gold, Vector3? popFrom = null)
        {
            if (gold <= 0) return null;
            
            var go = new GameObject($"LootDrop_Gold_{gold}");
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.position = popFrom ?? pos;
            
            var drop = go.AddComponent<RensarenWorldLootDrop>();
            drop._dropOrigin = popFrom ?? pos;
            drop._dropTarget = pos;
            drop.InitGold(gold);
            return drop;
        }

        /// <summary>
        /// Creates a new inventory entry from def.id and qty instead of taking one in, so
        /// ItemEntry.count is the quantity passed here.
        /// </summary>
        public static RensarenWorldLootDrop SpawnTradePackDrop(Transform parent, Vector3 pos, RensarenGameItemDef def, int qty, int originCityId, int unitPrice, bool isStolen, Vector3? popFrom = null)
        {
            if (def == null || qty <= 0) return null;
            
            var go = new GameObject($"LootDrop_TradePack_{def.code}_{qty}");
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.position = popFrom ?? pos;
            
            var drop = go.AddComponent<RensarenWorldLootDrop>();
            drop._dropOrigin = popFrom ?? pos;
            drop._dropTarget = pos;
            drop.IsTradeCargoPack = true;
            drop.TradeOriginCityId = originCityId;
            drop.TradeIsStolen = isStolen;
            drop.TradeUnitPrice = unitPrice > 0 ? unitPrice : (def.price > 0 ? def.price : 383);
            drop.InitTradePack(new RensarenInvItemEntry { itemId = def.id, count = qty }, def, isStolen);
            return drop;
        }

        private void OnEnable()
        {
            // The Contains check prevents a duplicate entry when the object is disabled and
            // enabled again.
            if (!ActiveDrops.Contains(this)) ActiveDrops.Add(this);
        }

        private void OnDisable()
        {
            ActiveDrops.Remove(this);
        }

        /// <summary>
        /// Maps a definition to a model path through checks taken in order: null, then alchemy-like
        /// codes, scroll or talisman, then consumable-like slots, accessories and finally
        /// equipment. Race 1 or an _EU_ code picks the eu variants, and a seal tier above zero
        /// picks the rare variants. For example, a ring with race 1 and sealTier 2 resolves to
        /// drop_eu_acc_rare.
        /// </summary>
        private static string ResolveDropBsrPath(RensarenGameItemDef def)
        {
            if (def == null)
                return "res/item/etc/drop_ch_bag.bsr";

            bool isEu = def.race == 1 || (!string.IsNullOrEmpty(def.code) && def.code.Contains("_EU_"));
            bool isSeal = def.sealTier > 0;
            // Uppercasing makes the substring checks below case-insensitive. The _EU_ check above
            // stays case-sensitive.
            string upCode = (def.code ?? "").ToUpperInvariant();
            bool isAlchemyMaterial =
                def.slot == "alchemy" ||
                upCode.Contains("ARCHEMY") ||
                upCode.Contains("ELIXIR") ||
                upCode.Contains("RONDO") ||
                upCode.Contains("REINFORCE") ||
                upCode.Contains("ATTRSTONE") ||
                upCode.Contains("MAGICSTONE");

            // This is checked before the slot tests, so an item in any slot whose code contains
            // one of these words gets the alchemy model.
            if (isAlchemyMaterial)
                return "res/item/etc/drop_archemy.bsr";

            if (def.slot == "talisman" || upCode.Contains("SCROLL") || upCode.Contains("TALISMAN"))
                return "res/item/etc/drop_scroll.bsr";

            if (def.slot == "consumable" || def.slot == "pet" || def.slot == "etc")
                return "res/item/etc/drop_ch_bag.bsr";

            if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace")
            {
                if (isEu)
                    return isSeal ? "res/item/etc/drop_eu_acc_rare.bsr" : "res/item/etc/drop_eu_acc.bsr";
                return isSeal ? "res/item/etc/drop_ch_acc_rare.bsr" : "res/item/etc/drop_ch_acc.bsr";
            }

            if (isEu)
                return isSeal ? "res/item/etc/drop_eu_equip_rare.bsr" : "res/item/etc/drop_eu_equip.bsr";

            return isSeal ? "res/item/etc/drop_ch_equip_rare.bsr" : "res/item/etc/drop_ch_equip.bsr";
        }

        /// <summary>
        /// Picks the effect file. Codes that start with ITEM_ETC_TRADE_ are matched first, ignoring
        /// case. Accessories and equipment without a seal share the plain equip effect, and only
        /// sealed items split by race.
        /// </summary>
        private static string ResolveDropEfpPath(RensarenGameItemDef def)
        {
            if (def == null) return "system/item_drop_use.efp";

            if (!string.IsNullOrEmpty(def.code) &&
                def.code.StartsWith("ITEM_ETC_TRADE_", System.StringComparison.OrdinalIgnoreCase))
                return "system/item_drop_trade.efp";

            bool isEu = def.race == 1 || (!string.IsNullOrEmpty(def.code) && def.code.Contains("_EU_"));
            bool isSeal = def.sealTier > 0;

            if (def.slot == "consumable" || def.slot == "alchemy" || def.slot == "talisman" || def.slot == "pet" || def.slot == "etc")
                return "system/item_drop_use.efp";

            if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace")
            {
                if (isSeal)
                    return isEu ? "system/item_drop_acc_rare_eu.efp" : "system/item_drop_acc_rare.efp";
                return "system/item_drop_equip.efp";
            }

            if (isSeal)
                return isEu ? "system/item_drop_equip_rare_eu.efp" : "system/item_drop_equip_rare.efp";

            return "system/item_drop_equip.efp";
        }

        /// <summary>
        /// A seal tier takes priority over magic options, so a sealed item with options still gets
        /// the player-name colour. A null entry or an empty option list gives white.
        /// </summary>
        private static Color ResolveItemLabelColor(RensarenGameItemDef def, RensarenInvItemEntry entry)
        {
            if (def == null) return Color.white;
            if (def.sealTier >= 1)
                return RensarenUiFactory.RensarenPlayerNameColor;
            if (entry?.magicOpts != null && entry.magicOpts.Count > 0)
                return RensarenUiFactory.RensarenMagicItemColor;
            return Color.white;
        }

        private void InitItem(RensarenInvItemEntry entry, RensarenGameItemDef def)
        {
            ItemEntry = entry;
            ItemDef = def;
            _spawnTime = Time.time;
            // Item drops last 90 seconds, compared with 75 for gold and 180 for trade packs.
            _despawnAt = Time.time + 90f;

            // Sphere collider sized and raised per drop kind, probably for pickup or hover
            // raycasts. Its centre is lifted so the sphere sits above the ground.
            var col = gameObject.AddComponent<SphereCollider>();
            col.radius = 6.2f;
            col.center = new Vector3(0f, 2.5f, 0f);

            var tint = ResolveItemLabelColor(def, entry);
            string bsrPath = ResolveDropBsrPath(def);
            string efpPath = ResolveDropEfpPath(def);

            BuildAuthentic3DVisual(bsrPath: bsrPath, efpPath: efpPath, tint: tint, isRareSeal: def.sealTier > 0, isGold: false);

            bool isSeal = def.sealTier > 0;
            bool isElixir = def.slot == "alchemy" || (!string.IsNullOrEmpty(def.code) && (def.code.Contains("ARCHEMY") || def.code.Contains("ELIXIR")));
            // Any slot outside the five non-equipment slots, including unknown ones, counts as
            // equipment for the drop sound.
            bool isEquip = def.slot != "consumable" && def.slot != "alchemy" && def.slot != "talisman" && def.slot != "etc" && def.slot != "pet";
            RensarenAudioManager.Instance?.PlayItemDrop(false, isSeal, isElixir, isEquip);

            string nameStr = def.name;
            CreateTightNameplate(nameStr, tint);
        }

        private void InitGold(int gold)
        {
            GoldAmount = gold;
            _spawnTime = Time.time;
            _despawnAt = Time.time + 75f;

            var col = gameObject.AddComponent<SphereCollider>();
            col.radius = 5.6f;
            col.center = new Vector3(0f, 2.0f, 0f);

            // Thresholds pick the model size. For example, 2500 or more gives large, 500 to 2499
            // gives normal and 499 gives small.
            string bsrPath = gold >= 2500 ? "res/item/etc/drop_ch_money_large.bsr" :
                             (gold >= 500 ? "res/item/etc/drop_ch_money_normal.bsr" : "res/item/etc/drop_ch_money_small.bsr");

            var tint = RensarenUiFactory.RensarenPlayerNameColor;
            BuildAuthentic3DVisual(bsrPath: bsrPath, efpPath: "system/item_drop_money.efp", tint: tint, isRareSeal: false, isGold: true);
            RensarenAudioManager.Instance?.PlayItemDrop(true, false, false, false);

            // When CurrentLanguageId is 5 the text is used as built; otherwise it goes through
            // TranslateUiText. RefreshNameplateText follows the same rule.
            string gTxt = RensarenLocalization.CurrentLanguageId == 5 ? $"{gold:N0} Vàng" : RensarenLocalization.TranslateUiText($"{gold:N0} Vàng");
            CreateTightNameplate(gTxt, tint);
        }

        private void InitTradePack(RensarenInvItemEntry entry, RensarenGameItemDef def, bool isStolen)
        {
            ItemEntry = entry;
            ItemDef = def;
            _spawnTime = Time.time;
            _despawnAt = Time.time + 180f;

            var col = gameObject.AddComponent<SphereCollider>();
            col.radius = 7.0f;
            col.center = new Vector3(0f, 2.5f, 0f);

            var tint = isStolen
                ? new Color(1.0f, 0.56f, 0.36f, 1f)
                : new Color(1.0f, 0.9f, 0.42f, 1f);

            // Trade packs pass isRareSeal true, so they get the long-lived effect and the glowing
            // ground quad even though they have no seal.
            BuildAuthentic3DVisual(bsrPath: "res/item/etc/drop_ch_bag.bsr", efpPath: "system/item_drop_trade.efp", tint: tint, isRareSeal: true, isGold: false);
            RensarenAudioManager.Instance?.PlayItemDrop(false, true, false, false);

            // Unlike RefreshNameplateText, this badge is not translated when the label is first
            // built.
            string badge = isStolen ? "[Hàng Cướp]" : "[Hàng Đặc Sản]";
            CreateTightNameplate($"{badge} {def.name} x{entry.count}", tint);
        }

        /// <summary>
        /// Builds the visual in order: a model from the catalog, falling back to a generic equip or
        /// money model, then a tinted cylinder if neither loads. After that it adds the effect and,
        /// for rare drops, a flat additive flare quad.
        /// </summary>
        private void BuildAuthentic3DVisual(string bsrPath, string efpPath, Color tint, bool isRareSeal, bool isGold)
        {
            var visualGo = new GameObject("Visual");
            visualGo.transform.SetParent(transform, false);
            visualGo.transform.localPosition = Vector3.zero;
            _visualTf = visualGo.transform;

            var catalog = RensarenDatabase.Instance?.Catalog;
            GameObject prefab = catalog != null ? catalog.GetModelPrefab(bsrPath) : null;
            if (prefab == null)
            {
                prefab = catalog?.GetModelPrefab(isGold ? "res/item/etc/drop_ch_money_normal.bsr" : "res/item/etc/drop_ch_equip.bsr");
            }

            if (prefab != null)
            {
                var instance = Instantiate(prefab, visualGo.transform, false);
                instance.transform.localPosition = Vector3.zero;
                // A random yaw keeps drops that lie next to each other from looking identical.
                instance.transform.localRotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
                instance.transform.localScale = Vector3.one * (isGold ? 1.15f : 1.05f);

                // Merges the bounds of every child renderer, including inactive ones. If the
                // merged bottom is below the pivot, the model is raised by the gap plus 0.1. For
                // example, a bottom 0.3 below the pivot raises it by 0.4 so it rests on the
                // ground.
                Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
                bool init = false;
                foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (!init) { bounds = r.bounds; init = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                if (init)
                {
                    float bottomY = bounds.min.y;
                    float pivotY = instance.transform.position.y;
                    if (bottomY < pivotY)
                    {
                        instance.transform.localPosition += Vector3.up * (pivotY - bottomY + 0.1f);
                    }
                }
            }
            else
            {
                var cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's collider is removed so it does not add to the drop's own sphere
                // collider.
                Destroy(cylinder.GetComponent<Collider>());
                cylinder.transform.SetParent(visualGo.transform, false);
                cylinder.transform.localPosition = new Vector3(0f, 0.8f, 0f);
                cylinder.transform.localScale = new Vector3(2.4f, 0.6f, 2.4f);
                var r = cylinder.GetComponent<MeshRenderer>();
                r.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(null, tint, false, 1.1f);
            }

            if (!string.IsNullOrEmpty(efpPath))
            {
                // Rare drops get an effect lifetime of 95 seconds at scale 1.15, compared with 3.2
                // seconds at scale 0.85 for other drops. The effect is parented to this drop so it
                // moves with the landing arc.
                RensarenEfpRuntime.SpawnPhaseEfpHandle(efpPath, transform.position + Vector3.up * 0.4f, Quaternion.identity, 
                    tint, isRareSeal ? 95f : 3.2f, transform, isRareSeal ? 1.15f : 0.85f, 0f, 1f, false, isRareSeal);
            }

            if (isRareSeal)
            {
                var flaresGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(flaresGo.GetComponent<Collider>());
                flaresGo.transform.SetParent(transform, false);
                flaresGo.transform.localPosition = new Vector3(0f, 0.35f, 0f);
                // Rotating 90 degrees on X lays the quad flat so it glows on the ground under the
                // drop.
                flaresGo.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                flaresGo.transform.localScale = Vector3.one * 10.5f;

                var mr = flaresGo.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                var flareTex = RensarenEfpRuntime.ResolveVfxTexture("vfx/circle_double") ?? RensarenVfxPlayer.GetSoftGlowTexture();
                mr.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(flareTex, new Color(tint.r, tint.g, tint.b, 0.85f), additive: true, 1.55f);
            }
        }

        /// <summary>
        /// Does nothing when there is no world manager or nameplate layer. In that case _labelText
        /// stays null, and refresh, hover and LateUpdate all skip the label.
        /// </summary>
        private void CreateTightNameplate(string text, Color col)
        {
            var ui = RensarenWorldManager.Instance;
            var parent = ui != null ? ui.WorldNameplateLayer : null;
            if (parent == null) return;

            _baseLabelColor = col;

            _labelGo = new GameObject("LootLabel");
            _labelGo.transform.SetParent(parent, false);
            _labelRt = _labelGo.AddComponent<RectTransform>();
            _labelRt.pivot = new Vector2(0.5f, 0.5f);
            // The 0.46 scale matches the factor LateUpdate uses to turn rect width into on-screen
            // width.
            _labelRt.localScale = new Vector3(0.46f, 0.46f, 1f);

            _labelBg = _labelGo.AddComponent<Image>();
            // The background starts fully transparent and becomes visible only while hovered.
            _labelBg.color = new Color(0f, 0f, 0f, 0f);
            _labelBg.raycastTarget = false;

            var layout = _labelGo.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 2, 2);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fitter = _labelGo.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var textGo = new GameObject("Txt");
            textGo.transform.SetParent(_labelGo.transform, false);
            _labelText = textGo.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_labelText, 22, col);
            _labelText.text = text;

            // The tag keeps the localization system from rewriting this text, since localization
            // is handled here.
            textGo.AddComponent<RensarenSkipLocalizationTag>();

            // The layout is rebuilt at once so rect.width is correct before LateUpdate first uses
            // it for overlap checks.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_labelRt);

            bool show = RensarenWorldWindowsUI.OptShowDropItemNames;
            _labelVisible = show;
            _labelGo.SetActive(show);
        }

        /// <summary>
        /// Rebuilds the label text after a language change. The gold branch needs ItemDef to be
        /// null, and trade packs show a quantity of at least 1. A drop with neither an item nor
        /// gold keeps its text.
        /// </summary>
        public void RefreshNameplateText()
        {
            if (_labelText == null) return;
            string txt;
            if (GoldAmount > 0 && ItemDef == null)
            {
                string gBase = $"{GoldAmount:N0} Vàng";
                txt = RensarenLocalization.CurrentLanguageId == 5 ? gBase : RensarenLocalization.TranslateUiText(gBase);
            }
            else if (IsTradeCargoPack && ItemDef != null)
            {
                var badge = TradeIsStolen ? "[Hàng Cướp]" : "[Hàng Đặc Sản]";
                if (RensarenLocalization.CurrentLanguageId != 5) badge = RensarenLocalization.TranslateUiText(badge);
                int qty = ItemEntry != null ? Mathf.Max(1, ItemEntry.count) : 1;
                txt = $"{badge} {ItemDef.name} x{qty}";
            }
            else if (ItemDef != null)
            {
                txt = ItemDef.name;
            }
            else return;

            _labelText.text = txt;
            if (_labelRt != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_labelRt);
        }

        public static void RefreshAllNameplates()
        {
            // Entries can be destroyed objects, which Unity's null comparison filters out.
            for (int i = 0; i < ActiveDrops.Count; i++)
            {
                if (ActiveDrops[i] != null) ActiveDrops[i].RefreshNameplateText();
            }
        }

        public void SetHovered(bool hovered)
        {
            if (_isHovered == hovered) return;
            _isHovered = hovered;

            if (_labelBg != null)
            {
                _labelBg.color = hovered ? new Color(0.03f, 0.05f, 0.09f, 0.56f) : new Color(0f, 0f, 0f, 0f);
            }
            if (_labelText != null)
            {
                _labelText.color = hovered ? Color.Lerp(_baseLabelColor, Color.white, 0.42f) : _baseLabelColor;
            }
        }

        /// <summary>
        /// Walks the list from the end so the most recently registered visible label wins when
        /// labels overlap. Only drops that are not picked up and have an active label are tested.
        /// Passing a null camera to RectangleContainsScreenPoint treats the label as screen-space
        /// overlay.
        /// </summary>
        public static RensarenWorldLootDrop FindDropAtScreenPos(Vector2 screenPos)
        {
            for (int i = ActiveDrops.Count - 1; i >= 0; i--)
            {
                var drop = ActiveDrops[i];
                if (drop == null || drop.IsPickedUp || !drop._labelVisible) continue;
                if (drop._labelRt == null || !drop._labelGo.activeInHierarchy) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(drop._labelRt, screenPos, null))
                {
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// Guarded so a second call does nothing. The label is destroyed along with the drop,
        /// because it is parented to the nameplate layer and not to the drop.
        /// </summary>
        public void MarkPickedUp()
        {
            if (IsPickedUp) return;
            IsPickedUp = true;
            ActiveDrops.Remove(this);
            if (_labelGo != null) Destroy(_labelGo);
            Destroy(gameObject);
        }

        private void Update()
        {
            if (IsPickedUp) return;

            float elapsed = Time.time - _spawnTime;
            // Despawning reuses the pickup path, so an expired drop is removed exactly like a
            // collected one.
            if (Time.time >= _despawnAt)
            {
                MarkPickedUp();
                return;
            }

            if (elapsed < _landArcDur)
            {
                float t = Mathf.Clamp01(elapsed / _landArcDur);
                Vector3 p = Vector3.Lerp(_dropOrigin, _dropTarget, t);
                // The sine adds a hop that peaks at 5.8 halfway through. For example, at an
                // elapsed time of 0.17 of 0.34, t is 0.5 and the drop is 5.8 above the midpoint.
                p.y += Mathf.Sin(t * Mathf.PI) * 5.8f;
                transform.position = p;
            }
            else if ((transform.position - _dropTarget).sqrMagnitude > 1e-4f)
            {
                transform.position = _dropTarget;
            }
        }

        private void LateUpdate()
        {
            if (IsPickedUp || _labelGo == null) return;

            Camera cam = RensarenGameFlowManager.GetCachedMainCamera();
            // With no camera the label is hidden, so hit tests and overlap checks ignore it.
            if (cam == null)
            {
                _labelGo.SetActive(false);
                _labelVisible = false;
                return;
            }

            // Projects a point 3.5 above the drop. A z value between 0.5 and 280 keeps labels only
            // for points in front of the camera and within that depth.
            Vector3 screenPos = cam.WorldToScreenPoint(transform.position + Vector3.up * 3.5f);
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Holding either Alt key shows every drop's label, whatever the option is set to.
            bool showAllDrops = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            bool shouldShow = (RensarenWorldWindowsUI.OptShowDropItemNames || _isHovered || showAllDrops) && screenPos.z > 0.5f && screenPos.z < 280f;

            _labelVisible = shouldShow;
            if (_labelGo.activeSelf != shouldShow) _labelGo.SetActive(shouldShow);

            if (shouldShow)
            {
                // Rounding to whole pixels keeps the text sharp.
                float newX = Mathf.Round(screenPos.x);
                float newY = Mathf.Round(screenPos.y);
                float w = _labelRt != null ? Mathf.Max(42f, _labelRt.rect.width * 0.46f) : 84f;

                // Only drops earlier in the list are checked, and their positions from their own
                // latest placement are used. A label that overlaps one horizontally and sits
                // within 15 pixels vertically moves 16 pixels above it. For example, widths of 200
                // and 100 give 92 and 46, so a horizontal gap under 66.24 counts as overlap.
                int myIdx = ActiveDrops.IndexOf(this);
                for (int i = 0; i < myIdx; i++)
                {
                    var other = ActiveDrops[i];
                    if (other == null || !other._labelVisible) continue;
                    float oW = other._labelRt != null ? Mathf.Max(42f, other._labelRt.rect.width * 0.46f) : 84f;
                    if (Mathf.Abs(newX - other._lastScreenX) < (w + oW) * 0.48f && Mathf.Abs(newY - other._lastScreenY) < 15f)
                    {
                        newY = other._lastScreenY + 16f;
                    }
                }

                _lastScreenX = newX;
                _lastScreenY = newY;
                _labelGo.transform.position = new Vector3(newX, newY, 0f);
            }
        }

        /// <summary>
        /// Covers destruction without MarkPickedUp, for example when a parent or the scene is
        /// unloaded, so the registry and the separate label do not outlive the drop.
        /// </summary>
        private void OnDestroy()
        {
            ActiveDrops.Remove(this);
            if (_labelGo != null) Destroy(_labelGo);
        }
    }
}
