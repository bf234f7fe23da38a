/*
 * Stretches its RectTransform to the screen's safe area by turning Screen.safeArea into normalized
 * anchors with zero offsets. Awake, OnEnable and every Update call ApplyIfChanged, which
 * recomputes only when the safe area, screen size or orientation differ from the cached values.
 * Configure clears the cached safe area so new axis flags apply at once.
 * GetClampedMobileSafeAreaNorm is static and does the math, so other code can get the same anchors
 * without the component.
 */
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>
    /// Conforms a RectTransform to the device safe area on mobile (notch / cutout / rounded corners).
    /// Attach to overlay cores, HUD roots, and scroll viewport frames — not per-window mobile fitters.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RensarenSafeAreaFitter : MonoBehaviour
    {
        /// <summary>When true, use Screen.safeArea clamped to positive insets only.</summary>
        public bool conformX = true;
        public bool conformY = true;

        private RectTransform _rt;
        /// <summary>
        /// These -1 sentinels never equal a real safe area or screen size, so the first
        /// ApplyIfChanged always computes and applies anchors.
        /// </summary>
        private Rect _lastSafeArea = new Rect(-1, -1, -1, -1);
        private Vector2Int _lastScreenSize = new Vector2Int(-1, -1);
        private ScreenOrientation _lastOrientation = ScreenOrientation.AutoRotation;

        private void Awake()
        {
            _rt = GetComponent<RectTransform>();
            ApplyIfChanged();
        }

        private void OnEnable()
        {
            if (_rt == null)
                _rt = GetComponent<RectTransform>();
            ApplyIfChanged();
        }

        private void Update()
        {
            ApplyIfChanged();
        }

        /// <summary>Configure at runtime and refresh immediately.</summary>
        public void Configure(bool useConformX, bool useConformY)
        {
            conformX = useConformX;
            conformY = useConformY;
            // The axis flags are not part of the change check, so without clearing the cached safe
            // area the new flags would only take effect after the next screen change.
            _lastSafeArea = new Rect(-1, -1, -1, -1);
            ApplyIfChanged();
        }

        /// <summary>Normalized anchor range (0..1) for the safe area.</summary>
        public static void GetClampedMobileSafeAreaNorm(bool useConformX, bool useConformY,
            out float minX, out float maxX, out float minY, out float maxY)
        {
            minX = 0f;
            maxX = 1f;
            minY = 0f;
            maxY = 1f;

            int sw = Screen.width;
            int sh = Screen.height;
            // With no valid screen size the full 0..1 range is returned, which also avoids
            // dividing by zero below.
            if (sw <= 0 || sh <= 0)
                return;

            Rect safe = Screen.safeArea;
            // Each inset is a fraction of the screen. Example: a 1000x500 screen with safe area
            // x=50, y=0, w=900, h=480 gives left 0.05, right 0.05, bottom 0 and top 0.04, so
            // anchors run 0.05..0.95 on X and 0..0.96 on Y.
            float leftRaw = Mathf.Clamp01(safe.x / sw);
            float rightRaw = Mathf.Clamp01(1f - (safe.x + safe.width) / sw);
            float botRaw = Mathf.Clamp01(safe.y / sh);
            float topRaw = Mathf.Clamp01(1f - (safe.y + safe.height) / sh);

            float safeLeft = useConformX ? Mathf.Max(leftRaw, 0f) : 0f;
            float safeRight = useConformX ? Mathf.Max(rightRaw, 0f) : 0f;
            float safeBottom = useConformY ? Mathf.Max(botRaw, 0f) : 0f;
            float safeTop = useConformY ? Mathf.Max(topRaw, 0f) : 0f;

            minX = safeLeft;
            maxX = 1f - safeRight;
            minY = safeBottom;
            maxY = 1f - safeTop;

            // If the insets leave 10% or less of an axis, that axis falls back to the full range
            // instead of squeezing the UI into a sliver.
            if (maxX <= minX + 0.1f)
            {
                minX = 0f;
                maxX = 1f;
            }

            if (maxY <= minY + 0.1f)
            {
                minY = 0f;
                maxY = 1f;
            }
        }

        private void ApplyIfChanged()
        {
            if (_rt == null)
                return;

            int sw = Screen.width;
            int sh = Screen.height;
            if (sw <= 0 || sh <= 0)
                return;

            Rect safe = Screen.safeArea;
            ScreenOrientation ori = Screen.orientation;

            // Returning early on unchanged frames keeps Update from rewriting the anchors every
            // frame.
            if (safe == _lastSafeArea && sw == _lastScreenSize.x && sh == _lastScreenSize.y
                && ori == _lastOrientation)
                return;

            _lastSafeArea = safe;
            _lastScreenSize = new Vector2Int(sw, sh);
            _lastOrientation = ori;

            GetClampedMobileSafeAreaNorm(conformX, conformY,
                out float minX, out float maxX, out float minY, out float maxY);

            _rt.anchorMin = new Vector2(minX, minY);
            _rt.anchorMax = new Vector2(maxX, maxY);
            // Zero offsets make the rect exactly the anchored area, discarding any margins set
            // earlier.
            _rt.offsetMin = Vector2.zero;
            _rt.offsetMax = Vector2.zero;
        }
    }
}
