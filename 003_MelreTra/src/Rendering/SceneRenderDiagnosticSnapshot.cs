namespace MelreTra.Rendering;

/// <summary>
/// Immutable, self-describing diagnostic sample emitted by a renderer implementation.
///
/// <para>
/// This contract deliberately exposes primitive observations rather than a concrete
/// <see cref="System.Diagnostics.Stopwatch"/>.
/// </para>
/// </summary>
public sealed record SceneRenderDiagnosticSnapshot
{
    public bool Completed { get; init; }

    public bool BeforeCleanup { get; init; }

    public int CameraCount { get; init; }

    public int RenderDepth { get; init; }

    /// <summary>
    /// Raw ticks are kept beside milliseconds so a reader can compute ratios without depending on
    /// the timer frequency.
    /// </summary>
    public long TotalTicks { get; init; }

    public double TotalMilliseconds { get; init; }

    public long TotalAllocatedBytes { get; init; }

    public long NestedRenderTicks { get; init; }

    public double NestedRenderMilliseconds { get; init; }

    public long NestedRenderAllocatedBytes { get; init; }

    /// <summary>
    /// The unattributed values count only cost outside every named sample.
    /// </summary>
    public long UnattributedTicks { get; init; }

    public long UnattributedAllocatedBytes { get; init; }

    public int OverflowRendererTypeOccurrences { get; init; }

    public int OverflowPhaseOccurrences { get; init; }

    public int DroppedScopes { get; init; }

    public int OpenScopes { get; init; }

    /// <summary>
    /// Always starts as an empty array rather than null. Because the type is a record, equality
    /// compares this array by reference, so two snapshots holding equal samples in different arrays
    /// are not equal.
    /// </summary>
    public SceneRenderDiagnosticSample[] Samples { get; init; } = Array.Empty<SceneRenderDiagnosticSample>();
}

/// <summary>
/// Immutable per-entry snapshot.
/// Units are explicit in each member name.
/// </summary>
public readonly record struct SceneRenderDiagnosticSample(
    string Name,
    bool RendererType,
    long Calls,
    long InclusiveTicks,
    long SelfTicks,
    double InclusiveMilliseconds,
    double SelfMilliseconds,
    long AllocatedBytes,
    long SelfAllocatedBytes);
