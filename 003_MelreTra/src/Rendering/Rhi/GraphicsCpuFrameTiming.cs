namespace MelreTra.Rendering.Rhi;

/// <summary>Backend-neutral CPU timestamps for one graphics frame.</summary>
/// <remarks>Kept separate from <see cref="GraphicsFrameTiming"/> so ordinary
/// frame averages keep their compact wire shape. Values are snapshot-local
/// ticks; compare them with the same timestamp source, not across processes.</remarks>
public record struct GraphicsCpuFrameTiming
{
    /// <summary>
    /// Frame number the timestamps belong to; the tick fields after it are points within that
    /// frame, and spans come from subtracting two of them.
    /// </summary>
    public long Frame { get; set; }
    public long AcquireStartTicks { get; set; }
    public long AcquireEndTicks { get; set; }
    public long FrameFenceEndTicks { get; set; }
    public long RetireEndTicks { get; set; }
    public long ResizeEndTicks { get; set; }
    public long RecordingEndTicks { get; set; }
    public long PresentStartTicks { get; set; }
    public long SubmitStartTicks { get; set; }
    public long SubmitEndTicks { get; set; }
    public long QueriesEndTicks { get; set; }
    public long SwapStartTicks { get; set; }
    public long SwapEndTicks { get; set; }
    /// <summary>
    /// Counts of resources retired this frame and those still waiting to retire.
    /// </summary>
    public int RetiredResources { get; set; }
    public int PendingRetirements { get; set; }
}
