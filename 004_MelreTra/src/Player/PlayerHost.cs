/*
 * Boots and runs the Player from command-line arguments, and builds runtime sessions for embedding
 * and validation. Run registers rendering, runtime and content services and builds a validating
 * bootstrap provider. It then resolves the startup descriptor; when a persistent data path is
 * given, it switches to a second provider built after the path override is registered. Next it
 * either validates the project in a separate headless session, or opens the workspace and hands a
 * preparation callback to a window application and runs it. Failures are reported with the last
 * phase reached and give exit code 1. Startup resources are released in finally.
 */
using MelreTra.Build;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.Platform;
using MelreTra.ProjectSystem;
using MelreTra.Rendering;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace MelreTra.Player;

/// <summary>
/// Holds only the content workflow. Each Run, ResolveDefaultProjectPath and CreateRuntimeSession
/// call builds its own providers from the collection it is given, and the parameterless overloads
/// start from an empty ServiceCollection.
/// </summary>
public sealed class PlayerHost : IPlayerHost
{
    private readonly IPlayerContentWorkflow _content;

    /// <summary>
    /// Read by PlayerPersistentApplicationPaths.Configure when no explicit persistent data path is
    /// passed.
    /// </summary>
    public const string PersistentDataPathEnvironmentVariable =
        "MELRETRA_PLAYER_PERSISTENT_DATA_PATH";
    /// <summary>
    /// Native library diagnostics are turned on only when this variable equals exactly "1"; any
    /// other value, or no value, leaves them off.
    /// </summary>
    public const string NativeDiagnosticsEnvironmentVariable =
        "MELRETRA_PLAYER_NATIVE_DIAGNOSTICS";

    public PlayerHost(IPlayerContentWorkflow content)
    {
        _content = content ??
            throw new ArgumentNullException(nameof(content));
    }

    public string[] FilterHostArguments(IReadOnlyList<string> arguments) =>
        MelreTraPlayer.FilterHostArguments(arguments);

    public int Run(params string[] args) =>
        Run(new ServiceCollection(), args);

    /// <summary>
    /// Returns 0 after validation succeeds or the application run returns, and 1 when a startup or
    /// run step throws. The caller's collection is changed by service registration and by any
    /// persistent path override.
    /// </summary>
    public int Run(IServiceCollection services, params string[] args)
    {
        ArgumentNullException.ThrowIfNull(services);

        ConfigureServices(services);

        // ValidateOnBuild and ValidateScopes make unresolvable registrations fail here, when the
        // provider is built, rather than on first use.
        using var coreBootstrapServices = services.BuildServiceProvider(new ServiceProviderOptions()
        {
            ValidateOnBuild = true,
            ValidateScopes = true
        });
        services.ShareMelreTraPlatformState(coreBootstrapServices);
        // Snapshot of the registrations passed to content preparation. It is taken again after a
        // persistent data override replaces path services, so that preparation sees the replaced
        // registrations.
        var hostServices = services.ToArray();
        using var mainRuntimeServices =
            coreBootstrapServices.AttachMelreTraRuntimeServices();
        // Only a first argument equal to --validate, in any letter case, selects validation; the
        // flag in any other position is ignored.
        var validateOnly =
            args.Length > 0 &&
            args[0].Equals(
                "--validate",
                StringComparison.OrdinalIgnoreCase);
        // Validation skips this acquisition because Validate builds its own session, and
        // CreateRuntimeSession acquires a lifetime for it. A null in a using declaration is simply
        // not disposed.
        using var hostLifetime = validateOnly
            ? null
            : HostRuntimeLifetime.Acquire();
        var startupResolver =
            coreBootstrapServices.GetRequiredService<IPlayerStartupResolver>();
        var libraries =
            coreBootstrapServices.GetRequiredService<INativeLibraryLoader>();
        var output =
            coreBootstrapServices.GetRequiredService<IHostOutput>();
        var fileSystem =
            coreBootstrapServices.GetRequiredService<FileUtility>();
        var pathService =
            coreBootstrapServices.GetRequiredService<PathUtility>();
        var platformService =
            coreBootstrapServices.GetRequiredService<PlatformUtility>();
        // These start as null or at the bootstrap values, so the catch and finally blocks can
        // handle whatever steps were reached before a failure.
        ServiceProvider? startupStateServices = null;
        IDisposable? startupStateSharing = null;
        var activeStartupServices = coreBootstrapServices;
        IPlayerStartupLog? startupLog = null;
        IDisposable? startupResources = null;
        // Advanced before each major step, so that a failure is reported under the phase that was
        // running.
        var failurePhase = "BOOTSTRAP";

        try
        {
            var descriptor = startupResolver.Resolve(args);
            var persistentDataPath = startupResolver.PersistentDataPath;
            // Without a persistent data path, the bootstrap provider stays active and no second
            // provider is built.
            if (!string.IsNullOrWhiteSpace(persistentDataPath))
            {
                // Replaces the path registrations in the collection and returns the normalized
                // full path, so the provider built next resolves the override.
                persistentDataPath = PlayerHostServices.ConfigurePersistentDataDirectory(
                    services,
                    persistentDataPath,
                    coreBootstrapServices);
                // This rebuilt provider is disposed in finally, while the bootstrap provider is
                // disposed by its using declaration.
                startupStateServices = services.BuildServiceProvider(new ServiceProviderOptions()
                {
                    ValidateOnBuild = true,
                    ValidateScopes = true
                });
                activeStartupServices = startupStateServices;
                startupStateSharing =
                    startupStateServices.AttachMelreTraRuntimeServices();
                // Retaken because the override replaced path registrations in the collection.
                hostServices = [.. services];
            }
            startupResources = _content.ActivateStartupResources(
                descriptor,
                activeStartupServices);
            startupLog = _content.StartDiagnostics(
                descriptor,
                persistentDataPath);
            // Writes the log location to the error stream with a MELRETRA_PLAYER_LOG| prefix. The
            // catch block writes the same line for a failure log.
            output.WriteErrorLine(
                "MELRETRA_PLAYER_LOG|" + startupLog.LogPath);
            // A descriptor with no manifest or no build version is tagged as development.
            _content.Diagnostics.Phase(
                "01_BOOTSTRAP_STARTED",
                $"project={descriptor.ProjectPath};build={descriptor.Manifest?.BuildVersion ?? "development"}");
            libraries.Initialize(
                descriptor.NativeLibraryDirectory,
                platformService.GetEnvironmentVariable(
                    NativeDiagnosticsEnvironmentVariable) == "1");
            // Validation runs the core AOT bootstrap directly, then builds a separate runtime
            // session through Validate from the same collection. It returns 0 only if Validate
            // does not throw.
            if (validateOnly)
            {
                failurePhase = "CORE_AOT_BOOTSTRAP";
                RunCoreAotBootstrap(fileSystem, pathService, platformService);
                failurePhase = "VALIDATION";
                Validate(
                    services,
                    descriptor.ProjectPath,
                    persistentDataPath: persistentDataPath);
                output.WriteLine(
                    "MELRETRA_PLAYER_VALIDATION_OK|" + descriptor.ProjectPath);
                return 0;
            }
            failurePhase = "PLAYER_COMPOSITION";

            // Opened with the active provider, so the workspace uses the persistent path override
            // when one was configured.
            var workspace = _content.OpenWorkspace(
                descriptor.ProjectPath,
                activeStartupServices);
            var runtimeSettings = RuntimeConfiguration.Apply(workspace);
            var presentation = HostPresentationConfiguration.Create(
                workspace.Project,
                runtimeSettings,
                activeStartupServices);
            // The lambda is passed as the preparation callback together with its own cancellation
            // token. When called, it runs the core AOT bootstrap at that point rather than during
            // composition, then passes the hostServices snapshot and the active provider to
            // content preparation.
            using var application = new PlayerWindowApplication(
                workspace,
                presentation,
                activeStartupServices,
                async cancellationToken =>
                {
                    RunCoreAotBootstrap(fileSystem, pathService, platformService);
                    return await _content.PrepareAsync(
                        workspace,
                        persistentDataPath,
                        hostServices,
                        activeStartupServices,
                        cancellationToken);
                },
                hostLifetime,
                diagnostics: _content.Diagnostics);
            // Set before Run, so any exception from the running application is reported as a game
            // loop failure.
            failurePhase = "GAME_LOOP";
            application.Run();
            return 0;
        }
        catch (Exception exception)
        {
            // Failure reporting is wrapped so that an error while logging cannot replace the
            // original exception; that exception is still written to the error stream and mapped
            // to exit code 1.
            try
            {
                // If startup failed before diagnostics were started, a failure log is opened from
                // the resolver's base directory instead.
                startupLog ??= _content.StartFailureDiagnostics(
                    startupResolver.BaseDirectory);
                _content.Diagnostics.Failure(failurePhase, exception);
                output.WriteErrorLine(
                    "MELRETRA_PLAYER_LOG|" + startupLog.LogPath);
            }
            catch
            {
            }
            output.WriteErrorLine(exception.ToString());
            return 1;
        }
        finally
        {
            // Each resource is released even if an earlier one throws. Any disposal errors are
            // combined into one AggregateException, which replaces the return value or the pending
            // exception.
            List<Exception>? cleanupFailures = null;
            Release(startupResources, ref cleanupFailures);
            Release(startupLog, ref cleanupFailures);
            Release(startupStateSharing, ref cleanupFailures);
            Release(startupStateServices, ref cleanupFailures);
            if (cleanupFailures is not null)
                throw new AggregateException(
                    "Player host shutdown failed.",
                    cleanupFailures);
        }
    }

    /// <summary>
    /// Disposes a resource that may be null and records any exception it throws, creating the list
    /// only on the first failure.
    /// </summary>
    private static void Release(
        IDisposable? resource,
        ref List<Exception>? failures)
    {
        try
        {
            resource?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
    }

    /// <summary>
    /// Logs start and completion phases around loading the current build target manifest and
    /// warming the runtime type cache. If either step throws, the completion phase is not logged.
    /// </summary>
    private void RunCoreAotBootstrap(
        FileUtility fileSystem,
        PathUtility pathService,
        PlatformUtility platformService)
    {
        _content.Diagnostics.Phase(
            "02_CORE_AOT_BOOTSTRAP_STARTED",
            null);
        var manifest = BuildTargetManifestSerializer.LoadCurrent(
            null,
            fileSystem,
            pathService,
            platformService);
        RuntimeTypeCache.Warmup();
        _content.Diagnostics.Phase(
            "02_CORE_AOT_BOOTSTRAP_COMPLETED",
            $"target={manifest.TargetId};runtime={manifest.ManagedCodeRuntime}");
    }

    public string ResolveDefaultProjectPath(string? playerDirectory = null) =>
        ResolveDefaultProjectPath(new ServiceCollection(), playerDirectory);

    /// <summary>
    /// Builds a provider without validation options only to ask the startup resolver for the
    /// default project path, timing each stage. The provider is disposed before the method returns.
    /// </summary>
    public string ResolveDefaultProjectPath(
        IServiceCollection services,
        string? playerDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        using var total = PlayerStartupPerformanceDiagnostics.Begin(
            "resolve.total");
        using (var stage = PlayerStartupPerformanceDiagnostics.Begin(
            "resolve.registration"))
            ConfigureServices(services);
        ServiceProvider platformServices;
        using (var stage = PlayerStartupPerformanceDiagnostics.Begin(
            "resolve.provider"))
            platformServices = services.BuildServiceProvider();
        using (platformServices)
        using (PlayerStartupPerformanceDiagnostics.Begin(
            "resolve.resolverAndMetadata"))
            return platformServices.GetRequiredService<IPlayerStartupResolver>()
                .ResolveDefaultProjectPath(playerDirectory);
    }

    public PlayerRuntimeSession CreateRuntimeSession(
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null) =>
        CreateRuntimeSession(new ServiceCollection(), projectPath,
            declareAotInterpreter, persistentDataPath);

    /// <summary>
    /// On success, the returned session receives the providers and the host lifetime, with
    /// ownsPlatformServices set to true. If anything fails before that, the lifetime and the
    /// providers built here are disposed and the exception is rethrown.
    /// </summary>
    public PlayerRuntimeSession CreateRuntimeSession(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        using var total = PlayerStartupPerformanceDiagnostics.Begin(
            "create.total");
        // The interpreter is declared before any services are registered or built.
        if (declareAotInterpreter)
            AotInterpreterRuntimeHost.DeclareInterpreterEnabled();
        ServiceProvider platformServices;
        using (PlayerStartupPerformanceDiagnostics.Begin(
            "create.registration"))
            ConfigureServices(services);
        using (PlayerStartupPerformanceDiagnostics.Begin(
            "create.provider"))
            platformServices = services.BuildServiceProvider();
        // When a persistent path is configured, the first provider is kept as the fallback and a
        // new provider is built from the updated collection; both are handed to the session.
        ServiceProvider? fallbackPlatformServices = null;
        HostRuntimeLifetime? hostLifetime = null;
        try
        {
            using (PlayerStartupPerformanceDiagnostics.Begin(
                "create.persistentPaths"))
            {
                persistentDataPath = PlayerHostServices.ConfigurePersistentDataDirectory(
                    services,
                    persistentDataPath,
                    platformServices);
                // Configure returns null when neither the argument nor the environment variable
                // gives a path; in that case only one provider exists.
                if (persistentDataPath is not null)
                {
                    fallbackPlatformServices = platformServices;
                    platformServices = services.BuildServiceProvider();
                }
            }
            using (PlayerStartupPerformanceDiagnostics.Begin(
                "create.sharePlatformState"))
                services.ShareMelreTraPlatformState(platformServices);
            using (PlayerStartupPerformanceDiagnostics.Begin(
                "create.runtimeTypeCache"))
                RuntimeTypeCache.Warmup();
            using (PlayerStartupPerformanceDiagnostics.Begin(
                "create.sessionAndArguments"))
            {
                hostLifetime = HostRuntimeLifetime.Acquire();
                var workspace = _content.OpenWorkspace(
                    projectPath,
                    platformServices);
                // Snapshot of the collection after all replacements, captured by the preparation
                // callback.
                var hostServices = services.ToArray();
                return new PlayerRuntimeSession(
                    workspace,
                    platformServices,
                    token => _content.PrepareAsync(
                        workspace,
                        persistentDataPath,
                        hostServices,
                        platformServices,
                        token),
                    platformServices,
                    fallbackPlatformServices,
                    hostLifetime,
                    ownsPlatformServices: true,
                    diagnostics: _content.Diagnostics);
            }
        }
        catch
        {
            // On failure, the lifetime is disposed first, then the active provider, then the
            // fallback in finally, even if disposing the active provider throws. If building the
            // second provider throws, platformServices still refers to the first provider, which
            // equals the fallback, so the reference check stops it from being disposed twice.
            hostLifetime?.Dispose();
            try
            {
                platformServices.Dispose();
            }
            finally
            {
                if (!ReferenceEquals(
                        platformServices,
                        fallbackPlatformServices))
                    fallbackPlatformServices?.Dispose();
            }
            throw;
        }
    }

    public void Validate(
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null) =>
        Validate(new ServiceCollection(), projectPath,
            declareAotInterpreter, persistentDataPath);

    /// <summary>
    /// Starts a session, drives it for up to five minutes through ValidateSession and stops it in
    /// finally; the using declaration then disposes it.
    /// </summary>
    public void Validate(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
    {
        using var session = CreateRuntimeSession(
            services,
            projectPath,
            declareAotInterpreter,
            persistentDataPath);
        session.Start();
        try
        {
            // The platform utility comes from the global RuntimeServices, not from the session's
            // providers.
            var platform = RuntimeServices.GetRequiredService<PlatformUtility>();
            ValidateSession(session, platform, TimeSpan.FromMinutes(5));
        }
        finally
        {
            session.Stop();
        }
    }

    /// <summary>
    /// Ticks the session with the time passed since the previous tick until it can render and has
    /// no transition flow, which counts as success. While a startup control exists, a failure state
    /// throws with its error, or with its status when the error is blank, and an advanceable state
    /// is advanced with false. Example: passes at 0, 16 and 40 ms elapsed tick by 0, 16 and 24 ms.
    /// </summary>
    private void ValidateSession(
        PlayerRuntimeSession session,
        PlatformUtility platform,
        TimeSpan timeout)
    {
        if (!session.IsStarted)
            throw new InvalidOperationException(
                "The Player runtime session has not been started.");
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        var startupTimestamp = platform.MonotonicTimestamp;
        var previousElapsed = TimeSpan.Zero;
        while (platform.GetElapsedTime(startupTimestamp) < timeout)
        {
            var elapsed = platform.GetElapsedTime(startupTimestamp);
            session.Tick(elapsed - previousElapsed);
            previousElapsed = elapsed;
            // Until the session can render, the startup state is not checked and the loop keeps
            // ticking.
            if (!session.CanRender)
                continue;
            if (session.TransitionFlow is null)
                return;
            var control = session.StartupControl;
            if (control is not null)
            {
                var state = control.Current;
                if (state.IsFailure)
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(state.Error)
                            ? state.Status
                            : state.Error);
                if (state.CanAdvance)
                    control.Advance(false);
            }
        }
        // Reached only when the deadline passes without meeting the success condition.
        throw new TimeoutException(
            $"The Player runtime did not start within {timeout}.");
    }

    /// <summary>
    /// Rendering and runtime services are registered before the content workflow's, so content
    /// registrations come later in the collection.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        services.AddMelreTraRenderingServices();
        services.AddMelreTraPlayerRuntimeServices();
        _content.ConfigureServices(services);
    }

    /// <summary>
    /// Explicit interface implementation that returns the concrete session through the interface
    /// type.
    /// </summary>
    IPlayerRuntimeSession IPlayerHost.CreateRuntimeSession(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter,
        string? persistentDataPath) =>
        CreateRuntimeSession(services, projectPath,
            declareAotInterpreter, persistentDataPath);
}
