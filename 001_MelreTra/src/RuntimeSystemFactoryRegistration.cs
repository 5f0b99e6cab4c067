namespace MelreTra;

/// <summary>
/// Ties a system type to a factory building it from services, and its owning assembly.
/// </summary>
internal sealed record RuntimeSystemFactoryRegistration(
    Type SystemType,
    Func<IServiceProvider, ISceneRuntimeSystem> Factory,
    System.Reflection.Assembly Owner);
