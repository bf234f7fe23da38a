/*
 * Builds the rows of the auto-pot and auto-skill window and keeps the character's auto slots and
 * quick bar in step. DrawThresholdBarRow draws one percentage row whose gauge end zones and
 * buttons send a new clamped value through a callback. SyncAutoSlotsFromQuickBar reads the quick
 * bar in slot order to rebuild ten attack slots, ten support slots and four potion choices.
 * PushAutoSlotsToQuickBar writes them back, spreading skills over the three quick-bar pages from
 * the page now shown. Both save the profile when done.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace RENSAREN.World
{
    /// <summary>
    /// Full-screen style window assemblies: Map title card, auto-pot/skills, Help (PK2 tabs),
    /// and PK2 charinfo.img-style champion window. Interface packages supply border/texture chrome.
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Draws one 64-pixel threshold row at offset y: potion icon, label, gauge with thumb, and
        /// step controls. The callback gets the new absolute percentage, not a difference. Because
        /// pctVal is captured when the row is built, every click works from that value, so a change
        /// shows only after a redraw. Example with minP 10 and maxP 90: at 12%, minus gives 7,
        /// clamped to 10; at 90%, plus gives 95, clamped to 90.
        /// </summary>
        private void DrawThresholdBarRow(Transform parent, float y, string title, Color barColor, int pctVal, int minP, int maxP, Sprite potIcon, string potInfo, Action<int> onDelta)
        {
            var row = _hud.MakeBox(parent, "Thr_" + title.GetHashCode(), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, y), new Vector2(0, 64), new Color(0.075f, 0.08f, 0.095f, 0.96f), 1f, true);
            _hud.AddGoldBorder(row, new Color(0.45f, 0.40f, 0.24f, 0.80f));
            var iconBox = _hud.MakeBox(row, "PIc", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, 0), new Vector2(42, 42), new Color(0.04f, 0.045f, 0.055f), 0.5f, false);
            _hud.AddGoldBorder(iconBox, new Color(0.65f, 0.56f, 0.28f, 0.85f));
            if (potIcon != null)
            {
                var ico = _hud.MakeBox(iconBox, "I", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false);
                ico.offsetMin = new Vector2(3, 3);
                ico.offsetMax = new Vector2(-3, -3);
                ico.GetComponent<Image>().sprite = potIcon;
            }
            var valTxt = _hud.MakeText(row, "Lbl", new Vector2(60, -5), new Vector2(390, 20), 11, TextAnchor.MiddleLeft, barColor, true);
            valTxt.text = $"<b>{title}: {pctVal}%</b>  <color=#c8d0dc>({potInfo})</color>";

            // Values outside 0..100 pin the gauge to empty or full, but the label still prints the
            // raw pctVal.
            float barFrac = Mathf.Clamp01((float)pctVal / 100f);
            RectTransform gBg = _hud.MakeBox(row, "GBg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, -31), new Vector2(336, 24), Color.white, 1f, false);
            var reBarSprite = UiSp("interface/recovery/re_selectbar.png");
            if (reBarSprite != null)
            {
                gBg.GetComponent<Image>().sprite = reBarSprite;
                gBg.GetComponent<Image>().color = Color.white;
            }
            else
            {
                gBg.GetComponent<Image>().color = new Color(0.04f, 0.045f, 0.055f);
                _hud.AddGoldBorder(gBg, new Color(0.40f, 0.36f, 0.24f, 0.85f));
            }

            // The gauge is 336 wide and the fill starts 22 in, so a full 292 fill ends 22 short of
            // the right edge, where the RHit zone sits. The 2-pixel minimum keeps a sliver visible
            // at 0%. Example: 50% gives a fill 146 wide.
            RectTransform gFill = _hud.MakeBox(gBg, "Fill", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(22, 0), new Vector2(Mathf.Max(2f, 292f * barFrac), 10), Color.white, 0.5f, false);
            var fillImg = gFill.GetComponent<Image>();
            fillImg.sprite = RensarenUiFactory.GetTargetWindowSprite("gauge_amber_gloss");
            // barColor is used only when the amber sprite is missing.
            fillImg.color = fillImg.sprite != null ? Color.white : new Color(barColor.r, barColor.g, barColor.b, 0.92f);
            fillImg.raycastTarget = false;

            // Ползунок на баре показывает текущее значение.
            var thumb = _hud.MakeBox(gBg, "Thumb", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(22 + barFrac * 278f, 0), new Vector2(16, 16), Color.white, 0.5f, false);
            var thumbImg = thumb.GetComponent<Image>();
            thumbImg.sprite = UiSp("interface/option/opt_volume2_thumb.png");
            if (thumbImg.sprite == null) thumbImg.color = new Color(1f, 0.9f, 0.5f);
            // Fill and thumb are not raycast targets, so they take no clicks.
            thumbImg.raycastTarget = false;

            // Постоянные этапы левее/правее бара: шаг 5% независимо от хвата за ползунок.
            var leftBtn = _hud.MakeBox(gBg, "LHit", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0), new Vector2(22, 24), new Color(0f, 0f, 0f, 0f), 0.5f, false);
            // The invisible 22-pixel zones at the gauge ends step by 5% and play the UI click
            // sound.
            leftBtn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onDelta?.Invoke(Mathf.Clamp(pctVal - 5, minP, maxP));
            });
            var rightBtn = _hud.MakeBox(gBg, "RHit", new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(0, 0), new Vector2(22, 24), new Color(0f, 0f, 0f, 0f), 0.5f, false);
            rightBtn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onDelta?.Invoke(Mathf.Clamp(pctVal + 5, minP, maxP));
            });

            MakePk2Btn(row, "Minus", new Vector2(406, -20), new Vector2(58, 26), "-5%", () => onDelta?.Invoke(Mathf.Clamp(pctVal - 5, minP, maxP)));
            MakePk2Btn(row, "Plus", new Vector2(470, -20), new Vector2(58, 26), "+5%", () => onDelta?.Invoke(Mathf.Clamp(pctVal + 5, minP, maxP)));
        }

        /// <summary>
        /// Pads with zeros or truncates until the list holds exactly size entries. For example, 7
        /// entries with size 10 gain three zeros, and 12 entries lose the last two.
        /// </summary>
        private static void EnsureAutoSkillSlotCount(List<int> list, int size)
        {
            while (list.Count < size) list.Add(0);
            if (list.Count > size) list.RemoveRange(size, list.Count - size);
        }

        /// <summary>
        /// Both skill lists become ten zeros and are refilled in slot order. Potion ids are
        /// overwritten only when a matching item is found. A potion taken off the bar keeps its old
        /// auto choice, and when several items fit one role the highest slot wins.
        /// </summary>
        private void SyncAutoSlotsFromQuickBar(RensarenSavedCharacter ch, RensarenWorldDatabase wdb)
        {
            if (ch == null || wdb == null) return;
            if (ch.autoAttackSkillIds == null) ch.autoAttackSkillIds = new List<int>();
            if (ch.autoSupportSkillIds == null) ch.autoSupportSkillIds = new List<int>();
            EnsureAutoSkillSlotCount(ch.autoAttackSkillIds, 10);
            EnsureAutoSkillSlotCount(ch.autoSupportSkillIds, 10);
            int attackCursor = 0;
            int supportCursor = 0;
            // Clearing after the resize drops skills no longer on the quick bar from the auto
            // lists.
            for (int i = 0; i < 10; i++) { ch.autoAttackSkillIds[i] = 0; ch.autoSupportSkillIds[i] = 0; }

            // Быстрый набор перебирается целиком, по всем страницам (страницы смещают индекс на +12),
            // в порядке номеров слотов.
            var quick = new List<RensarenQuickSlotEntry>(ch.quickSlots);
            // Sorting a copy leaves ch.quickSlots in its stored order. Null entries sort last and
            // are skipped below.
            quick.Sort((x, y) => (x != null ? x.slot : int.MaxValue).CompareTo(y != null ? y.slot : int.MaxValue));
            for (int i = 0; i < quick.Count; i++)
            {
                var entry = quick[i];
                if (entry == null) continue;
                if (entry.kind == "skill")
                {
                    var sk = wdb.GetSkill(entry.refId);
                    // Basic skills are never auto-slotted, and skill types outside the five listed
                    // are ignored.
                    if (sk != null && !sk.isBasic)
                    {
                        if (sk.skillType == "attack" || sk.skillType == "debuff")
                        {
                            // The Contains check keeps a skill that sits on several pages from
                            // filling two slots. Once ten slots are filled, further matches are
                            // dropped.
                            if (attackCursor < 10 && !ch.autoAttackSkillIds.Contains(sk.id))
                                ch.autoAttackSkillIds[attackCursor++] = sk.id;
                        }
                        else if (sk.skillType == "buff" || sk.skillType == "imbue" || sk.skillType == "heal")
                        {
                            if (supportCursor < 10 && !ch.autoSupportSkillIds.Contains(sk.id))
                                ch.autoSupportSkillIds[supportCursor++] = sk.id;
                        }
                    }
                }
                else if (entry.kind == "item")
                {
                    var itm = wdb.GetItem(entry.refId);
                    if (itm != null && itm.slot == "consumable")
                    {
                        // Branch order decides the role. An HP-only item counts as HP even with
                        // subType pill, an item restoring both goes to vigor, and the pill role is
                        // reached only by items restoring neither.
                        if (itm.hpRestore > 0 && itm.mpRestore <= 0) ch.autoPotHpItemId = itm.id;
                        else if (itm.mpRestore > 0 && itm.hpRestore <= 0) ch.autoPotMpItemId = itm.id;
                        else if (itm.subType == "vigor" || (itm.hpRestore > 0 && itm.mpRestore > 0)) ch.autoPotVigorItemId = itm.id;
                        else if (itm.subType == "pill" || itm.code.IndexOf("CURE_", StringComparison.OrdinalIgnoreCase) >= 0) ch.autoPotPillItemId = itm.id;
                    }
                }
            }
            RensarenSaveProfileStore.Save();
        }

        /// <summary>
        /// Collects up to twenty distinct positive skill ids, attack list first, then rebuilds the
        /// quick bar around the current page.
        /// </summary>
        private void PushAutoSlotsToQuickBar(RensarenSavedCharacter ch, RensarenWorldDatabase wdb)
        {
            if (ch == null || wdb == null) return;
            int startPage = _hud != null ? _hud.CurrentQuickPage : 0;
            var wantedSkillIds = new List<int>(20);
            if (ch.autoAttackSkillIds != null)
                for (int i = 0; i < ch.autoAttackSkillIds.Count; i++)
                {
                    int id = ch.autoAttackSkillIds[i];
                    if (id > 0 && !wantedSkillIds.Contains(id)) wantedSkillIds.Add(id);
                }
            if (ch.autoSupportSkillIds != null)
                for (int i = 0; i < ch.autoSupportSkillIds.Count; i++)
                {
                    int id = ch.autoSupportSkillIds[i];
                    if (id > 0 && !wantedSkillIds.Contains(id)) wantedSkillIds.Add(id);
                }

            // Перестраиваем быстрый набор целиком (обе группы скиллов + два блока зелий):
            // старые записи скиллов непредсказуемы, потому что страницы циклически сдвигают индексы.
            ch.quickSlots.RemoveAll(e => e == null || e.kind == "skill" || !RensarenWorldManager.IsQuickSlotItemRow(e.slot));

            // After the removal above, only item entries in item rows remain, so the binders can
            // read e.slot without a null check.
            int skillCursor = 0; // 0..23 в страницах 8+8+8
            int itemCursor = 0;  // 0..11 в страницах 4+4+4

            void BindSkillSlot(int refId)
            {
                if (refId <= 0 || skillCursor >= 24) return;
                // Pages wrap modulo 3 from startPage, eight skills per page in the first row.
                // Example: startPage 2 and cursor 9 give page (2+1)%3 = 0 and slot 1. Twenty ids
                // always fit within the 24 places.
                int page = (startPage + (skillCursor / 8)) % 3;
                int slotIdx = page * 12 + (skillCursor % 8);
                skillCursor++;
                // An entry already in the slot is removed first, so each slot holds one entry.
                ch.quickSlots.RemoveAll(e => e.slot == slotIdx);
                ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = slotIdx, kind = "skill", refId = refId });
            }

            void BindItemSlot(int refId)
            {
                if (refId <= 0 || itemCursor >= 12) return;
                int page = (startPage + (itemCursor / 4)) % 3;
                // Items take slots 8..11 of a page. With at most four potions the cursor stays
                // below 4, so all of them land on startPage, and unset potions leave no gap.
                // Example: startPage 1 with only HP and vigor set puts HP at 20 and vigor at 21.
                int slotIdx = page * 12 + 8 + (itemCursor % 4);
                itemCursor++;
                ch.quickSlots.RemoveAll(e => e.slot == slotIdx);
                ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = slotIdx, kind = "item", refId = refId });
            }

            // 1) Скиллы из «Авто…» — в первый ряд страницы (слоты page*12+0..7).
            for (int i = 0; i < wantedSkillIds.Count; i++) BindSkillSlot(wantedSkillIds[i]);

            // 2) Назначенные расходники — во второй ряд (8..11): HP, MP, комбинированное, пилюля.
            if (ch.autoPotHpItemId > 0) BindItemSlot(ch.autoPotHpItemId);
            if (ch.autoPotMpItemId > 0) BindItemSlot(ch.autoPotMpItemId);
            if (ch.autoPotVigorItemId > 0) BindItemSlot(ch.autoPotVigorItemId);
            if (ch.autoPotPillItemId > 0) BindItemSlot(ch.autoPotPillItemId);

            ch.quickSlots.Sort((x, y) => x.slot.CompareTo(y.slot));
            RensarenSaveProfileStore.Save();
            // Redraws the bar so the new bindings show at once. This is skipped when there is no
            // HUD.
            _hud?.RefreshQuickBar();
        }
    }
}
