using System.Collections.Generic;

namespace MelreTra.Platform;

/// <summary>Reports device, touch, gamepad, and named input state while leaving polling and key injection to the implementation.</summary>
public interface IInputService
{
    /// <summary>Gets or requests horizontal mouse movement; processes do not implicitly warp the cursor.</summary>
    Fix64 mouseX { get; set; }

    /// <summary>Gets or requests vertical mouse movement; processes do not implicitly warp the cursor.</summary>
    Fix64 mouseY { get; set; }

    /// <summary>Gets or requests the cursor position in window coordinates with a top-left origin; requests do not implicitly warp the cursor.</summary>
    Vector2 mousePosition { get; set; }

    /// <summary>Gets or requests scroll wheel movement; backends without continuous scrolling report zero.</summary>
    Vector2 mouseScrollDelta { get; set; }

    /// <summary>Gets whether any keyboard key is currently pressed.</summary>
    bool anyKey { get; }

    /// <summary>Gets whether any keyboard key was pressed during the current frame.</summary>
    bool anyKeyDown { get; }

    /// <summary>Gets UTF-16 text committed during the current frame; empty strings degrade to no committed input.</summary>
    string inputString { get; }

    /// <summary>Gets UTF-16 text currently being composed by an IME; keyboard-only and unsupported platforms return empty text.</summary>
    string compositionString => string.Empty;

    /// <summary>Publishes UTF-16 IME composition text; null is treated as empty and unsupported platforms may ignore it.</summary>
    void SetComposition(string? text) { }

    /// <summary>Requests semantic UI text input or releases the request; platforms that cannot fulfill it decline without error.</summary>
    TextInputRequest? textInputRequest { get => null; set { } }

    /// <summary>Submits a structured IME or native editing transaction; unsupported platforms ignore it without error.</summary>
    void SubmitTextEdit(TextInputEdit edit) { }

    /// <summary>Claims the next submitted text edit; platforms without text editing support report false without producing edits.</summary>
    bool TryTakeTextEdit(out TextInputEdit edit)
    {
        // Null is placed in the out value only to satisfy the out contract; callers must read it
        // only when the method returns true.
        edit = null!;
        // The default claims no edits, so hosts without text editing never feed the edit stream.
        return false;
    }

    /// <summary>Reads plain text from the platform clipboard; unsupported platforms report false without producing text.</summary>
    bool TryGetClipboard(out string text)
    {
        // An empty string is used rather than null so callers that ignore the result still get a
        // usable value.
        text = string.Empty;
        // The default reports no clipboard, so callers must handle false instead of treating empty
        // text as a successful read.
        return false;
    }

    /// <summary>Writes plain text to the platform clipboard; unsupported platforms decline without error.</summary>
    bool TrySetClipboard(string text) => false;

    /// <summary>Gets or requests a caret rectangle for IME candidate-window placement; null is the neutral caret clearing value.</summary>
    Rect? textInputRect { get; set; }

    /// <summary>Gets the number of active touch contacts; headless and unsupported platforms report zero.</summary>
    int touchCount { get; }

    /// <summary>Gets defensive copies of current-frame touch contacts; headless and unsupported platforms report empty touches.</summary>
    Touch[] touches { get; }

    /// <summary>Gets the number of connected gamepads; headless and unsupported platforms report zero.</summary>
    int gamepadCount { get; }

    /// <summary>Gets whether a gamepad slot is connected; invalid or unsupported slots report false.</summary>
    bool IsGamepadConnected(int gamepad);

    /// <summary>Gets whether a semantic key is currently pressed; unsupported platforms report false.</summary>
    bool GetKey(KeyCode key);

    /// <summary>Gets whether a semantic key was pressed during the current frame; unsupported platforms report false.</summary>
    bool GetKeyDown(KeyCode key);

    /// <summary>Gets whether a semantic key was released during the current frame; unsupported platforms report false.</summary>
    bool GetKeyUp(KeyCode key);

    /// <summary>Gets whether a named key or defined virtual button is currently pressed; unsupported platforms report false.</summary>
    bool GetKey(string name);

    /// <summary>Gets whether a named key or defined virtual button was pressed during the current frame; unsupported platforms report false.</summary>
    bool GetKeyDown(string name);

    /// <summary>Gets whether a named key or defined virtual button was released during the current frame; unsupported platforms report false.</summary>
    bool GetKeyUp(string name);

    /// <summary>Gets whether a mouse button is currently pressed; left, right, and middle use indices 0, 1, and 2; invalid buttons and unsupported platforms report false.</summary>
    bool GetMouseButton(int button);

    /// <summary>Gets whether a mouse button was pressed during the current frame; left, right, and middle use indices 0, 1, and 2; invalid buttons and unsupported platforms report false.</summary>
    bool GetMouseButtonDown(int button);

    /// <summary>Gets whether a mouse button was released during the current frame; left, right, and middle use indices 0, 1, and 2; invalid buttons and unsupported platforms report false.</summary>
    bool GetMouseButtonUp(int button);

    /// <summary>Gets the smoothed -1 to 1 value of a finite named axis; undefined, mouse-delta, or unsupported axes report zero.</summary>
    Fix64 GetAxis(string axisName);

    /// <summary>Gets the unfiltered -1 to 1 value of a finite named axis; undefined or unsupported axes report zero.</summary>
    Fix64 GetAxisRaw(string axisName);

    /// <summary>Gets whether a defined input virtual button is currently pressed; undefined or unsupported buttons report false.</summary>
    bool GetButton(string buttonName);

    /// <summary>Gets whether a defined input virtual button was pressed during the current frame; undefined or unsupported buttons report false.</summary>
    bool GetButtonDown(string buttonName);

    /// <summary>Gets whether a defined input virtual button was released during the current frame; undefined or unsupported buttons report false.</summary>
    bool GetButtonUp(string buttonName);

    /// <summary>Gets one current-frame touch contact by zero-based index; invalid indices and unsupported platforms return the default touch.</summary>
    Touch GetTouch(int index);

    /// <summary>Gets whether a gamepad button is currently pressed; invalid slots, disconnected slots, and unsupported platforms report false.</summary>
    bool GetGamepadButton(int gamepad, GamepadButton button);

    /// <summary>Gets whether a gamepad button was pressed during the current frame; invalid slots, disconnected slots, and unsupported platforms report false.</summary>
    bool GetGamepadButtonDown(int gamepad, GamepadButton button);

    /// <summary>Gets whether a gamepad button was released during the current frame; invalid slots, disconnected slots, and unsupported platforms report false.</summary>
    bool GetGamepadButtonUp(int gamepad, GamepadButton button);

    /// <summary>Gets the normalized -1 to 1 value of a gamepad axis; invalid slots, disconnected slots, and unsupported platforms report zero.</summary>
    Fix64 GetGamepadAxis(int gamepad, GamepadAxis axis);

    /// <summary>Gets names of known joysticks, including empty names for generic devices without advertised names.</summary>
    string[] GetJoystickNames();

    /// <summary>Clears smoothed-axis histories so the next polling pass snaps to digital input.</summary>
    void ResetInputAxes();

    /// <summary>Advances frame state, clearing pressed, released, text, and accumulated delta data before the backend polls for future input.</summary>
    void EndFrame();

    /// <summary>Records a keyboard key transition; invalid keys, natural auto-repeat, and unsupported platforms decline without error.</summary>
    void SetKeyState(KeyCode key, bool isDown);

    /// <summary>Records accumulated relative mouse movement for the incomplete frame; unsupported platforms decline without error.</summary>
    void SetMouseDelta(Fix64 x, Fix64 y);

    /// <summary>Injects a digital contribution into a finite configured axis channel; unsupported axes decline without error.</summary>
    void SetAxis(string axisName, Fix64 value);

    /// <summary>Records mouse position in window coordinates with a top-left origin; unsupported platforms decline without error.</summary>
    void SetMousePosition(Fix64 x, Fix64 y);

    /// <summary>Accumulates mouse scroll wheel delta for the incomplete frame; unsupported platforms decline without error.</summary>
    void SetMouseScroll(Fix64 x, Fix64 y);

    /// <summary>Appends UTF-16 text to the incomplete frame; unsupported platforms ignore it without error.</summary>
    void AppendTextInput(char character);

    /// <summary>Replaces the incomplete frame's touch state with known contacts and may force unknown active contacts to Ended; unsupported and headless platforms decline without error.</summary>
    void SetTouches(IEnumerable<Touch> touches);

    /// <summary>Records whether a gamepad slot is connected and optionally updates its advertised name; invalid or unsupported slots decline without error.</summary>
    void SetGamepadConnected(int gamepad, bool connected, string? name = null);

    /// <summary>Records a gamepad button transition for a connected slot; invalid slots, disconnected slots, and unsupported platforms decline without error.</summary>
    void SetGamepadButtonState(int gamepad, GamepadButton button, bool isDown);

    /// <summary>Records a normalized -1 to 1 gamepad axis value for a connected slot; invalid slots, disconnected slots, and unsupported platforms decline without error.</summary>
    void SetGamepadAxis(int gamepad, GamepadAxis axis, Fix64 value);

    /// <summary>Gets connected gamepad metadata; unsupported platforms and headless runtimes report empty devices in array order.</summary>
    GamepadInfo[] GetGamepads() => Array.Empty<GamepadInfo>();
}
