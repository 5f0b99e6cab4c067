using System.Reflection;
using System.Reflection.Emit;
using MelreTra.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Tests;

/// <summary>
/// Public because the emitted assembly calls Hit and is bound by normal access checks.
/// </summary>
public static class CleanupProbe
{
    public static int Hits;
    public static void Hit() => Hits++;
}

public class AssemblyCleanupTests
{
    /// <summary>An assembly made at run time whose methods only count their calls, standing for plug-in code.</summary>
    private static Type EmitPlugin()
    {
        // A fresh name per call keeps each emitted plugin a distinct assembly.
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Plugin" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);
        // Abstract and sealed together make Work a static class.
        var type = assembly.DefineDynamicModule("Plugin").DefineType("Work", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        // Method shapes match the delegate types bound in the test below.
        foreach (var (name, parameters) in new[] { ("Run", Type.EmptyTypes), ("Tick", new[] { typeof(ApplicationTick) }), ("Configure", new[] { typeof(IServiceCollection) }) })
        {
            var il = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, typeof(void), parameters).GetILGenerator();
            il.Emit(OpCodes.Call, typeof(CleanupProbe).GetMethod(nameof(CleanupProbe.Hit))!);
            il.Emit(OpCodes.Ret);
        }
        return type.CreateType()!;
    }

    [Fact]
    public void Unregistering_an_assembly_drops_its_work_and_registrations()
    {
        var work = EmitPlugin();
        var plugin = work.Assembly;
        T Method<T>(string name) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), work.GetMethod(name)!);
        var cleaned = new List<Assembly>();
        RuntimeAssemblyCleanup.Register(cleaned.Add);
        BTaskScheduler.Main.Post(Method<Action>("Run"));
        BTaskScheduler.Main.FrameAdvanced += Method<Action<ApplicationTick>>("Tick");
        BTask.Delay(10).GetAwaiter().OnCompleted(Method<Action>("Run"));
        RuntimeServiceContributions.Register(Method<Action<IServiceCollection>>("Configure"));
        // Reset after registering, so only calls made after Unregister are counted.
        CleanupProbe.Hits = 0;

        RuntimeAssemblyCleanup.Unregister([plugin]);
        // Three 10 ms ticks pass the 10 ms delay, so its continuation would have fired had it been
        // kept.
        for (int frame = 0; frame < 3; frame++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(10));
        RuntimeServiceContributions.Configure(new ServiceCollection());

        // Zero hits means the posted work, the frame handler, the delay continuation and the
        // service contribution were all dropped.
        Assert.Equal(0, CleanupProbe.Hits);
        Assert.Contains(plugin, cleaned);
    }

    [Fact]
    public void Work_from_a_recursive_closure_is_kept_when_another_assembly_unloads()
    {
        Action? again = null;
        // The closure refers to itself through `again`, so unregistering another assembly must
        // handle that cycle.
        again = () => again!();
        BTaskScheduler.Main.Post(again);
        RuntimeAssemblyCleanup.Unregister([EmitPlugin().Assembly]);
        // Reassigned before Tick, so the kept work calls the no-op once instead of recursing
        // without end.
        again = () => { };
        BTaskScheduler.Main.Tick(TimeSpan.Zero);
    }
}
