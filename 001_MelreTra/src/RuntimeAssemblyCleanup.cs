/*
 * Tears down what the host still holds for runtime assemblies that are about to be unloaded.
 * Unregister deduplicates the selection and clears scheduled work. It then calls each registry's
 * per-assembly removal, strips static delegates that point into those assemblies, and finally
 * drops their cached types. Every step runs through TryCleanup, so one failure does not skip the
 * rest, and all failures are rethrown together as an AggregateException. Register stores cleanup
 * callbacks keyed by the assembly that declares them, and UnregisterExtensions invokes them for an
 * unloading assembly.
 */
using System.Reflection;
using MelreTra.DependencyInjection;
using MelreTra.Serialization;

namespace MelreTra;

public static class RuntimeAssemblyCleanup
{
    /// <summary>
    /// Maps the assembly declaring a cleanup callback to its callbacks; removing an assembly's key
    /// drops the callbacks it contributed.
    /// </summary>
    private static readonly Dictionary<Assembly, List<Action<Assembly>>> Extensions = new();

    public static void Register(Action<Assembly> cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        // The key is the assembly of the type declaring the callback method, not the assembly
        // later passed to it.
        var assembly = cleanup.Method.DeclaringType!.Assembly;
        if (!Extensions.TryGetValue(assembly, out var callbacks))
            Extensions.Add(assembly, callbacks = new List<Action<Assembly>>());
        // Delegate equality makes registering the same method and target twice a no-op.
        if (!callbacks.Contains(cleanup))
            callbacks.Add(cleanup);
    }

    public static void UnregisterExtensions(Assembly assembly)
    {
        List<Exception>? failures = null;
        // Every registered callback, from any assembly, is told about the unloading assembly; the
        // copies let callbacks change the registry while it is walked.
        foreach (var callbacks in Extensions.Values.ToArray())
        {
            var snapshot = callbacks.ToArray();
            for (var i = 0; i < snapshot.Length; i++)
            {
                var callback = snapshot[i];
                TryCleanup(() => callback(assembly), ref failures);
            }
        }
        // Removal comes after the callbacks run, so an assembly's own callback still sees its own
        // unload.
        Extensions.Remove(assembly);
        RuntimeObjectCodecs.UnregisterAssembly(assembly);
        if (failures is not null && failures.Count > 0)
            throw new AggregateException("Module cleanup failed.", failures);
    }

    /// <summary>
    /// Releases host-owned lifecycle references before execution code is collected. Requires:
    /// the selected runtime assemblies are not executing and are unreachable after cleanup.
    /// </summary>
    public static void Unregister(IEnumerable<Assembly> assemblies)
    {
        ArgumentNullException.ThrowIfNull(assemblies);
        // Either branch yields distinct assemblies; an empty array just skips building a set.
        var selectedSource = assemblies is Assembly[] selectedArray
            && selectedArray.Length == 0
                ? []
                : assemblies.ToHashSet().ToArray();
        var selected = selectedSource;
        if (selected.Length == 0)
            return;
        var owners = selected.ToHashSet();

        List<Exception>? failures = null;
        TryCleanup(() => CooperativeWorkScheduler.RemoveAllWorkReferencing(selected), ref failures);
        TryCleanup(() => BTaskScheduler.RemoveAllWorkReferencing(selected), ref failures);
        foreach (var assembly in selected)
        {
            TryCleanup(() => RuntimeAssetCodecRegistry.UnregisterAssembly(assembly), ref failures);
            TryCleanup(() => UnregisterExtensions(assembly), ref failures);
            TryCleanup(() => YamlUtility.UnregisterConverters(assembly), ref failures);
            TryCleanup(() => RuntimeServiceContributions.UnregisterAssembly(assembly), ref failures);
            TryCleanup(() => RuntimeSystemRegistry.UnregisterAssembly(assembly), ref failures);
            TryCleanup(() => SceneAssetSerialization.UnregisterAssembly(assembly), ref failures);
        }

        // The delegate sweep runs before RuntimeTypeCache.UnregisterAssemblies because it
        // enumerates the cache's types.
        TryCleanup(() => RemoveHostDelegateReferences(owners), ref failures);
        TryCleanup(() => RuntimeLifecycle.ForgetAssemblies(owners), ref failures);
        TryCleanup(() => RuntimeTypeCache.UnregisterAssemblies(selected), ref failures);
        if (failures is { Count: > 0 })
            throw new AggregateException("Runtime assembly registration cleanup failed.", failures);
    }

    private static void RemoveHostDelegateReferences(IReadOnlySet<Assembly> assemblies)
    {
        // Candidates are the BObject assembly's types plus every cached type; types inside the
        // unloading assemblies are skipped, and so are open generic types, whose static fields
        // cannot be read.
        var roots = new HashSet<Type>(GetLoadableTypes(typeof(BObject).Assembly));
        foreach (var type in RuntimeTypeCache.GetAllTypes())
            roots.Add(type);
        List<Exception>? failures = null;
        foreach (var type in roots)
        {
            if (assemblies.Contains(type.Assembly) || type.ContainsGenericParameters)
                continue;
            FieldInfo[] fields;
            // Types whose fields cannot be enumerated or read are ignored rather than failing the
            // sweep.
            try { fields = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { continue; }
            foreach (var field in fields)
            {
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                    continue;
                Delegate? value;
                try { value = field.GetValue(null) as Delegate; }
                catch { continue; }
                if (value is null)
                    continue;
                // Example: a field holding A+B+C where only B references an unloading assembly is
                // rewritten to A+C; if all three did, the field becomes null. Unchanged fields are
                // not written.
                var invocation = value.GetInvocationList();
                var retained = invocation
                    .Where(handler => !BTaskScheduler.CallbackReferencesAnyAssembly(handler, assemblies))
                    .ToArray();
                if (retained.Length == invocation.Length)
                    continue;
                // Write failures are collected and reported only after every candidate type has
                // been scanned.
                try { field.SetValue(null, retained.Length == 0 ? null : Delegate.Combine(retained)); }
                catch (Exception exception)
                {
                    (failures ??= []).Add(new InvalidOperationException(
                        $"Could not remove runtime delegate references from '{type.FullName}.{field.Name}'.", exception));
                }
            }
        }

        if (failures is { Count: > 0 })
            throw new AggregateException("Runtime static delegate cleanup failed.", failures);
    }

    private static Type[] GetLoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException exception)
        {
            // On a partial load failure the array holds nulls for the types that failed, so only
            // the loaded ones are kept.
            return exception.Types.Where(type => type is not null).Cast<Type>().ToArray();
        }
    }

    /// <summary>
    /// The list is allocated only on the first failure, so a run with none leaves it null.
    /// </summary>
    private static void TryCleanup(Action cleanup, ref List<Exception>? failures)
    {
        try { cleanup(); }
        catch (Exception exception) { (failures ??= []).Add(exception); }
    }
}
