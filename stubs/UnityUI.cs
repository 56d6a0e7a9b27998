/*
 * Stand-in for Unity's UI, events, event system, input system and TextMeshPro. The widgets hold
 * state and draw nothing; the example reads and drives them from its console.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void Invoke() { foreach (UnityAction action in listeners.ToArray()) action(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> action) => listeners.Add(action);
        public void Invoke(T value) { foreach (UnityAction<T> action in listeners.ToArray()) action(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public bool sendNavigationEvents = true;
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// current is set in Awake, while Unity's event system becomes current when it is enabled.
        /// </summary>
        private void Awake() => current = this;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic { }
    public sealed class GraphicRaycaster : UIBehaviour { }
    public sealed class RectMask2D : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, selectedColor, pressedColor, disabledColor;
        public float fadeDuration, colorMultiplier;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Graphic targetGraphic;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class Slider : Selectable
    {
        public sealed class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public RectTransform handleRect;
        /// <summary>
        /// These are plain fields, so changing a bound does not re-clamp value, unlike Unity's
        /// Slider, whose bound setters do.
        /// </summary>
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        private float current;

        public float value
        {
            get => current;
            set
            {
                float clamped = Math.Clamp(wholeNumbers ? (float)Math.Round(value) : value, minValue, maxValue);
                if (clamped == current) return;
                current = clamped;
                onValueChanged.Invoke(current);
            }
        }

        public void SetValueWithoutNotify(float input) =>
            current = Math.Clamp(wholeNumbers ? (float)Math.Round(input) : input, minValue, maxValue);
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// A key pressed by Press reads as pressed for exactly the next frame.
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> pressed = new HashSet<Key>();

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl control) ? control : keys[key] = new KeyControl();
        public void Press(Key key) => pressed.Add(key);

        internal void BeginFrame()
        {
            foreach (var entry in keys) entry.Value.wasPressedThisFrame = false;
            foreach (Key key in pressed) this[key].wasPressedThisFrame = true;
            pressed.Clear();
        }
    }

    /// The mouse's movement over one frame.
    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2 delta { get; private set; }
        private float pending;

        public void Move(float dx) => pending += dx;

        internal void BeginFrame()
        {
            // Move only feeds the horizontal axis, so delta.y is always 0 here, unlike Unity,
            // where it carries vertical movement.
            delta = new Vector2(pending, 0);
            pending = 0;
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Ellipsis }

    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset;
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool richText;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public sealed class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public int characterLimit;
        public bool richText, customCaretColor;
        public Color caretColor;
        private string current = "";

        /// A visible field has focus while it is the selected object of the event system.
        public bool isFocused => isActiveAndEnabled && EventSystem.current?.currentSelectedGameObject == gameObject;

        public string text
        {
            get => current;
            set
            {
                if (SetTextWithoutNotifyChanged(value)) onValueChanged.Invoke(current);
            }
        }

        public void SetTextWithoutNotify(string input) => SetTextWithoutNotifyChanged(input);

        private bool SetTextWithoutNotifyChanged(string input)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == current) return false;
            current = input;
            if (textComponent != null) textComponent.text = input;
            return true;
        }
    }
}
