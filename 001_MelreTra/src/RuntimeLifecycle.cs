using System.Reflection;

namespace MelreTra;

/// <summary>Marks a static parameterless method that the runtime calls when it reaches the given phase.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) : Attribute
{
    public RuntimeInitializeLoadType loadType { get; } = loadType;
}

/// <summary>The live runtime initialization sessions and the phases they reach.</summary>
public static class RuntimeLifecycle
{
    private static readonly List<RuntimeInitializationSession> Sessions = [];

    /// <summary>Raised each time a session reaches a phase or runs new initializers in it.</summary>
    public static event Action<RuntimeInitializeLoadType>? initialized;

    internal static RuntimeInitializationSession BeginSession()
    {
        var session = new RuntimeInitializationSession();
        lock (Sessions) Sessions.Add(session);
        return session;
    }

    internal static void NotifyInitialization(RuntimeInitializeLoadType phase) => initialized?.Invoke(phase);

    internal static void EndSession(RuntimeInitializationSession session)
    {
        lock (Sessions) Sessions.Remove(session);
    }

    /// <summary>Lets live sessions run the initializers of reloaded assemblies again.</summary>
    internal static void ForgetAssemblies(IReadOnlySet<Assembly> assemblies)
    {
        RuntimeInitializationSession[] sessions;
        lock (Sessions) sessions = [.. Sessions];
        foreach (var session in sessions) session.ForgetAssemblies(assemblies);
    }
}

/// <summary>
/// The types of MelreTra and of every loaded assembly that references it, with what the runtime
/// looks up among them: runtime initializers, serialized type names and object factories.
/// </summary>
public static class RuntimeTypeCache
{
    private static readonly object Gate = new();
    /// <summary>Held weakly, so that an unregistered collectible assembly can still be collected.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Assembly, object> Unregistered = new();
    private static Type[]? _types;

    static RuntimeTypeCache() => AppDomain.CurrentDomain.AssemblyLoad += (_, _) => Invalidate();

    /// <summary>Builds the cache now rather than on first use.</summary>
    public static void Warmup() => _ = GetAllTypes();

    public static IReadOnlyList<Type> GetAllTypes()
    {
        lock (Gate)
        {
            return _types ??= [.. AppDomain.CurrentDomain.GetAssemblies()
                .Where(static assembly => !assembly.IsDynamic && !Unregistered.TryGetValue(assembly, out _) && IsRuntimeAssembly(assembly))
                .OrderBy(static assembly => assembly.FullName, StringComparer.Ordinal)
                .SelectMany(LoadableTypes)];
        }
    }

    /// <summary>Assemblies that leave the runtime, such as unloading plug-ins, are no longer searched.</summary>
    public static void UnregisterAssemblies(IEnumerable<Assembly> assemblies)
    {
        lock (Gate)
        {
            foreach (var assembly in assemblies) Unregistered.GetOrCreateValue(assembly);
            _types = null;
        }
    }

    internal static IEnumerable<RuntimeInitializationEntry> GetRuntimeInitializers(RuntimeInitializeLoadType phase)
    {
        foreach (var type in GetAllTypes())
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is not { } attribute
                    || attribute.loadType != phase || method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                    continue;
                yield return new(phase, (Action)Delegate.CreateDelegate(typeof(Action), method),
                    $"{type.FullName}.{method.Name}", method.MetadataToken);
            }
    }

    /// <summary>Finds a type by assembly-qualified or full name among the runtime's types.</summary>
    public static Type? ResolveSerializedType(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            if (Type.GetType(name, throwOnError: false) is { } type) return type;
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException or BadImageFormatException)
        {
        }
        var fullName = name.Split(',')[0].Trim();
        return GetAllTypes().FirstOrDefault(type => type.FullName == fullName);
    }

    /// <summary>Creates an instance through the type's parameterless constructor, public or not.</summary>
    public static bool TryCreateInstance(Type type, out object? instance)
    {
        instance = GetFactory(type)?.Invoke();
        return instance is not null;
    }

    /// <summary>A factory over the parameterless constructor, or null when the type has none.</summary>
    public static Func<object>? GetFactory(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (type.IsAbstract || type.ContainsGenericParameters) return null;
        var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (constructor is null && !type.IsValueType) return null;
        return () => Activator.CreateInstance(type, nonPublic: true)!;
    }

    private static void Invalidate()
    {
        lock (Gate) _types = null;
    }

    private static bool IsRuntimeAssembly(Assembly assembly)
    {
        var core = typeof(RuntimeTypeCache).Assembly;
        return assembly == core || assembly.GetReferencedAssemblies().Any(reference => reference.Name == core.GetName().Name);
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException exception) { return exception.Types.OfType<Type>(); }
    }
}
