// Stand-in for the Unity Input System package: a keyboard and a mouse whose state the player and
// the tests set (SetKey, TypeText, SetPosition, SetButton, SetScroll). A change is seen by the game
// in the next frame: each frame begins by latching what was set since the last one.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's Key enum goes on after F12 with OEM and further keys, which this stub lacks.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum TouchPhase
    {
        None, Began, Moved, Ended, Canceled, Stationary,
    }

    public abstract class InputControl
    {
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;

        public TValue ReadValue() => value;
    }

    public class InputDevice : InputControl
    {
        // Hooked into the player loop the first time a device is touched.
        static InputDevice()
        {
            PlayerLoop.BeforeUpdate += () =>
            {
                Keyboard.current.BeginFrame();
                Mouse.current.BeginFrame();
            };
        }
    }

    public class Pointer : InputDevice
    {
        /// <summary>
        /// Always the mouse here; Unity gives the pointer device used last.
        /// </summary>
        public static Pointer current => Mouse.current;

        public ButtonControl press { get; protected set; }
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// Never null here; in Unity this is null when no mouse is connected.
        /// </summary>
        public static new Mouse current { get; } = new Mouse();

        Vector2 _position;
        Vector2 _scroll;

        Mouse()
        {
            press = leftButton;
        }

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();

        public void SetPosition(Vector2 screenPos) => _position = screenPos;

        public void SetButton(int button, bool down)
        {
            (button == 0 ? leftButton : button == 1 ? rightButton : middleButton).Set(down);
        }

        public void SetScroll(Vector2 delta) => _scroll += delta;

        internal void BeginFrame()
        {
            delta.value = _position - position.value;
            position.value = _position;
            scroll.value = _scroll;
            _scroll = Vector2.zero;
            leftButton.BeginFrame();
            rightButton.BeginFrame();
            middleButton.BeginFrame();
        }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here; in Unity this is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] _keys;
        string _typed = "";
        internal string typedThisFrame = "";

        Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            var list = new List<KeyControl>();
            foreach (Key k in all)
            {
                _keys[(int)k] = new KeyControl(k);
                if (k != Key.None)
                    list.Add(_keys[(int)k]);
            }
            allKeys = list.ToArray();
        }

        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl[] allKeys { get; }
        public AnyKeyControl anyKey { get; } = new AnyKeyControl();

        /// <summary>
        /// Unity's Keyboard has a property for every key; this stub has only these, so other keys
        /// go through the Key indexer.
        /// </summary>
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f7Key => this[Key.F7];

        public void SetKey(Key key, bool down) => this[key].Set(down);

        public void TypeText(string text) => _typed += text;

        internal void BeginFrame()
        {
            bool down = false, pressed = false, released = false;
            foreach (KeyControl k in _keys)
            {
                k.BeginFrame();
                down |= k.isPressed;
                pressed |= k.wasPressedThisFrame;
                released |= k.wasReleasedThisFrame;
            }
            anyKey.Latch(down, pressed, released);
            typedThisFrame = _typed;
            _typed = "";
        }
    }

    public class Touchscreen : Pointer
    {
        // A desktop player: no touchscreen is connected.
        public static new Touchscreen current => null;

        public TouchControl[] touches { get; } = new TouchControl[0];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
    }

    public class ButtonControl : AxisControl
    {
        bool _down, _pressedSinceFrame, _releasedSinceFrame;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (down == _down)
                return;
            _down = down;
            if (down)
                _pressedSinceFrame = true;
            else
                _releasedSinceFrame = true;
        }

        internal void BeginFrame()
        {
            Latch(_down, _pressedSinceFrame, _releasedSinceFrame);
            _pressedSinceFrame = _releasedSinceFrame = false;
        }

        internal void Latch(bool down, bool pressed, bool released)
        {
            isPressed = down;
            wasPressedThisFrame = pressed;
            wasReleasedThisFrame = released;
            value = down ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }

    public class DeltaControl : Vector2Control
    {
    }

    public class IntegerControl : InputControl<int>
    {
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class TouchControl : InputControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public IntegerControl touchId { get; } = new IntegerControl();
    }
}
