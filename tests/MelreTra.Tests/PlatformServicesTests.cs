using MelreTra.Build;
using MelreTra.DependencyInjection;
using MelreTra.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Tests;

public class PlatformServicesTests
{
    [Fact]
    public void A_validated_container_serves_the_desktop_platform_through_runtime_services()
    {
        using var provider = new ServiceCollection().AddMelreTraRenderingServices()
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var child = new ServiceCollection().AddMelreTraRenderingServices().ShareMelreTraPlatformState(provider)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        Assert.Same(provider.GetRequiredService<InputUtility>(), child.GetRequiredService<InputUtility>());
        using (child.AttachMelreTraRuntimeServices())
        {
            Assert.Same(child.GetRequiredService<InputUtility>(), InputUtility.Current);
            var folder = PathUtility.Current.Combine(ApplicationPathUtility.Current.TemporaryDirectory, $"melretra-{Guid.NewGuid():N}");
            FileUtility.Current.CreateDirectory(folder);
            FileUtility.Current.AppendAllText(PathUtility.Current.Combine(folder, "log.txt"), "a");
            FileUtility.Current.AppendAllText(PathUtility.Current.Combine(folder, "log.txt"), "b");
            Assert.Equal("ab", FileUtility.Current.ReadAllText(PathUtility.Current.Combine(folder, "log.txt")));

            var target = BuildTargetUtility.Current.InferCurrentDesktop();
            Assert.Equal(target, BuildTargetUtility.Current.Get(target.TargetId));
            Assert.NotEmpty(target.GraphicsBackends);

            InputUtility.Current.SetKeyState(KeyCode.Space, true);
            Assert.True(InputUtility.Current.GetKeyDown("space") && InputUtility.Current.anyKey);
            Input.EndFrame();
            Assert.False(InputUtility.Current.GetKeyDown(KeyCode.Space));
            Assert.True(InputUtility.Current.GetKey(KeyCode.Space));
            InputUtility.Current.SetKeyState(KeyCode.Mouse1, true);
            Assert.True(InputUtility.Current.GetMouseButtonDown(1) && InputUtility.Current.GetMouseButton(1) && !InputUtility.Current.GetMouseButton(0));
            InputUtility.Current.SetKeyState(KeyCode.Mouse1, false);
            Assert.True(InputUtility.Current.GetMouseButtonUp(1));

            Assert.Equal(0, DisplayUtility.Current.currentResolution.width);
            DisplayUtility.Current.ReportDisplay(800, 600, FullScreenMode.Windowed);
            Assert.Equal(new Rect(0, 0, 800, 600), DisplayUtility.Current.safeArea);
            CursorUtility.Current.lockState = CursorLockMode.Locked;
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }
        Assert.NotSame(child.GetRequiredService<FileUtility>(), RuntimeServices.GetService<FileUtility>());
    }

    [Fact]
    public void The_build_target_catalog_maps_ids_and_platforms()
    {
        var catalog = BuildTargetUtility.Current;
        Assert.Equal(BuildArchitecture.Arm64, catalog.Resolve(BuildTargetPlatform.MacOS).Architecture);
        Assert.Equal("linux-arm64", catalog.Resolve(BuildTargetPlatform.Linux, BuildArchitecture.Arm64).TargetId);
        Assert.False(catalog.TryGet("linux-mips", out _));
        Assert.Throws<KeyNotFoundException>(() => catalog.Get("linux-mips"));
    }

    [Fact]
    public void Background_work_completes_on_a_later_frame()
    {
        var scheduler = new BackgroundWorkScheduler();
        var task = scheduler.Run(_ => 6 * 7);
        for (int frame = 0; frame < 200 && !task.IsCompleted; frame++)
        {
            Thread.Sleep(5);
            BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(5));
        }
        Assert.Equal(42, task.Result);
        scheduler.Dispose();
    }

    [Fact]
    public void Attached_services_log_a_throwing_cancellation_callback()
    {
        var errors = new StringWriter();
        var previous = Console.Error;
        Console.SetError(errors);
        try
        {
            using (new ServiceCollection().AddMelreTraPlatformServices().BuildServiceProvider().AttachMelreTraRuntimeServices())
            {
                using var source = new BCancellationSource();
                source.Token.Register(() => throw new InvalidOperationException("callback broke"));
                source.Cancel();
            }
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Contains("callback broke", errors.ToString());
    }
}
