namespace MelreTra.Platform;

/// <summary>
/// Host-owned streaming audio reader. Platform adapters keep codec and
/// container state internal so the engine never exposes SDK or host values.
/// </summary>
public interface IPlatformAudioSampleReader : IDisposable
{
    /// <summary>Output channel count.</summary>
    int Channels { get; }

    /// <summary>Output sample frequency in Hertz.</summary>
    int Frequency { get; }

    /// <summary>Total output frames when the source can report them, or 0.</summary>
    int Samples { get; }

    /// <summary>Next output frame that <see cref="Read"/> will produce.</summary>
    int Position { get; }

    /// <summary>
    /// Fill <paramref name="buffer"/> with interleaved floating-point samples.
    /// </summary>
    /// <returns>
    /// The frames written, or 0 at end of stream.
    /// </returns>
    int Read(float[] buffer, int offset, int count);

    /// <summary>Move toward the output frame nearest <paramref name="frame"/>.</summary>
    void Seek(int frame);

    /// <summary>
    /// Default interface member: implementations that do not override it always report false.
    /// </summary>
    bool HasPendingSamples => false;
}
