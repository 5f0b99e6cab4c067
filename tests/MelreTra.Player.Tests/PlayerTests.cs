/*
 * Runs the player end to end against a sample project, with the window, render context and
 * presentation services replaced by in-process implementations. Tests make project variants by
 * copying the sample with text replacements. Assertions read the exit code, the captured console
 * output and the log file under a temporary persistent data path. Console writers, that path and
 * the runtime system registry are process-wide, so the constructor sets them, Dispose restores
 * them, and parallel test runs are disabled.
 */
using System.Runtime.CompilerServices;
using MelreTra.Hosting;
using MelreTra.Player.StandIns;
using MelreTra.Rendering;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreTra.Player.Tests;

public sealed class PlayerTests : IDisposable
{
    /// <summary>
    /// The sample project is resolved four directory levels above the test output folder.
    /// </summary>
    private static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../SampleProject"));
    private readonly string _temporary = Path.Combine(Path.GetTempPath(), $"melretra-player-{Guid.NewGuid():N}");
    /// <summary>
    /// Tests look for marker lines in these captured writers.
    /// </summary>
    private readonly StringWriter _out = new(), _error = new();
    private readonly TextWriter _previousOut = Console.Out, _previousError = Console.Error;
    /// <summary>
    /// One factory per instance lets a test inspect the devices created during its run.
    /// </summary>
    private readonly StandInRenderContextFactory _contexts = new(new StandInSceneRendererFactory());

    public PlayerTests()
    {
        YamlSerialization.Initialize();
        // Logs and prefs land under _temporary/data, unless a test clears this variable.
        Environment.SetEnvironmentVariable(MelreTraPlayer.PersistentDataPathEnvironmentVariable, Path.Combine(_temporary, "data"));
        Console.SetOut(_out);
        Console.SetError(_error);
    }

    public void Dispose()
    {
        Console.SetOut(_previousOut);
        Console.SetError(_previousError);
        Environment.SetEnvironmentVariable(MelreTraPlayer.PersistentDataPathEnvironmentVariable, null);
        // Removing this assembly's systems keeps UpdateCounter, registered by one test, from
        // running in later tests.
        RuntimeSystemRegistry.UnregisterAssembly(typeof(PlayerTests).Assembly);
    }

    /// <summary>
    /// Counts scene updates and records the graphics device name seen during an update. Its static
    /// fields persist across tests, so a test must reset them itself.
    /// </summary>
    private sealed class UpdateCounter : ISceneRuntimeSystem
    {
        public static int Updates;
        public static string? DeviceName;

        public void Update(Scene scene, Fix64 deltaTime)
        {
            Updates++;
            DeviceName = SystemInfo.graphicsDeviceName;
        }
    }

    /// <summary>What the Player's Main registers, with a window of the given frame count and a render factory the test can see.</summary>
    private IServiceCollection Services(int frames) => new ServiceCollection()
        .AddSingleton<IHostWindowFactory>(new StandInWindowFactory(frames))
        .AddSingleton<IHostRenderContextFactory>(_contexts)
        .AddStandInPresentation();

    /// <summary>
    /// Copies every sample file as text into one fixed project folder and replaces every occurrence
    /// of from with to. Because the destination never varies, each test calls it at most once.
    /// </summary>
    private string CopySample(string from, string to)
    {
        var project = Path.Combine(_temporary, "project");
        foreach (var file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(project, Path.GetRelativePath(Sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, File.ReadAllText(file).Replace(from, to));
        }
        return project;
    }

    [Fact]
    public void Validate_reports_a_valid_project_and_writes_the_player_log_under_the_persistent_data_path()
    {
        // --validate exits with 0, prints the OK marker with the project path, and reports the log
        // path on standard error.
        Assert.Equal(0, MelreTraPlayer.Run(Services(1), "--validate", Sample));
        Assert.Contains($"MELRETRA_PLAYER_VALIDATION_OK|{Sample}", _out.ToString());
        var log = Path.Combine(_temporary, "data", "Logs", "Player.log");
        Assert.Contains($"MELRETRA_PLAYER_LOG|{log}", _error.ToString());
        Assert.Contains("04_CONTENT_STARTED", File.ReadAllText(log));
    }

    [Fact]
    public void Validate_reads_the_project_build_target_and_logs_under_the_project_company_and_product()
    {
        // With the data path variable cleared and XDG_CONFIG_HOME set, the log goes to
        // config/<company>/<product>/Logs, here config/Orbit Works/Sample/Logs/Player.log.
        var project = CopySample("companyName: MelreTra", "companyName: Orbit Works");
        Environment.SetEnvironmentVariable(MelreTraPlayer.PersistentDataPathEnvironmentVariable, null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_temporary, "config"));
        try
        {
            Assert.Equal(0, MelreTraPlayer.Run(Services(1), "--validate", project));
            Assert.Contains($"MELRETRA_PLAYER_LOG|{Path.Combine(_temporary, "config", "Orbit Works", "Sample", "Logs", "Player.log")}", _error.ToString());
            var manifest = Path.Combine(project, HostPackagedResourceAddresses.BuildTargetManifest);
            Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
            // A build target manifest naming an unknown platform makes validation exit with 1 and
            // mention that platform.
            File.WriteAllText(manifest, "targetId: amiga\nplatform: Amiga\n");
            Assert.Equal(1, MelreTraPlayer.Run(Services(1), "--validate", project));
            Assert.Contains("Amiga", _error.ToString());
        }
        finally
        {
            // XDG_CONFIG_HOME is cleared even when an assertion fails, so later tests see the
            // default.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }

    [Fact]
    public void Validate_fails_a_project_whose_window_is_too_narrow()
    {
        var project = CopySample("width: 800", "width: 200");
        // Validation fails after the log path is announced, and the OK marker never appears.
        Assert.Equal(1, MelreTraPlayer.Run(Services(1), "--validate", project));
        Assert.Contains("MELRETRA_PLAYER_LOG|", _error.ToString());
        Assert.Contains("Runtime window size is too small.", _error.ToString());
        Assert.DoesNotContain("MELRETRA_PLAYER_VALIDATION_OK", _out.ToString());
    }

    [Fact]
    public void A_missing_startup_scene_fails_the_windowed_run()
    {
        var project = CopySample("Main.scene.yaml", "Missing.scene.yaml");
        // Without --validate the player opens a window and fails on the missing startup scene,
        // naming it in the error.
        Assert.Equal(1, MelreTraPlayer.Run(Services(10), project));
        Assert.Contains("Missing.scene.yaml", _error.ToString());
    }

    [Fact]
    public void A_windowed_run_updates_the_scene_systems_and_draws_each_frame_on_the_device()
    {
        // The static counter is reset because it outlives earlier tests.
        UpdateCounter.Updates = 0;
        RuntimeSystemRegistry.Register(_ => new UpdateCounter());
        Assert.Equal(0, MelreTraPlayer.Run(Services(10), Sample));
        var device = Assert.Single(_contexts.Devices);
        // The window allows 10 frames. Every update is drawn once with two draw calls, so 10
        // updates give 10 frames and 20 draw calls.
        Assert.InRange(UpdateCounter.Updates, 5, 10);
        Assert.Equal(UpdateCounter.Updates, device.DrawStatistics.Frames);
        Assert.Equal(2 * UpdateCounter.Updates, device.DrawStatistics.DrawCalls);
        Assert.Contains("draw Player 6", device.LastFrame);
        // The run disposes its device and leaves Application.productName set from the project.
        Assert.True(device.IsDisposed);
        Assert.Equal("Sample", Application.productName);
        Assert.Equal("MelreTra stand-in device", UpdateCounter.DeviceName);
    }

    [Fact]
    public void A_project_release_runs_the_game_system_on_its_component_and_is_collected_after_the_run()
    {
        // The raw string's closing quotes strip 12 spaces, leaving 4 to match the indentation of
        // localPosition. The blank line supplies the trailing newline that the search text also
        // ends with.
        var project = CopySample("    localPosition: {x: 1, y: 2}\n", """
                localPosition: {x: 1, y: 2}
              components:
              - id: 3c6b1d2e-5a41-4e0f-9b1a-000000000012
                type: OrbitGame.Spinner, OrbitGame
                graph:
                  members:
                  - name: speed
                    value: {kind: Scalar, value: '90'}

            """);
        var release = Path.Combine(project, "Assets", "__MelreTra", "HotUpdate");
        Directory.CreateDirectory(release);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "OrbitGame", "OrbitGame.dll"), Path.Combine(release, "OrbitGame.dll"));
        // The assembly address is relative to the project root, and the module depends on
        // MelreTra.
        File.WriteAllText(Path.Combine(release, "release.yaml"),
            "releaseId: orbit-1\nmodules:\n- name: OrbitGame\n  assemblyAddress: Assets/__MelreTra/HotUpdate/OrbitGame.dll\n  dependencies: [MelreTra]\n");

        Assert.Equal(0, MelreTraPlayer.Run(Services(10), project));
        // This log line shows that the game system ran on the component with speed 90.
        Assert.Contains("OrbitGame: Player spins at 90", File.ReadAllText(Path.Combine(_temporary, "data", "Logs", "Player.log")));
        Assert.True(IsCollected("OrbitGame"));
    }

    /// <summary>
    /// NoInlining keeps this method's locals out of the calling test's frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsCollected(string assemblyName)
    {
        // Unloading can take several collections, so the check retries up to ten times before
        // reporting false.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == assemblyName)) return true;
        }
        return false;
    }

    [Fact]
    public void An_embedded_session_renders_on_an_attached_device()
    {
        using var session = MelreTraPlayer.CreateRuntimeSession(Services(1), Sample);
        session.Start();
        // Start alone is not enough: the session needs up to 10 ticks of 16 ms before CanRender
        // turns true.
        for (int frame = 0; frame < 10 && !session.CanRender; frame++) session.Tick(TimeSpan.FromMilliseconds(16));
        Assert.True(session.CanRender);
        Assert.Equal("Main", session.ActiveScene.name);
        var device = new StandInGraphicsDevice(Rendering.Rhi.GraphicsBackend.OpenGL);
        // The session takes over the attached device and disposes it when the session is disposed.
        session.AttachGraphicsDevice(device);
        Assert.True(session.Render(640, 480));
        // Milliseconds is copied from the actual statistics because timing varies, so only the
        // other fields are compared.
        Assert.Equal(new SceneRenderStatistics(1, 2, 2, 12, session.LastRenderStatistics.Milliseconds), session.LastRenderStatistics);
        Assert.Equal(Path.Combine(_temporary, "data"), Application.persistentDataPath);
        session.Stop();
        // The using declaration disposes the session again at the end, so a second Dispose must be
        // tolerated.
        session.Dispose();
        Assert.True(device.IsDisposed);
    }

    [Fact]
    public void Host_arguments_drop_diagnostics_options_with_their_values()
    {
        // Matching ignores case, and each option is removed along with its value, whether given as
        // a separate argument or after '='.
        Assert.Equal(["game", "--fast"], MelreTraPlayer.FilterHostArguments(["--diagnostics-port", "9000", "game", "--DIAGNOSTICS-TOKEN=abc", "--fast"]));
        // A diagnostics option at the end, with no value after it, raises ArgumentException.
        Assert.Throws<ArgumentException>(() => MelreTraPlayer.FilterHostArguments(["game", "--diagnostics-host"]));
    }

    [Fact]
    public void The_default_project_is_the_data_folder_beside_the_player()
    {
        // The default project path is a child of the given directory and ends with the packaged
        // data suffix.
        var path = MelreTraPlayer.ResolveDefaultProjectPath(Services(1), _temporary);
        Assert.Equal(_temporary, Path.GetDirectoryName(path));
        Assert.EndsWith(HostPackagedResourceAddresses.DataDirectorySuffix, path);
    }
}
