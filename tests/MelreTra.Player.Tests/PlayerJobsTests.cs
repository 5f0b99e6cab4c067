/*
 * Covers several player subsystems through their public static and service entry points:
 * launch-environment tokens, backend selection and frame timing, persisted prefs, hot-update
 * release loading, manifest and metadata serialization, and rollback of stage transitions. Each
 * test builds its inputs under a per-instance temporary path. Asynchronous work is advanced by
 * ticking the main task scheduler in a bounded loop instead of awaiting it.
 */
using System.Text;
using MelreTra.Build;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.Platform;
using MelreTra.Player.HotUpdate;
using MelreTra.Player.Serialization;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player.Tests;

public sealed class PlayerJobsTests
{
    /// <summary>
    /// A fresh name per instance keeps tests from reading one another's files.
    /// </summary>
    private readonly string _temporary = Path.Combine(Path.GetTempPath(), $"melretra-jobs-{Guid.NewGuid():N}");

    /// <summary>
    /// xUnit creates a new instance for each test, so this initialization runs before every test.
    /// </summary>
    public PlayerJobsTests() => YamlSerialization.Initialize();

    [Fact]
    public void A_launch_environment_token_round_trips_and_refuses_traversal()
    {
        // The first dictionary holds plain values and the second holds path values. On decode,
        // "configs/a.yaml" comes back joined onto the base directory as _temporary/configs/a.yaml.
        var token = HostLaunchEnvironment.Encode(new Dictionary<string, string> { ["MELRETRA_MODE"] = "fast" }, new Dictionary<string, string> { ["MELRETRA_CONFIG"] = "configs/a.yaml" });
        // The pattern limits the token to letters, digits, '_' and '-'.
        Assert.Matches("^[A-Za-z0-9_-]+$", token);
        var values = HostLaunchEnvironment.Decode(token, _temporary);
        Assert.Equal("fast", values["MELRETRA_MODE"]);
        Assert.Equal(Path.Combine(_temporary, "configs", "a.yaml"), values["MELRETRA_CONFIG"]);
        // A path value that climbs out with ".." is refused at encode time, even when there are no
        // plain values.
        Assert.Throws<InvalidDataException>(() => HostLaunchEnvironment.Encode(new Dictionary<string, string>(), new Dictionary<string, string> { ["X"] = "../secret" }));
        // '*' lies outside the token alphabet, so decoding reports InvalidDataException.
        Assert.Throws<InvalidDataException>(() => HostLaunchEnvironment.Decode("not*base64", _temporary));
        // Apply writes the decoded values into the process environment, and nothing here resets
        // them afterwards.
        HostLaunchEnvironment.Apply(token, _temporary);
        Assert.Equal("fast", Environment.GetEnvironmentVariable("MELRETRA_MODE"));
    }

    [Fact]
    public void Backend_selection_honours_a_declared_preference_and_reports_rejections()
    {
        // The target declares Vulkan first and OpenGL second.
        var target = new BuildTargetDescriptor("linux-x64", BuildTargetPlatform.Linux, BuildArchitecture.X64, [GraphicsBackend.Vulkan, GraphicsBackend.OpenGL]);
        // A supported preference moves to the front, and the other backends keep their declared
        // order.
        Assert.Equal([GraphicsBackend.OpenGL, GraphicsBackend.Vulkan], GraphicsBackendSelector.GetCandidates(target, GraphicsBackend.OpenGL));
        // Metal is not declared for the target, so the preference is ignored and the declared
        // order comes back unchanged.
        Assert.Equal([GraphicsBackend.Vulkan, GraphicsBackend.OpenGL], GraphicsBackendSelector.GetCandidates(target, GraphicsBackend.Metal));
        // Under Auto the probe marks only OpenGL available. Vulkan is rejected, its reason "no
        // driver" is kept in Rejections, and OpenGL is selected.
        var selection = GraphicsBackendSelector.Select(target, GraphicsBackend.Auto, backend => new(backend,
            backend == GraphicsBackend.OpenGL ? GraphicsBackendAvailability.Available : GraphicsBackendAvailability.Unavailable, "no driver"));
        Assert.Equal(GraphicsBackend.OpenGL, selection.Selected);
        Assert.Equal("no driver", selection.Rejections[GraphicsBackend.Vulkan]);
        // When every candidate reports NotImplemented, no backend is selected and
        // PlatformNotSupportedException is thrown.
        Assert.Throws<PlatformNotSupportedException>(() => GraphicsBackendSelector.Select(target, GraphicsBackend.Auto,
            backend => new(backend, GraphicsBackendAvailability.NotImplemented, "none")));

        // While the acquired scope is held, both timing flags are on. Disposing it turns IsEnabled
        // off, as the check after the block shows.
        using (GraphicsFrameTimingService.Acquire())
        {
            Assert.True(GraphicsFrameTimingService.IsEnabled && GraphicsFrameTimingService.IsPassTimingEnabled);
            // The method text is trimmed when reported, so " timestamps " is stored as
            // "timestamps".
            GraphicsFrameTimingService.Report(GraphicsBackend.Vulkan, 4.5, " timestamps ");
            Assert.Equal((GraphicsBackend.Vulkan, 4.5, "timestamps"), (GraphicsFrameTimingService.Latest.Backend, GraphicsFrameTimingService.Latest.Milliseconds, GraphicsFrameTimingService.Latest.Method));
        }
        Assert.False(GraphicsFrameTimingService.IsEnabled);
        // Negative durations are refused even with no acquired scope.
        Assert.Throws<ArgumentOutOfRangeException>(() => GraphicsFrameTimingService.Report(GraphicsBackend.Vulkan, -1, "x"));
    }

    [Fact]
    public void Player_prefs_are_saved_under_the_persistent_data_path_and_read_back()
    {
        // The persistent data directory is pointed at the temporary folder, so Save writes
        // _temporary/PlayerPrefs.yaml.
        var services = new ServiceCollection().AddMelreTraPlatformServices();
        PlayerHostServices.ConfigurePersistentDataDirectory(services, _temporary);
        using var provider = services.BuildServiceProvider();
        // The static PlayerPrefs and Application calls below run inside this attached scope.
        using (provider.AttachMelreTraRuntimeServices())
        {
            PlayerPrefs.SetInt("level", 3);
            // The value is parsed from text as Fix64, so the later equality check compares exact
            // values.
            PlayerPrefs.SetFloat("volume", Fix64.Parse("0.5"));
            PlayerPrefs.Save();
            Assert.Contains("level", File.ReadAllText(Path.Combine(_temporary, "PlayerPrefs.yaml")));
            // Changing the product name after saving still reads back 3 and 0.5.
            var product = Application.productName;
            Application.productName = "Other";
            Assert.Equal(3, PlayerPrefs.GetInt("level"));
            Assert.Equal(Fix64.Parse("0.5"), PlayerPrefs.GetFloat("volume"));
            File.Delete(Path.Combine(_temporary, "PlayerPrefs.yaml"));
            Application.productName = product;
            // Once the file is deleted and the name is restored, the missing key reads as the
            // default 0.
            Assert.Equal(0, PlayerPrefs.GetInt("level"));
        }
    }

    [Fact]
    public void A_hot_update_release_loads_its_modules_in_dependency_order()
    {
        // Game is listed before Core but depends on it. Game also depends on MelreTra, which has
        // no module entry here.
        var files = new Dictionary<string, byte[]>
        {
            ["release.yaml"] = ManagedCodeReleaseManifestSerializer.SerializeRuntime(new ManagedCodeReleaseManifest
            {
                ReleaseId = "r1",
                Modules =
                [
                    new() { Name = "Game", AssemblyAddress = "Game.dll", Dependencies = ["Core", "MelreTra"] },
                    new() { Name = "Core", AssemblyAddress = "Core.dll", SymbolsAddress = "Core.pdb" },
                ],
            }),
            ["Game.dll"] = [1, 2, 3],
            ["Core.dll"] = [4],
            ["Core.pdb"] = [5, 6],
        };
        // The callback completes at once, but the operation only advances when the main scheduler
        // ticks.
        var operation = new ManagedCodeReleaseLoadOperation((address, _) => BValueTask<ManagedCodeResource>.FromResult(new ManagedCodeResource(files[address])), "release.yaml");
        // The loop allows at most 20 ticks of 16 ms and stops early once the operation is done.
        for (int frame = 0; frame < 20 && !operation.isDone; frame++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(16));
        Assert.Equal(AsyncOperationStatus.Succeeded, operation.status);
        // Dependency order puts Core first, despite the manifest order. The MelreTra dependency
        // does not make the load fail.
        Assert.Equal(["Core", "Game"], operation.release!.Modules.Select(static module => module.Name));
        Assert.Equal([5, 6], operation.release.Modules[0].Symbols.ToArray());
        // Three resources are counted: Game.dll, Core.dll and Core.pdb.
        Assert.Equal(3, operation.resourceCount);

        // A and B depend on each other, so no dependency order exists.
        files["release.yaml"] = Encoding.UTF8.GetBytes("releaseId: r2\nmodules:\n- name: A\n  assemblyAddress: A.dll\n  dependencies: [B]\n- name: B\n  assemblyAddress: B.dll\n  dependencies: [A]\n");
        var cyclic = new ManagedCodeReleaseLoadOperation((address, _) => BValueTask<ManagedCodeResource>.FromResult(new ManagedCodeResource(files[address])), "release.yaml");
        for (int frame = 0; frame < 20 && !cyclic.isDone; frame++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(16));
        // The cycle ends in a Failed status; nothing is thrown out of Tick.
        Assert.Equal(AsyncOperationStatus.Failed, cyclic.status);
    }

    [Fact]
    public void The_deployment_manifest_and_player_metadata_round_trip_and_refuse_bad_data()
    {
        HostDeploymentManifestSerializer.Save(new HostDeploymentManifest { BuildVersion = "1.2.3" }, _temporary);
        Assert.Equal("1.2.3", HostDeploymentManifestSerializer.Load(_temporary).BuildVersion);
        // A manifest with BuildVersion unset is refused at serialization.
        Assert.Throws<InvalidDataException>(() => HostDeploymentManifestSerializer.Serialize(new HostDeploymentManifest()));
        // Loading from a directory that does not exist raises FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => HostDeploymentManifestSerializer.Load(Path.Combine(_temporary, "missing")));

        var stream = new MemoryStream();
        // "ü" takes two UTF-8 bytes, so its byte length and character count differ.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true)) PlayerMetadataBinary.WriteStrings(writer, ["a", "ü"]);
        Assert.Equal(["a", "ü"], PlayerMetadataBinary.ReadStrings(PlayerMetadataBinary.CreateReader(stream.ToArray())));
        // A header followed by no string data is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PlayerMetadataBinary.ReadStrings(PlayerMetadataBinary.CreateReader(new byte[] { 255, 255, 255, 127 })));
    }

    [Fact]
    public void A_failed_stage_transition_rolls_back_and_restores_the_previous_stage()
    {
        var steps = new List<string>();
        // The delegates run in this order: start, commit, complete, rollback (which receives the
        // exception), restore. On success Complete returns null.
        var success = PlayerExecution.RunTransitionAsync(() => steps.Add("start"), () => BValueTask.CompletedTask, () => steps.Add("complete"),
            _ => { steps.Add("rollback"); return BValueTask.CompletedTask; }, () => steps.Add("restore"));
        Assert.Null(PlayerExecution.Complete(success));
        // Here the commit throws, so complete is skipped and rollback then restore run. Complete
        // returns the thrown exception.
        var failure = PlayerExecution.RunTransitionAsync(() => steps.Add("start"), () => throw new InvalidOperationException("commit failed"),
            () => steps.Add("complete"), _ => { steps.Add("rollback"); return BValueTask.CompletedTask; }, () => steps.Add("restore"));
        Assert.Equal("commit failed", PlayerExecution.Complete(failure)!.Message);
        // The success run adds start and complete; the failed run adds start, rollback and
        // restore.
        Assert.Equal(["start", "complete", "start", "rollback", "restore"], steps);
        // Complete needs a finished task. A pending one-second delay makes it throw instead of
        // waiting.
        Assert.Throws<InvalidOperationException>(() => PlayerExecution.Complete(BTask.Delay(1000)));
    }
}
