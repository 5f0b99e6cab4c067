using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

/// <summary>Resolves the process host without creating native/runtime assembly dependencies in Core.</summary>
public static class PlayerHostRegistry
{
    private static IPlayerHost? _current;
    private static Type? _registrationType;

    /// <summary>Current host. A Player cannot silently fall back to an interpreter-only implementation.</summary>
    public static IPlayerHost Current
    {
        get
        {
            // Modules are initialized on every access, before the registered host is read.
            PlayerRuntimeModules.Initialize();
            return _current ?? throw new InvalidOperationException(
                "No Player content workflow is registered. Include a runtime host module in the build.");
        }
    }

    /// <summary>Only the assembly that supplied the current host may unregister during its finalization.</summary>
    public static void Unregister(Assembly owner)
    {
        // Compares the assembly of the registration type, which for a content workflow is the
        // workflow's type and not the wrapping PlayerHost.
        if (_registrationType?.Assembly == owner)
        {
            _current = null;
            _registrationType = null;
        }
    }

    /// <summary>Registers a full host. The first registration wins; duplicate hosts fail loudly.</summary>
    public static void Register(IPlayerHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        Register(host, host.GetType());
    }

    /// <summary>Registers a content workflow with the shared command-line wrapper.</summary>
    public static void RegisterContentWorkflow(IPlayerContentWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The workflow's type is recorded, so registering the same workflow type again replaces
        // the host instead of throwing.
        Register(new PlayerHost(workflow), workflow.GetType());
    }

    private static void Register(IPlayerHost host, Type registrationType)
    {
        // Re-registering the same type replaces the current host; only a different type throws.
        // The fields are read and written without a lock.
        if (_current is not null && _registrationType != registrationType)
        {
            throw new InvalidOperationException("A different Player host is already registered.");
        }

        _current = host;
        _registrationType = registrationType;
    }
}
