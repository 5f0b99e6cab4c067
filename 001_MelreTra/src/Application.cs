using MelreTra.Platform;

namespace MelreTra;

/// <summary>The running program: its identity, focus, pause and play state, paths and quit request.</summary>
public static class Application
{
    /// <summary>Raised by <see cref="Quit"/>; the host closes its window and ends the program.</summary>
    public static event Action? quitting;
    public static event Action? lowMemory;

    public static string companyName { get; set; } = "DefaultCompany";
    public static string productName { get; set; } = "MelreTra Game";
    public static bool runInBackground { get; set; }
    public static bool isFocused { get; private set; } = true;
    public static bool isPaused { get; private set; }
    public static bool isEditor { get; set; }
    public static bool isPlaying { get; set; }
    /// <summary>The folder the running project's data is read from.</summary>
    public static string dataPath { get; set; } = string.Empty;
    /// <summary>Where this company's product keeps data between runs.</summary>
    public static string persistentDataPath => ApplicationPathUtility.Current.GetPersistentDataDirectory(companyName, productName);

    public static void Quit() => quitting?.Invoke();

    internal static void SetFocus(bool focused) => isFocused = focused;
    internal static void SetPaused(bool paused) => isPaused = paused;
    internal static void RaiseLowMemory() => lowMemory?.Invoke();
}

/// <summary>Frame time as the scene runtime advances it.</summary>
public static class Time
{
    private static Fix64 _fixedAccumulator;

    /// <summary>The fixed step of FixedUpdate, in seconds; 0.02 unless the project sets it.</summary>
    public static Fix64 fixedDeltaTime { get; set; } = Fix64.Parse("0.02");
    public static Fix64 time { get; private set; }
    public static Fix64 deltaTime { get; private set; }
    public static Fix64 fixedTime { get; private set; }
    public static long frameCount { get; private set; }

    /// <summary>Starts the clock again from zero.</summary>
    public static void Reset()
    {
        time = deltaTime = fixedTime = _fixedAccumulator = Fix64.Zero;
        frameCount = 0;
    }

    /// <summary>Advances one frame and returns how many fixed steps it covers.</summary>
    internal static int Advance(Fix64 delta)
    {
        deltaTime = delta;
        time += delta;
        frameCount++;
        if (fixedDeltaTime <= Fix64.Zero) return 0;
        _fixedAccumulator += delta;
        int steps = 0;
        while (_fixedAccumulator >= fixedDeltaTime)
        {
            _fixedAccumulator -= fixedDeltaTime;
            fixedTime += fixedDeltaTime;
            steps++;
        }
        return steps;
    }
}

/// <summary>Per-frame input state from the registered input service.</summary>
public static class Input
{
    /// <summary>Clears one-frame input; without an input service there is none to clear.</summary>
    public static void EndFrame() => RuntimeServices.GetService<InputUtility>()?.EndFrame();
}

/// <summary>Engine log: messages go through <see cref="logger"/> to its handler, the console by default.</summary>
public static class Debug
{
    public static ILogger logger { get; set; } = new Logger(new ConsoleLogHandler());

    public static void Log(object message) => logger.Log(LogType.Info, message);
    public static void LogWarning(object message) => logger.Log(LogType.Warning, message);
    public static void LogError(object message) => logger.Log(LogType.Error, message);

    private sealed class Logger(ILogHandler handler) : ILogger
    {
        public ILogHandler logHandler { get; set; } = handler;
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Info;
        public bool IsLogTypeAllowed(LogType logType) => logEnabled && logType >= filterLogType;

        public void Log(LogType logType, object message, BObject? context = null)
        {
            if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}", message);
        }

        public void Log(object message) => Log(LogType.Info, message);
        public void LogWarning(object message, BObject? context = null) => Log(LogType.Warning, message, context);
        public void LogError(object message, BObject? context = null) => Log(LogType.Error, message, context);
        public void LogFormat(LogType logType, BObject? context, string format, params object[] args)
        {
            if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, BObject? context)
        {
            if (IsLogTypeAllowed(LogType.Error)) logHandler.LogException(exception, context);
        }
    }

    /// <summary>Writes information to standard output and warnings and errors to standard error.</summary>
    private sealed class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, BObject? context, string format, params object[] args)
            => (logType == LogType.Info ? Console.Out : Console.Error).WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));

        public void LogException(Exception exception, BObject? context) => Console.Error.WriteLine(exception);
    }
}
