// Plain stand-in for the Unity engine (not the real thing): the Input System's gamepad and actions, with state that tests and the example set.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button; the stand-in's SetPressed holds it down or lets go. Like keys (see Input), a press
    /// counts as wasPressedThisFrame during the one frame after it was made.
    /// </summary>
    public class ButtonControl
    {
        int _frame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && _frame == Time.frameCount;

        /// <summary>Stand-in only: press (true) or release (false).</summary>
        public void SetPressed(bool pressed)
        {
            if (pressed && !isPressed) _frame = Time.frameCount + 1;
            isPressed = pressed;
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>A gamepad's buttons. There is none unless a test sets Gamepad.current.</summary>
    public class Gamepad
    {
        /// <summary>The pad in use; settable in this stand-in.</summary>
        public static Gamepad current { get; set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
    }

    /// <summary>An input action (the stand-in gives it no value: ReadValue returns the default).</summary>
    public class InputAction
    {
        public TValue ReadValue<TValue>() where TValue : struct => default;
    }

    /// <summary>A reference to an action, as held in the game's settings.</summary>
    public class InputActionReference : Object
    {
        public InputAction action { get; private set; }
    }
}
