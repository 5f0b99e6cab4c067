/*
 * Resolves singletons straight from an unbuilt service collection, so bootstrap code can use them
 * before a real provider exists. Each lookup takes the last matching registration and returns its
 * stored instance, or builds one with itself as the provider so dependencies resolve recursively.
 * Each built instance is written back into the collection, so later lookups reuse it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.DependencyInjection;

/// <summary>
/// Service provider for singleton services during host bootstrap, before the graph is built.
/// </summary>
public sealed class BootstrapServiceResolver : IServiceProvider
{
    private IServiceCollection _services;
    private readonly HashSet<Type> _resolving;

    public BootstrapServiceResolver(IServiceCollection services)
    {
        _services = services;
        _resolving = new HashSet<Type>();
    }

    /// <summary>
    /// Returns the most recently registered singleton bootstrap service of the given type.
    /// </summary>
    public T GetRequiredService<T>() where T : class
        => (T)(GetService(typeof(T)) ?? throw new InvalidOperationException(
            $"Missing bootstrap service '{typeof(T)}'."));

    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IServiceProvider)) return this;

        // Keyed registrations are skipped; when a type is registered twice, the later one wins.
        var descriptor = _services.LastOrDefault(item => item.ServiceType == serviceType && !item.IsKeyedService);
        if (descriptor is null) return null;

        var instance = descriptor.ImplementationInstance;
        if (instance is not null) return instance;

        if (descriptor.Lifetime != ServiceLifetime.Singleton)
            throw new InvalidOperationException($"Bootstrap service '{serviceType}' must be a singleton.");
        // A type already in the set is still being built further up this call chain, so it is
        // rejected instead of recursing endlessly; the finally block clears the entry even when
        // building fails.
        if (!_resolving.Add(serviceType))
            throw new InvalidOperationException($"Circular bootstrap service dependency: '{serviceType}'.");
        try
        {
            instance = descriptor.ImplementationFactory is { } factory
                ? factory(this)
                : ActivatorUtilities.CreateInstance(this, descriptor.ImplementationType!);
            // A disposable built here would have no owner, so it is disposed at once and rejected.
            if (instance is IDisposable or IAsyncDisposable)
            {
                if (instance is IDisposable disposable) disposable.Dispose();
                else ((IAsyncDisposable)instance).DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw new InvalidOperationException(
                    $"Disposable bootstrap service '{serviceType}' must be supplied as a host-owned instance.");
            }
            // The descriptor is replaced at the same index, so it stays the last match for this
            // type.
            _services[_services.IndexOf(descriptor)] = ServiceDescriptor.Singleton(serviceType, instance);
            return instance;
        }
        finally { _resolving.Remove(serviceType); }
    }
}
