/*
 * Abstracts the operating system and runtime behind one interface: OS checks, architectures,
 * directories, process and clock values, assembly events, environment access, diagnostics and
 * external URIs. Of its properties, only CurrentDirectory has a setter, so it is the one piece of
 * process state that callers can change through a property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Platform;

public interface IPlatformService
{
    bool IsWindows
    {
        get;
    }

    bool IsLinux
    {
        get;
    }

    bool IsMacOS
    {
        get;
    }

    bool IsBrowser
    {
        get;
    }

    Architecture OperatingSystemArchitecture
    {
        get;
    }

    Architecture ProcessArchitecture
    {
        get;
    }

    string BaseDirectory
    {
        get;
    }

    string CurrentDirectory
    {
        get;
        set;
    }

    string TemporaryDirectory
    {
        get;
    }

    int ProcessId
    {
        get;
    }

    DateTime ProcessStartTimeUtc
    {
        get;
    }

    DateTimeOffset UtcNow
    {
        get;
    }

    long TickCount64
    {
        get;
    }

    /// <summary>
    /// MonotonicTimestamp is a long, the same type GetElapsedTime takes as its starting timestamp;
    /// TimestampFrequency is a long as well.
    /// </summary>
    long MonotonicTimestamp
    {
        get;
    }

    long TimestampFrequency
    {
        get;
    }

    /// <summary>
    /// Both events use the standard System delegate types for unhandled exceptions and assembly
    /// loads.
    /// </summary>
    event UnhandledExceptionEventHandler
        UnhandledException;

    event AssemblyLoadEventHandler AssemblyLoaded;

    IReadOnlyList<Assembly> GetLoadedAssemblies();

    /// <summary>
    /// skipFrames defaults to 0 when it is omitted.
    /// </summary>
    string CaptureStackTrace(
        int skipFrames = 0);

    void BreakIntoDebugger();

    void WriteDiagnostic(
        string message);

    IReadOnlyList<string> GetCommandLineArgs();

    object GetRuntimeData(
        string name);

    void SetRuntimeData(
        string name,
        object value);

    string GetEnvironmentVariable(
        string variable);

    /// <summary>
    /// This overload adds an EnvironmentVariableTarget argument to choose where the variable is
    /// read from.
    /// </summary>
    string GetEnvironmentVariable(
        string variable,
        EnvironmentVariableTarget target);

    string ExpandEnvironmentVariables(
        string value);

    string GetFolderPath(
        Environment.SpecialFolder folder);

    TimeSpan GetElapsedTime(
        long startingTimestamp);

    string ProcessPath
    {
        get;
    }

    string FrameworkDescription
    {
        get;
    }

    string OperatingSystemDescription
    {
        get;
    }

    string MachineName
    {
        get;
    }

    int AvailableMemoryMegabytes
    {
        get;
    }

    CultureInfo CurrentUICulture
    {
        get;
    }

    bool IsNetworkAvailable
    {
        get;
    }

    string NewLine
    {
        get;
    }

    bool IsDebuggerAttached
    {
        get;
    }

    bool IsProcessRunning(
        int processId);

    void OpenExternalUri(
        string uri);
}
