namespace MelreTra.DependencyInjection;

/// <summary>
/// No-dependency provider for services that do not require the resolver parameter.
/// </summary>
public sealed class EmptyServiceProvider : IServiceProvider
{
    public static EmptyServiceProvider Instance { get; } = new();

    private EmptyServiceProvider() { }

    /// <summary>
    /// Only a request for IServiceProvider gets a non-null answer, and it is this provider itself.
    /// </summary>
    public object? GetService(Type serviceType) =>
        serviceType == typeof(IServiceProvider) ? this : null;
}
