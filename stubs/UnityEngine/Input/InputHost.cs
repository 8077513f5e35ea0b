// Stands in for the Unity engine: InputHost, the host's hand on the devices; queued changes apply at the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputHost
    {
        private enum ChangeKind
        {
            Button,
            MousePosition,
            Stick,
            ConnectGamepad,
            DisconnectGamepad,
            ReleaseAll
        }

        private enum DeviceKind
        {
            Keyboard,
            Mouse,
            Gamepad
        }

        private struct Change
        {
            public ChangeKind Kind;
            public DeviceKind Device;
            public string Control;
            public float Value;
            public Vector2 Vector;
        }

        private static readonly List<Change> pending = new List<Change>();
        private static readonly List<InputAction> enabledActions = new List<InputAction>();
        private static Keyboard keyboard = new Keyboard();
        private static Mouse mouse = new Mouse();
        private static Gamepad gamepad;

        // Counts input frames; a control or action "was pressed this frame" when its press carries this number.
        internal static long FrameSerial { get; private set; }

        internal static Keyboard CurrentKeyboard => keyboard;

        internal static Mouse CurrentMouse => mouse;

        internal static Gamepad CurrentGamepad => gamepad;

        public static void Press(string controlName)
        {
            QueueButton(controlName, 1f);
        }

        public static void Release(string controlName)
        {
            QueueButton(controlName, 0f);
        }

        // True for every name Press/Release accept: keys, "mouse"/"leftButton"/"rightButton", "gamepad/<button>".

        public static void SetMousePosition(Vector2 screenPosition)
        {
            pending.Add(new Change { Kind = ChangeKind.MousePosition, Vector = screenPosition });
        }

        public static void ConnectGamepad()
        {
            pending.Add(new Change { Kind = ChangeKind.ConnectGamepad });
        }

        public static void DisconnectGamepad()
        {
            pending.Add(new Change { Kind = ChangeKind.DisconnectGamepad });
        }

        // Raw stick position ("leftStick"/"rightStick", also "gamepad/leftStick"); reads go through the dead zone.
        public static void SetStick(string stickName, Vector2 value)
        {
            string text = stickName == null ? null : stickName.Trim();
            if (text != null && text.StartsWith("gamepad/", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring("gamepad/".Length);
            }

            string stick = Gamepad.CanonicalStickName(text);
            if (stick == null)
            {
                throw new ArgumentException("Unknown gamepad stick '" + stickName + "'", nameof(stickName));
            }

            pending.Add(new Change { Kind = ChangeKind.Stick, Device = DeviceKind.Gamepad, Control = stick, Vector = value });
        }

        // Releases every button and centres the sticks (at the next frame, like every other change).
        public static void ReleaseAll()
        {
            pending.Add(new Change { Kind = ChangeKind.ReleaseAll });
        }

        internal static void ResetModuleState()
        {
            pending.Clear();
            foreach (InputAction action in enabledActions.ToArray())
            {
                action.ForceDisabled();
            }

            enabledActions.Clear();
            keyboard = new Keyboard();
            mouse = new Mouse();
            gamepad = null;
            FrameSerial++;
        }

        // Start of each frame: apply queued changes in order, each followed by an update of the enabled actions.
        internal static void BeginFrame()
        {
            FrameSerial++;
            Vector2 mouseBefore = mouse.position.ReadValue();
            Change[] changes = pending.ToArray();
            pending.Clear();
            InputAction[] actions = enabledActions.ToArray();
            foreach (InputAction action in actions)
            {
                action.InitialStateCheck(FrameSerial);
            }

            foreach (Change change in changes)
            {
                Apply(change);
                foreach (InputAction action in actions)
                {
                    action.UpdateState(FrameSerial);
                }
            }

            Vector2 mouseAfter = mouse.position.ReadValue();
            mouse.delta.SetValue(new Vector2(mouseAfter.x - mouseBefore.x, mouseAfter.y - mouseBefore.y));
        }

        internal static void RegisterAction(InputAction action)
        {
            if (!enabledActions.Contains(action))
            {
                enabledActions.Add(action);
            }
        }

        internal static void UnregisterAction(InputAction action)
        {
            enabledActions.Remove(action);
        }

        // Resolves "<Device>/control" against the devices present now; null when the device or control is absent.
        internal static InputControl ResolveBinding(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string text = path.Trim();
            int close = text.IndexOf('>');
            if (!text.StartsWith("<", StringComparison.Ordinal) || close < 0 || close + 1 >= text.Length ||
                text[close + 1] != '/')
            {
                return null;
            }

            string layout = text.Substring(1, close - 1);
            string control = text.Substring(close + 2);
            InputDevice device;
            // Only the keyboard, mouse, pointer and gamepad layouts resolve here. Unity also
            // matches other layouts such as Touchscreen, lets <Pointer> match touch devices, and
            // accepts wildcards and usages in curly braces. All of those give null here.
            switch (layout.ToLowerInvariant())
            {
                case "keyboard":
                    // Keys outside the short Key list here, such as "f1" or "numpad0", give null,
                    // whereas Unity's keyboard has them.
                    return keyboard.FindKey(control);
                case "mouse":
                case "pointer":
                    device = mouse;
                    break;
                case "gamepad":
                    device = gamepad;
                    break;
                default:
                    return null;
            }

            // Child paths such as "leftStick/x" and aliases such as "a" find no control here,
            // though Unity resolves both.
            return device?.FindControl(control);
        }

        private static void QueueButton(string controlName, float value)
        {
            if (!TryParseButton(controlName, out DeviceKind device, out string control))
            {
                throw new ArgumentException("Unknown input control '" + controlName + "'", nameof(controlName));
            }

            pending.Add(new Change { Kind = ChangeKind.Button, Device = device, Control = control, Value = value });
        }

        private static bool TryParseButton(string name, out DeviceKind device, out string control)
        {
            device = DeviceKind.Keyboard;
            control = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string text = name.Trim();
            string prefix = null;
            if (text.StartsWith("<", StringComparison.Ordinal) && text.Contains(">/"))
            {
                int close = text.IndexOf(">/", StringComparison.Ordinal);
                prefix = text.Substring(1, close - 1);
                text = text.Substring(close + 2);
            }
            else if (text.Contains("/"))
            {
                int slash = text.IndexOf('/');
                prefix = text.Substring(0, slash);
                text = text.Substring(slash + 1);
            }

            string kind = prefix?.ToLowerInvariant();
            if (kind == null && string.Equals(text, "mouse", StringComparison.OrdinalIgnoreCase))
            {
                kind = "mouse";
                text = "leftButton";
            }
            else if (kind == null && (string.Equals(text, "leftButton", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "rightButton", StringComparison.OrdinalIgnoreCase)))
            {
                kind = "mouse";
            }

            switch (kind ?? "keyboard")
            {
                case "keyboard":
                    KeyControl key = keyboard.FindKey(text);
                    device = DeviceKind.Keyboard;
                    control = key?.name;
                    break;
                case "mouse":
                case "pointer":
                    device = DeviceKind.Mouse;
                    control = mouse.FindControl(text) is ButtonControl button ? button.name : null;
                    break;
                case "gamepad":
                    device = DeviceKind.Gamepad;
                    control = Gamepad.CanonicalButtonName(text);
                    break;
            }

            return control != null;
        }

        private static void Apply(Change change)
        {
            switch (change.Kind)
            {
                case ChangeKind.Button:
                    InputDevice device = change.Device == DeviceKind.Keyboard ? keyboard
                        : change.Device == DeviceKind.Mouse ? mouse : (InputDevice)gamepad;
                    // A gamepad change made while none is connected has no device to land on.
                    if (device?.FindControl(change.Control) is ButtonControl button)
                    {
                        button.SetValue(change.Value);
                    }

                    break;
                case ChangeKind.MousePosition:
                    mouse.position.SetValue(change.Vector);
                    break;
                case ChangeKind.Stick:
                    if (gamepad?.FindControl(change.Control) is StickControl stick)
                    {
                        stick.SetValue(change.Vector);
                    }

                    break;
                case ChangeKind.ConnectGamepad:
                    if (gamepad == null)
                    {
                        gamepad = new Gamepad();
                    }

                    break;
                case ChangeKind.DisconnectGamepad:
                    gamepad = null;
                    break;
                case ChangeKind.ReleaseAll:
                    keyboard.ReleaseAllButtons();
                    mouse.ReleaseAllButtons();
                    if (gamepad != null)
                    {
                        gamepad.ReleaseAllButtons();
                        gamepad.leftStick.SetValue(new Vector2(0f, 0f));
                        gamepad.rightStick.SetValue(new Vector2(0f, 0f));
                    }

                    break;
            }
        }
    }
}
