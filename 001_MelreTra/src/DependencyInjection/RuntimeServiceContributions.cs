using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.DependencyInjection;

/// <summary>
/// Runtime-facing extension points that downstream modules feed with service registrations.
/// Composition roots use them to share platform singletons that a parent scope registered,
/// and to fold every contributed registration into an <see cref="IServiceCollection"/>.
/// </summary>
public static class RuntimeServiceContributions
{
    // platform bindings register instance delegates (capturing a parent provider) so a child
    // scope that is about to build its own provider can forward each one
    private static readonly List<Action<IServiceCollection, IServiceProvider>> PlatformState = [];

    /// <summary>
    /// Contains uses delegate equality, meaning same method and target. Closures over different
    /// state are therefore all kept.
    /// </summary>
    public static void RegisterPlatformState(Action<IServiceCollection, IServiceProvider> share)
    {
        ArgumentNullException.ThrowIfNull(share);

        // identical registrations are ignored
        if (!PlatformState.Contains(share))
            PlatformState.Add(share);
    }

    public static void SharePlatformState(IServiceCollection services, IServiceProvider host)
    {
        foreach (var share in PlatformState)
            share(services, host);
    }

    // the runtime contributes a registration; feature assemblies fold them into their collection.
    // A counter lets callers memoise resolution off it; it moves whenever the registration set changes.
    private static readonly List<Action<IServiceCollection>> Registrations = [];
    private sealed record DefaultRegistration(object Service, System.Reflection.Assembly Owner);
    private static readonly Dictionary<Type, List<DefaultRegistration>> Defaults = [];
    /// <summary>
    /// One set per thread, so another thread configuring the same collection is not blocked. The
    /// field is created lazily in Configure rather than initialised here.
    /// </summary>
    [ThreadStatic]
    private static HashSet<IServiceCollection>? _configuring;

    public static int Version { get; private set; }

    /// <summary>
    /// Contributes <paramref name="configure"/> to be folded into the service collection by
    /// <see cref="Configure"/>. Registration is idempotent by contributing method identity.
    /// </summary>
    public static void Register(Action<IServiceCollection> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);

        // Re-registering the same method replaces its earlier contribution rather than adding a
        // duplicate.
        Registrations.RemoveAll(r => r.Method == configure.Method);
        // Identity is the MethodInfo alone, so delegates from one lambda with different captured
        // state count as one, and the newer one wins.
        Registrations.Add(configure);
        Version++;
    }

    /// <summary>
    /// Registers a runtime default for <typeparamref name="T"/>. The most recently registered
    /// default is returned by <see cref="GetDefault{T}"/>.
    /// </summary>
    /// <remarks>
    /// The caller's assembly is used as ownership; a later default from the same assembly
    /// replaces its earlier one.
    /// </remarks>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterDefault<T>(T service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);
        // NoInlining keeps this method's own frame, so the owner is its direct caller and not that
        // caller's caller.
        var owner = System.Reflection.Assembly.GetCallingAssembly();
        if (!Defaults.TryGetValue(typeof(T), out var registrations))
            Defaults[typeof(T)] = registrations = [];
        // Only the same owner's entry is replaced. Other assemblies' defaults stay underneath, so
        // removing the newest exposes the previous one.
        registrations.RemoveAll(registration => registration.Owner == owner);
        registrations.Add(new(service, owner));
        Version++;
    }

    public static T? GetDefault<T>() where T : class
        => Defaults.TryGetValue(typeof(T), out var registrations) && registrations.Count > 0
            ? registrations[^1].Service as T : null;

    /// <summary>
    /// Applies every contributed registration. A re-entrant call for the same collection
    /// instance on the same thread is ignored.
    /// </summary>
    public static void Configure(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // guard against re-entrant configuration of the same collection on this thread
        var configuring = _configuring ??= new(ReferenceEqualityComparer.Instance);
        if (!configuring.Add(services))
            return;

        try
        {
            // This pass runs over a copy, so registrations added meanwhile cannot break
            // enumeration. They are picked up by the replay below.
            var snapshot = Registrations.ToArray();
            var before = Version;
            foreach (var registration in snapshot)
                registration(services);
            // RegisterDefault also moves Version. The replay then finds no new method and ends.
            if (Version == before)
                return;

            // a registration can contribute further registrations while the current pass is
            // still running; replay that new delta until quiescent
            var configured = new HashSet<System.Reflection.MethodInfo>();
            // Tracking is by method, so a contribution replaced during the pass is not run again.
            // Each method runs at most once per call.
            foreach (var registration in snapshot)
                configured.Add(registration.Method);

            bool configuredAny;
            do
            {
                configuredAny = false;
                foreach (var registration in Registrations.ToArray())
                    if (configured.Add(registration.Method))
                    {
                        registration(services);
                        configuredAny = true;
                    }
            }
            while (configuredAny);
        }
        finally
        {
            // This is in finally so a throwing registration does not leave the collection
            // permanently ignored on this thread.
            configuring.Remove(services);
        }
    }

    /// <summary>
    /// Removes all platform state, contributed service registrations and defaults originating
    /// from an assembly.
    /// </summary>
    public static void UnregisterAssembly(System.Reflection.Assembly assembly)
    {
        PlatformState.RemoveAll(share => share.Method.DeclaringType?.Assembly == assembly);
        Registrations.RemoveAll(r => r.Method.DeclaringType?.Assembly == assembly);
        Version++;

        // The dictionary is copied because emptied entries are removed inside the loop.
        foreach (var pair in Defaults.ToArray())
        {
            // An entry is dropped if the assembly defines the service type, registered it, or
            // defines the instance's concrete type.
            pair.Value.RemoveAll(registration =>
                pair.Key.Assembly == assembly || registration.Owner == assembly
                || registration.Service.GetType().Assembly == assembly);
            if (pair.Value.Count == 0)
                Defaults.Remove(pair.Key);
        }
    }
}
