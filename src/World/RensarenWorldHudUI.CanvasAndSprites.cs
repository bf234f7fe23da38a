/*
 * Builds the world HUD canvas and generates the HUD's procedural sprites. Awake sets up a
 * screen-space overlay canvas with responsive scaling. It then adds a nameplate layer and, after
 * it, HudRoot, then each HUD section and the windows component, and finally deactivates the
 * object. The static sprite getters draw their textures on the first call and keep them in static
 * fields, so later calls return the same sprite. The small helpers create top-left-anchored child
 * rects and Images that show a dimmed tint when no sprite was found.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// A null character counts as weapon id 0. The early return skips reloading only when the
        /// id is unchanged and a sprite is already set, so a failed load is retried on the next
        /// call. If the blade and auto-attack fallbacks also fail, the image is made fully
        /// transparent. Fist and harp icons are sized 42 and 44; all others are 48.
        /// </summary>
        private void RefreshMainAttackWeaponIcon(RensarenSavedCharacter ch)
        {
            if (_mainAttackWeaponImg == null) return;
            int wid = ch != null ? ch.weaponId : 0;
            if (wid == _lastMainAttackWeaponId && _mainAttackWeaponImg.sprite != null)
                return;
            _lastMainAttackWeaponId = wid;
            string name = ResolveWeaponAttackIconName(ch);
            Sprite sp = MobileHudSp(name) ?? MobileHudSp("wep_blade") ?? UiSp("icon/action/icon_cha_auto_attack.png");
            _mainAttackWeaponImg.sprite = sp;
            _mainAttackWeaponImg.color = sp != null ? Color.white : Color.clear;
            float d = name == "wep_fist" ? 42f : (name == "wep_harp" ? 44f : 48f);
            _mainAttackWeaponImg.rectTransform.sizeDelta = new Vector2(d, d);
        }

        /// <summary>
        /// Draws a 64x64 disc once. center is 31.5 so the pixel grid is symmetric, and r is 30.5.
        /// Alpha is (1 - t) * 14, so it is full up to t ≈ 0.93 and fades to zero at the rim. The
        /// band t 0.86–0.97 is drawn pure white at full ramp alpha. The interior is grey 0.78 at
        /// 82% alpha. For example, a pixel 15.25 from the centre has t = 0.5, giving colour 0.78
        /// and alpha 0.82.
        /// </summary>
        public static Sprite GetSoftCircleSprite()
        {
            if (_circleSprite != null) return _circleSprite;
            int size = 64;
            float center = (size / 2f) - 0.5f;
            float r = center - 1f;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    float t = d / r;
                    if (t > 1.0f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    float a = Mathf.Clamp01((1f - t) * 14f);
                    bool isRing = t >= 0.86f && t <= 0.97f;
                    float rgb = isRing ? 1f : 0.78f;
                    float alpha = isRing ? a : a * 0.82f;
                    tex.SetPixel(x, y, new Color(rgb, rgb, rgb, alpha));
                }
            }
            tex.Apply();
            _circleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return _circleSprite;
        }

        /// <summary>
        /// Builds a 256x256 white mask with c = 127.5 and rad = 126.5. Its edge is anti-aliased
        /// over 1.5 pixels: alpha is 255 up to d = 125.75, 0 from d = 127.25, and linear in
        /// between. At d = 126.5 the ramp is 0.5, which rounds to 128.
        /// </summary>
        public static Sprite GetPureCircleMaskSprite()
        {
            if (_pureCircleMaskSprite != null) return _pureCircleMaskSprite;
            int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float c = (size - 1) * 0.5f;
            float rad = c - 1.0f;
            var pix = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = y - c;
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    byte a = d <= rad - 0.75f ? (byte)255
                        : d >= rad + 0.75f ? (byte)0
                        : (byte)Mathf.RoundToInt(Mathf.Clamp01((rad + 0.75f - d) / 1.5f) * 255f);
                    pix[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pix);
            // Uploads without mipmaps and drops the CPU-side copy, so this texture can no longer
            // be read back with GetPixels.
            tex.Apply(false, true);
            _pureCircleMaskSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return _pureCircleMaskSprite;
        }

        /// <summary>
        /// The ringed and plain variants are cached separately under the flag. Pixels outside
        /// innerTarget - 2 to pinkTarget + 2 are transparent; for the ringed variant that band is
        /// 106 to 123. Inside the band, alpha is the largest of several triangular falloffs, each
        /// centred on one radius.
        /// </summary>
        public static Sprite GetSlotRimOverlaySprite(bool ringed)
        {
            if (ringed && _slotRimRingedSprite != null) return _slotRimRingedSprite;
            if (!ringed && _slotRimPlainSprite != null) return _slotRimPlainSprite;
            int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float c = (size - 1) * 0.5f;
            float innerTarget = ringed ? 108f : 114.5f;
            float rimCenter = ringed ? 114f : 118.5f;
            float pinkTarget = ringed ? 121f : 122.5f;
            var pix = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = y - c;
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d < innerTarget - 2.0f || d > pinkTarget + 2.0f)
                    {
                        pix[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    float a = 0f, rr, gg, bb;
                    if (ringed)
                    {
                        // At the rim centre, d = 114: dark is 1, outer is about 0.05, and pink is
                        // 0, so alpha is 0.92.
                        float outer = Mathf.Clamp01(1f - Mathf.Abs(d - (innerTarget + 2.0f)) / 4.2f);
                        float dark = Mathf.Clamp01(1f - Mathf.Abs(d - rimCenter) / 3.8f);
                        float pink = Mathf.Clamp01(1f - Mathf.Abs(d - (pinkTarget - 1.5f)) / 3.0f);
                        a = Mathf.Clamp01(Mathf.Max(dark * 0.92f, Mathf.Max(outer * 0.78f, pink * 0.65f)));
                        // dy / d is the vertical direction from the centre. The top of the
                        // texture, where y is high, keeps wedge 1, while the bottom drops to 0.56,
                        // so the rim looks lit from above.
                        float wedge = Mathf.Clamp01(0.78f + 0.22f * (dy / Mathf.Max(1f, d)));
                        // dark blends from a near-black base at the band edges to the wedge-shaded
                        // tan at the rim centre.
                        rr = Mathf.Lerp(0.14f, 0.78f * wedge, dark);
                        gg = Mathf.Lerp(0.12f, 0.72f * wedge, dark);
                        bb = Mathf.Lerp(0.09f, 0.56f * wedge, dark);
                    }
                    else
                    {
                        float dark = Mathf.Clamp01(1f - Mathf.Abs(d - rimCenter) / 3.8f);
                        float outer = Mathf.Clamp01(1f - Mathf.Abs(d - (innerTarget + 1.5f)) / 3.2f);
                        a = Mathf.Clamp01(Mathf.Max(dark * 0.76f, outer * 0.55f));
                        float wedge = Mathf.Clamp01(0.82f + 0.18f * (dy / Mathf.Max(1f, d)));
                        rr = Mathf.Lerp(0.18f, 0.68f * wedge, dark);
                        gg = Mathf.Lerp(0.17f, 0.65f * wedge, dark);
                        bb = Mathf.Lerp(0.14f, 0.54f * wedge, dark);
                    }
                    pix[y * size + x] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(rr) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(gg) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(bb) * 255f),
                        (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pix);
            tex.Apply(false, true);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            // Only the requested variant is stored; the other is built on its own first request.
            if (ringed) _slotRimRingedSprite = sprite;
            else _slotRimPlainSprite = sprite;
            return sprite;
        }

        /// <summary>Retrato (CH/EU) origin — mesma regra de asset do minimapa, mas sprite direto.</summary>
        public static Sprite GetCharacterPortraitSprite(RensarenSavedCharacter ch)
        {
            if (ch == null) return null;
            // A race of 1 maps to eu and any other value to ch. Likewise, a gender of 1 maps to
            // woman and any other value to man.
            string racePrefix = ch.race == 1 ? "eu" : "ch";
            string genPart = ch.gender == 1 ? "woman" : "man";
            // bodyIndex is treated as zero-based and clamped into files 1–13. For example,
            // bodyIndex 4 gives char_ch_man5.png, and -3 gives variant 1.
            int idx = Mathf.Clamp(ch.bodyIndex + 1, 1, 13);
            return UiSp($"interface/character/char_{racePrefix}_{genPart}{idx}.png")
                ?? UiSp($"interface/character/char_{racePrefix}_{genPart}1.png")
                ?? UiSp("interface/underbar/ub_new_character.png");
        }

        private void Awake()
        {
            BuildCanvasAndHud();
            // Everything is built up front, then the HUD stays hidden until something activates
            // it.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // The event is static, so without this the destroyed HUD would still be invoked.
            RensarenLocalization.OnLanguageChanged -= HandleHudLanguageChanged;
            if (_pmiBurnAdditiveMat != null)
            {
                // Destroying the GameObject does not destroy materials referenced from fields, so
                // this one is released explicitly.
                UnityEngine.Object.Destroy(_pmiBurnAdditiveMat);
                _pmiBurnAdditiveMat = null;
            }
        }

        private void HandleHudLanguageChanged(int langId)
        {
            RefreshHudLocalization();
        }

        private void BuildCanvasAndHud()
        {
            _font = RensarenUiFactory.DefaultFont;

            CanvasComp = gameObject.AddComponent<Canvas>();
            CanvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasComp.pixelPerfect = true;
            CanvasComp.sortingOrder = 50;

            var cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            cs.referenceResolution = RensarenScreenScaler.GetResponsiveReferenceResolution(true, out float hudMatch);
            cs.matchWidthOrHeight = hudMatch;
            gameObject.AddComponent<RensarenResponsiveCanvasScaler>().Configure(cs, true);
            gameObject.AddComponent<GraphicRaycaster>();
            if (gameObject.GetComponent<RensarenAutoLocalizeWatcher>() == null)
                gameObject.AddComponent<RensarenAutoLocalizeWatcher>();
            // Removing before adding keeps a single subscription even if this runs more than once.
            RensarenLocalization.OnLanguageChanged -= HandleHudLanguageChanged;
            RensarenLocalization.OnLanguageChanged += HandleHudLanguageChanged;

            // Nameplates (origin name_cha / name_char): overlay na ordem raiz do HUD = atrás de HudRoot,
            // ChatWindow.RootGo e todas as janelas (FloatingWindowManager), que precisam de sortingOrder 50.
            var npGo = new GameObject("NameplateLayer");
            // Passing false keeps the child's local layout instead of preserving its world
            // position.
            npGo.transform.SetParent(transform, false);
            var npRt = npGo.AddComponent<RectTransform>();
            StretchFull(npRt);
            var npCanvas = npGo.AddComponent<Canvas>();
            npCanvas.pixelPerfect = false;
            // Sem sortingOrder explícito: mesma camada de render do HUD; irmão anterior = fica atrás das janelas.
            NameplateLayer = npGo.transform;

            _hudRoot = new GameObject("HudRoot");
            _hudRoot.transform.SetParent(transform, false);
            var rootRt = _hudRoot.AddComponent<RectTransform>();
            StretchFull(rootRt);
            // Only HudRoot gets the safe-area fitter; the nameplate layer stays stretched to the
            // full screen.
            _hudRoot.AddComponent<RensarenSafeAreaFitter>().Configure(true, true);

            BuildPlayerMiniInfo();       // Retrato, barras HP/MP/EXP no topo (Image-4: kan_char_*, kan_hp/kan_mp)
            BuildQuickPartyHud();
            BuildCosStatusHud();
            BuildTargetWindow();
            BuildMinimapAndQuestTracker(); // Minimapa origin montado sobre moldura + botões reais
            BuildMobileHudFromImage4();
            BuildCastBarToastAndDeathModal();
            _windows = gameObject.AddComponent<RensarenWorldWindowsUI>();
            // The windows component receives HudRoot as its parent and the shared font, so it must
            // be created after HudRoot exists.
            _windows.Initialize(this, _hudRoot.transform, _font);
            BuildHoverTooltip();
            // This is an assignment, not a subscription, so it replaces any handler set earlier.
            BraviTraleWindowFitter.OnMobileWindowVisibilityChanged = HideHoverTooltip;

            IsMobileLayout = true;
        }

        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left, and yTop counts downward. That is why it
        /// is negated: yTop 20 becomes anchored y -20.
        /// </summary>
        private static RectTransform CreateChildRect(Transform parent, string name, float x, float yTop, float w, float h)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -yTop);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private static Image AddRensarenSprite(RectTransform rt, Sprite sp, Color tint, bool raycast = false)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sp;
            // With a missing sprite, the image shows a darkened tint at 0.85 alpha so the slot
            // stays visible. Raycasting defaults to off, so decorative images do not block input.
            img.color = sp != null ? tint : new Color(tint.r * 0.25f, tint.g * 0.22f, tint.b * 0.2f, 0.85f);
            img.raycastTarget = raycast;
            return img;
        }
    }
}
