/*
 * Builds Unity UI scaffolding in code and keeps canvas scaling tied to the current screen.
 * RensarenScreenScaler creates screen-space overlay canvases whose CanvasScaler takes its
 * reference resolution and match factor from GetResponsiveReferenceResolution, and adds
 * RensarenResponsiveCanvasScaler to reapply those settings when display metrics change. It also
 * creates safe-area containers and panels anchored top-left, top-center or center, with y measured
 * downward from the top for the top-anchored ones. BraviTraleWindowFitter holds per-window layout
 * inputs and a static registry of fitter instances.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.Core
{
    public static class RensarenScreenScaler
    {
        /// <summary>
        /// Menu reference resolution, also returned by the logical width and height helpers when no
        /// canvas is given.
        /// </summary>
        public const float RefWidth = 1600f;
        public const float RefHeight = 1200f;

        /// <summary>Gameplay HUD reference — less downscaling than menu logical size.</summary>
        public const float WorldRefWidth = 1280f;
        public const float WorldRefHeight = 720f;

        /// <summary>
        /// Default uniform scale for ScaleHudWidget, which scales only X and Y and leaves Z at 1.
        /// </summary>
        public const float HudScale = 1.46f;
        public const float HudTitleScale = 1.32f;

        public static void ScaleHudWidget(RectTransform rt, float scale = HudScale)
        {
            if (rt != null)
                rt.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>Device tier with diagonal and short edge inches; currently always desktop.</summary>
        public static BraviTraleDeviceTier DetectMobileDeviceTier(
            out float diagInches,
            out float shortInches)
        {
            // Fixed values are returned in the out parameters alongside the Desktop tier.
            diagInches = 24f;
            shortInches = 12f;
            return BraviTraleDeviceTier.Desktop;
        }

        /// <summary>Upper window scale for touch (folding / mini tablets get more headroom).</summary>
        public static float GetMobileWindowMaxBoost()
        {
            // With DetectMobileDeviceTier returning Desktop, the switch reaches the default arm
            // and yields 1.0; the other arms apply only if that method reports a different tier.
            return DetectMobileDeviceTier(out _, out _)
                switch
            {
                BraviTraleDeviceTier.SmallPhone => 1.52f,
                BraviTraleDeviceTier.StandardPhone => 1.44f,
                BraviTraleDeviceTier.FoldableOrMiniTablet => HudTitleScale,
                BraviTraleDeviceTier.LargeTablet => 1.22f,
                _ => 1.0f
            };
        }

        /// <summary>Main menu / windows use 1600×1200; in-game HUD uses 1280×720.</summary>
        public static Vector2 GetResponsiveReferenceResolution(bool isWorldHud, out float matchWidthOrHeight)
        {
            if (isWorldHud)
            {
                // A match of 0.5 blends width and height scaling in log space. Example: on a
                // 2400x1080 screen, width scale 1.875 and height scale 1.5 give a canvas scale of
                // about 1.68.
                matchWidthOrHeight = 0.5f;
                return new Vector2(WorldRefWidth, WorldRefHeight);
            }

            // A match of 1 scales by height only. Example: on 2400x1080 the scale is 1080/1200 =
            // 0.9, so the canvas is 1200 units tall and about 2667 wide.
            matchWidthOrHeight = 1f;
            return new Vector2(RefWidth, RefHeight);
        }

        public static Vector2 GetResponsiveReferenceResolution()
        {
            return GetResponsiveReferenceResolution(false, out _);
        }

        public static RectTransform CreateFullCanvas(string name, int sortingOrder)
        {
            GameObject canvasGo = new GameObject(name);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = GetResponsiveReferenceResolution(false, out float matchWH);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = matchWH;

            // Configure reapplies the same menu settings at once and records the screen state for
            // later change checks.
            RensarenResponsiveCanvasScaler responsive = canvasGo.AddComponent<RensarenResponsiveCanvasScaler>();
            responsive.Configure(scaler, isWorldHud: false);

            canvasGo.AddComponent<GraphicRaycaster>();
            // Adding a Canvas gives the GameObject a RectTransform, which is what is returned.
            canvasGo.AddComponent<RensarenAutoLocalizeWatcher>();
            return canvasGo.GetComponent<RectTransform>();
        }

        /// <summary>Root under full-screen canvas that respects notch / cutout on all edges.</summary>
        public static RectTransform CreateSafeAreaContainer(Transform parent, string name = "SafeArea",
            bool conformX = true, bool conformY = true)
        {
            GameObject go = new GameObject(name);
            // Passing false makes the new object take its layout from the parent instead of
            // keeping a world position.
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Starts as a full stretch of the parent; the fitter's Configure immediately narrows
            // it to the safe area.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            RensarenSafeAreaFitter fitter = go.AddComponent<RensarenSafeAreaFitter>();
            fitter.Configure(conformX, conformY);
            return rt;
        }

        public static RectTransform CreatePanel(Transform parent, string name, int x, int y, int w, int h, Sprite sprite = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // x and y are measured from the parent's top-left corner, as SetRensarenRect sets
            // them.
            SetRensarenRect(rt, x, y, w, h);

            if (sprite != null)
            {
                Image img = go.AddComponent<Image>();
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                // A Simple image without preserved aspect stretches the sprite to fill the panel.
                img.preserveAspect = false;
            }
            return rt;
        }

        public static RectTransform CreateTopAnchoredPanel(Transform parent, string name, float offsetX, float offsetY, float w, float h, Sprite sprite = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // offsetY is negated so a positive value moves the panel down from the parent's top
            // edge.
            rt.anchoredPosition = new Vector2(offsetX, -offsetY);
            rt.sizeDelta = new Vector2(w, h);

            if (sprite != null) go.AddComponent<Image>().sprite = sprite;
            return rt;
        }

        public static RectTransform CreateCenteredPanel(Transform parent, string name, float w, float h, Sprite sprite = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);

            if (sprite != null) go.AddComponent<Image>().sprite = sprite;
            return rt;
        }

        /// <summary>
        /// RENSAREN-style panel positioning: x/y are pixel offsets from TOP-LEFT of parent.
        /// </summary>
        public static void SetRensarenRect(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Example: x=20, y=30 gives anchoredPosition (20, -30), putting the panel's top-left
            // corner 20 units right of and 30 units below the parent's top-left corner.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Canvas width in canvas units, or the reference width when no canvas is given.
        /// </summary>
        public static float LogicalScreenWidth(RectTransform canvasRt)
        {
            return canvasRt != null ? canvasRt.rect.width : RefWidth;
        }

        public static float LogicalScreenHeight(RectTransform canvasRt)
        {
            return canvasRt != null ? canvasRt.rect.height : RefHeight;
        }

        /// <summary>Convert world position to offset from canvas center in canvas units.</summary>
        public static Vector2 WorldToCanvasCenterOffset(Camera cam, RectTransform canvasRt, Vector3 worldPos)
        {
            if (cam == null || canvasRt == null) return Vector2.zero;
            Vector3 sp = cam.WorldToScreenPoint(worldPos);
            // A point behind the camera gets a far off-canvas position so callers can treat it as
            // hidden.
            if (sp.z < 0f) return new Vector2(-9999f, -9999f);

            // Assumes the canvas covers the whole screen: screen fractions are centered and
            // multiplied by canvas size. Example: x=1440 on a 1920-wide screen gives (0.75 - 0.5)
            // x 1600 = 400 on a 1600-unit canvas.
            float px = (sp.x / Screen.width - 0.5f) * canvasRt.rect.width;
            float py = (sp.y / Screen.height - 0.5f) * canvasRt.rect.height;
            return new Vector2(px, py);
        }
    }

    /// <summary>
    /// Applies the responsive CanvasScaler settings when configured or enabled, skipping the update
    /// when display size, DPI, safe area and orientation are unchanged.
    /// </summary>
    [DisallowMultipleComponent]
    public class RensarenResponsiveCanvasScaler : MonoBehaviour
    {
        private CanvasScaler _scaler;
        private bool _isWorldHud;
        /// <summary>
        /// The -1 values never equal a real screen state, so the first ApplyIfChanged always
        /// applies.
        /// </summary>
        private int _lastW = -1;
        private int _lastH = -1;
        private float _lastDpi = -1f;
        private Rect _lastSafe = new Rect(-1f, -1f, -1f, -1f);
        private ScreenOrientation _lastOri = ScreenOrientation.AutoRotation;

        /// <summary>Sets the scaler and HUD mode, then re-syncs.</summary>
        public void Configure(CanvasScaler scaler, bool isWorldHud)
        {
            // Falls back to a CanvasScaler on the same GameObject when none is passed.
            _scaler = scaler != null ? scaler : GetComponent<CanvasScaler>();
            _isWorldHud = isWorldHud;
            // Resetting the cached width forces the next check to apply, since the HUD mode is not
            // part of the comparison.
            _lastW = -1;
            ApplyIfChanged();
        }

        private void OnEnable()
        {
            ApplyIfChanged();
        }

        private void Update()
        {
        }

        private void ApplyIfChanged()
        {
            if (_scaler == null)
                _scaler = GetComponent<CanvasScaler>();
            if (_scaler == null)
                return;

            int sw = Screen.width, sh = Screen.height;
            if (sw <= 0 || sh <= 0)
                return;

            float dpi = Screen.dpi;
            Rect safe = Screen.safeArea;
            ScreenOrientation ori = Screen.orientation;

            // DPI changes under half a unit are ignored so small float differences do not cause a
            // reapply; safe area and orientation changes also trigger one.
            if (sw == _lastW && sh == _lastH
                && Mathf.Abs(dpi - _lastDpi) < 0.5f
                && safe == _lastSafe
                && ori == _lastOri)
                return;

            _lastW = sw;
            _lastH = sh;
            _lastDpi = dpi;
            _lastSafe = safe;
            _lastOri = ori;

            // Mode settings are rewritten on every apply, so anything else that changed them on
            // this scaler is overridden.
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            _scaler.referenceResolution = RensarenScreenScaler.GetResponsiveReferenceResolution(
                _isWorldHud, out float mwh);
            _scaler.matchWidthOrHeight = mwh;
        }
    }

    /// <summary>
    /// Holds mobile window layout state (base size, default offset, left rail width) and tracks all window fitters.
    /// </summary>
    [DisallowMultipleComponent]
    public class BraviTraleWindowFitter : MonoBehaviour
    {
        /// <summary>Callback for mobile window visibility changes.</summary>
        public static System.Action OnMobileWindowVisibilityChanged;

        private static bool _suppressOrchestration;
        /// <summary>
        /// Shared by all instances. The Contains checks in Awake, OnEnable and Configure keep each
        /// fitter listed once, and only OnDestroy removes it, so disabled fitters stay in the list.
        /// </summary>
        private static readonly System.Collections.Generic.List<BraviTraleWindowFitter> _allFitters
            = new System.Collections.Generic.List<BraviTraleWindowFitter>();

        private RectTransform _rt;
        private RectTransform _parentRt;
        private Vector2 _baseSize;
        private Vector2 _lastParentSize = new Vector2(-1, -1);
        private Vector2 _defaultOffset;
        /// <summary>Inventory column: extra width for the four-button left rail.</summary>
        private float _leftRailExtraWidth;
        private int _layoutSlot;

        private static bool IsInventoryWindow(string n)
        {
            // Windows are identified by name, compared case-insensitively against fixed strings.
            return string.Equals(n, "Win_Inventory", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInventoryPairPartner(string n)
        {
            return string.Equals(n, "Win_NPC", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Win_Menu_alchemy", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Win_Menu_stall", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Win_Menu_trade", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOverlayModal(string n)
        {
            return string.Equals(n, "Win_ReverseReturn", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Win_SkillPractice", StringComparison.OrdinalIgnoreCase);
        }

        private void Awake()
        {
            if (!_allFitters.Contains(this))
                _allFitters.Add(this);
        }

        private void OnDestroy()
        {
            _allFitters.Remove(this);
        }

        public void Configure(RectTransform windowRt, RectTransform parentRt, Vector2 baseSize,
            Vector2 defaultOffset)
        {
            if (!_allFitters.Contains(this))
                _allFitters.Add(this);
            _rt = windowRt != null ? windowRt : GetComponent<RectTransform>();
            // Without an explicit parent, the window's own transform parent is used when it is a
            // RectTransform; otherwise this stays null.
            _parentRt = parentRt != null ? parentRt
                        : (_rt != null ? _rt.parent as RectTransform : null);
            _baseSize = baseSize;
            _defaultOffset = defaultOffset;
            // Resetting the cached parent size marks it stale after the layout inputs change.
            _lastParentSize = new Vector2(-1, -1);
        }

        public void SetLeftRailExtraWidth(float extraW)
        {
            // Negative widths are clamped to zero, and the cached parent size is marked stale
            // again.
            _leftRailExtraWidth = Mathf.Max(0f, extraW);
            _lastParentSize = new Vector2(-1, -1);
        }

        private void OnEnable()
        {
            if (!_allFitters.Contains(this))
                _allFitters.Add(this);
        }

        private void OnDisable()
        {
        }

        private void OrchestrateMobileOpen()
        {
        }

        private void LateUpdate()
        {
        }

        public void ApplyFit(bool recenterIfClipped = true)
        {
        }
    }
}
