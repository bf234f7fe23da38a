using System;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.Core
{
    /// <summary>
    /// Modal alert / confirm box shared by every screen. One instance is created by the flow
    /// manager at start; its canvas sorts above all screens, loading included.
    /// </summary>
    public class RensarenMessageBox : MonoBehaviour
    {
        public static RensarenMessageBox Instance { get; private set; }

        private GameObject _blocker;
        private Text _titleText;
        private Text _bodyText;
        private Button _okBtn, _yesBtn, _noBtn;
        private Action _onAccept;

        public bool IsOpen => _blocker != null && _blocker.activeSelf;

        private void Awake()
        {
            Instance = this;
            var root = RensarenScreenScaler.CreateFullCanvas("MessageBoxCanvas", 1000);
            root.SetParent(transform, false);

            // A full-screen dim catches every click while the box is open, so the screen beneath
            // cannot be used until the box is answered.
            var blockerRt = new GameObject("MessageBoxBlocker").AddComponent<RectTransform>();
            blockerRt.SetParent(root, false);
            blockerRt.anchorMin = Vector2.zero;
            blockerRt.anchorMax = Vector2.one;
            blockerRt.offsetMin = Vector2.zero;
            blockerRt.offsetMax = Vector2.zero;
            blockerRt.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            _blocker = blockerRt.gameObject;

            var win = RensarenScreenScaler.CreateCenteredPanel(blockerRt, "MessageBoxWindow", 360f, 170f);
            RensarenScreenScaler.ScaleHudWidget(win, 1.38f);
            win.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.08f, 0.07f, 0.96f);

            _titleText = RensarenUiFactory.CreateSharpRensarenText(win, "MsgTitle", 10f, 8f, 340f, 24f, "", 14, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.45f, 1f), true);
            _bodyText = RensarenUiFactory.CreateSharpRensarenText(win, "MsgBody", 16f, 38f, 328f, 78f, "", 12, TextAnchor.MiddleCenter, Color.white);

            _okBtn = RensarenUiFactory.CreateCrispRensarenButton3x(win, "BtnMsgOk", 134, 124, 92, 36, null, "Xác nhận", Accept, 12);
            _yesBtn = RensarenUiFactory.CreateCrispRensarenButton3x(win, "BtnMsgYes", 82, 124, 92, 36, null, "Đồng ý", Accept, 12);
            _noBtn = RensarenUiFactory.CreateCrispRensarenButton3x(win, "BtnMsgNo", 186, 124, 92, 36, null, "Hủy bỏ", Close, 12);

            _blocker.SetActive(false);
        }

        public void ShowAlert(string title, string message, Action onOk = null)
        {
            Show(title, message, onOk, false);
        }

        public void ShowConfirm(string title, string message, Action onYes)
        {
            Show(title, message, onYes, true);
        }

        private void Show(string title, string message, Action onAccept, bool confirm)
        {
            _titleText.text = title ?? "";
            _bodyText.text = message ?? "";
            _onAccept = onAccept;
            _okBtn.gameObject.SetActive(!confirm);
            _yesBtn.gameObject.SetActive(confirm);
            _noBtn.gameObject.SetActive(confirm);
            _blocker.SetActive(true);
            RensarenAudioManager.Instance?.PlayUiOpen();
        }

        /// <summary>
        /// The box is closed before the callback runs, so a callback may open the box again.
        /// </summary>
        private void Accept()
        {
            var cb = _onAccept;
            Close();
            cb?.Invoke();
        }

        private void Close()
        {
            _onAccept = null;
            _blocker.SetActive(false);
        }
    }
}
