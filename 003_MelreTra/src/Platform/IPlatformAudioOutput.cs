/*
 * Defines the audio output contract: options checked at construction, a factory that builds
 * outputs, and a buffered output that reports queue capacity and how many frames each submission
 * accepted.
 */
namespace MelreTra.Platform;

public readonly record struct PlatformAudioDecodeOptions(
    int Frames,
    int Channels,
    int Frequency,
    bool Mono,
    float Gain);

public interface IPlatformAudioOutput : IDisposable
{
    int SampleRate { get; }

    int ChannelCount { get; }

    string Backend { get; }
    long SubmittedFrames { get; }
    long CompletedFrames { get; }
    long DroppedFrames { get; }
    int PendingBuffers { get; }

    void Submit(ReadOnlySpan<float> interleavedSamples);

    /// <summary>
    /// Returning null by default lets outputs that do not track underruns or buffered latency skip
    /// these members.
    /// </summary>
    long? UnderrunEvents => null;

    double? BufferedMilliseconds => null;
}

public interface IPlatformAudioOutputFactory
{
    IPlatformAudioOutput CreateDefault(int sampleRate, int channelCount);

    /// <summary>
    /// The default overload passes on only the sample rate and channel count, so BufferMilliseconds
    /// is ignored unless an implementation overrides it.
    /// </summary>
    IPlatformAudioOutput CreateDefault(PlatformAudioOutputOptions options) =>
        CreateDefault(options.SampleRate, options.ChannelCount);
}

public readonly record struct PlatformAudioOutputOptions
{
    public int SampleRate { get; }
    public int ChannelCount { get; }
    public int BufferMilliseconds { get; }

    /// <summary>
    /// Creating the struct with default skips this constructor and leaves every field zero.
    /// </summary>
    public PlatformAudioOutputOptions(
        int sampleRate,
        int channelCount,
        int bufferMilliseconds = 120)
    {
        // For example, 48000 Hz stereo with the default 120 ms passes all three checks, while 7999
        // Hz or nine channels throws.
        if (sampleRate is < 8000 or > 384000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channelCount is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(channelCount));
        if (bufferMilliseconds is < 20 or > 2000)
            throw new ArgumentOutOfRangeException(nameof(bufferMilliseconds));
        SampleRate = sampleRate;
        ChannelCount = channelCount;
        BufferMilliseconds = bufferMilliseconds;
    }
}

public interface IPlatformBufferedAudioOutput : IPlatformAudioOutput
{
    int CapacityFrames { get; }

    int QueuedFrames { get; }

    int AvailableFrames { get; }

    bool TrySubmit(ReadOnlySpan<float> samples, out int acceptedFrames);

    /// <summary>
    /// The default body only rejects negative counts and otherwise does nothing.
    /// </summary>
    void SetExpectedSubmissionFrames(int frames)
    {
        if (frames < 0) throw new ArgumentOutOfRangeException(nameof(frames));
    }
}
