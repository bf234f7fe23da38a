/*
 * Refreshes parts of the world HUD and draws its procedural icons. Quick-slot visuals combine the
 * saved character's slot entry, its inventory totals and database definitions. The quest tracker
 * is rebuilt from the character's quest list, and the chosen primary quest id is kept in
 * _qtPrimaryQuestId for the two click handlers to read later, so RefreshQuestTracker has to run
 * before those buttons act on current data. Icon sprites are built by sampling distance functions
 * into small textures, cached in fields, and skipped on later calls. A lazily created full-screen
 * overlay dims the HUD for brightness levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>Đồng bộ hiển thị 1 ô quickSlot bao gồm loại Skill/Item, ô trống.</summary>
        private void SyncSlotVisual(RensarenSavedCharacter ch, int slotIdx, UnityEngine.UI.Image icon, UnityEngine.UI.Image cdMask, RectTransform cdHand, UnityEngine.UI.Text cdText, UnityEngine.UI.Text qty, UnityEngine.UI.Graphic plusSign)
        {
            // Find returns the first entry with this slot index, so if two entries share a slot
            // only the first is shown; null means the slot is empty.
            var replacementEntry = ch.quickSlots.Find(e => e.slot == slotIdx);
            if (replacementEntry == null)
            {
                // An empty slot clears every widget that was passed in and shows the plus sign;
                // each widget is optional and null-checked on its own.
                if (icon != null) { icon.sprite = null; icon.color = Color.clear; }
                if (qty != null) qty.text = "";
                if (cdMask != null) cdMask.fillAmount = 0f;
                if (cdHand != null) cdHand.gameObject.SetActive(false);
                if (cdText != null) cdText.text = "";
                if (plusSign != null) plusSign.enabled = true;
                return;
            }
            if (plusSign != null) plusSign.enabled = false;
            string kind = replacementEntry.kind;
            int refId = replacementEntry.refId;
            // Any kind other than "skill", including an unknown string, takes the item branch.
            if (kind == "skill")
            {
                var skillDef = RensarenWorldDatabase.Instance.GetSkill(refId);
                if (icon != null)
                {
                    // The sprite name is the definition's icon plus ".ddj". When there is no
                    // definition or no sprite, the skill keeps a translucent blue placeholder
                    // rather than going invisible.
                    icon.sprite = (skillDef != null) ? UiSp(skillDef.icon + ".ddj") : null;
                    icon.color = (icon.sprite != null) ? Color.white : new Color(0.55f, 0.7f, 1f, 0.8f);
                }
                if (qty != null) qty.text = "";
            }
            else // item
            {
                var itemDef = RensarenWorldDatabase.Instance.GetItem(refId);
                // Counts are summed over all inventory stacks, so stacks of 3 and 5 of the same
                // item show 8.
                int invCount = CountInventoryItemTotal(ch, refId);
                if (icon != null)
                {
                    icon.sprite = (itemDef != null) ? UiSp(itemDef.icon + ".ddj") : null;
                    // An item with a sprite is white while owned and grey-translucent at zero
                    // count; an item without a sprite is fully clear, unlike the skill
                    // placeholder.
                    icon.color = (icon.sprite != null) ? (invCount > 0 ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.65f)) : Color.clear;
                }

                if (qty != null)
                {
                    // The quantity shows when the item stacks or more than one is held. With
                    // maxStack 1 and count 1 it shows nothing; with maxStack 1 and count 2 it
                    // shows "2"; with a stackable item at 0 it shows a red "0".
                    bool display = (itemDef != null && itemDef.maxStack > 1) || invCount > 1;
                    qty.color =invCount > 0 ? new Color(1f, 0.96f, 0.74f, 1f) : new Color(1f, 0.45f, 0.42f, 1f);
                    qty.text = display ? invCount.ToString() : "";
                }
            }
            // Cooldown widgets refresh for both skills and items, but empty slots returned
            // earlier, so their cooldown widgets stay cleared.
            UpdateSlotCd(ch, slotIdx, cdMask, cdHand, cdText);
        }
        /// <summary>
        /// Sums count over every inventory entry with this item id.
        /// </summary>
        private static int CountInventoryItemTotal(RensarenSavedCharacter ch, int itemId)
        {
            // A null character or inventory, or an id of zero or less, yields 0 without scanning.
            if (ch?.inventory == null || itemId <= 0) return 0;
            int sum = 0;
            for (int i = 0; i < ch.inventory.Count; i++)
                if (ch.inventory[i].itemId == itemId)
                    sum += ch.inventory[i].count;
            return sum;
        }
        /// <summary>Cập nhật bảng theo dõi nhiệm vụ.</summary>
        public void RefreshQuestTracker()
        {
            var ch = World?.Stats?.CharData;
            if (ch == null) return;
            if (_questTrackerText == null) return;
            RensarenLocalization.MarkUiDirty();
            var wdb = RensarenWorldDatabase.Instance;
            var lines = new List<string>();
            RensarenQuestProgressEntry primaryProgress = null;
            RensarenQuestDef primaryDef = null;
            // The tracked quest becomes the first, highlighted row only when both its progress
            // entry and its definition exist; otherwise the primary quest is picked from the loop
            // below.
            if (ch.trackedQuestId > 0)
            {
                var te = ch.quests.Find(x => x.questId == ch.trackedQuestId);
                var td = te != null ? wdb.GetQuest(te.questId) : null;
                if (td != null)
                {
                    primaryProgress = te;
                    primaryDef = td;
                    lines.Add(FormatQuestTrackerRow(te, td, true));
                }
            }
            // The remaining quests are added in list order, skipping state 3 and the tracked id.
            // The loop stops once two rows exist, so the tracker holds the tracked quest plus one
            // other, or two untracked quests.
            foreach (var qep in ch.quests)
            {
                if (qep.state == 3 || qep.questId == ch.trackedQuestId) continue;
                var def = wdb.GetQuest(qep.questId);
                if (def == null) continue;
                // With no usable tracked quest, the first untracked quest that has a definition
                // becomes primary.
                if (primaryProgress == null)
                {
                    primaryProgress = qep;
                    primaryDef = def;
                }
                lines.Add(FormatQuestTrackerRow(qep, def, false));
                if (lines.Count >= 2) break;
            }
            // The id is stored for the click handlers; 0 means there is no primary quest.
            _qtPrimaryQuestId = (primaryDef != null) ? primaryDef.id : 0;
            // Both buttons are hidden together when no primary quest was found.
            bool showActions = _qtPrimaryQuestId > 0 && primaryProgress != null && primaryDef != null;
            if (_qtActionBtn != null) _qtActionBtn.gameObject.SetActive(showActions);
            if (_qtAbandonBtn != null) _qtAbandonBtn.gameObject.SetActive(showActions);
            if (showActions && _qtActionLabel != null)
            {
                // State 2 switches the label to the hand-in text with green colours; any other
                // state shows the go-to-target text in light blue.
                bool completable = primaryProgress.state == 2;
                _qtActionLabel.text = RensarenLocalization.TranslateUiText(completable ? "Trả nhiệm vụ" : "Đi tới mục tiêu");
                _qtActionLabel.color = completable ? new Color(0.84f, 1f, QuickPartySlotScale, 1f) : new Color(0.95f, 0.98f, 1f, 1f);
                if (_qtActionBgImg != null) _qtActionBgImg.color = (completable) ? new Color(0.28f, 0.86f, 0.5f, 0.96f) : new Color(0.56f, 0.84f, 1f, 0.96f);
            }
            // The abandon label is translated again on every refresh, whether or not its button is
            // visible.
            if (_qtAbandonLabel != null)
            {
                _qtAbandonLabel.text = RensarenLocalization.TranslateUiText("Hủy nhiệm vụ");
            }
            // The rows are joined with newlines and translated as one string; an empty list shows
            // a grey hint instead.
            _questTrackerText.text = (lines.Count > 0) ? RensarenLocalization.TranslateUiText(string.Join("\n", lines)) : RensarenLocalization.TranslateUiText("<color=#b8c2cc>Nhấn Q hoặc gặp NPC [!] để nhận nhiệm vụ.</color>");
            // Minimap pins are rebuilt after every tracker refresh.
            RebuildMinimapPins();
        }
        /// <summary>Phím CTA &mdash; điều hướng hoặc trả nhiệm vụ.</summary>
        private void OnClickQuestTrackerPrimary()
        {
            var ch = World?.Stats?.CharData;
            if (ch == null || _qtPrimaryQuestId <= 0) return;
            // The progress entry is looked up again at click time, and state 3 is excluded, so an
            // id whose quest has finished does nothing.
            RensarenQuestProgressEntry e = ch.quests.Find(x => x.questId == _qtPrimaryQuestId && x.state != 3);
            if (e == null) return;
            // This follows the same state-2 rule as the label: complete when state is 2, otherwise
            // navigate.
            if (e.state == 2) World.CompleteQuest(_qtPrimaryQuestId);
            else World.NavigateToQuestTarget(_qtPrimaryQuestId);
        }
        /// <summary>Phím huỷ bỏ.</summary>
        private void OnClickQuestTrackerAbandon()
        {
            // Only the stored id is checked here; a null World is absorbed by the null-conditional
            // call.
            if (_qtPrimaryQuestId <= 0) return;
            World?.AbandonQuest(_qtPrimaryQuestId);
        }
        /// <summary>
        /// Resolves an NPC display name by code, using a case-insensitive match and checking
        /// spawned NPCs before database city lists.
        /// </summary>
        private string ResolveQuestNpcDisplayName(string npcCode)
        {
            // A blank or whitespace code returns a generic label.
            if (string.IsNullOrWhiteSpace(npcCode)) return "NPC nhiệm vụ";
            // Active NPCs are searched first, skipping entries without a definition, so a live
            // NPC's name wins over database rows.
            var npcs = World?.ActiveNpcs;
            if (npcs != null)
            {
                for (int i = 0; i < npcs.Count; i++)
                {
                    var inter = npcs[i];
                    if (inter == null || inter.NpcDef == null) continue;
                    if (string.Equals(inter.NpcDef.code, npcCode, StringComparison.OrdinalIgnoreCase))
                        return inter.NpcDef.name;
                }
            }
            // Each city's NPC list is then scanned in city order, and the first matching row wins.
            var wdb = RensarenWorldDatabase.Instance;
            if (wdb != null && wdb.Cities != null)
            {
                for (int c = 0; c < wdb.Cities.Count; c++)
                {
                    var list = wdb.GetCityNpcs(wdb.Cities[c].id);
                    for (int i = 0; i < list.Count; i++)
                    {
                        var row = list[i];
                        if (row == null) continue;
                        if (string.Equals(row.code, npcCode, StringComparison.OrdinalIgnoreCase))
                            return row.name;
                    }
                }
            }
            // With no match anywhere, the raw code itself is returned as the name.
            return npcCode;
        }
        /// <summary>Độ lệch giờ UTC theo vùng của thành phố.</summary>
        private static int GetSilkroadRegionUtcOffsetHours(int cityId) => cityId switch
        {
            1 or 60 => 8,
            2 or 30 or 65 or 75 => 6,
            5 or 35 or 45 or 70 => 5,
            20 or 55 => 3,
            25 => 5,
            40 or 50 => 2,
            _ => 7
        };
        /// <summary>Tạo sprite dải màu dọc 3 điểm cho thanh.</summary>
        private static Sprite MakeCrispBarGradientSprite(Color32 topCol, Color32 midCol, Color32 botCol)
        {
            // The texture is 16 rows by 4 columns; every pixel in a row gets the same colour.
            const int h = 16;
            const int w = 4;
            var px = new Color32[w * h];
            for (int v = 0; v < h; v++)
            {
                // t runs from 0 on row 0, the bottom row in Texture2D order, to 1 on the top row.
                // The lower half blends bottom to mid, the upper half mid to top. For example, row
                // 4 gives t=4/15≈0.267, which is bot-to-mid at 0.533.
                float t = v / (h - 1f);
                Color32 col = t < 0.5f ? Color32.Lerp(botCol, midCol, t * 2f) : Color32.Lerp(midCol, topCol, (t - 0.5f) * 2f);
                for (int u = 0; u < w; u++) px[v * w + u] = col;
            }
            // Bilinear filtering smooths the 16 coarse rows when the sprite is stretched, and
            // Clamp stops edge bleeding.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply();
            // The sprite covers the whole texture with a centred pivot at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }
        /// <summary>Tạo biểu tượng telemetry (EXP, ping, FPS, đồng hồ).</summary>
        private void EnsureTelemetryDynamicIcons()
        {
            // Samples each pixel centre mapped into [-1,1]: x=0 gives (0.5/64)*2-1 ≈ -0.984 and
            // x=63 gives ≈ 0.984.
            Sprite MakeSdfIcon(Func<float, float, Color> sample) // sample(x, y) x,y span [-1, 1]
            {
                const int size = 64;
                Color32[] pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    float fy = ((y + 0.5f) / size) * 2f - 1f;
                    for (int x = 0; x < size; x++)
                    {
                        float fx = ((x + 0.5f) / size) * 2f - 1f;
                        Color c = sample(fx, fy);
                        // Near-transparent samples are skipped, leaving the array's default
                        // transparent pixel.
                        if (c.a <= 0.004f) continue;
                        pixels[y * size + x] = new Color32(
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
                    }
                }
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                tex.SetPixels32(pixels);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            }
            // Only _telExpIcons is checked, because the EXP, ping, FPS and clock arrays are all
            // filled in the same pass below.
            if (_telExpIcons != null) return;
            {
                Color[] expCols = { new Color(1f, 0.88f, 0.44f, 1f), new Color(1f, 0.74f, 0.16f, 1f), new Color(0.46f, 0.96f, 1f, 1f) };
                _telExpIcons = new Sprite[3];
                for (int vi = 0; vi < 3; vi++)
                {
                    Color mainC = expCols[vi];
                    // The star radius grows per variant: 0.78, 0.82, 0.86.
                    float rad = 0.78f + vi * 0.04f;
                    _telExpIcons[vi] = MakeSdfIcon((x, y) =>
                    {
                        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
                        // This is a p-norm distance with p=0.62. Because p is below 1, the shape
                        // is a concave four-pointed star. The 0.0001 offset keeps every Pow base
                        // above zero.
                        float sq = Mathf.Pow(Mathf.Pow(ax + 0.0001f, 0.62f) + Mathf.Pow(ay + 0.0001f, 0.62f), 1.0f / 0.62f) - rad;
                        // The fill fades out between sq 0.02 and -0.04, while the outline reaches
                        // out to 0.12, leaving a dark rim around the coloured face.
                        float fillA = Mathf.Clamp01((0.02f - sq) / 0.06f);
                        float outlineA = Mathf.Clamp01((0.12f - sq) / 0.07f);
                        if (outlineA <= 0.005f) return Color.clear;
                        // The face whitens toward the centre, up to 75%, within radius 0.36.
                        float radial = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) / 0.36f);
                        Color faceCol = Color.Lerp(mainC, Color.white, radial * 0.75f);
                        Color outlineCol = new Color(0.06f, 0.05f, 0.03f, outlineA * 0.88f);
                        return SdfBlend(outlineCol, new Color(faceCol.r, faceCol.g, faceCol.b, fillA));
                    });
                }
                // Variant vi lights vi+1 bars, coloured from red at one bar to green at four;
                // unlit bars use the grey dimC.
                Color[] pingStateCol = { new Color(1f, 0.34f, 0.34f, 1f), new Color(1f, 0.64f, 0.24f, 1f), new Color(1f, 0.86f, 0.32f, 1f), new Color(0.36f, 1f, 0.56f, 1f) };
                _telPingIcons = new Sprite[4];
                for (int vi = 0; vi < 4; vi++)
                {
                    int activeBars = vi + 1;
                    Color actC = pingStateCol[vi];
                    Color dimC = new Color(0.34f, 0.4f, 0.46f, 0.58f);
                    _telPingIcons[vi] = MakeSdfIcon((x, y) =>
                    {
                        Color drawn = Color.clear;
                        float[] lens = { 0.36f, 0.68f, 1.04f, 1.44f };
                        for (int b = 0; b < 4; b++)
                        {
                            // Bars sit at x = -0.6, -0.2, 0.2, 0.6, and cy = -0.76 + len/2 aligns
                            // their bottoms; for example, len 1.44 centres at -0.04.
                            float cx = -0.6f + b * 0.4f;
                            float len = lens[b];
                            float cy = -0.76f + len * 0.5f;
                            float dist = RoundedBarSdf(x, y, cx, cy, 0.13f, len * 0.5f, 0.055f);
                            float strokeA = Mathf.Clamp01((0.065f - dist) / 0.05f);
                            if (strokeA > 0.005f)
                            {
                                float fillA = Mathf.Clamp01((0.01f - dist) / 0.045f);
                                Color barCol = (b < activeBars) ? actC : dimC;
                                // A dark stroke is blended first, then the bar fill on top, and
                                // this repeats per bar so later bars overlay earlier ones.
                                drawn = SdfBlend(drawn, new Color(0.03f, 0.04f, 0.05f, strokeA * 0.82f));
                                drawn = SdfBlend(drawn, new Color(barCol.r, barCol.g, barCol.b, fillA * barCol.a));
                            }
                        }
                        return drawn;
                    });
                }
                // Lightning Bolt with rounded edges
                Color[] fpsBoltCol = { new Color(1f, 0.36f, 0.36f, 1f), new Color(1f, 0.8f, 0.28f, 1f), new Color(0.38f, 0.94f, 1f, 1f) };
                _telFpsIcons = new Sprite[3];
                for (int vi = 0; vi < 3; vi++)
                {
                    Color boltC = fpsBoltCol[vi];
                    _telFpsIcons[vi] = MakeSdfIcon((x, y) =>
                    {
                        // Draws a dark disc of radius 0.86 with a coloured ring between radius
                        // 0.72 and 0.86, then a bolt.
                        float rad = Mathf.Sqrt(x * x + y * y);
                        float circleA = Mathf.Clamp01((0.86f - rad) / 0.06f);
                        if (circleA <= 0.005f) return Color.clear;
                        float ringA = Mathf.Clamp01((0.86f - rad) / 0.05f) * Mathf.Clamp01((rad - 0.72f) / 0.05f);
                        Color drawn = new Color(0.08f, 0.11f, 0.16f, circleA * 0.86f);
                        drawn = SdfBlend(drawn, new Color(boltC.r, boltC.g, boltC.b, ringA * 0.55f));
                        float bMain = SdfSegment(x, y, 0.14f, 0.54f, -0.22f, -0.02f) - 0.10f;
                        float bMid = SdfSegment(x, y, -0.22f, -0.02f, 0.20f, -0.02f) - 0.09f;
                        float bLow = SdfSegment(x, y, 0.20f, -0.02f, -0.14f, -0.56f) - 0.10f;
                        // Taking the Min of the three capsule distances unions the three bolt
                        // strokes into one shape.
                        float bolt = Mathf.Min(bMain, Mathf.Min(bMid, bLow));
                        float boltA = Mathf.Clamp01((0.02f - bolt) / 0.05f);
                        if (boltA > 0.005f) drawn = SdfBlend(drawn, new Color(boltC.r, boltC.g, boltC.b, boltA));
                        return drawn;
                    });
                }
                // Clock icons
                _telClockIcons = new Sprite[4];
                _telClockIcons[0] = MakeSdfIcon((x, y) =>
                {
                    Color drawn = Color.clear;
                    float krad = Mathf.Sqrt(x * x + (y + 0.16f) * (y + 0.16f)) - 0.44f;
                    // A filled disc of radius 0.44 centred at y=-0.16; the second factor cuts it
                    // off below y=-0.36.
                    float kholeStroke = Mathf.Clamp01((0.02f - krad) / 0.06f) * Mathf.Clamp01((y + 0.36f) / 0.06f);
                    if (kholeStroke > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.8f, 0.28f, kholeStroke));
                    float khandistStroke = RoundedBarSdf(x, y, 0f, -0.44f, 0.78f, 0.08f, 0.04f);
                    float khandStrokeA = Mathf.Clamp01((0.02f - khandistStroke) / 0.05f);
                    if (khandStrokeA > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.58f, 0.24f, khandStrokeA));
                    for (int k = 0; k < 5; k++)
                    {
                        // Five rays at 20°, 55°, 90°, 125° and 160° around (0,-0.16) run from
                        // radius 0.56 to 0.78.
                        float ang = Mathf.Deg2Rad * (20 + k * 35);
                        float d = SdfSegment(x, y, Mathf.Cos(ang) * 0.56f, -0.16f + Mathf.Sin(ang) * 0.56f, Mathf.Cos(ang) * 0.78f, -0.16f + Mathf.Sin(ang) * 0.78f) - 0.05f;
                        float tickA = Mathf.Clamp01((0.02f - d) / 0.05f);
                        if (tickA > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.88f, 0.42f, tickA));
                    }
                    return drawn;
                });
                _telClockIcons[1] = MakeSdfIcon((x, y) =>
                {
                    Color drawn = Color.clear;
                    float rad = Mathf.Sqrt(x * x + y * y);
                    // A filled disc of radius 0.44 whose colour lightens toward the centre.
                    float faceStroke = Mathf.Clamp01((0.44f - rad) / 0.06f);
                    if (faceStroke > 0.005f)
                        drawn = SdfBlend(drawn, Color.Lerp(new Color(1f, 0.8f, 0.18f, faceStroke), new Color(1f, 0.98f, 0.76f, faceStroke), Mathf.Clamp01(1f - rad / 0.42f) * 0.65f));
                    for (int k = 0; k < 8; k++)
                    {
                        // Eight ticks every 45°, from radius 0.58 to 0.82, surround the disc.
                        float ang = k * Mathf.PI * (0.25f);
                        float d = SdfSegment(x, y, Mathf.Cos(ang) * 0.58f, Mathf.Sin(ang) * 0.58f, Mathf.Cos(ang) * 0.82f, Mathf.Sin(ang) * 0.82f) - 0.052f;
                        float tickA = Mathf.Clamp01((0.02f - d) / 0.05f);
                        if (tickA > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.88f, 0.34f, tickA));
                    }
                    return drawn;
                });
                _telClockIcons[2] = MakeSdfIcon((x, y) =>
                {
                    Color drawn = Color.clear;
                    // This is the same cut-disc and bar layout as icon 0, with slightly different
                    // sizes and redder colours and no rays.
                    float krad = Mathf.Sqrt(x * x + (y + 0.14f) * (y + 0.14f)) - 0.46f;
                    float kholeStroke = Mathf.Clamp01((0.02f - krad) / 0.06f) * Mathf.Clamp01((y + 0.36f) / 0.06f);
                    if (kholeStroke > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.48f, 0.28f, kholeStroke));
                    float sec = RoundedBarSdf(x, y, 0f, -0.44f, 0.78f, 0.09f, 0.045f);
                    float secStroke = Mathf.Clamp01((0.02f - sec) / 0.05f);
                    if (secStroke > 0.005f) drawn = SdfBlend(drawn, new Color(0.84f, 0.32f, 0.54f, secStroke));
                    return drawn;
                });
                _telClockIcons[3] = MakeSdfIcon((x, y) =>
                {
                    // Crescent moon cut
                    float outer = Mathf.Sqrt((x + 0.10f) * (x + 0.10f) + y * y) - 0.66f;
                    float inner = Mathf.Sqrt((x - 0.26f) * (x - 0.26f) + (y - 0.2f) * (y - 0.2f)) - 0.56f;
                    // Max(outer, -inner) subtracts the inner disc from the outer one, which leaves
                    // a crescent.
                    float moon = Mathf.Max(outer, -inner);
                    float fill = Mathf.Clamp01((0.08f - moon) / 0.06f);
                    float stroke = Mathf.Clamp01((0.015f - moon) / 0.055f);
                    Color drawn = Color.clear;
                    // The light stroke is only blended where the dark fill is present.
                    if (fill > 0.005f)
                    {
                        drawn = SdfBlend(drawn, new Color(0.04f, 0.06f, 0.12f, fill * 0.85f));
                        drawn = SdfBlend(drawn, new Color(0.8f, 0.9f, 1f, stroke));
                    }
                    float sx = Mathf.Abs(x - 0.46f), sy = Mathf.Abs(y - 0.44f);
                    // A small four-pointed star, using the same p-norm form with p=0.6, is centred
                    // at (0.46, 0.44).
                    float star = Mathf.Pow(Mathf.Pow(sx + 0.0001f, 0.6f) + Mathf.Pow(sy + 0.0001f, 0.6f), 1.0f / 0.6f) - 0.24f;
                    float starA = Mathf.Clamp01((0.02f - star) / 0.05f);
                    if (starA > 0.005f) drawn = SdfBlend(drawn, new Color(1f, 0.95f, 0.66f, starA));
                    return drawn;
                });
            }
        }
        /// <summary>Khởi tạo biểu tượng chế độ PK.</summary>
        private void EnsurePkMinimalistIcons()
        {
            // Builds a greyscale icon with a drop shadow. The shadow reuses the distance function
            // sampled at (fx-0.03, fy+0.04), so the shadow shape appears shifted right and down.
            Sprite BuildVectorIcon(Func<float, float, float> sdf)
            {
                const int size = 64;
                Color32[] pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float fx = ((x + 0.5f) / size) * 2f - 1f;
                        float fy = ((y + 0.5f) / size) * 2f - 1f;
                        float d = sdf(fx, fy);
                        float fillA = Mathf.Clamp01((0.032f - d) / 0.045f);
                        float dShadow = sdf(fx - 0.03f, fy + 0.04f);
                        float shadowA = Mathf.Clamp01((0.055f - dShadow) / 0.09f) * 0.42f;
                        if (fillA > 0.01f)
                        {
                            // Alpha composites the fill over the shadow as f + s(1-f), and
                            // brightness follows the fill's share of that. For example, f=1 gives
                            // value 250 at alpha 255; f=0.5 and s=0.42 gives alpha ≈0.71 and value
                            // ≈183.
                            byte outA = (byte)Mathf.RoundToInt(Mathf.Clamp01(fillA + shadowA * (1f - fillA)) * 255f);
                            byte val = (byte)Mathf.RoundToInt(Mathf.Lerp(24f, 250f, fillA / Mathf.Max(0.001f, fillA + shadowA * (1f - fillA))));
                            pixels[y * size + x] = new Color32(val, val, val, outA);
                        }
                        else if (shadowA > 0.01f)
                        {
                            // Shadow-only pixels are near-black and keep the shadow alpha.
                            pixels[y * size + x] = new Color32(12, 14, 18, (byte)Mathf.RoundToInt(shadowA * 255f));
                        }
                    }
                }
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                tex.SetPixels32(pixels);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            }
            // Only the first icon is checked, because all three PK icons are built together below.
            if (_pkIconPeace != null) return; // Đã sẵn sàng
            // 1. PeaceMode: Dove
            _pkIconPeace = BuildVectorIcon((x, y) =>
            {
                float distAbsX = Mathf.Abs(x);
                float dy = y - 0.56f;
                // Above y=-0.05 the half-width is a constant 0.52; below it, the width shrinks
                // along a quarter ellipse to zero at y=-0.68.
                float webSlope = (y > -0.05f) ? 0.52f : Mathf.Lerp(0.02f, 0.52f, Mathf.Clamp01((y + 0.68f) / 0.63f));
                // The Max of three half-plane distances intersects them: below y=0.56, inside the
                // width and above y=-0.68.
                float distBody = Mathf.Max(dy, Mathf.Max(distAbsX - webSlope, -0.68f - y));
                float birdMass;
                // Abs(distance) minus 0.058 turns the body region into an outline stroke instead
                // of a filled shape.
                if (y >= -0.05f)
                    birdMass = Mathf.Abs(distBody) - 0.058f;
                else
                {
                    float t = Mathf.Clamp01((-0.05f - y) / 0.63f);
                    float lowW = 0.52f * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                    float dBodyLow = Mathf.Max(dy, Mathf.Max(distAbsX - lowW, -0.68f - y));
                    birdMass = Mathf.Abs(dBodyLow) - 0.058f;
                }
                // Tail and beak strokes
                float dTail = SdfPkSegment(x, y, -0.22f, 0.00f, -0.04f, -0.18f) - 0.052f;
                float dBeak = SdfPkSegment(x, y, -0.04f, -0.18f, 0.26f, 0.20f) - 0.052f;
                // The Min unions the body outline with the two strokes.
                return Mathf.Min(birdMass, Mathf.Min(dTail, dBeak));
            });
            // 2. FreePvPMode: Crossed swords
            _pkIconFreePvp = BuildVectorIcon((x, y) =>
            {
                // There are two mirrored swords, each a diagonal blade, a short perpendicular
                // guard and a round pommel of radius 0.085 near a lower corner.
                float distBlade = SdfPkSegment(x, y, -0.48f, -0.48f, 0.54f, 0.54f) - 0.052f;
                float distGuard = SdfPkSegment(x, y, -0.44f, -0.14f, -0.14f, -0.44f) - 0.046f;
                float distPommel = Mathf.Sqrt((x + 0.54f) * (x + 0.54f) + (y + 0.54f) * (y + 0.54f)) - 0.085f;
                float distBladeB = SdfPkSegment(x, y, 0.48f, -0.48f, -0.54f, 0.54f) - 0.052f;
                float distGuardB = SdfPkSegment(x, y, 0.44f, -0.14f, 0.14f, -0.44f) - 0.046f;
                float distPommelB = Mathf.Sqrt((x - 0.54f) * (x - 0.54f) + (y + 0.54f) * (y + 0.54f)) - 0.085f;
                return Mathf.Min(Mathf.Min(distBlade, Mathf.Min(distGuard, distPommel)), Mathf.Min(distBladeB, Mathf.Min(distGuardB, distPommelB)));
            });
            // 3. MurderMode: Skull
            _pkIconMurder = BuildVectorIcon((x, y) =>
            {
                // The skull outline is the union of a circle and a lower box made into a stroke
                // with Abs; the eyes are rings of radius 0.12, and the nose and three teeth are
                // segments.
                float dRound = Mathf.Sqrt(x * x + (y - 0.14f) * (y - 0.14f)) - 0.52f;
                float dBox = Mathf.Max(Mathf.Abs(x) - 0.30f, Mathf.Max(y - (-0.24f), -0.60f - y));
                float dSkull = Mathf.Abs(Mathf.Min(dRound, dBox)) - 0.055f;
                float dEyeL = Mathf.Abs(Mathf.Sqrt((x + 0.20f) * (x + 0.20f) + (y - 0.12f) * (y - 0.12f)) - 0.12f) - 0.042f;
                float dEyeR = Mathf.Abs(Mathf.Sqrt((x - 0.20f) * (x - 0.20f) + (y - 0.12f) * (y - 0.12f)) - 0.12f) - 0.042f;
                float dNose = SdfPkSegment(x, y, 0f, -0.05f, 0f, -0.19f) - 0.040f;
                float dTeethL = SdfPkSegment(x, y, -0.14f, -0.40f, -0.14f, -0.58f) - 0.036f;
                float dTeethC = SdfPkSegment(x, y, 0f, -0.40f, 0f, -0.58f) - 0.036f;
                float dTeethR = SdfPkSegment(x, y, 0.14f, -0.40f, 0.14f, -0.58f) - 0.036f;
                return Mathf.Min(Mathf.Min(dSkull, Mathf.Min(dEyeL, dEyeR)), Mathf.Min(dNose, Mathf.Min(dTeethL, Mathf.Min(dTeethC, dTeethR))));
            });
        }
        /// <summary>Phủ lớp tối theo mức độ sáng màn hình.</summary>
        public void ApplyScreenBrightnessLevel(int level)
        {
            // Nothing happens without a HUD root; the veil is created once and reused.
            if (_hudRoot == null) return;
            if (_brightnessVeilImg == null)
            {
                var go = new GameObject("BrightnessVeil");
                go.transform.SetParent(_hudRoot.transform, false);
                // As the first sibling it renders behind the other HUD children. raycastTarget is
                // set false so it never blocks clicks.
                go.transform.SetAsFirstSibling();
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                _brightnessVeilImg = go.AddComponent<Image>();
                _brightnessVeilImg.raycastTarget = false;
            }
            // Level 0 gives 34% black, level 1 gives 14%, and any other value, including
            // negatives, clears the veil.
            _brightnessVeilImg.color = level switch
            {
                0 => new Color(0f, 0f, 0f, 0.34f),
                1 => new Color(0f, 0f, 0f, 0.14f),
                _ => Color.clear
            };
        }
    }
}
