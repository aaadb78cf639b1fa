// Stand-in for the Unity engine API: the input system's keyboard and mouse, scripted by the host.
// The host sets key and button states between frames; wasPressedThisFrame is true during the one
// frame after a press. Mouse delta and scroll last one frame.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private int _pressedFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _pressedFrame == EngineLoop.frameCount;

        /// <summary>Host side: presses or releases the control before the next frame.</summary>
        public void SetPressed(bool pressed)
        {
            if (pressed && !isPressed) _pressedFrame = EngineLoop.frameCount + 1;
            isPressed = pressed;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class Vector2Control
    {
        private Vector2 _value;

        public Vector2 ReadValue() => _value;

        /// <summary>Host side: sets the value read in the next frame.</summary>
        public void SetValue(Vector2 value)
        {
            _value = value;
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl fKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl digit1Key { get; } = new KeyControl();
        public KeyControl digit2Key { get; } = new KeyControl();
        public KeyControl numpad1Key { get; } = new KeyControl();
        public KeyControl numpad2Key { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl f11Key { get; } = new KeyControl();
        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl rightCtrlKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
    }

    /// <summary>Position is in pixels with the origin at the bottom left of the screen.</summary>
    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        public void WarpCursorPosition(Vector2 position)
        {
            this.position.SetValue(position);
        }

        internal void EndFrame()
        {
            delta.SetValue(Vector2.zero);
            scroll.SetValue(Vector2.zero);
        }
    }
}
