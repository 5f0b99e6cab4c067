namespace MelreTra.DependencyInjection;

/// <summary>
/// Host-owned context consumed by composable service registration modules.
/// </summary>
/// <param name="HostKind">The runtime host kind being registered.</param>
/// <param name="ProjectPath">Installed-state path, or empty when no project state exists.</param>
/// <param name="InstanceName">Stable identity for singleton bootstrap services.</param>
public sealed record EngineServiceContext(
    EngineHostKind HostKind,
    string ProjectPath = "",
    string InstanceName = "MelreTra");
