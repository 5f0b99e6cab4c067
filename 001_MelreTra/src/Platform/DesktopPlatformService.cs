/*
 * Gives engine code the current process, operating system and runtime by forwarding to
 * base-library calls such as RuntimeInformation, Environment, Process, Stopwatch and AppDomain.
 * Most members read live on each access, so values like the current directory are not cached here.
 * The only state it keeps is a locked name-to-object map of runtime data, which takes precedence
 * over the app domain's own data. The same object also serves as the application paths source,
 * building the per-user data folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Platform;

/// <summary>The desktop process and operating system, through the base library.</summary>
internal sealed class DesktopPlatformService : IPlatformService, IApplicationPaths
{
    /// <summary>
    /// Names compare ordinally, so lookups are case-sensitive; every access locks this dictionary.
    /// </summary>
    private readonly Dictionary<string, object> _runtimeData = new(StringComparer.Ordinal);

    public bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    public bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public bool IsBrowser => false;
    public Architecture OperatingSystemArchitecture => RuntimeInformation.OSArchitecture;
    public Architecture ProcessArchitecture => RuntimeInformation.ProcessArchitecture;
    public string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Setting this changes the working directory of the whole process.
    /// </summary>
    public string CurrentDirectory { get => Environment.CurrentDirectory; set => Environment.CurrentDirectory = value; }
    public string TemporaryDirectory => Path.GetTempPath();
    public int ProcessId => Process.GetCurrentProcess().Id;
    public DateTime ProcessStartTimeUtc => Process.GetCurrentProcess().StartTime.ToUniversalTime();
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    /// <summary>
    /// Converts timestamp ticks to milliseconds, multiplying before dividing to keep fractions of a
    /// second: at 10,000,000 ticks per second, 25,000,000 ticks gives 2,500 rather than 2,000.
    /// </summary>
    public long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    public long MonotonicTimestamp => Stopwatch.GetTimestamp();
    public long TimestampFrequency => Stopwatch.Frequency;

    public event UnhandledExceptionEventHandler UnhandledException
    {
        // Handlers attach straight to the app domain and stay until removed.
        add => AppDomain.CurrentDomain.UnhandledException += value;
        remove => AppDomain.CurrentDomain.UnhandledException -= value;
    }

    public event AssemblyLoadEventHandler AssemblyLoaded
    {
        add => AppDomain.CurrentDomain.AssemblyLoad += value;
        remove => AppDomain.CurrentDomain.AssemblyLoad -= value;
    }

    public IReadOnlyList<Assembly> GetLoadedAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    /// <summary>
    /// The +1 skips this method's own frame, so skipFrames 0 starts at the caller; true asks for
    /// file and line information.
    /// </summary>
    public string CaptureStackTrace(int skipFrames = 0) => new StackTrace(skipFrames + 1, true).ToString();
    public void BreakIntoDebugger() => Debugger.Break();
    public void WriteDiagnostic(string message) => Console.Error.WriteLine(message);
    public IReadOnlyList<string> GetCommandLineArgs() => Environment.GetCommandLineArgs();

    public object GetRuntimeData(string name)
    {
        // A name stored through SetRuntimeData hides an app domain value of the same name, and a
        // name found in neither gives null.
        lock (_runtimeData) return _runtimeData.TryGetValue(name, out var value) ? value : AppDomain.CurrentDomain.GetData(name)!;
    }

    public void SetRuntimeData(string name, object value)
    {
        lock (_runtimeData) _runtimeData[name] = value;
    }

    /// <summary>
    /// An unset variable comes back as null despite the non-nullable return type.
    /// </summary>
    public string GetEnvironmentVariable(string variable) => Environment.GetEnvironmentVariable(variable)!;
    public string GetEnvironmentVariable(string variable, EnvironmentVariableTarget target) => Environment.GetEnvironmentVariable(variable, target)!;
    public string ExpandEnvironmentVariables(string value) => Environment.ExpandEnvironmentVariables(value);
    public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
    public TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp);
    public string ProcessPath => Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
    public string FrameworkDescription => RuntimeInformation.FrameworkDescription;
    public string OperatingSystemDescription => RuntimeInformation.OSDescription;
    public string MachineName => Environment.MachineName;
    /// <summary>
    /// Integer division to whole megabytes: 8,589,934,592 bytes gives 8192.
    /// </summary>
    public int AvailableMemoryMegabytes => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    public CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
    public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();
    public string NewLine => Environment.NewLine;
    public bool IsDebuggerAttached => Debugger.IsAttached;

    public bool IsProcessRunning(int processId)
    {
        // GetProcessById throws ArgumentException when no process has that id, and that becomes
        // false.
        try { return !Process.GetProcessById(processId).HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Shell execution hands the URI to the operating system's default handler for its scheme.
    /// </summary>
    public void OpenExternalUri(string uri) => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    /// <summary>The user's application data folder, then the company and product, as the desktop keeps it.</summary>
    public string GetPersistentDataDirectory(string companyName, string productName)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), companyName, productName);
}
