// Stand-in for the Unity player: what the player does with the game's one scene. It sets the data
// folder, creates the scene's root object holding RensarenGameFlowManager, runs frames at 60 per
// second of game time, and turns typed commands into mouse and keyboard input and a reading of the
// screen. Program.cs feeds it standard input; the tests feed it their commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RENSAREN.Outer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityPlayer
{
    public class PlayerSession
    {
        public const float FrameTime = 1f / 60f;

        public bool HasQuit => PlayerLoop.QuitRequested;

        public PlayerSession(string dataDir)
        {
            Application.persistentDataPath = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Application.persistentDataPath);
            new GameObject("RensarenGameFlowManager").AddComponent<RensarenGameFlowManager>();
            RunFrames(1);
        }

        /// <summary>
        /// Runs one command: wait S, click NAME, click X Y, rclick NAME, rclick X Y, drag FROM TO,
        /// scroll NAME NOTCHES, scroll X Y NOTCHES, key KEY, type TEXT, screen, quit.
        /// Returns what the command prints.
        /// </summary>
        public string Run(string line)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string output = "";
            switch (cmd)
            {
                case "":
                    return "";
                case "wait":
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return "usage: wait SECONDS\n";
                    RunFrames(Mathf.RoundToInt(seconds / FrameTime));
                    break;
                case "click":
                    output = Click(arg, 0);
                    break;
                case "rclick":
                    output = Click(arg, 1);
                    break;
                case "drag":
                    output = Drag(arg);
                    break;
                case "scroll":
                    output = Scroll(arg);
                    break;
                case "key":
                    if (!Enum.TryParse(arg, true, out Key key)) return $"unknown key: {arg}\n";
                    Keyboard.current.SetKey(key, true);
                    RunFrames(1);
                    Keyboard.current.SetKey(key, false);
                    RunFrames(1);
                    break;
                case "type":
                    Keyboard.current.TypeText(arg);
                    RunFrames(1);
                    break;
                case "screen":
                    return ReadScreen();
                case "quit":
                    Application.Quit();
                    break;
                default:
                    return $"unknown command: {cmd}\n";
            }
            return HasQuit ? output + "Application quit.\n" : output;
        }

        private void RunFrames(int count)
        {
            for (int i = 0; i < count && !HasQuit; i++)
                PlayerLoop.RunFrame(FrameTime);
        }

        /// <summary>
        /// Presses and releases a button (0 left, 1 right) at a place, so the EventSystem and the
        /// game's own pointer checks see a real click.
        /// </summary>
        private string Click(string arg, int button)
        {
            string missing = Locate(arg, out Vector2 pos);
            if (missing != null) return missing;
            MoveTo(pos);
            Mouse.current.SetButton(button, true);
            RunFrames(1);
            Mouse.current.SetButton(button, false);
            RunFrames(1);
            return "";
        }

        /// <summary>Drags with the left button from one place to another (FROM a name or X Y), a frame at each step.</summary>
        private string Drag(string arg)
        {
            var m = Regex.Match(arg, @"^([-\d.]+ [-\d.]+|\S+) (.+)$");
            if (!m.Success) return "usage: drag FROM TO\n";
            string missingFrom = Locate(m.Groups[1].Value, out Vector2 from), missingTo = Locate(m.Groups[2].Value, out Vector2 to);
            if (missingFrom != null || missingTo != null) return missingFrom ?? missingTo;
            MoveTo(from);
            Mouse.current.SetButton(0, true);
            RunFrames(1);
            Mouse.current.SetPosition(to);
            RunFrames(1);
            Mouse.current.SetButton(0, false);
            RunFrames(1);
            return "";
        }

        /// <summary>Turns the wheel over a place by whole notches (negative: down), a notch being 120.</summary>
        private string Scroll(string arg)
        {
            var m = Regex.Match(arg, @"^(.+) (-?\d+)$");
            if (!m.Success) return "usage: scroll NAME NOTCHES\n";
            string missing = Locate(m.Groups[1].Value, out Vector2 pos);
            if (missing != null) return missing;
            MoveTo(pos);
            Mouse.current.SetScroll(new Vector2(0f, int.Parse(m.Groups[2].Value) * 120f));
            RunFrames(1);
            return "";
        }

        /// <summary>
        /// Moves the mouse to a point and lets it rest there a frame, as a player's hand does before
        /// it presses, so what is under the pointer is known to the behaviours that run before the
        /// EventSystem.
        /// </summary>
        private void MoveTo(Vector2 pos)
        {
            Mouse.current.SetPosition(pos);
            RunFrames(1);
        }

        /// <summary>
        /// A place on the screen: a point "X Y" (screen pixels, x right, y up) or the centre of the
        /// topmost active UI object of that name ("Parent/Child" for a name that repeats). Returns
        /// what to print when there is no such object, else null.
        /// </summary>
        private static string Locate(string place, out Vector2 pos)
        {
            var xy = place.Split(' ');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                pos = new Vector2(x, y);
                return null;
            }
            RectTransform target = null;
            foreach (var rt in ActiveUi())
                if (PathMatches(rt.transform, place)) target = rt;
            pos = target != null ? Centre(target) : Vector2.zero;
            return target == null ? $"no active UI object named {place}\n" : null;
        }

        private static bool PathMatches(Transform t, string path)
        {
            var names = path.Split('/');
            for (int i = names.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != names[i]) return false;
            return true;
        }

        /// <summary>
        /// Lists what a player sees, canvas by canvas in drawing order: texts, buttons with their
        /// labels (marked when disabled) and input fields, each with its centre on screen.
        /// </summary>
        private string ReadScreen()
        {
            var sb = new StringBuilder();
            foreach (var canvas in RootCanvases())
            {
                var items = new StringBuilder();
                ReadNode(canvas.transform, items);
                if (items.Length > 0) sb.Append('[').Append(canvas.name).Append("]\n").Append(items);
            }
            return sb.ToString();
        }

        private static void ReadNode(Transform t, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f) return;
            var rt = t as RectTransform;
            string at = rt != null ? $" @{Centre(rt).x:0},{Centre(rt).y:0}" : "";
            // A text, button or field wholly off the screen (a name plate projected beside the
            // camera) is not seen; its children are still read.
            bool seen = rt == null || OnScreen(rt);

            var input = t.GetComponent<InputField>();
            if (input != null)
            {
                string shown = input.contentType == InputField.ContentType.Password ? new string('*', input.text.Length) : input.text;
                if (seen) sb.Append($"  input {t.name} \"{shown}\"{at}\n");
                return;
            }
            var button = t.GetComponent<Button>();
            if (button != null)
            {
                var label = new List<string>();
                foreach (var text in t.GetComponentsInChildren<Text>())
                    if (Visible(text)) label.Add(Shown(text));
                if (seen) sb.Append($"  button {t.name} \"{string.Join(" ", label)}\"{at}{(button.interactable ? "" : " (disabled)")}\n");
                return;
            }
            var own = t.GetComponent<Text>();
            if (own != null && Visible(own) && seen)
                sb.Append($"  text \"{Shown(own)}\"{at}\n");
            for (int i = 0; i < t.childCount; i++)
                ReadNode(t.GetChild(i), sb);
        }

        private static bool Visible(Text text) => text.enabled && text.color.a > 0f && !string.IsNullOrWhiteSpace(text.text);

        private static string Shown(Text text)
        {
            string s = text.supportRichText ? Regex.Replace(text.text, "<[^>]+>", "") : text.text;
            return s.Replace("\n", "\\n");
        }

        private static Vector2 Centre(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        private static bool OnScreen(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return corners[2].x >= 0f && corners[0].x <= Screen.width && corners[2].y >= 0f && corners[0].y <= Screen.height;
        }

        private static List<Canvas> RootCanvases()
        {
            var list = new List<Canvas>();
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
                if (c.isRootCanvas && c.isActiveAndEnabled) list.Add(c);
            // A stable sort keeps creation order between canvases of the same order.
            var sorted = new List<Canvas>(list);
            sorted.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : list.IndexOf(a).CompareTo(list.IndexOf(b)));
            return sorted;
        }

        /// <summary>Every active UI object in drawing order, so the last match is the topmost.</summary>
        private static IEnumerable<RectTransform> ActiveUi()
        {
            foreach (var canvas in RootCanvases())
                foreach (var rt in canvas.GetComponentsInChildren<RectTransform>())
                    yield return rt;
        }
    }
}
