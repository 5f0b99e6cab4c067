namespace MelreTra.Platform;

/// <summary>
/// Incremental host SHA-256 digest state.
/// </summary>
public interface IPlatformIncrementalSha256 : IDisposable
{
    /// <summary>Adds the next input bytes in stream order.</summary>
    void Append(ReadOnlySpan<byte> input);

    /// <summary>Writes the 32-byte digest.</summary>
    void FinalizeHash(Span<byte> destination);

    /// <summary>Restarts the same allocation for a new digest.</summary>
    void Reset();
}

/// <summary>Host-selected SHA-256 service.</summary>
public interface IPlatformSha256Service
{
    /// <summary>Begins incremental ordered hashing without retaining the whole input.</summary>
    IPlatformIncrementalSha256 CreateIncremental();

    /// <summary>True only when the current host can hash this many bytes asynchronously.</summary>
    bool CanComputeAsync(long byteCount);

    /// <summary>
    /// Starts asynchronous hashing of the input, or returns null when the host
    /// cannot do so.
    /// </summary>
    IPlatformSha256Operation? TryBegin(ReadOnlySpan<byte> input);
}

/// <summary>Cooperative asynchronous hash operation.</summary>
public interface IPlatformSha256Operation : IDisposable
{
    /// <summary>
    /// Poll until this leaves Running, then read Result on Succeeded or Exception on Failed.
    /// </summary>
    PlatformHashOperationStatus Status { get; }
    /// <summary>
    /// Unlike FinalizeHash, which writes 32 bytes, this gives the digest as a string.
    /// </summary>
    string? Result { get; }
    Exception? Exception { get; }
    void Poll();
}
