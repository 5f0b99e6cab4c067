/*
 * Hosting glue between a native host and the engine runtime. Host events are forwarded to
 * Application, and an assembly registry records default-context host assemblies and their anchor
 * types. HostRuntimeLifetime hands an early-initialized runtime session to its eventual owner.
 * Begin starts a session through the BeforeSplashScreen phase and parks it as pending; Acquire
 * later takes over that session or starts a fresh one. A transferred lifetime leaves disposal of
 * the session to the lifetime that acquired it.
 */
using System.Reflection;

namespace MelreTra.Hosting;

public static class ApplicationHostEvents
{
    public static void NotifyFocusChanged(bool focused) => Application.SetFocus(focused);
    public static void NotifyPauseChanged(bool paused) => Application.SetPaused(paused);
    public static void NotifyLowMemory() => Application.RaiseLowMemory();
}

public static class AssemblyDomains
{
    /// <summary>
    /// Prefers a service attached to the runtime and falls back to the default contribution; the
    /// result is null when neither exists.
    /// </summary>
    public static IAssemblyDomainService? Available =>
        RuntimeServices.GetService<IAssemblyDomainService>() ??
        MelreTra.DependencyInjection.RuntimeServiceContributions.GetDefault<IAssemblyDomainService>();

    public static IAssemblyDomainService Current =>
        Available ?? throw new PlatformNotSupportedException(
            "The platform host has not registered an assembly domain service.");
}

public static class HostAssemblyRegistry
{
    /// <summary>
    /// Keyed by assembly simple name, case-insensitively; a later Register with the same name
    /// replaces the earlier assembly. The lock on this dictionary also guards Anchors and the
    /// Version update.
    /// </summary>
    private static readonly Dictionary<string, Assembly> Assemblies =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> Anchors =
        new(StringComparer.OrdinalIgnoreCase);

    public static int Version { get; private set; }

    public static void RegisterAnchor(Type anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (!anchor.IsVisible || anchor.ContainsGenericParameters)
        {
            throw new ArgumentException("A public closed anchor type is required.", nameof(anchor));
        }
        // Unlike Register, this skips anchors from collectible or non-default assemblies silently
        // instead of rejecting them.
        if (anchor.Assembly.IsCollectible ||
            !(AssemblyDomains.Available?.IsDefaultAssembly(anchor.Assembly) ?? true))
        {
            return;
        }

        Register(anchor.Assembly);
        lock (Assemblies)
        {
            // The first anchor per assembly name wins and bumps Version; nested type names such as
            // Outer+Inner are stored as Outer.Inner.
            if (Anchors.TryAdd(anchor.Assembly.GetName().Name!, anchor.FullName!.Replace('+', '.')))
            {
                Version++;
            }
        }
    }

    public static IReadOnlyDictionary<string, string> GetAnchors()
    {
        lock (Assemblies)
        {
            // Returns a copy so callers can enumerate it without holding the lock.
            return new Dictionary<string, string>(Anchors, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Register(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        if (assembly.IsCollectible ||
            !(AssemblyDomains.Available?.IsDefaultAssembly(assembly) ?? true))
        {
            throw new ArgumentException(
                "A host assembly must belong to the default load context.",
                nameof(assembly));
        }
        lock (Assemblies)
        {
            Assemblies[assembly.GetName().Name!] = assembly;
        }
    }

    public static Assembly? Find(string name)
    {
        lock (Assemblies)
        {
            var assembly = Assemblies.GetValueOrDefault(name);
            // As in Register, without a domain service every assembly counts as default.
            return assembly is null || (AssemblyDomains.Available?.IsDefaultAssembly(assembly) ?? true)
                ? assembly
                : throw new ArgumentException(
                    "A host assembly must belong to the default load context.",
                    nameof(assembly));
        }
    }

    /// <summary>
    /// True only when the assembly registered under this name is the same instance; after a second
    /// assembly named Game is registered, Contains on the first returns false.
    /// </summary>
    public static bool Contains(Assembly assembly) => Find(assembly.GetName().Name!) == assembly;
}

public sealed class HostRuntimeLifetime : IDisposable
{
    private static readonly object Gate = new();
    /// <summary>
    /// At most one lifetime created by Begin waits here for Acquire to claim it.
    /// </summary>
    private static HostRuntimeLifetime? _pendingHost;
    private readonly RuntimeInitializationSession _initializationSession;
    private readonly bool _releasedForHandoff;
    private bool _transferred;
    private bool _disposed;

    private HostRuntimeLifetime(
        RuntimeInitializationSession initializationSession,
        bool releasedForHandoff)
    {
        _initializationSession = initializationSession;
        _releasedForHandoff = releasedForHandoff;
    }

    public RuntimeInitializationSession InitializationSession => _initializationSession;

    public static HostRuntimeLifetime Begin(bool allowRuntimeThreadHandoff = false)
    {
        lock (Gate)
        {
            if (_pendingHost != null)
            {
                throw new InvalidOperationException(
                    "An early engine lifetime is already awaiting its runtime owner.");
            }

            var session = RuntimeLifecycle.BeginSession();
            try
            {
                session.InitializeThrough(RuntimeInitializeLoadType.BeforeSplashScreen, null);
                if (allowRuntimeThreadHandoff)
                {
                    session.ReleaseForHostHandoff();
                }
                return _pendingHost = new HostRuntimeLifetime(session, allowRuntimeThreadHandoff);
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }
    }

    public static HostRuntimeLifetime Acquire()
    {
        lock (Gate)
        {
            if (_pendingHost is { } pending)
            {
                // Ownership moves to the returned lifetime; the pending one is marked transferred
                // so its Dispose leaves the session alone.
                pending._initializationSession.ClaimHostHandoff();
                pending._transferred = true;
                _pendingHost = null;
                return new HostRuntimeLifetime(pending._initializationSession, false);
            }

            // Monitor locks are reentrant, so calling Begin while holding Gate works. Clearing
            // _pendingHost keeps the newly created lifetime from being handed out again.
            var created = Begin();
            _pendingHost = null;
            return created;
        }
    }

    public void InitializeThrough(
        RuntimeInitializeLoadType phase,
        IEnumerable<Assembly>? assemblies = null)
    {
        ObjectDisposedException.ThrowIf(_disposed || _transferred, this);
        _initializationSession.InitializeThrough(phase, assemblies);
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return;
            }
            if (!_transferred)
            {
                // A session released for host handoff is claimed back before it is disposed.
                if (_releasedForHandoff)
                {
                    _initializationSession.ClaimHostHandoff();
                }
                _initializationSession.Dispose();
            }
            _disposed = true;
            if (ReferenceEquals(_pendingHost, this))
            {
                _pendingHost = null;
            }
        }
    }
}
