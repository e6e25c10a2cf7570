// Stand-in for Unity's Input System (UnityEngine.InputSystem: Key, Keyboard, Mouse, controls, InputAction);
// the package is not available here. InputState is stand-in-only: the host feeds it, Engine.Frame latches it.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
    Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
    Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public sealed class ButtonControl
{
    public bool isPressed { get; private set; }
    public bool wasPressedThisFrame { get; private set; }
    public bool wasReleasedThisFrame { get; private set; }

    // down: held now; pressed/released: such a change happened since the last latch (so a press and release
    // between two frames still gives one pressed frame).
    internal void Latch(bool down, bool pressed, bool released)
    {
        var prev = isPressed;
        isPressed = down;
        wasPressedThisFrame = !prev && (down || pressed);
        wasReleasedThisFrame = (prev && (!down || released)) || (!prev && pressed && !down);
    }
}

public sealed class Vector2Control
{
    internal Vector2 Value;
    public Vector2 ReadValue() => Value;
}

public sealed class Keyboard
{
    /// <summary>
    /// Always starts with a keyboard object, so this is never null here. In Unity, Keyboard.current
    /// is null while no keyboard device is present.
    /// </summary>
    public static Keyboard current { get; internal set; } = new();

    readonly ButtonControl[] _keys = new ButtonControl[(int)Key.F12 + 1];

    internal Keyboard()
    {
        for (var i = 0; i < _keys.Length; i++) _keys[i] = new ButtonControl();
    }

    public ButtonControl this[Key key] => _keys[(int)key];

    /// <summary>Either shift / ctrl / alt key.</summary>
    public ButtonControl shiftKey { get; } = new();
    public ButtonControl ctrlKey { get; } = new();
    public ButtonControl altKey { get; } = new();

    public ButtonControl aKey => this[Key.A];
    public ButtonControl dKey => this[Key.D];
    public ButtonControl eKey => this[Key.E];
    public ButtonControl fKey => this[Key.F];
    public ButtonControl hKey => this[Key.H];
    public ButtonControl kKey => this[Key.K];
    public ButtonControl nKey => this[Key.N];
    public ButtonControl pKey => this[Key.P];
    public ButtonControl qKey => this[Key.Q];
    public ButtonControl sKey => this[Key.S];
    public ButtonControl tKey => this[Key.T];
    public ButtonControl vKey => this[Key.V];
    public ButtonControl wKey => this[Key.W];
    public ButtonControl f1Key => this[Key.F1];
    public ButtonControl spaceKey => this[Key.Space];
    public ButtonControl tabKey => this[Key.Tab];
    public ButtonControl escapeKey => this[Key.Escape];
    public ButtonControl homeKey => this[Key.Home];
    public ButtonControl upArrowKey => this[Key.UpArrow];
    public ButtonControl downArrowKey => this[Key.DownArrow];
    public ButtonControl leftArrowKey => this[Key.LeftArrow];
    public ButtonControl rightArrowKey => this[Key.RightArrow];
    public ButtonControl leftBracketKey => this[Key.LeftBracket];
    public ButtonControl rightBracketKey => this[Key.RightBracket];
}

public sealed class Mouse
{
    /// <summary>
    /// Always starts with a mouse object, so this is never null here. Unity leaves Mouse.current
    /// null when no mouse device exists.
    /// </summary>
    public static Mouse current { get; internal set; } = new();

    /// <summary>Pointer in screen pixels, origin bottom-left.</summary>
    public Vector2Control position { get; } = new();
    public Vector2Control delta { get; } = new();
    public Vector2Control scroll { get; } = new();
    public ButtonControl leftButton { get; } = new();
    public ButtonControl rightButton { get; } = new();
}

/// <summary>Stand-in only: what the host's person at the keyboard is doing; latched at each frame start.</summary>
public static class InputState
{
    static readonly bool[] _down = new bool[(int)Key.F12 + 1], _pressed = new bool[_down.Length], _released = new bool[_down.Length];
    static bool _left, _leftPressed, _leftReleased, _right, _rightPressed, _rightReleased;
    static Vector2 _pointer, _delta, _scroll;

    public static void SetKey(Key key, bool down)
    {
        var i = (int)key;
        if (down && !_down[i]) _pressed[i] = true;
        if (!down && _down[i]) _released[i] = true;
        _down[i] = down;
    }

    public static void SetLeftButton(bool down) => Set(ref _left, ref _leftPressed, ref _leftReleased, down);
    public static void SetPointer(Vector2 pixelsBottomLeft) => _pointer = pixelsBottomLeft;
    public static void AddDelta(Vector2 d) => _delta += d;
    public static void AddScroll(Vector2 d) => _scroll += d;

    static void Set(ref bool state, ref bool pressed, ref bool released, bool down)
    {
        if (down && !state) pressed = true;
        if (!down && state) released = true;
        state = down;
    }

    internal static void Reset()
    {
        Array.Clear(_down, 0, _down.Length); Array.Clear(_pressed, 0, _down.Length); Array.Clear(_released, 0, _down.Length);
        _left = _leftPressed = _leftReleased = _right = _rightPressed = _rightReleased = false;
        _pointer = _delta = _scroll = Vector2.zero;
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        InputAction.All.Clear();
    }

    internal static void Latch()
    {
        var k = Keyboard.current;
        for (var i = 0; i < _down.Length; i++) k[(Key)i].Latch(_down[i], _pressed[i], _released[i]);
        LatchEither(k.shiftKey, Key.LeftShift, Key.RightShift);
        LatchEither(k.ctrlKey, Key.LeftCtrl, Key.RightCtrl);
        LatchEither(k.altKey, Key.LeftAlt, Key.RightAlt);
        Array.Clear(_pressed, 0, _down.Length);
        Array.Clear(_released, 0, _down.Length);

        var m = Mouse.current;
        m.leftButton.Latch(_left, _leftPressed, _leftReleased);
        m.rightButton.Latch(_right, _rightPressed, _rightReleased);
        _leftPressed = _leftReleased = _rightPressed = _rightReleased = false;
        m.position.Value = _pointer;
        m.delta.Value = _delta;
        m.scroll.Value = _scroll;
        _delta = _scroll = Vector2.zero;
    }

    static void LatchEither(ButtonControl c, Key a, Key b) =>
        c.Latch(_down[(int)a] || _down[(int)b], _pressed[(int)a] || _pressed[(int)b], _released[(int)a] || _released[(int)b]);
}

public class InputAction
{
    internal static readonly List<InputAction> All = new();

    /// <summary>
    /// Carries only the action. Unity's CallbackContext also offers ReadValue, phase and control,
    /// which this stub lacks.
    /// </summary>
    public struct CallbackContext
    {
        public InputAction action { get; internal set; }
    }

    /// <summary>
    /// Takes only a name. Unity's constructor also accepts an action type, a binding path,
    /// interactions and processors, which this stub has no way to set.
    /// </summary>
    public InputAction(string name = null)
    {
        this.name = name;
        All.Add(this);
    }

    public string name { get; }
    public bool enabled { get; private set; }
    public event Action<CallbackContext> performed;

    public void Enable() => enabled = true;
    public void Disable() => enabled = false;

    /// <summary>Stand-in only: the bound control was actuated; raises performed when the action is enabled.</summary>
    public void Perform()
    {
        if (enabled) performed?.Invoke(new CallbackContext { action = this });
    }

    public override string ToString() => name ?? "<unnamed>";
}

public static class InputSystem
{
    /// <summary>Appends every enabled action to the list; returns how many were added.</summary>
    public static int ListEnabledActions(List<InputAction> actions)
    {
        var n = 0;
        foreach (var a in InputAction.All)
            if (a.enabled) { actions.Add(a); n++; }
        return n;
    }
}
