using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Platform;

/// <summary>Provides process, domain, environment, and diagnostic services through the active platform integration.</summary>
public sealed class PlatformUtility
{
    /// <summary>
    /// Process and environment queries go through this service so tests and browser hosts can
    /// supply their own answers.
    /// </summary>
    private readonly IPlatformService _implementation;

    /// <summary>Initializes the utility with an explicit seam for tests or an unsupported runtime replacement.</summary>
    public PlatformUtility(IPlatformService implementation)
    {
        // Construction fails fast on a null seam, which keeps every forwarder free of null checks.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the platform integration installed for the calling runtime.</summary>
    public static PlatformUtility Current => RuntimeServices.GetRequiredService<PlatformUtility>();

    /// <summary>Gets the service identity used to isolate runtime-provided data stored in this process.</summary>
    internal object RuntimeDataIdentity => _implementation;

    /// <summary>Gets whether the current process is hosted on Windows.</summary>
    public bool IsWindows => _implementation.IsWindows;

    /// <summary>Gets whether the current process is hosted on Linux.</summary>
    public bool IsLinux => _implementation.IsLinux;

    /// <summary>Gets whether the current process is hosted on macOS.</summary>
    public bool IsMacOS => _implementation.IsMacOS;

    /// <summary>Gets whether the current process is running in a browser runtime.</summary>
    public bool IsBrowser => _implementation.IsBrowser;

    /// <summary>Gets the CPU architecture of the operating system.</summary>
    public Architecture OperatingSystemArchitecture => _implementation.OperatingSystemArchitecture;

    /// <summary>Gets the CPU architecture for which the process is running.</summary>
    public Architecture ProcessArchitecture => _implementation.ProcessArchitecture;

    /// <summary>Gets AppContext.BaseDirectory without that API's runtime-specific trailing separator.</summary>
    public string BaseDirectory => _implementation.BaseDirectory;

    /// <summary>Gets or sets Environment.CurrentDirectory through that API's normalization and validation behavior.</summary>
    public string CurrentDirectory
    {
        // Reads and writes both go to the service, so the normalization and validation described
        // above belong to the implementation, not this wrapper.
        get => _implementation.CurrentDirectory;
        set => _implementation.CurrentDirectory = value;
    }

    /// <summary>Gets an absolute non-null temporary directory. Browser hosts provide a same-process memory-backed root.</summary>
    public string TemporaryDirectory => _implementation.TemporaryDirectory;
    /// <summary>Gets the operating-system identifier of the current process.</summary>
    public int ProcessId => _implementation.ProcessId;
    /// <summary>Gets the process start time as UTC.</summary>
    public DateTime ProcessStartTimeUtc => _implementation.ProcessStartTimeUtc;
    /// <summary>Gets the current UTC timestamp with its offset.</summary>
    public DateTimeOffset UtcNow => _implementation.UtcNow;
    /// <summary>Gets the milliseconds elapsed since the operating system started.</summary>
    public long TickCount64 => _implementation.TickCount64;
    /// <summary>Gets a monotonic timestamp unless a lower-level platform provider exposes otherwise.</summary>
    public long MonotonicTimestamp => _implementation.MonotonicTimestamp;
    /// <summary>Gets timestamp ticks per second.</summary>
    public long TimestampFrequency => _implementation.TimestampFrequency;
    /// <summary>Gets elapsed time between a previous monotonic timestamp and now.</summary>
    public TimeSpan GetElapsedTime(long startingTimestamp) => _implementation.GetElapsedTime(startingTimestamp);
    /// <summary>Gets the file name of the running native executable, or an empty string when unavailable.</summary>
    public string ProcessPath => _implementation.ProcessPath;
    /// <summary>Gets the runtime framework description.</summary>
    public string FrameworkDescription => _implementation.FrameworkDescription;
    /// <summary>Gets the operating-system returned platform and version string.</summary>
    public string OperatingSystemDescription => _implementation.OperatingSystemDescription;
    /// <summary>Gets the local machine name without guaranteeing network resolution.</summary>
    public string MachineName => _implementation.MachineName;
    /// <summary>Gets available memory in mebibytes, saturating at int.MaxValue; zero means unknown.</summary>
    public int AvailableMemoryMegabytes => _implementation.AvailableMemoryMegabytes;
    /// <summary>Gets culture for resource lookup without replacing the system's default thread culture.</summary>
    public CultureInfo CurrentUICulture => _implementation.CurrentUICulture;
    /// <summary>Gets whether any platform network interface is available.</summary>
    public bool IsNetworkAvailable => _implementation.IsNetworkAvailable;
    /// <summary>Gets the platform line separator; formatting rules may require other separators.</summary>
    public string NewLine => _implementation.NewLine;
    /// <summary>Gets whether a debugger is attached to the current managed process.</summary>
    public bool IsDebuggerAttached => _implementation.IsDebuggerAttached;

    /// <summary>Raised for exceptions thrown by application code; consumers should observe terminating exceptions passively.</summary>
    public event UnhandledExceptionEventHandler? UnhandledException
    {
        // Handlers are attached to the service itself, so a handler added through one utility must
        // be removed through one wrapping the same service.
        add => _implementation.UnhandledException += value;
        remove => _implementation.UnhandledException -= value;
    }

    /// <summary>Raised for each assembly loaded into the current application domain.</summary>
    public event AssemblyLoadEventHandler? AssemblyLoaded
    {
        // Subscription is forwarded directly; this wrapper keeps no handler list of its own.
        add => _implementation.AssemblyLoaded += value;
        remove => _implementation.AssemblyLoaded -= value;
    }
    /// <summary>Gets loaded assemblies as a new defensive snapshot.</summary>
    public IReadOnlyList<Assembly> GetLoadedAssemblies() => _implementation.GetLoadedAssemblies();
    /// <summary>Captures the current stack trace, skipping the given number of frames; native/runtime frames may be opaque.</summary>
    public string CaptureStackTrace(int skipFrames = 0) => _implementation.CaptureStackTrace(skipFrames);
    /// <summary>Requests a break into the attached debugger.</summary>
    public void BreakIntoDebugger() => _implementation.BreakIntoDebugger();
    /// <summary>Writes a diagnostic message using the active debugger when available, otherwise the native debug channel.</summary>
    public void WriteDiagnostic(string message) => _implementation.WriteDiagnostic(message);
    /// <summary>Gets a snapshot of the process command line arguments.</summary>
    public IReadOnlyList<string> GetCommandLineArgs() => _implementation.GetCommandLineArgs();
    /// <summary>Gets a current-process runtime-supplied value by name.</summary>
    public object? GetRuntimeData(string name) => _implementation.GetRuntimeData(name);
    /// <summary>Sets a current-process runtime-supplied value by name.</summary>
    public void SetRuntimeData(string name, object? value) => _implementation.SetRuntimeData(name, value);
    /// <summary>Gets the named process environment value, or null when unset; snapshot timing depends on the platform.</summary>
    public string? GetEnvironmentVariable(string variable) => _implementation.GetEnvironmentVariable(variable);
    /// <summary>Gets the named user or system environment value, or null on targets where that scope cannot be supplied.</summary>
    public string? GetEnvironmentVariable(string variable, EnvironmentVariableTarget target) => _implementation.GetEnvironmentVariable(variable, target);
    /// <summary>Expands environment variable syntax and preserves unknown references unchanged.</summary>
    public string ExpandEnvironmentVariables(string value) => _implementation.ExpandEnvironmentVariables(value);
    /// <summary>Gets a known platform folder path or an empty string when unknown or inaccessible.</summary>
    public string GetFolderPath(Environment.SpecialFolder folder) => _implementation.GetFolderPath(folder);
    /// <summary>Gets whether the process id identifies a running process without exposing native handles.</summary>
    public bool IsProcessRunning(int processId) => _implementation.IsProcessRunning(processId);
    /// <summary>Asks the active platform to hand an HTTP or HTTPS URI to the operating system or browser navigation.</summary>
    public void OpenExternalUri(string uri) => _implementation.OpenExternalUri(uri);
}
