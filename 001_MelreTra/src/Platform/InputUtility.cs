using System.Collections.Generic;

namespace MelreTra.Platform;

/// <summary>Obtains input devices and state through the active platform integration.</summary>
public sealed class InputUtility
{
    /// <summary>
    /// Every member forwards to this one service, so replacing it swaps input for the whole runtime
    /// without touching callers.
    /// </summary>
    private readonly IInputService _implementation;

    /// <summary>Initializes the utility with an explicit platform seam for tests or embedding.</summary>
    public InputUtility(IInputService implementation)
    {
        // Null is rejected here so no forwarded member has to check; any failure surfaces at
        // construction, not on the first read of input.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the platform input implementation installed for the current runtime.</summary>
    public static InputUtility Current => RuntimeServices.GetRequiredService<InputUtility>();

    /// <summary>Gets or, when supported by the host, sets horizontal mouse movement.</summary>
    public Fix64 mouseX { get => _implementation.mouseX; set => _implementation.mouseX = value; }

    /// <summary>Gets or, when supported by the host, sets vertical mouse movement.</summary>
    public Fix64 mouseY { get => _implementation.mouseY; set => _implementation.mouseY = value; }

    /// <summary>Gets or, when supported by the host, sets the cursor position in window coordinates.</summary>
    public Vector2 mousePosition { get => _implementation.mousePosition; set => _implementation.mousePosition = value; }

    /// <summary>Gets or, when supported by the host, sets the current scroll wheel delta.</summary>
    public Vector2 mouseScrollDelta { get => _implementation.mouseScrollDelta; set => _implementation.mouseScrollDelta = value; }

    /// <summary>Gets whether any keyboard key is pressed.</summary>
    public bool anyKey => _implementation.anyKey;

    /// <summary>Gets whether any keyboard key was pressed in the current frame.</summary>
    public bool anyKeyDown => _implementation.anyKeyDown;

    /// <summary>Gets UTF-16 text committed during the current frame.</summary>
    public string inputString => _implementation.inputString;

    /// <summary>Gets UTF-16 text currently being composed by an IME.</summary>
    public string compositionString => _implementation.compositionString;

    /// <summary>Publishes the current IME composition string; platforms that cannot deliver it may ignore the call.</summary>
    public void SetComposition(string text) => _implementation.SetComposition(text);

    /// <summary>Gets or requests semantic text input through the platform's native IME or virtual keyboard.</summary>
    public TextInputRequest textInputRequest { get => _implementation.textInputRequest; set => _implementation.textInputRequest = value; }

    /// <summary>Submits a structured edit authored by the text widget that matches its current version.</summary>
    public void SubmitTextEdit(TextInputEdit edit) => _implementation.SubmitTextEdit(edit);

    /// <summary>Claims the next platform text edit, rejecting stale revisions before they enter the transaction stream.</summary>
    public bool TryTakeTextEdit(out TextInputEdit edit) => _implementation.TryTakeTextEdit(out edit);

    /// <summary>Reads plain text from the active platform clipboard.</summary>
    public bool TryGetClipboard(out string text) => _implementation.TryGetClipboard(out text);

    /// <summary>Replaces the active platform clipboard with plain UTF-16 text.</summary>
    public bool TrySetClipboard(string text) => _implementation.TrySetClipboard(text);

    /// <summary>Gets or, when supported by the host, sets a caret rectangle used to position IME candidate windows.</summary>
    public Rect? textInputRect { get => _implementation.textInputRect; set => _implementation.textInputRect = value; }

    /// <summary>Gets the number of active touch contacts.</summary>
    public int touchCount => _implementation.touchCount;

    /// <summary>Gets defensive copies of the current frame's touch contacts.</summary>
    public Touch[] touches => _implementation.touches;

    /// <summary>Gets the number of connected gamepad slots.</summary>
    public int gamepadCount => _implementation.gamepadCount;

    /// <summary>Gets whether a gamepad slot is currently connected.</summary>
    public bool IsGamepadConnected(int gamepad) => _implementation.IsGamepadConnected(gamepad);

    /// <summary>Gets defensive copies of connected gamepad metadata.</summary>
    public GamepadInfo[] GetGamepads() => _implementation.GetGamepads();

    /// <summary>Gets whether a semantic key is currently pressed.</summary>
    public bool GetKey(KeyCode key) => _implementation.GetKey(key);

    /// <summary>Gets whether a semantic key was pressed in the current frame.</summary>
    public bool GetKeyDown(KeyCode key) => _implementation.GetKeyDown(key);

    /// <summary>Gets whether a semantic key was released in the current frame.</summary>
    public bool GetKeyUp(KeyCode key) => _implementation.GetKeyUp(key);

    /// <summary>Gets whether a named key or defined input virtual button is currently pressed.</summary>
    public bool GetKey(string name) => _implementation.GetKey(name);

    /// <summary>Gets whether a named key or defined input virtual button was pressed in the current frame.</summary>
    public bool GetKeyDown(string name) => _implementation.GetKeyDown(name);

    /// <summary>Gets whether a named key or defined input virtual button was released in the current frame.</summary>
    public bool GetKeyUp(string name) => _implementation.GetKeyUp(name);

    /// <summary>Gets whether a mouse button is currently pressed; left, right, and middle use indices 0, 1, and 2.</summary>
    public bool GetMouseButton(int button) => _implementation.GetMouseButton(button);

    /// <summary>Gets whether a mouse button was pressed in the current frame.</summary>
    public bool GetMouseButtonDown(int button) => _implementation.GetMouseButtonDown(button);

    /// <summary>Gets whether a mouse button was released in the current frame.</summary>
    public bool GetMouseButtonUp(int button) => _implementation.GetMouseButtonUp(button);

    /// <summary>Gets the smoothed -1 to 1 value of a finite named axis.</summary>
    public Fix64 GetAxis(string axisName) => _implementation.GetAxis(axisName);

    /// <summary>Gets the unfiltered -1 to 1 value of a finite named axis.</summary>
    public Fix64 GetAxisRaw(string axisName) => _implementation.GetAxisRaw(axisName);

    /// <summary>Gets whether a defined input virtual button is currently pressed.</summary>
    public bool GetButton(string buttonName) => _implementation.GetButton(buttonName);

    /// <summary>Gets whether a defined input virtual button was pressed in the current frame.</summary>
    public bool GetButtonDown(string buttonName) => _implementation.GetButtonDown(buttonName);

    /// <summary>Gets whether a defined input virtual button was released in the current frame.</summary>
    public bool GetButtonUp(string buttonName) => _implementation.GetButtonUp(buttonName);

    /// <summary>Gets one current-frame touch contact by zero-based index.</summary>
    public Touch GetTouch(int index) => _implementation.GetTouch(index);

    /// <summary>Gets whether a gamepad button is currently pressed.</summary>
    public bool GetGamepadButton(int gamepad, GamepadButton button) => _implementation.GetGamepadButton(gamepad, button);

    /// <summary>Gets whether a gamepad button was pressed in the current frame.</summary>
    public bool GetGamepadButtonDown(int gamepad, GamepadButton button) => _implementation.GetGamepadButtonDown(gamepad, button);

    /// <summary>Gets whether a gamepad button was released in the current frame.</summary>
    public bool GetGamepadButtonUp(int gamepad, GamepadButton button) => _implementation.GetGamepadButtonUp(gamepad, button);

    /// <summary>Gets the normalized -1 to 1 value of a gamepad axis.</summary>
    public Fix64 GetGamepadAxis(int gamepad, GamepadAxis axis) => _implementation.GetGamepadAxis(gamepad, axis);

    /// <summary>Gets names of known joysticks, including empty names for generic devices without advertised names.</summary>
    public string[] GetJoystickNames() => _implementation.GetJoystickNames();

    /// <summary>Clears smoothed axis filter histories so the next reads settle from their current digital values.</summary>
    public void ResetInputAxes() => _implementation.ResetInputAxes();

    /// <summary>Advances frame state, clears edge queries and accumulated deltas, then publishes stable state.</summary>
    public void EndFrame() => _implementation.EndFrame();

    /// <summary>Records a keyboard key transition for platform implementations and runtime harnesses.</summary>
    public void SetKeyState(KeyCode key, bool isDown) => _implementation.SetKeyState(key, isDown);

    /// <summary>Records accumulated relative mouse movement for the incomplete frame.</summary>
    public void SetMouseDelta(Fix64 x, Fix64 y) => _implementation.SetMouseDelta(x, y);

    /// <summary>Injects a digital contribution into a finite configured axis channel.</summary>
    public void SetAxis(string axisName, Fix64 value) => _implementation.SetAxis(axisName, value);

    /// <summary>Records mouse position in window coordinates.</summary>
    public void SetMousePosition(Fix64 x, Fix64 y) => _implementation.SetMousePosition(x, y);

    /// <summary>Accumulates mouse scroll wheel delta for the incomplete frame.</summary>
    public void SetMouseScroll(Fix64 x, Fix64 y) => _implementation.SetMouseScroll(x, y);

    /// <summary>Appends UTF-16 text to the incomplete frame.</summary>
    public void AppendTextInput(char character) => _implementation.AppendTextInput(character);

    /// <summary>Replaces the incomplete frame's touch state with known contacts.</summary>
    public void SetTouches(IEnumerable<Touch> touches) => _implementation.SetTouches(touches);

    /// <summary>Records whether a gamepad slot is connected and optionally updates its advertised name.</summary>
    public void SetGamepadConnected(int gamepad, bool connected, string? name = null) => _implementation.SetGamepadConnected(gamepad, connected, name);

    /// <summary>Records a gamepad button transition for platform implementations.</summary>
    public void SetGamepadButtonState(int gamepad, GamepadButton button, bool isDown) => _implementation.SetGamepadButtonState(gamepad, button, isDown);

    /// <summary>Records a normalized -1 to 1 gamepad axis value.</summary>
    public void SetGamepadAxis(int gamepad, GamepadAxis axis, Fix64 value) => _implementation.SetGamepadAxis(gamepad, axis, value);
}
