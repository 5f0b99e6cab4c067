using System.Reflection;
using System.Runtime.InteropServices;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.Build;
using MelreTra.Platform;
using MelreTra.Player.HotUpdate;
using MelreTra.ProjectSystem;
using MelreTra.SceneManagement;
using MelreTra.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Player;

/// <summary>
/// Runs a development project folder (Project.yaml, ProjectSettings, Assets): its startup scene
/// is the single scene of the initial stage.
/// </summary>
internal sealed class DevelopmentContentWorkflow : IPlayerContentWorkflow
{
    /// <summary>The project's hot-update release: the game's own code, when the project carries it.</summary>
    internal const string ReleaseManifestAddress = "Assets/__MelreTra/HotUpdate/release.yaml";

    public PlayerRuntimeDiagnostics Diagnostics => PlayerRuntimeDiagnostics.Default;

    public void ConfigureServices(IServiceCollection services)
    {
        services.TryAddSingleton<IPlayerStartupResolver, PlayerStartupResolver>();
        services.TryAddSingleton<INativeLibraryLoader, DesktopNativeLibraryLoader>();
        services.TryAddSingleton<NativeLibraryUtility>();
        services.TryAddSingleton<IHostOutput, ConsoleHostOutput>();
    }

    /// <summary>Opens the project and makes its folder the root asset references resolve from.</summary>
    public RuntimeWorkspace OpenWorkspace(string projectPath, IServiceProvider services)
    {
        var workspace = LegacyProjectWorkspace.Open(projectPath, services.GetRequiredService<FileUtility>(), services.GetRequiredService<PathUtility>());
        PlayerHostServices.ConfigureDataDirectory(workspace.RootPath);
        return workspace;
    }

    /// <summary>
    /// Opens the project before the log and the build target are read, so that they come from its
    /// folder and from its company and product. A development project reads its files in place, so
    /// there is nothing to hold.
    /// </summary>
    public IDisposable ActivateStartupResources(PlayerStartupDescriptor startup, IServiceProvider services)
    {
        var settings = OpenWorkspace(startup.ProjectPath, services).Settings;
        RuntimeConfiguration.ApplyIdentity(settings.CompanyName, settings.ProductName);
        return new NothingHeld();
    }

    public IPlayerStartupLog StartDiagnostics(PlayerStartupDescriptor startup, string persistentDataPath)
        => new PlayerStartupLog(PathUtility.Current.Combine(
            string.IsNullOrWhiteSpace(persistentDataPath) ? Application.persistentDataPath : persistentDataPath, "Logs", "Player.log"));

    public IPlayerStartupLog StartFailureDiagnostics(string playerRoot)
        => new PlayerStartupLog(PathUtility.Current.Combine(playerRoot, "Logs", "Player.log"));

    /// <summary>
    /// Loads the project's release, when it has one, then the startup scene on a later frame, and
    /// registers the scene as the single loaded scene.
    /// </summary>
    public async BValueTask<IPlayerRuntimeContent> PrepareAsync(
        RuntimeWorkspace workspace,
        string persistentDataPath,
        IReadOnlyList<ServiceDescriptor> hostServices,
        IServiceProvider startupServices,
        BCancellationToken cancellationToken)
    {
        await BTask.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        var code = await LoadManagedCodeAsync(workspace, startupServices, cancellationToken);
        try
        {
            var sceneManager = startupServices.GetRequiredService<IRuntimeSceneManager>();
            var scene = SceneAssetLoading.LoadSource(workspace.StartupScenePath, startupServices);
            sceneManager.RegisterScene(scene, LoadSceneMode.Single);
            Diagnostics.Phase("03_STARTUP_SCENE_LOADED", scene.path);
            return new DevelopmentContent(new PlayerSceneStage(startupServices, startupServices.GetRequiredService<ISceneRuntimeFactory>(),
                sceneManager, workspace.StartupScenePath, diagnostics: Diagnostics), code);
        }
        catch
        {
            if (code is not null) await code.DisposeAsync();
            throw;
        }
    }

    /// <summary>Loads the project's release through the managed-code runtime of its build target; null without a release.</summary>
    private async BValueTask<IManagedCodeRuntime?> LoadManagedCodeAsync(RuntimeWorkspace workspace, IServiceProvider services, BCancellationToken cancellationToken)
    {
        var files = services.GetRequiredService<FileUtility>();
        var paths = services.GetRequiredService<PathUtility>();
        string PathOf(string address) => paths.Combine(workspace.RootPath, address);
        if (!files.FileExists(PathOf(ReleaseManifestAddress))) return null;
        using var operation = new ManagedCodeReleaseLoadOperation(
            (address, _) => BValueTask<ManagedCodeResource>.FromResult(new ManagedCodeResource(files.ReadAllBytes(PathOf(address)))),
            ReleaseManifestAddress, resourceExists: address => files.FileExists(PathOf(address)), cancellationToken: cancellationToken);
        await operation;
        var kind = BuildTargetManifestSerializer.LoadCurrent(workspace.RootPath, files, paths, services.GetRequiredService<PlatformUtility>()).ManagedCodeRuntime;
        var runtime = services.GetRequiredService<IManagedCodeRuntimeFactory>().CreateRuntime(new ManagedCodeRuntimeRequest(kind, services));
        try
        {
            var loaded = await runtime.LoadAsync(operation.release!, cancellationToken);
            Diagnostics.Phase("03_MANAGED_CODE_LOADED", loaded.ReleaseId);
            return runtime;
        }
        catch
        {
            await runtime.DisposeAsync();
            throw;
        }
    }

    private sealed class NothingHeld : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>The startup stage, and the release's runtime, which is released after the stage.</summary>
    private sealed class DevelopmentContent(PlayerSceneStage stage, IManagedCodeRuntime? code) : IPlayerRuntimeContent
    {
        public PlayerSceneStage InitialStage => stage;

        public async BValueTask DisposeAsync()
        {
            try { await stage.DisposeAsync(); }
            finally { if (code is not null) await code.DisposeAsync(); }
        }
    }
}

/// <summary>
/// Reads the Player's command line: the first argument that is not an option is the project
/// folder; without one, the default project beside the Player is used.
/// </summary>
internal sealed class PlayerStartupResolver(PlatformUtility platform, FileUtility files, PathUtility paths) : IPlayerStartupResolver
{
    public string BaseDirectory => platform.BaseDirectory;

    /// <summary>The persistent data folder MELRETRA_PLAYER_PERSISTENT_DATA_PATH names, or empty.</summary>
    public string PersistentDataPath => platform.GetEnvironmentVariable(MelreTraPlayer.PersistentDataPathEnvironmentVariable) ?? string.Empty;

    /// <summary>A packaged Player's melretra.player manifest is read when it is there.</summary>
    public PlayerStartupDescriptor Resolve(IReadOnlyList<string> arguments)
    {
        var project = MelreTraPlayer.FilterHostArguments(arguments).FirstOrDefault(static argument => !argument.StartsWith("--", StringComparison.Ordinal));
        var manifest = files.FileExists(paths.Combine(BaseDirectory, "melretra.player"))
            ? HostDeploymentManifestSerializer.Load(BaseDirectory, files, paths)
            : null;
        return new PlayerStartupDescriptor(
            paths.GetFullPath(project ?? ResolveDefaultProjectPath()),
            paths.Combine(BaseDirectory, HostPackagedResourceAddresses.NativeLibraryDirectoryName),
            manifest!);
    }

    /// <summary>The folder named after the Player with "_data" added, in the Player's directory.</summary>
    public string ResolveDefaultProjectPath(string? playerDirectory = null)
        => paths.Combine(playerDirectory ?? BaseDirectory,
            (Assembly.GetEntryAssembly()?.GetName().Name ?? "MelreTra.Player") + HostPackagedResourceAddresses.DataDirectorySuffix);
}

/// <summary>Loads native libraries from the Player's library folder first, then the system's search path.</summary>
internal sealed class DesktopNativeLibraryLoader : INativeLibraryLoader
{
    private string _directory = string.Empty;

    public void Initialize(string nativeLibraryDirectory, bool reportDiagnostics = false)
    {
        _directory = nativeLibraryDirectory ?? string.Empty;
        if (reportDiagnostics) Debug.Log($"MELRETRA_PLAYER_NATIVE_LIBRARIES|{_directory}");
    }

    public nint ResolveImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryName);
        if (_directory.Length > 0 && NativeLibrary.TryLoad(Path.Combine(_directory, libraryName), out var local)) return local;
        return NativeLibrary.TryLoad(libraryName, assembly, searchPath, out var handle) ? handle : 0;
    }
}

internal sealed class ConsoleHostOutput : IHostOutput
{
    public void WriteLine(string message) => Console.Out.WriteLine(message);
    public void WriteErrorLine(string message) => Console.Error.WriteLine(message);
}

/// <summary>
/// The player log file: while it is open, every engine log line is also written to it through a
/// buffered writer.
/// </summary>
internal sealed class PlayerStartupLog : IPlayerStartupLog, ILogHandler
{
    private readonly IPlayerLogWriter _writer;
    private readonly ILogHandler _previous;

    internal PlayerStartupLog(string logPath)
    {
        LogPath = logPath;
        var files = FileUtility.Current;
        files.CreateDirectory(PathUtility.Current.GetDirectoryName(logPath));
        var stream = files.OpenFile(logPath, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.None);
        _writer = PlayerHostServices.CreateBufferedLogWriter(new StreamWriter(stream), static line => Console.Error.WriteLine(line));
        _previous = Debug.logger.logHandler;
        Debug.logger.logHandler = this;
    }

    public string LogPath { get; }

    public void LogFormat(LogType logType, BObject? context, string format, params object[] args)
    {
        _writer.Write($"{DateTime.UtcNow:O} {logType} {string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args)}", flush: logType == LogType.Error);
        _previous.LogFormat(logType, context, format, args);
    }

    public void LogException(Exception exception, BObject? context)
    {
        _writer.Write($"{DateTime.UtcNow:O} {LogType.Error} {exception}", flush: true);
        _previous.LogException(exception, context);
    }

    public void Dispose()
    {
        if (ReferenceEquals(Debug.logger.logHandler, this)) Debug.logger.logHandler = _previous;
        _writer.Dispose();
    }
}
