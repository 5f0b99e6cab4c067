/*
 * Holds the input, cursor, display and render-quality state of a desktop session, which the host
 * window writes and game code reads. Input keeps three key sets: keys held now, keys that went
 * down since the last EndFrame, and keys that went up since then. Set methods update these sets,
 * and EndFrame empties the per-frame sets, typed text, mouse delta and scroll, so per-frame reads
 * hold only between the host feeding a frame's events and its EndFrame call. Gamepads sit in a
 * dictionary by index, and only connected pads take button or axis changes. The display service
 * keeps a resolution request until the host reports the real display, which clears the request and
 * raises safeAreaChanged.
 */
namespace MelreTra.Platform;

/// <summary>
/// Input state of a desktop session: the host window feeds keys, mouse, text, touches and
/// gamepads through the Set methods, and <see cref="EndFrame"/> clears what lasts one frame.
/// Without a window nothing is fed, so no key is down.
/// </summary>
internal sealed class DesktopInputService : IInputService
{
    /// <summary>
    /// Keys held right now; its count alone decides anyKey.
    /// </summary>
    private readonly HashSet<KeyCode> _down = [];
    /// <summary>
    /// A key pressed and released within one frame ends up in both _pressed and _released.
    /// </summary>
    private readonly HashSet<KeyCode> _pressed = [];
    private readonly HashSet<KeyCode> _released = [];
    /// <summary>
    /// Axis names ignore case, so "Horizontal" and "horizontal" are one axis.
    /// </summary>
    private readonly Dictionary<string, Fix64> _axes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries stay after a disconnect and keep their name, so a reconnect can reuse them.
    /// </summary>
    private readonly Dictionary<int, GamepadState> _gamepads = [];
    /// <summary>
    /// Typed characters in arrival order, emptied by EndFrame.
    /// </summary>
    private readonly System.Text.StringBuilder _text = new();
    private Touch[] _touches = [];

    /// <summary>
    /// Movement delta for the frame: EndFrame zeroes mouseX and mouseY but keeps mousePosition.
    /// </summary>
    public Fix64 mouseX { get; set; }
    public Fix64 mouseY { get; set; }
    public Vector2 mousePosition { get; set; }
    public Vector2 mouseScrollDelta { get; set; }
    public bool anyKey => _down.Count > 0;
    public bool anyKeyDown => _pressed.Count > 0;
    public string inputString => _text.ToString();
    public Rect? textInputRect { get; set; }
    public int touchCount => _touches.Length;
    /// <summary>
    /// Returns a copy, so callers cannot change the stored touches through it.
    /// </summary>
    public Touch[] touches => [.. _touches];
    /// <summary>
    /// Counts connected pads only, not every pad ever reported.
    /// </summary>
    public int gamepadCount => _gamepads.Values.Count(static pad => pad.Connected);

    public bool IsGamepadConnected(int gamepad) => _gamepads.TryGetValue(gamepad, out var pad) && pad.Connected;
    public bool GetKey(KeyCode key) => _down.Contains(key);
    public bool GetKeyDown(KeyCode key) => _pressed.Contains(key);
    public bool GetKeyUp(KeyCode key) => _released.Contains(key);
    /// <summary>
    /// An unknown name parses to KeyCode.None, so it reads as down only if the host has recorded
    /// None as down.
    /// </summary>
    public bool GetKey(string name) => GetKey(ParseKey(name));
    public bool GetKeyDown(string name) => GetKeyDown(ParseKey(name));
    public bool GetKeyUp(string name) => GetKeyUp(ParseKey(name));
    /// <summary>Mouse button N is the key Mouse0 + N, which the host records like any key.</summary>
    public bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    /// <summary>
    /// An axis never set, or cleared by ResetInputAxes, reads as zero.
    /// </summary>
    public Fix64 GetAxis(string axisName) => _axes.TryGetValue(axisName, out var value) ? value : Fix64.Zero;
    /// <summary>
    /// No smoothing here: the raw read returns the same stored value as GetAxis.
    /// </summary>
    public Fix64 GetAxisRaw(string axisName) => GetAxis(axisName);
    /// <summary>A button is the key of the same name.</summary>
    public bool GetButton(string buttonName) => GetKey(buttonName);
    public bool GetButtonDown(string buttonName) => GetKeyDown(buttonName);
    public bool GetButtonUp(string buttonName) => GetKeyUp(buttonName);
    /// <summary>
    /// An index outside 0 to touchCount - 1 throws IndexOutOfRangeException from the array.
    /// </summary>
    public Touch GetTouch(int index) => _touches[index];
    /// <summary>
    /// Pad gives null for an unknown or disconnected pad, and the comparison with true turns that
    /// null into false.
    /// </summary>
    public bool GetGamepadButton(int gamepad, GamepadButton button) => Pad(gamepad)?.Down.Contains(button) == true;
    public bool GetGamepadButtonDown(int gamepad, GamepadButton button) => Pad(gamepad)?.Pressed.Contains(button) == true;
    public bool GetGamepadButtonUp(int gamepad, GamepadButton button) => Pad(gamepad)?.Released.Contains(button) == true;
    public Fix64 GetGamepadAxis(int gamepad, GamepadAxis axis) => Pad(gamepad)?.Axes.TryGetValue(axis, out var value) == true ? value : Fix64.Zero;
    /// <summary>
    /// Ordered by pad index, and a disconnected pad keeps its slot with an empty name, so array
    /// positions follow pad order.
    /// </summary>
    public string[] GetJoystickNames() => [.. _gamepads.OrderBy(static pad => pad.Key).Select(static pad => pad.Value.Connected ? pad.Value.Name : string.Empty)];
    /// <summary>
    /// Unlike GetJoystickNames, this keeps the name of every known pad and reports its connection
    /// state.
    /// </summary>
    public GamepadInfo[] GetGamepads() => [.. _gamepads.OrderBy(static pad => pad.Key).Select(static pad => new GamepadInfo(pad.Key, pad.Value.Name, pad.Value.Connected))];

    /// <summary>
    /// Also drops held keys and all axes, then runs EndFrame; gamepads keep their held buttons and
    /// axes, and touches and mousePosition stay.
    /// </summary>
    public void ResetInputAxes()
    {
        _axes.Clear();
        _down.Clear();
        EndFrame();
    }

    public void EndFrame()
    {
        _pressed.Clear();
        _released.Clear();
        _text.Clear();
        mouseX = mouseY = Fix64.Zero;
        mouseScrollDelta = Vector2.zero;
        foreach (var pad in _gamepads.Values)
        {
            pad.Pressed.Clear();
            pad.Released.Clear();
        }
    }

    public void SetKeyState(KeyCode key, bool isDown)
    {
        // The set's Add or Remove result makes repeats harmless: a second down report for a held
        // key adds nothing to _pressed, and an up report for a key not held adds nothing to
        // _released.
        if (isDown ? _down.Add(key) : _down.Remove(key)) (isDown ? _pressed : _released).Add(key);
    }

    /// <summary>
    /// Overwrites rather than adds, so two calls in one frame keep only the second delta.
    /// </summary>
    public void SetMouseDelta(Fix64 x, Fix64 y) => (mouseX, mouseY) = (x, y);
    public void SetAxis(string axisName, Fix64 value) => _axes[axisName] = value;
    public void SetMousePosition(Fix64 x, Fix64 y) => mousePosition = new Vector2(x, y);
    public void SetMouseScroll(Fix64 x, Fix64 y) => mouseScrollDelta = new Vector2(x, y);
    public void AppendTextInput(char character) => _text.Append(character);
    public void SetTouches(IEnumerable<Touch> touches) => _touches = [.. touches];

    /// <summary>
    /// Creates the entry on the first report, connected or not; a null name keeps the earlier name,
    /// so a disconnect report need not repeat it.
    /// </summary>
    public void SetGamepadConnected(int gamepad, bool connected, string? name = null)
    {
        var pad = _gamepads.TryGetValue(gamepad, out var existing) ? existing : _gamepads[gamepad] = new GamepadState();
        pad.Connected = connected;
        if (name is not null) pad.Name = name;
    }

    public void SetGamepadButtonState(int gamepad, GamepadButton button, bool isDown)
    {
        // Button events for an unknown or disconnected pad are dropped, so the host must report a
        // connection before that pad's buttons.
        if (Pad(gamepad) is not { } pad) return;
        if (isDown ? pad.Down.Add(button) : pad.Down.Remove(button)) (isDown ? pad.Pressed : pad.Released).Add(button);
    }

    public void SetGamepadAxis(int gamepad, GamepadAxis axis, Fix64 value)
    {
        // Axis values for an unknown or disconnected pad are dropped in the same way.
        if (Pad(gamepad) is { } pad) pad.Axes[axis] = value;
    }

    private GamepadState? Pad(int gamepad) => _gamepads.TryGetValue(gamepad, out var pad) && pad.Connected ? pad : null;

    private static KeyCode ParseKey(string name)
        => Enum.TryParse(name?.Replace(" ", string.Empty), ignoreCase: true, out KeyCode key) ? key : KeyCode.None;

    private sealed class GamepadState
    {
        /// <summary>
        /// False keeps the entry but hides it from Pad and gamepadCount.
        /// </summary>
        public bool Connected;
        public string Name = string.Empty;
        public readonly HashSet<GamepadButton> Down = [];
        public readonly HashSet<GamepadButton> Pressed = [];
        public readonly HashSet<GamepadButton> Released = [];
        public readonly Dictionary<GamepadAxis, Fix64> Axes = [];
    }
}

/// <summary>The desktop cursor as the host window shows it.</summary>
internal sealed class DesktopCursorService : ICursorService
{
    public bool visible { get; set; } = true;
    public CursorLockMode lockState { get; set; }
    public BAsset texture { get; private set; } = null!;
    public Vector2 hotspot { get; private set; }
    public CursorMode mode { get; private set; }

    public void SetCursor(BAsset cursorTexture, Vector2 cursorHotspot, CursorMode cursorMode)
        => (texture, hotspot, mode) = (cursorTexture, cursorHotspot, cursorMode);
}

/// <summary>
/// The display a desktop host reports: it starts with no display (zero size) until the window
/// reports one; a resolution request waits in <see cref="PendingResolution"/> for the host.
/// </summary>
internal sealed class DesktopDisplayService : IDisplayService
{
    /// <summary>
    /// Insets in x, y, z, w order as left, top, right, bottom.
    /// </summary>
    private Vector4 _insets;

    public Resolution currentResolution { get; private set; }
    public Resolution[] resolutions { get; set; } = [];
    /// <summary>
    /// The origin's y is the bottom inset: a 1920 by 1080 display with insets (10, 20, 30, 40)
    /// gives (10, 40, 1880, 1020).
    /// </summary>
    public Rect safeArea => new(_insets.x, _insets.w,
        currentResolution.width - _insets.x - _insets.z, currentResolution.height - _insets.y - _insets.w);
    public FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    public Fix64 dpi { get; set; } = 96;
    public DisplayResolutionRequest? PendingResolution { get; private set; }
    public event Action<Rect>? safeAreaChanged;

    /// <summary>
    /// Only records the request, and a later call replaces an earlier one; currentResolution
    /// changes only when the host calls ReportDisplay.
    /// </summary>
    public void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate = 60)
        => PendingResolution = new(new Resolution(width, height, preferredRefreshRate), fullscreenMode);

    /// <summary>The host's report of the display it shows; it answers any pending request.</summary>
    public void ReportDisplay(int width, int height, FullScreenMode fullscreenMode)
    {
        // Keeps the previous refresh rate if it is positive and otherwise uses 60; the rate in the
        // pending request is not carried over.
        currentResolution = new Resolution(width, height, currentResolution.refreshRate is > 0 and var rate ? rate : 60);
        fullScreenMode = fullscreenMode;
        PendingResolution = null;
        // Raised on every report, even when the size is unchanged.
        safeAreaChanged?.Invoke(safeArea);
    }

    public void ReportSafeArea(Vector4 insets)
    {
        _insets = insets;
        safeAreaChanged?.Invoke(safeArea);
    }
}

/// <summary>Render quality settings of a desktop session, with three quality levels.</summary>
internal sealed class DesktopRenderSettingsService : IRenderSettingsService
{
    public int targetFrameRate { get; set; } = 60;
    public Fix64 renderScale { get; set; } = Fix64.One;
    public int qualityLevel { get; private set; } = 2;
    /// <summary>
    /// Builds a new array on each read.
    /// </summary>
    public string[] names => ["Low", "Medium", "High"];
    public int vSyncCount { get; set; } = 1;
    public int antiAliasing { get; set; }
    public bool realtimeReflectionProbes { get; set; }
    public Fix64 shadowDistance { get; set; } = 50;

    public void SetQualityLevel(int index, bool applyExpensiveChanges = true)
    {
        // The unsigned cast turns -1 into a huge value, so one comparison admits only 0, 1 and 2.
        if ((uint)index >= (uint)names.Length) throw new ArgumentOutOfRangeException(nameof(index));
        qualityLevel = index;
    }

    /// <summary>
    /// Stops at the last level, 2; DecreaseLevel stops at 0 in the same way.
    /// </summary>
    public void IncreaseLevel(bool applyExpensiveChanges = false) => qualityLevel = Math.Min(qualityLevel + 1, names.Length - 1);
    public void DecreaseLevel(bool applyExpensiveChanges = false) => qualityLevel = Math.Max(qualityLevel - 1, 0);
}
