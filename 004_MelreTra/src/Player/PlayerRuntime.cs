/*
 * Content and host contracts for the player: the workflow configures services, opens a workspace,
 * activates startup resources, starts diagnostics and prepares runtime content asynchronously,
 * while the host runs the player, resolves a default project path, and creates or validates
 * runtime sessions.
 */
using MelreTra.Build;
using MelreTra.Hosting;
using MelreTra.ProjectSystem;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

public interface IPlayerContentWorkflow
{
    void ConfigureServices(IServiceCollection services);

    RuntimeWorkspace OpenWorkspace(string projectPath, IServiceProvider services);

    /// <summary>
    /// Returns an IDisposable tied to the given startup descriptor and service provider.
    /// </summary>
    IDisposable ActivateStartupResources(PlayerStartupDescriptor startup, IServiceProvider services);

    IPlayerStartupLog StartDiagnostics(PlayerStartupDescriptor startup, string persistentDataPath);

    /// <summary>
    /// Needs only the player root, unlike StartDiagnostics, which also takes a startup descriptor
    /// and a persistent data path.
    /// </summary>
    IPlayerStartupLog StartFailureDiagnostics(string playerRoot);

    PlayerRuntimeDiagnostics Diagnostics { get; }

    /// <summary>
    /// Takes a workspace plus the host's service descriptors and a startup provider; cancellation
    /// goes through the BCancellationToken.
    /// </summary>
    BValueTask<IPlayerRuntimeContent> PrepareAsync(
        RuntimeWorkspace workspace,
        string persistentDataPath,
        IReadOnlyList<ServiceDescriptor> hostServices,
        IServiceProvider startupServices,
        BCancellationToken cancellationToken);
}

public interface IPlayerHost
{
    int Run(IServiceCollection services, string[] arguments);

    string ResolveDefaultProjectPath(IServiceCollection services, string playerDirectory);

    IPlayerRuntimeSession CreateRuntimeSession(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter,
        string persistentDataPath);

    /// <summary>
    /// Takes the same four arguments as CreateRuntimeSession, so a setup can be checked with the
    /// inputs later used to create a session.
    /// </summary>
    void Validate(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter,
        string persistentDataPath);
}
