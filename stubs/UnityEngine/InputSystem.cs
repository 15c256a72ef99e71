// Stand-in for the Unity engine: the Input System devices the game reads (mouse, touchscreen,
// keyboard), written from the game's call sites. The stand-in's player feeds them (see Devices).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputControl<TValue> where TValue : struct
    {
        internal TValue Value;

        public TValue ReadValue() => Value;
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();
    }

    public class Touchscreen
    {
        public static Touchscreen current { get; internal set; } = new Touchscreen();

        /// <summary>
        /// Only two touches exist here, while Unity's Touchscreen has ten, so a loop over touches
        /// never sees a third finger.
        /// </summary>
        internal readonly TouchControl[] Fingers = { new TouchControl(), new TouchControl() };

        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(Fingers);
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl escapeKey { get; } = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
    }

    public class DeltaControl : Vector2Control
    {
    }

    /// <summary>A button: the state the player set is taken at the start of each frame.</summary>
    public class ButtonControl
    {
        internal bool Next;
        bool _now;
        bool _before;

        internal void Latch()
        {
            _before = _now;
            _now = Next;
        }

        public bool isPressed => _now;
        public bool wasPressedThisFrame => _now && !_before;
        public bool wasReleasedThisFrame => !_now && _before;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class TouchControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly TValue[] _items;

        internal ReadOnlyArray(TValue[] items)
        {
            _items = items;
        }

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
