/*
 * Contract between the host and hot-update modules: a version number, a module context with
 * release id, host services, host capabilities and a service registry, and that registry's export
 * and lookup operations.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace MelreTra.Player.HotUpdate;

public static class HotUpdateContract
{
    public const int CurrentVersion = 1;
}

public interface IHotUpdateModuleContext
{
    string ReleaseId { get; }

    IServiceProvider HostServices { get; }

    IHotUpdateServiceRegistry Services { get; }

    IReadOnlySet<string> HostCapabilities { get; }
}

public enum HotServiceReplacementPolicy
{
    Exclusive,
    Replaceable,
    Multiple
}

/// <summary>
/// Extends IServiceProvider, so the registry can be passed wherever standard service resolution is
/// expected.
/// </summary>
public interface IHotUpdateServiceRegistry : IServiceProvider
{
    /// <summary>
    /// Registers service under TContract; when no policy is passed, Exclusive applies.
    /// </summary>
    void Export<TContract>(
        TContract service,
        HotServiceReplacementPolicy policy = HotServiceReplacementPolicy.Exclusive)
        where TContract : class;

    IReadOnlyList<TContract> GetAll<TContract>() where TContract : class;
}
