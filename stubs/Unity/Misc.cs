// Stand-in for the small engine namespaces the plug-in touches: UnityEngine.Events (UnityEvent with
// persistent listeners), UnityEngine.Animations (ParentConstraint) and UnityEngine.InputSystem
// (Key, Keyboard with per-frame presses).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    [Serializable]
    public abstract class UnityEventBase
    {
        // persistent (serialized) listeners: a target object and its state
        public List<Object> PersistentTargets = new();
        public List<UnityEventCallState> PersistentStates = new();
        public int GetPersistentEventCount() => PersistentTargets.Count;
        public Object GetPersistentTarget(int i) => PersistentTargets[i];
        public void SetPersistentListenerState(int i, UnityEventCallState state) => PersistentStates[i] = state;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<Action> listeners = new();
        public List<Action> PersistentCalls = new();
        public void AddListener(Action a) => listeners.Add(a);
        public void Invoke()
        {
            for (int i = 0; i < PersistentCalls.Count; i++)
                if (i >= PersistentStates.Count || PersistentStates[i] != UnityEventCallState.Off) PersistentCalls[i]();
            foreach (var a in listeners.ToArray()) a();
        }
    }
}

namespace UnityEngine.Animations
{
    /// <summary>
    /// This class only holds the flag. Nothing here moves the object to follow its sources, which
    /// Unity's ParentConstraint does while it is active.
    /// </summary>
    public class ParentConstraint : Behaviour { public bool constraintActive = true; }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl { public bool wasPressedThisFrame { get; internal set; } }

    public class Keyboard
    {
        public static Keyboard current { get; set; }
        readonly Dictionary<Key, KeyControl> keys = new();
        readonly List<KeyControl> pressed = new();
        public Keyboard() { Engine.EndOfFrame += () => { foreach (var k in pressed) k.wasPressedThisFrame = false; pressed.Clear(); }; }
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();
        /// <summary>The host presses a key: it reads as pressed until the end of the next frame.</summary>
        public void Press(Key key) { var k = this[key]; k.wasPressedThisFrame = true; pressed.Add(k); }
    }
}
