/*
 * Builds the player's overhead nameplate once under the world manager's nameplate layer and stores
 * its parts in controller fields so other code can fill and show them. The plate is a
 * bottom-pivoted container with four children stacked by fixed upward offsets: a name row, a guild
 * row, a hidden stall sign and a hidden chat bubble. The badges and text wraps inside the two rows
 * sit in horizontal layout groups, which size them from their LayoutElements.
 * ForceRefreshPlayerNameplate only resets a timestamp field. LateUpdate syncs the plate against
 * the cached main camera when the world manager offers no WorldCam.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using RENSAREN.Core;
using RENSAREN.Outer;
using Object = UnityEngine.Object;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Returns early once _playerPlateRt is set, or while the world manager or its nameplate
        /// layer is missing. It can therefore be called repeatedly until the layer exists.
        /// </summary>
        private void EnsurePlayerNameplate()
        {
            // Creates a square, hidden, non-raycast badge of side sz under u. Minimum and
            // preferred sizes both equal sz, so the row's layout cannot shrink it. Layout groups
            // skip inactive children, so a badge takes no row space until something activates it.
            Image MakePlateBadge(Transform u, string nm, float sz)
            {
                var go = new GameObject(nm);
                go.transform.SetParent(u, false);
                var rt = go.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(sz, sz);
                var le = go.AddComponent<LayoutElement>();
                le.minWidth = sz;
                le.minHeight = sz;
                le.preferredWidth = sz;
                le.preferredHeight = sz;
                var im = go.AddComponent<Image>();
                im.preserveAspect = true;
                im.raycastTarget = false;
                go.SetActive(false);
                return im;
            }

            // _playerPlateRt is assigned only after the layer check passes, so a missing layer
            // leaves it null and a later call retries the whole build.
            if (_playerPlateRt != null)
                return;
            var mgr = RensarenWorldManager.Instance;
            var layer = mgr != null ? mgr.WorldNameplateLayer : null;
            if (layer == null)
                return;

            var petName = "PlayerOverheadNameplate";
            var go = new GameObject(petName);
            // Passing false keeps the new object's local values instead of preserving its world
            // position, so every size and offset set below is in the layer's space.
            go.transform.SetParent(layer, false);
            _playerPlateRt = go.AddComponent<RectTransform>();
            // The bottom-centre pivot makes the plate's position its lower edge. All children
            // anchor to that point and stack upward by y offset: name row 2 to 20, guild row 20 to
            // 35, stall sign 38 to 66, chat bubble 42 to 70.
            _playerPlateRt.pivot = new Vector2(0.5f, 0f);
            _playerPlateRt.sizeDelta = new Vector2(300f, 52f);

            var cat = RensarenDatabase.Instance?.Catalog;
            // Adds one frame piece to the stall sign from a catalog sprite, and skips the piece
            // when the catalog or the sprite is missing, so the sign still shows its tinted
            // background. It parents to _stallSignGo, which is created further down, so it must
            // only be called after that field is assigned.
            void AddSignPiece(string pName, string spKey, Vector2 ancMin, Vector2 ancMax, Vector2 piv, Vector2 pos, Vector2 sz)
            {
                var spr = cat?.GetUiSprite(spKey);
                if (spr == null)
                    return;
                var pg = new GameObject(pName);
                pg.transform.SetParent(_stallSignGo.transform, false);
                var prt = pg.AddComponent<RectTransform>();
                prt.anchorMin = ancMin;
                prt.anchorMax = ancMax;
                prt.pivot = piv;
                prt.anchoredPosition = pos;
                prt.sizeDelta = sz;
                var pi = pg.AddComponent<Image>();
                pi.sprite = spr;
                pi.type = Image.Type.Simple;
                pi.raycastTarget = false;
            }

            // 上段：主标 / 战奖 / 副标 / 新手标 + 角色名。
            var nameRow = new GameObject("NameRow");
            nameRow.transform.SetParent(go.transform, false);
            _playerNameRowRt = nameRow.AddComponent<RectTransform>();
            _playerNameRowRt.anchorMin = new Vector2(0.5f, 0f);
            _playerNameRowRt.anchorMax = new Vector2(0.5f, 0f);
            _playerNameRowRt.pivot = new Vector2(0.5f, 0f);
            _playerNameRowRt.anchoredPosition = new Vector2(0f, 2f);
            _playerNameRowRt.sizeDelta = new Vector2(360f, 18f);
            // childControlWidth lets the group size each child from its LayoutElement widths,
            // while heights stay at each child's own sizeDelta. With no force-expand, children
            // keep their preferred widths and are centred together.
            var nameRowHl = nameRow.AddComponent<HorizontalLayoutGroup>();
            nameRowHl.childAlignment = TextAnchor.MiddleCenter;
            nameRowHl.spacing = 2f;
            nameRowHl.childControlWidth = true;
            nameRowHl.childControlHeight = false;
            nameRowHl.childForceExpandWidth = false;
            nameRowHl.childForceExpandHeight = false;

            // 纯装饰 Image 一律 raycastTarget=false。
            _playerMainIconImg = MakePlateBadge(nameRow.transform, "MainBadge", 13f);
            // Only the main and honor badges also keep their LayoutElement in a field.
            _playerMainIconLe = _playerMainIconImg.GetComponent<LayoutElement>();
            _playerHonorMedalImg = MakePlateBadge(nameRow.transform, "HonorBadge", 14f);
            _playerHonorMedalLe = _playerHonorMedalImg.GetComponent<LayoutElement>();
            _playerSubIconImg = MakePlateBadge(nameRow.transform, "StarBadge", 12f);
            _playerBeginnerBadgeImg = MakePlateBadge(nameRow.transform, "BeginnerBadge", 15f);

            var nameWrap = new GameObject("NameWrap");
            nameWrap.transform.SetParent(nameRow.transform, false);
            var nameWrapRt = nameWrap.AddComponent<RectTransform>();
            // The wrap, not the Text, is the row's layout child. The row measures only nameLe
            // (preferred 24, minimum 8) and never the text's own width, and the label is centred
            // on the wrap. Row spacing for a different name width therefore has to go through
            // _playerNameWrapLe.
            nameWrapRt.sizeDelta = new Vector2(24f, 16f);

            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(nameWrapRt, false);
            var nameRt = nameGo.AddComponent<RectTransform>();
            nameRt.anchorMin = nameRt.anchorMax = nameRt.pivot = new Vector2(0.5f, 0.5f);
            nameRt.anchoredPosition = Vector2.zero;
            // The label is laid out at double size and scaled by 0.5, so the 600 by 34 rect covers
            // 300 by 17 on the layer and the size-18 font renders at half its nominal size.
            nameRt.sizeDelta = new Vector2(600f, 34f);
            nameRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _playerNameLabel = nameGo.AddComponent<Text>();
            nameGo.AddComponent<RensarenSkipLocalizationTag>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_playerNameLabel, 18, Color.white);
            _playerNameLabel.supportRichText = true;
            // Overflow lets a long name extend past the 24-wide wrap instead of breaking into
            // lines inside it.
            _playerNameLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            var nameLe = nameWrap.AddComponent<LayoutElement>();
            nameLe.minWidth = 8f;
            nameLe.preferredWidth = 24f;
            nameLe.minHeight = 16f;
            nameLe.preferredHeight = 16f;
            _playerNameWrapLe = nameLe;

            // 第二行：联盟徽 + 公会徽 + 公会名。
            var guildRow = new GameObject("GuildRow");
            guildRow.transform.SetParent(go.transform, false);
            _playerGuildRowRt = guildRow.AddComponent<RectTransform>();
            _playerGuildRowRt.anchorMin = new Vector2(0.5f, 0f);
            _playerGuildRowRt.anchorMax = new Vector2(0.5f, 0f);
            _playerGuildRowRt.pivot = new Vector2(0.5f, 0f);
            _playerGuildRowRt.anchoredPosition = new Vector2(0f, 20f);
            _playerGuildRowRt.sizeDelta = new Vector2(340f, 15f);
            var guildRowHl = guildRow.AddComponent<HorizontalLayoutGroup>();
            guildRowHl.childAlignment = TextAnchor.MiddleCenter;
            guildRowHl.spacing = 2f;
            guildRowHl.childControlWidth = true;
            guildRowHl.childControlHeight = false;
            guildRowHl.childForceExpandWidth = false;
            guildRowHl.childForceExpandHeight = false;

            _playerUnionEmblemImg = MakePlateBadge(guildRow.transform, "UnionEmblem", 13f);
            _playerGuildEmblemImg = MakePlateBadge(guildRow.transform, "GuildEmblem", 13f);
            var guildWrap = new GameObject("GuildWrap");
            guildWrap.transform.SetParent(guildRow.transform, false);
            var guildWrapRt = guildWrap.AddComponent<RectTransform>();
            guildWrapRt.sizeDelta = new Vector2(24f, 15f);
            // The guild name uses the same wrap pattern: the row measures only guildWrapLe
            // (preferred 24, minimum 8, height 15). The 540 by 32 label below covers 270 by 16 at
            // half scale.
            var guildWrapLe = guildWrap.AddComponent<LayoutElement>();
            guildWrapLe.minWidth = 8f;
            guildWrapLe.preferredWidth = 24f;
            guildWrapLe.minHeight = 15f;
            guildWrapLe.preferredHeight = 15f;
            _playerGuildWrapLe = guildWrapLe;

            var guildGo = new GameObject("Guild");
            guildGo.transform.SetParent(guildWrapRt, false);
            var guildRt = guildGo.AddComponent<RectTransform>();
            guildRt.anchorMin = guildRt.anchorMax = guildRt.pivot = new Vector2(0.5f, 0.5f);
            guildRt.anchoredPosition = Vector2.zero;
            guildRt.sizeDelta = new Vector2(540f, 32f);
            guildRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _playerGuildLabel = guildGo.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(
                _playerGuildLabel,
                18,
                RensarenUiFactory.RensarenOwnerGuildColor);
            _playerGuildLabel.horizontalOverflow = HorizontalWrapMode.Overflow;

            // 行内建摊贩招牌，默认关闭。
            _stallSignGo = new GameObject("StallOverheadSign");
            _stallSignGo.transform.SetParent(go.transform, false);
            var stallRt = _stallSignGo.AddComponent<RectTransform>();
            stallRt.anchorMin = new Vector2(0.5f, 0f);
            stallRt.anchorMax = new Vector2(0.5f, 0f);
            stallRt.pivot = new Vector2(0.5f, 0f);
            stallRt.anchoredPosition = new Vector2(0f, 38f);
            stallRt.sizeDelta = new Vector2(228f, 28f);
            _stallSignBgImg = _stallSignGo.AddComponent<Image>();
            // The background is tinted with the first entry of AuthenticStallSignColors, and the
            // frame pieces added next draw over it.
            _stallSignBgImg.color = AuthenticStallSignColors[0];
            _stallSignBgImg.raycastTarget = false;
            AddSignPiece("LU", "interface/stall/stl_wnd_title_left_up.png", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(5f, 5f));
            AddSignPiece("RU", "interface/stall/stl_wnd_title_right_up.png", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(5f, 5f));
            AddSignPiece("LD", "interface/stall/stl_wnd_title_left_down.png", new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, new Vector2(5f, 5f));
            AddSignPiece("RD", "interface/stall/stl_wnd_title_right_down.png", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(5f, 5f));
            // Side pieces stretch over the full height with a sizeDelta y of -10, so on the
            // 28-high sign they are 18 high and centred. This leaves 5 at each end for the 5 by 5
            // corners. The top and bottom bars likewise span 228 - 10 = 218 wide and are 2 high.
            AddSignPiece("LS", "interface/stall/stl_wnd_title_left_side.png", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(3f, -10f));
            AddSignPiece("RS", "interface/stall/stl_wnd_title_right_side.png", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(3f, -10f));
            AddSignPiece("TopBar", "interface/stall/stl_wnd_sidel_corner.png", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(-10f, 2f));
            AddSignPiece("BotBar", "interface/stall/stl_wnd_sider_corner.png", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(-10f, 2f));
            // 无独立 outline 贴图：用金色 Outline 描边。
            var stallOutline = _stallSignGo.AddComponent<Outline>();
            stallOutline.effectColor = new Color(0.92f, 0.78f, 0.36f, 0.92f);
            stallOutline.effectDistance = new Vector2(1f, -1f);

            // 招牌左侧摊贩商店标。
            var stallIconGo = new GameObject("StallIc");
            stallIconGo.transform.SetParent(_stallSignGo.transform, false);
            var stallIconRt = stallIconGo.AddComponent<RectTransform>();
            stallIconRt.anchorMin = new Vector2(0f, 0.5f);
            stallIconRt.anchorMax = new Vector2(0f, 0.5f);
            stallIconRt.pivot = new Vector2(0f, 0.5f);
            // The icon sits 5 in from the left edge and spans x 5 to 25 of the 228-wide sign,
            // which is -109 to -89 around the sign's centre.
            stallIconRt.anchoredPosition = new Vector2(5f, 0f);
            stallIconRt.sizeDelta = new Vector2(20f, 20f);
            var stallIconImg = stallIconGo.AddComponent<Image>();
            stallIconImg.sprite = cat?.GetUiSprite("interface/stall/stl_wnd_titleicon.png");
            stallIconImg.preserveAspect = true;
            stallIconImg.raycastTarget = false;

            // 摊位名：浅金字黑边。
            var stallTextGo = new GameObject("StallTitle");
            stallTextGo.transform.SetParent(_stallSignGo.transform, false);
            var stallTextRt = stallTextGo.AddComponent<RectTransform>();
            // The rect keeps the default centre anchors. At half scale the 396 by 40 rect covers
            // 198 by 20, and shifted right by 11 it spans -88 to 110 around the centre, starting
            // just past the icon's right edge.
            stallTextRt.anchoredPosition = new Vector2(11f, 0f);
            stallTextRt.sizeDelta = new Vector2(396f, 40f);
            stallTextRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _stallSignText = stallTextGo.AddComponent<Text>();
            _stallSignText.font = RensarenUiFactory.DefaultFont;
            _stallSignText.fontSize = 21;
            _stallSignText.fontStyle = FontStyle.Bold;
            _stallSignText.alignment = TextAnchor.MiddleCenter;
            // Wrap with Truncate keeps a long stall name inside the text rect: lines that do not
            // fit are cut off rather than spilling below the sign.
            _stallSignText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _stallSignText.verticalOverflow = VerticalWrapMode.Truncate;
            _stallSignText.color = new Color(1f, 0.94f, 0.62f, 1f);
            _stallSignText.raycastTarget = false;
            var stallTextOutline = stallTextGo.AddComponent<Outline>();
            stallTextOutline.effectColor = new Color(0f, 0f, 0f, 0.94f);
            stallTextOutline.effectDistance = new Vector2(1f, -1f);
            // The sign is deactivated only after all its pieces are attached, so activating it
            // later shows the finished frame, icon and title together.
            _stallSignGo.SetActive(false);

            // 聊天气泡：角色姓名牌上方的小型横向胶囊，默认关闭。
            _chatBubbleGo = new GameObject("OverheadChatBubble");
            _chatBubbleGo.transform.SetParent(go.transform, false);
            _chatBubbleRt = _chatBubbleGo.AddComponent<RectTransform>();
            _chatBubbleRt.anchorMin = new Vector2(0.5f, 0f);
            _chatBubbleRt.anchorMax = new Vector2(0.5f, 0f);
            _chatBubbleRt.pivot = new Vector2(0.5f, 0f);
            // 压低纵偏，让气泡更贴近角色姓名牌，视觉上像头顶聊天。
            _chatBubbleRt.anchoredPosition = new Vector2(0f, 42f);
            _chatBubbleRt.sizeDelta = new Vector2(96f, 28f);

            // 使用 chat 窗体 Side/Middle 贴图；缺图时退回深色背景。
            var chatSideSp = RensarenWorldHudUI.AuthUiSp("chatwindow_small_side") ?? cat?.GetUiSprite("interface/chat/chatwindow_small_side.png");
            var chatMidSp = RensarenWorldHudUI.AuthUiSp("chatwindow_small_middle") ?? cat?.GetUiSprite("interface/chat/chatwindow_small_middle.png");

            var leftCapGo = new GameObject("CapLeft");
            leftCapGo.transform.SetParent(_chatBubbleRt, false);
            var leftRt = leftCapGo.AddComponent<RectTransform>();
            leftRt.anchorMin = new Vector2(0f, 0f);
            leftRt.anchorMax = new Vector2(0f, 1f);
            leftRt.pivot = new Vector2(0f, 0.5f);
            leftRt.offsetMin = Vector2.zero;
            // Anchors pinned to the left edge over the full height, with an offsetMax x of 8, give
            // the cap a fixed 8-wide strip.
            leftRt.offsetMax = new Vector2(8f, 0f);
            _chatBubbleLeftImg = leftCapGo.AddComponent<Image>();
            _chatBubbleLeftImg.sprite = chatSideSp;
            _chatBubbleLeftImg.type = Image.Type.Simple;
            // White leaves the sprite's colours unchanged. Without a sprite the Image draws a
            // plain rectangle in this dark translucent colour.
            _chatBubbleLeftImg.color = chatSideSp != null
                ? Color.white
                : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            _chatBubbleLeftImg.raycastTarget = false;

            var bodyGo = new GameObject("BodyMid");
            bodyGo.transform.SetParent(_chatBubbleRt, false);
            var bodyRt = bodyGo.AddComponent<RectTransform>();
            bodyRt.anchorMin = new Vector2(0f, 0f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            // Insets of 8 on each side leave the body between the caps, 96 - 16 = 80 wide at the
            // initial bubble size. The body follows any later width change of _chatBubbleRt.
            bodyRt.offsetMin = new Vector2(8f, 0f);
            bodyRt.offsetMax = new Vector2(-8f, 0f);
            _chatBubbleMidImg = bodyGo.AddComponent<Image>();
            _chatBubbleMidImg.sprite = chatMidSp;
            _chatBubbleMidImg.type = Image.Type.Simple;
            _chatBubbleMidImg.color = chatMidSp != null
                ? Color.white
                : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            _chatBubbleMidImg.raycastTarget = false;

            var rightCapGo = new GameObject("CapRight");
            rightCapGo.transform.SetParent(_chatBubbleRt, false);
            var rightRt = rightCapGo.AddComponent<RectTransform>();
            rightRt.anchorMin = new Vector2(1f, 0f);
            rightRt.anchorMax = new Vector2(1f, 1f);
            // A centre pivot with width 8 at x -4 from the right edge puts the cap over the last 8
            // units. The -1 x scale mirrors the shared side sprite around that centre, so it faces
            // the other way without moving.
            rightRt.pivot = new Vector2(0.5f, 0.5f);
            rightRt.sizeDelta = new Vector2(8f, 0f);
            rightRt.anchoredPosition = new Vector2(-4f, 0f);
            rightRt.localScale = new Vector3(-1f, 1f, 1f);
            _chatBubbleRightImg = rightCapGo.AddComponent<Image>();
            _chatBubbleRightImg.sprite = chatSideSp;
            _chatBubbleRightImg.type = Image.Type.Simple;
            _chatBubbleRightImg.color = chatSideSp != null
                ? Color.white
                : new Color(0.08f, 0.09f, 0.11f, 0.78f);
            _chatBubbleRightImg.raycastTarget = false;

            var bubbleTextGo = new GameObject("BubbleTxt");
            bubbleTextGo.transform.SetParent(_chatBubbleRt, false);
            _chatBubbleTextRt = bubbleTextGo.AddComponent<RectTransform>();
            _chatBubbleTextRt.anchorMin = new Vector2(0.5f, 0.5f);
            _chatBubbleTextRt.anchorMax = new Vector2(0.5f, 0.5f);
            _chatBubbleTextRt.pivot = new Vector2(0.5f, 0.5f);
            _chatBubbleTextRt.anchoredPosition = new Vector2(0f, 0.5f);
            // At half scale the 160 by 44 text rect covers 80 by 22, the same width as the body at
            // the initial bubble size.
            _chatBubbleTextRt.sizeDelta = new Vector2(160f, 44f);
            // 文字微对齐 +0.5px，半尺寸缩放。
            _chatBubbleTextRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _chatBubbleText = bubbleTextGo.AddComponent<Text>();
            _chatBubbleText.font = RensarenUiFactory.DefaultFont;
            _chatBubbleText.fontSize = 20;
            _chatBubbleText.fontStyle = FontStyle.Normal;
            _chatBubbleText.alignment = TextAnchor.MiddleCenter;
            _chatBubbleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _chatBubbleText.verticalOverflow = VerticalWrapMode.Truncate;
            _chatBubbleText.color = Color.white;
            _chatBubbleText.raycastTarget = false;
            var chatTextShadow = bubbleTextGo.AddComponent<Shadow>();
            chatTextShadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            chatTextShadow.effectDistance = new Vector2(1f, -1f);
            _chatBubbleGo.SetActive(false);
        }

        public void ForceRefreshPlayerNameplate()
        {
            // Only zeroes _nextPlayerPlateContentAt; what that triggers depends on the code that
            // reads the field.
            _nextPlayerPlateContentAt = 0f;
        }

        /// <summary>无 WorldCam 时用缓存的主相机同步名牌。</summary>
        private void LateUpdate()
        {
            // With no world manager the ?. yields null, so the cached-camera sync also runs then.
            // When a WorldCam exists, this method does nothing.
            if (RensarenWorldManager.Instance?.WorldCam == null)
                SyncPlayerNameplate(RensarenGameFlowManager.GetCachedMainCamera());
        }
    }
}
