/*
 * Builds Unity UI text, buttons and input fields, and resolves the fonts, sprites and colours they
 * use. Fonts are found lazily and kept in static fields. Mob-icon and target-window sprites go
 * into two static caches that nothing here clears. Text comes in three forms: plain, "sharp" (laid
 * out at twice the size and scaled to one half) and "crisp" (three times the size, scaled to one
 * third). Each text factory calls RensarenLocalization.MarkUiDirty after the text exists. The
 * three button factories share the same tint colours and click sound, and then call
 * ApplyButtonSpriteState, which looks up hover, press and disabled sprites in the database
 * catalog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.Core
{
    /// <summary>Shared UI construction helpers for RENSAREN replica panels.</summary>
    public static class RensarenUiFactory
    {
        /// <summary>
        /// Cached main font. It can also hold the catalog's default or English font, so it is not
        /// always the Resources asset.
        /// </summary>
        static Font _rensarenVietnameseFont;
        /// <summary>
        /// Stays null when the bold asset is missing, so BoldFont tries Resources.Load again on
        /// every read.
        /// </summary>
        static Font _rensarenVietnameseBoldFont;
        /// <summary>
        /// Used only when no main font resolves. Once set, it is kept for the rest of the session.
        /// </summary>
        static Font _builtinFallback;

        /// <summary>
        /// Tries the Resources font first, then the catalog's default font, then its English font.
        /// While all three are null, every read repeats the lookup, so a catalog that loads later
        /// is still picked up. Once a font is found it is never looked up again.
        /// </summary>
        public static Font DefaultFont
        {
            get
            {
                if (_rensarenVietnameseFont == null)
                {
                    _rensarenVietnameseFont = Resources.Load<Font>("RENSAREN/Fonts/Rensaren_Vietnamese")
                        ?? RensarenDatabase.Instance?.Catalog?.defaultFont
                        ?? RensarenDatabase.Instance?.Catalog?.englishFont;
                }

                if (_rensarenVietnameseFont != null)
                    return _rensarenVietnameseFont;

                if (_builtinFallback == null)
                {
                    // Asks the OS for the first installed font from a fixed list of names at size
                    // 14, and falls back to the engine's built-in runtime font.
                    _builtinFallback = Font.CreateDynamicFontFromOSFont(new[] { "Tahoma", "Segoe UI", "Arial" }, 14)
                        ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return _builtinFallback;
            }
        }

        /// <summary>
        /// Falls back to DefaultFont, so callers get a usable font even when no bold asset is
        /// shipped.
        /// </summary>
        public static Font BoldFont
        {
            get
            {
                if (_rensarenVietnameseBoldFont == null)
                    _rensarenVietnameseBoldFont = Resources.Load<Font>("RENSAREN/Fonts/Rensaren_Vietnamese_Bold");
                return _rensarenVietnameseBoldFont != null ? _rensarenVietnameseBoldFont : DefaultFont;
            }
        }

        /// <summary>
        /// True only when a separate bold asset loaded. The sharp and crisp factories then skip the
        /// synthetic FontStyle.Bold. Reading this property can trigger the lazy loads of both
        /// fonts.
        /// </summary>
        public static bool HasTrueBoldFont => BoldFont != null && BoldFont != DefaultFont;
        /// <summary>
        /// Keys are matched without regard to case. A failed lookup is never stored, so a missing
        /// icon is searched for again on each call.
        /// </summary>
        static readonly Dictionary<string, Sprite> _mobIconCache =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Sprite> _twSpriteCache =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public name and highlight colours for callers. Some of these values also appear in the
        /// difficulty and grade colour tables below.
        /// </summary>
        public static readonly Color RensarenPlayerNameColor = new Color32(0xFF, 0xE6, 0x5B, 0xFF);
        public static readonly Color RensarenNpcNameColor = new Color32(0xFF, 0xFF, 0x55, 0xFF);
        public static readonly Color RensarenOwnerGuildColor = new Color32(0x9E, 0xD0, 0xFF, 0xFF);
        public static readonly Color RensarenMagicItemColor = new Color32(0x72, 0xBF, 0xFF, 0xFF);
        public static readonly Color RensarenGrabPetColor = new Color32(0xA5, 0xE0, 0xCE, 0xFF);
        public static readonly Color RensarenStallAmberColor = new Color32(0xFE, 0xAD, 0x2E, 0xFF);

        /// <summary>Mob grade icon sprite for a client mob_icon_* key.</summary>
        public static Sprite GetMobGradeIcon(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            // The extra null check also skips cached sprites that Unity has destroyed, because
            // these compare equal to null.
            if (_mobIconCache.TryGetValue(key, out var cached) && cached != null)
                return cached;

            // A Resources asset named by the raw key wins. The catalog is consulted only when that
            // load fails.
            var sprite = Resources.Load<Sprite>($"RENSAREN/MobIcons/{key}");
            if (sprite == null)
            {
                // Example: "mob_icon_titan" maps to the titan icon. Any other key, such as one
                // spelled with different case (this switch compares case exactly), gets the normal
                // icon.
                var ddj = key switch
                {
                    "mob_icon_champion" => "interface/targetwindow/tw_icon_champion.png",
                    "mob_icon_giant" => "interface/targetwindow/tw_icon_giant.png",
                    "mob_icon_elite" => "interface/targetwindow/tw_icon_elite.png",
                    "mob_icon_titan" => "interface/targetwindow/tw_icon_titan.png",
                    "mob_icon_unique" => "interface/targetwindow/tw_icon_unique.png",
                    _ => "interface/targetwindow/tw_icon_normal.png",
                };
                // Gives null when the database instance or its catalog is not available yet. That
                // result is not cached.
                sprite = RensarenDatabase.Instance?.Catalog?.GetUiSprite(ddj);
            }
            if (sprite != null)
                _mobIconCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Same caching rules as GetMobGradeIcon, but it only loads from Resources and has no
        /// catalog fallback.
        /// </summary>
        public static Sprite GetTargetWindowSprite(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            if (_twSpriteCache.TryGetValue(key, out var cached) && cached != null)
                return cached;
            var sprite = Resources.Load<Sprite>($"RENSAREN/TargetWindow/{key}");
            if (sprite != null)
                _twSpriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>Monster level band vs player level: 0 weak … 4 strong.</summary>
        public static int GetMobDifficultyTier(int mobLevel, int playerLevel)
        {
            // Example: mob 30 against player 35 gives delta -5, which is tier 1. Mob 40 gives 5,
            // tier 3. Mob 41 gives 6, tier 4. A delta of -7 or lower is tier 0.
            var delta = mobLevel - playerLevel;
            if (delta <= -7) return 0;
            if (delta <= -4) return 1;
            if (delta <= 0) return 2;
            if (delta <= 5) return 3;
            return 4;
        }

        /// <summary>
        /// Gives one gem key per tier from GetMobDifficultyTier. Tier 4, and any value outside 0 to
        /// 3, uses the default arm.
        /// </summary>
        public static string GetMonsterGemKey(int mobLevel, int playerLevel) => GetMobDifficultyTier(mobLevel, playerLevel) switch
        {
            0 => "tw_gem_weak2",
            1 => "tw_gem_weak1",
            2 => "tw_gem_normal",
            3 => "tw_gem_strong1",
            _ => "tw_gem_strong2",
        };

        /// <summary>
        /// Uses the same tiers as GetMonsterGemKey. Tier 1's colour has the same value as
        /// RensarenGrabPetColor, and tier 2 is plain white.
        /// </summary>
        public static Color GetMonsterLevelColor(int mobLevel, int playerLevel) => GetMobDifficultyTier(mobLevel, playerLevel) switch
        {
            0 => new Color32(0x87, 0xD2, 0xFF, 0xFF),
            1 => new Color32(0xA5, 0xE0, 0xCE, 0xFF),
            2 => new Color32(0xFF, 0xFF, 0xFF, 0xFF),
            3 => new Color32(0xFF, 0xB3, 0x87, 0xFF),
            _ => new Color32(0xFF, 0x87, 0x87, 0xFF),
        };

        /// <summary>
        /// Restyles an existing Text in place. fontSize2x is applied exactly as given, with no
        /// scaling. Running it again reuses the existing Outline rather than stacking a second one.
        /// </summary>
        public static void ApplyAuthenticOverheadTextStyle(Text t, int fontSize2x, Color col)
        {
            if (t == null)
                return;
            t.font = DefaultFont;
            t.fontSize = fontSize2x;
            t.fontStyle = FontStyle.Normal;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = col;
            t.raycastTarget = false;

            var go = t.gameObject;
            var outline = go.GetComponent<Outline>();
            if (outline == null)
                outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.94f);
            outline.effectDistance = new Vector2(1.05f, -1.05f);
            // In Unity UI, Outline derives from Shadow, so GetComponent<Shadow> can return the
            // Outline itself. The type test keeps it from being destroyed. Destroy takes effect at
            // the end of the frame.
            var shadow = go.GetComponent<Shadow>();
            if (shadow != null && !(shadow is Outline))
                UnityEngine.Object.Destroy(shadow);
        }

        public static Color GetMonsterGradeAccentColor(int grade, bool isUnique)
        {
            // The unique flag or grade 3 takes priority over the grade table and returns the same
            // colour as RensarenPlayerNameColor.
            if (isUnique || grade == 3)
                return new Color32(0xFF, 0xE6, 0x5B, 0xFF);
            // Several grades share a colour: 20 with 4, and 17 with 1. Any grade not listed falls
            // to white.
            return grade switch
            {
                20 => new Color32(0xFF, 0xB3, 0x87, 0xFF),
                4 => new Color32(0xFF, 0xB3, 0x87, 0xFF),
                17 => new Color32(0xA5, 0xE0, 0xCE, 0xFF),
                1 => new Color32(0xA5, 0xE0, 0xCE, 0xFF),
                16 => new Color32(0x87, 0xD2, 0xFF, 0xFF),
                8 => new Color32(0xFF, 0x87, 0x87, 0xFF),
                6 => new Color32(0x9E, 0xD0, 0xFF, 0xFF),
                _ => new Color32(0xFF, 0xFF, 0xFF, 0xFF),
            };
        }

        /// <summary>
        /// Puts the Text and a Shadow on the given object itself rather than on a child. The
        /// default colour applies only when col is null.
        /// </summary>
        public static Text AddTextComponent(GameObject go, string txt, int fontSize, TextAnchor align, Color? col = null)
        {
            var t = go.AddComponent<Text>();
            t.font = DefaultFont;
            t.text = txt;
            t.fontSize = fontSize;
            t.alignment = align;
            t.color = col ?? new Color(0.94f, 0.88f, 0.72f);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1, -1);
            RensarenLocalization.MarkUiDirty();
            return t;
        }

        /// <summary>
        /// The child stretches over the whole parent, inset 4 units on the left and right and 2 on
        /// the top and bottom.
        /// </summary>
        public static Text CreateChildText(Transform parent, string txt, int fontSize, TextAnchor align, Color? col = null)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(4, 2);
            rt.offsetMax = new Vector2(-4, -2);
            return AddTextComponent(go, txt, fontSize, align, col);
        }

        /// <summary>
        /// Positions with RensarenScreenScaler.CreatePanel and integer coordinates, and uses the
        /// plain (unscaled) text path.
        /// </summary>
        public static Text CreateRensarenText(Transform parent, string name, int x, int y, int w, int h, string txt,
            int fontSize = 13, TextAnchor align = TextAnchor.MiddleLeft, Color? col = null)
        {
            var rt = RensarenScreenScaler.CreatePanel(parent, name, x, y, w, h);
            return AddTextComponent(rt.gameObject, txt, fontSize, align, col);
        }

        /// <summary>
        /// Anchors from -0.5 to 1.5 make the rect twice the parent's size, and scale 0.5 shrinks it
        /// back, so glyphs render at double resolution. The padding is doubled because offsets
        /// apply before the scale. Example: a parent 100 wide with padX 4 gives 200 - 16 = 184,
        /// which shows as 92, so 4 on each side.
        /// </summary>
        public static Text CreateSharpChildText(Transform parent, string txt, int fontSize, TextAnchor align,
            Color? col = null, bool bold = false, float padX = 4f, float padY = 2f)
        {
            var go = new GameObject("SharpText");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(-0.5f, -0.5f);
            rt.anchorMax = new Vector2(1.5f, 1.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(padX * 2f, padY * 2f);
            rt.offsetMax = new Vector2(-padX * 2f, -padY * 2f);
            rt.localScale = new Vector3(0.5f, 0.5f, 1f);

            var t = go.AddComponent<Text>();
            t.font = bold ? BoldFont : DefaultFont;
            t.text = txt;
            // The font size is doubled to match the half scale. fontSize 9 becomes 18, and
            // anything below 7 is raised to the floor of 14.
            t.fontSize = Mathf.Max(14, fontSize * 2);
            // Synthetic bold is used only when bold is asked for and no separate bold font exists.
            // Otherwise the bold font face is enough.
            t.fontStyle = bold && !HasTrueBoldFont ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = col ?? new Color(0.95f, 0.89f, 0.74f);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.94f);
            shadow.effectDistance = new Vector2(1.6f, -1.6f);
            RensarenLocalization.MarkUiDirty();
            return t;
        }

        /// <summary>
        /// Wraps the sharp text in a rect placed by SetRensarenRect, with zero padding, so the text
        /// fills that rect.
        /// </summary>
        public static Text CreateSharpRensarenText(Transform parent, string name, float x, float y, float w, float h,
            string txt, int fontSize = 18, TextAnchor align = TextAnchor.MiddleLeft, Color? col = null, bool bold = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            RensarenScreenScaler.SetRensarenRect(rt, x, y, w, h);
            return CreateSharpChildText(rt, txt, fontSize, align, col, bold, 0f, 0f);
        }

        /// <summary>
        /// Anchors from -1 to 2 make the rect three times the parent's size, and a scale of one
        /// third shrinks it back. fontSize 12 becomes 36, and anything below 6 is raised to the
        /// floor of 18. With useOutline off, a Shadow is added only if effectColor is given. With
        /// neither, the text has no effect at all.
        /// </summary>
        public static Text CreateCrispChildText3x(Transform parent, string txt, int fontSize, TextAnchor align,
            Color? col = null, bool bold = false, bool useOutline = true, Color? effectColor = null, Vector2? effectDist = null)
        {
            var go = new GameObject("CrispText3x");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(-1f, -1f);
            rt.anchorMax = new Vector2(2f, 2f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = new Vector3(1f / 3f, 1f / 3f, 1f);

            var t = go.AddComponent<Text>();
            t.font = bold ? BoldFont : DefaultFont;
            t.text = txt;
            t.fontSize = Mathf.Max(18, fontSize * 3);
            t.fontStyle = bold && !HasTrueBoldFont ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = col ?? new Color(0.98f, 0.96f, 0.9f);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            if (useOutline)
            {
                var outline = go.AddComponent<Outline>();
                outline.effectColor = effectColor ?? new Color(0f, 0f, 0f, 0.96f);
                outline.effectDistance = effectDist ?? new Vector2(1.5f, -1.5f);
            }
            else if (effectColor.HasValue)
            {
                var shadow = go.AddComponent<Shadow>();
                shadow.effectColor = effectColor.Value;
                shadow.effectDistance = effectDist ?? new Vector2(1.2f, -1.2f);
            }
            RensarenLocalization.MarkUiDirty();
            return t;
        }

        /// <summary>
        /// The shadow flag is passed on as useOutline, so true adds an Outline, not a Shadow.
        /// shadowColor and shadowDist become the effect's colour and distance.
        /// </summary>
        public static Text CreateCrispRensarenText3x(Transform parent, string name, float x, float y, float w, float h,
            string txt, int fontSize = 12, TextAnchor align = TextAnchor.MiddleLeft, Color? col = null, bool bold = false,
            bool shadow = true, Color? shadowColor = null, Vector2? shadowDist = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            RensarenScreenScaler.SetRensarenRect(rt, x, y, w, h);
            return CreateCrispChildText3x(rt, txt, fontSize, align, col, bold, shadow, shadowColor, shadowDist);
        }
        /// <summary>
        /// With no sprite, the image gets a dark brown fill. The tint colours apply only while the
        /// transition stays as colour tint. ApplyButtonSpriteState switches it to sprite swap when
        /// it finds any variant sprites.
        /// </summary>
        public static Button CreateSharpRensarenButton(Transform parent, string name, float x, float y, float w, float h,
            Sprite sprite, string label, UnityEngine.Events.UnityAction onClick, int fontSize = 19, bool bold = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            RensarenScreenScaler.SetRensarenRect(rt, x, y, w, h);

            var img = go.AddComponent<Image>();
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                img.preserveAspect = false;
            }
            else
            {
                img.color = new Color(0.24f, 0.18f, 0.13f, 0.92f);
            }

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.12f, 1.08f, 0.95f, 1f);
            colors.pressedColor = new Color(0.82f, 0.78f, 0.72f, 1f);
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.75f);
            btn.colors = colors;
            // Builds the lookup path from the sprite asset's name under interface/outer, so the
            // variant sprites are found next to the normal one.
            if (sprite != null && !string.IsNullOrEmpty(sprite.name))
                ApplyButtonSpriteState(btn, $"interface/outer/{sprite.name}.ddj");

            if (!string.IsNullOrEmpty(label))
                CreateSharpChildText(rt, label, fontSize, TextAnchor.MiddleCenter,
                    new Color(0.98f, 0.94f, 0.82f), bold, 6f, 2f);

            // The click sound listener goes in first, so it plays before the caller's onClick. A
            // null audio manager instance silently skips the sound.
            btn.onClick.AddListener(() => RensarenAudioManager.Instance?.PlayUiClick());
            if (onClick != null)
                btn.onClick.AddListener(onClick);
            go.AddComponent<RensarenUiHoverSound>();
            return btn;
        }

        /// <summary>
        /// The background alpha of 0.01 makes it almost invisible, but an Image is a raycast target
        /// by default, so the whole rect still takes clicks. The text and placeholder both use an 8
        /// unit horizontal inset so they line up.
        /// </summary>
        public static InputField CreateSharpRensarenInput(Transform parent, string name, float x, float y, float w, float h,
            int fontSize, bool password = false, int charLimit = 32, string placeholder = "")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            RensarenScreenScaler.SetRensarenRect(rt, x, y, w, h);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.03f, 0.03f, 0.04f, 0.01f);

            var txtGo = new GameObject("Text");
            txtGo.transform.SetParent(rt, false);
            var trt = txtGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(8, 1);
            trt.offsetMax = new Vector2(-8, -1);
            var text = txtGo.AddComponent<Text>();
            text.font = DefaultFont;
            text.fontSize = fontSize;
            text.color = new Color(0.98f, 0.97f, 0.94f, 1f);
            text.supportRichText = false;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var pGo = new GameObject("Placeholder");
            pGo.transform.SetParent(rt, false);
            var prt = pGo.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            prt.offsetMin = new Vector2(8, 1);
            prt.offsetMax = new Vector2(-8, -1);
            var ph = pGo.AddComponent<Text>();
            ph.font = DefaultFont;
            // The placeholder is 2 points smaller than the input text, with a floor of 12.
            ph.fontSize = Mathf.Max(12, fontSize - 2);
            ph.fontStyle = FontStyle.Italic;
            ph.color = new Color(0.65f, 0.62f, 0.55f, 0.58f);
            ph.text = placeholder;
            ph.alignment = TextAnchor.MiddleLeft;

            var input = go.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = ph;
            input.characterLimit = charLimit;
            input.caretColor = new Color(1f, 0.92f, 0.65f, 1f);
            input.selectionColor = new Color(0.28f, 0.48f, 0.78f, 0.55f);
            if (password)
                input.contentType = InputField.ContentType.Password;
            return input;
        }

        /// <summary>
        /// CreatePanel receives the sprite. A fallback brown Image is added only when the panel
        /// came back without an Image component.
        /// </summary>
        public static Button CreateRensarenButton(Transform parent, string name, int x, int y, int w, int h,
            Sprite sprite, string label, UnityEngine.Events.UnityAction onClick, int fontSize = 14)
        {
            var rt = RensarenScreenScaler.CreatePanel(parent, name, x, y, w, h, sprite);
            var img = rt.GetComponent<Image>();
            if (img == null)
            {
                img = rt.gameObject.AddComponent<Image>();
                img.color = new Color(0.24f, 0.18f, 0.13f, 0.92f);
            }

            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.12f, 1.08f, 0.95f, 1f);
            colors.pressedColor = new Color(0.82f, 0.78f, 0.72f, 1f);
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.75f);
            btn.colors = colors;
            if (sprite != null && !string.IsNullOrEmpty(sprite.name))
                ApplyButtonSpriteState(btn, $"interface/outer/{sprite.name}.ddj");

            if (!string.IsNullOrEmpty(label))
            {
                CreateChildText(rt, label, fontSize, TextAnchor.MiddleCenter);
            }

            btn.onClick.AddListener(() => RensarenAudioManager.Instance?.PlayUiClick());
            if (onClick != null)
                btn.onClick.AddListener(onClick);
            rt.gameObject.AddComponent<RensarenUiHoverSound>();
            return btn;
        }

        /// <summary>
        /// Same setup as CreateRensarenButton, but the label uses the crisp 3x text with a black
        /// outline.
        /// </summary>
        public static Button CreateCrispRensarenButton3x(Transform parent, string name, int x, int y, int w, int h,
            Sprite sprite, string label, UnityEngine.Events.UnityAction onClick, int fontSize = 12,
            bool bold = true, float padLeft = 4f, float padRight = 4f)
        {
            var rt = RensarenScreenScaler.CreatePanel(parent, name, x, y, w, h, sprite);
            var img = rt.GetComponent<Image>();
            if (img == null)
            {
                img = rt.gameObject.AddComponent<Image>();
                img.color = new Color(0.24f, 0.18f, 0.13f, 0.92f);
            }

            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.12f, 1.08f, 0.95f, 1f);
            colors.pressedColor = new Color(0.82f, 0.78f, 0.72f, 1f);
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.75f);
            btn.colors = colors;
            if (sprite != null && !string.IsNullOrEmpty(sprite.name))
                ApplyButtonSpriteState(btn, $"interface/outer/{sprite.name}.ddj");

            if (!string.IsNullOrEmpty(label))
            {
                // The TextPad rect applies padLeft and padRight before the crisp text triples its
                // size. The label is therefore centred inside the padded area, not the full
                // button.
                var padGo = new GameObject("TextPad");
                padGo.transform.SetParent(rt, false);
                var padRt = padGo.AddComponent<RectTransform>();
                padRt.anchorMin = Vector2.zero;
                padRt.anchorMax = Vector2.one;
                padRt.offsetMin = new Vector2(padLeft, 2f);
                padRt.offsetMax = new Vector2(-padRight, -2f);
                CreateCrispChildText3x(padRt, label, fontSize, TextAnchor.MiddleCenter,
                    new Color(0.98f, 0.94f, 0.82f), bold, true,
                    new Color(0f, 0f, 0f, 0.96f), new Vector2(1.4f, -1.4f));
            }

            btn.onClick.AddListener(() => RensarenAudioManager.Instance?.PlayUiClick());
            if (onClick != null)
                btn.onClick.AddListener(onClick);
            rt.gameObject.AddComponent<RensarenUiHoverSound>();
            return btn;
        }

        /// <summary>
        /// Strips a trailing ".ddj" (case ignored) to get a stem, resolves the normal sprite, and
        /// then looks for suffixed variants on the same stem. It returns quietly when the button,
        /// path or catalog is missing. If no variant exists, the button's transition and tint are
        /// left as they were.
        /// </summary>
        public static void ApplyButtonSpriteState(Button btn, string baseDdjPath)
        {
            if (btn == null || string.IsNullOrEmpty(baseDdjPath))
                return;
            var catalog = RensarenDatabase.Instance?.Catalog;
            if (catalog == null)
                return;

            var stem = baseDdjPath.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase)
                ? baseDdjPath.Substring(0, baseDdjPath.Length - 4) : baseDdjPath;

            var normal = catalog.GetUiSprite(stem + ".ddj");
            // Only a bare name without a slash is searched across the fixed folder list. The first
            // folder that holds it is written into stem, so the variant lookups below use that
            // folder. Example: "button_ok" found in interface/outer/ leads to
            // "interface/outer/button_ok_focus.ddj" for the focus lookup.
            if (normal == null && !stem.Contains("/"))
            {
                foreach (var dir in new[] { "interface/outer/", "interface/system/", "interface/loading/", "interface/" })
                {
                    if ((normal = catalog.GetUiSprite(dir + stem + ".ddj")) != null)
                    {
                        stem = dir + stem;
                        break;
                    }
                }
            }

            // Each state tries two suffixes in order: _focus then _over for focus, and _press then
            // _down for press.
            var focus = catalog.GetUiSprite(stem + "_focus.ddj") ?? catalog.GetUiSprite(stem + "_over.ddj");
            var press = catalog.GetUiSprite(stem + "_press.ddj") ?? catalog.GetUiSprite(stem + "_down.ddj");
            var disable = catalog.GetUiSprite(stem + "_disable.ddj");
            // Stems ending in button_europe have no disable variant of their own, so they fall
            // back to a shared disabled sprite.
            if (disable == null && stem.EndsWith("button_europe", StringComparison.OrdinalIgnoreCase))
                disable = catalog.GetUiSprite("interface/outer/button_disable.ddj");

            // The normal sprite replaces the image's sprite only when it was found and the target
            // graphic is an Image.
            if (normal != null && btn.targetGraphic is Image gimg)
                gimg.sprite = normal;
            // Missing states fall back along the chains below. Example: if only _press exists,
            // highlighted and pressed use the press sprite, while selected and disabled use
            // normal.
            if (focus != null || press != null || disable != null)
            {
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState
                {
                    highlightedSprite = focus ?? press ?? normal,
                    selectedSprite = focus ?? normal,
                    pressedSprite = press ?? focus ?? normal,
                    disabledSprite = disable ?? normal,
                };
            }
        }

        /// <summary>
        /// Unlike CreateSharpRensarenInput, the font sizes are fixed at 14 and 13, the background
        /// is a visible dark fill, the inset is 5, and the caret and selection colours keep their
        /// InputField defaults.
        /// </summary>
        public static InputField CreateRensarenInput(Transform parent, string name, int x, int y, int w, int h,
            bool password = false, int charLimit = 32, string placeholder = "")
        {
            var rt = RensarenScreenScaler.CreatePanel(parent, name, x, y, w, h);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.05f, 0.06f, 0.72f);

            var txtGo = new GameObject("Text");
            txtGo.transform.SetParent(rt, false);
            var trt = txtGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(5, 1);
            trt.offsetMax = new Vector2(-5, -1);
            var text = txtGo.AddComponent<Text>();
            text.font = DefaultFont;
            text.fontSize = 14;
            text.color = Color.white;
            text.supportRichText = false;
            text.alignment = TextAnchor.MiddleLeft;

            var pGo = new GameObject("Placeholder");
            pGo.transform.SetParent(rt, false);
            var prt = pGo.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            prt.offsetMin = new Vector2(5, 1);
            prt.offsetMax = new Vector2(-5, -1);
            var ph = pGo.AddComponent<Text>();
            ph.font = DefaultFont;
            ph.fontSize = 13;
            ph.fontStyle = FontStyle.Italic;
            ph.color = new Color(0.65f, 0.62f, 0.55f, 0.65f);
            ph.text = placeholder;
            ph.alignment = TextAnchor.MiddleLeft;

            var input = rt.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = ph;
            input.characterLimit = charLimit;
            if (password)
                input.contentType = InputField.ContentType.Password;
            return input;
        }
    }
}
