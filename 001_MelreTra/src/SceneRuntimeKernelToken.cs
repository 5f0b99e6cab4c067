namespace MelreTra;

/// <summary>
/// Identifies one runtime kernel measurement.
/// </summary>
/// <param name="Cookie">Recorder-issued kernel handle.</param>
/// <param name="Started">Initial recorder tick.</param>
/// <param name="Allocated">Initial thread allocated-byte counter.</param>
/// <remarks>
/// Callers receive this value only through the disposable returned by
/// <see cref="SceneRuntimeDiagnostics.MeasureKernel"/>. The values remain
/// meaningful only to the recorder that issued them.
/// </remarks>
public readonly record struct SceneRuntimeKernelToken(
    long Cookie,
    long Started,
    long Allocated);
