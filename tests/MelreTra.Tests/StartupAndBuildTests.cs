/*
 * Covers three startup pieces: content-addressed shader build keys, the single active host startup
 * session and its runtime lifetime, and repeated core service registration. Registration must keep
 * its first context while still running modules from later calls.
 */
using MelreTra.Build;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Tests;

public class StartupAndBuildTests
{
    [Fact]
    public void Shader_artifact_keys_are_stable_per_input_and_refuse_bad_stages()
    {
        var key = BuildArtifactKey.Shader(GraphicsBackend.Vulkan, 0, 2, "void main() {}", "main");
        Assert.Equal(key, BuildArtifactKey.Shader(GraphicsBackend.Vulkan, 0, 2, "void main() {}", "main"));
        // A key is a backend folder plus 64 lowercase hex characters, so the same inputs always
        // map to the same path.
        Assert.Matches("^Shaders/Compiled/vulkan/[0-9a-f]{64}\\.bytes$", key);
        // Changing only the stage argument from 0 to 1 must give a different key.
        Assert.NotEqual(key, BuildArtifactKey.Shader(GraphicsBackend.Vulkan, 1, 2, "void main() {}", "main"));
        // With 2 as the second value, stage 2 is out of range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => BuildArtifactKey.Shader(GraphicsBackend.Vulkan, 2, 2, "code", "main"));
    }

    [Fact]
    public void A_startup_session_hands_its_runtime_lifetime_to_the_player()
    {
        using var startup = HostStartupSession.Begin();
        Assert.Same(startup, HostStartupSession.Current);
        // Continuing stays blocked until preparation is marked complete.
        Assert.False(startup.CanContinue);
        // Only one session may be active, so a second Begin throws.
        Assert.Throws<InvalidOperationException>(() => HostStartupSession.Begin());
        using (var lifetime = HostRuntimeLifetime.Acquire())
        {
            startup.CompletePreparation();
            Assert.True(startup.CanContinue);
            lifetime.InitializeThrough(RuntimeInitializeLoadType.AfterSceneLoad);
        }
        // This explicit Dispose comes before the using declaration disposes again at the end of
        // scope, so a second Dispose must be harmless.
        startup.Dispose();
        Assert.Null(HostStartupSession.Current);
        // Once the earlier session has ended, a new one can begin.
        using var next = HostStartupSession.Begin();
    }

    private sealed class Module : IEngineServiceModule
    {
        public void ConfigureServices(IServiceCollection services, EngineServiceContext context)
            => services.AddSingleton(context.InstanceName);
    }

    [Fact]
    public void Core_registration_keeps_the_first_context_and_runs_the_modules()
    {
        // The second call keeps the first registered context (Player), yet its module sees the
        // second context, whose name is "second".
        var services = new ServiceCollection()
            .AddMelreTraCore(new EngineServiceContext(EngineHostKind.Player, InstanceName: "first"))
            .AddMelreTraCore(new EngineServiceContext(EngineHostKind.Editor, InstanceName: "second"), [new Module()]);
        using var provider = services.BuildServiceProvider();
        Assert.Equal(EngineHostKind.Player, provider.GetRequiredService<EngineServiceContext>().HostKind);
        Assert.Equal("second", provider.GetRequiredService<string>());
        // Resolving straight from the collection, without building a provider, gives the same
        // answer.
        Assert.Equal("second", new BootstrapServiceResolver(services).GetRequiredService<string>());
    }
}
