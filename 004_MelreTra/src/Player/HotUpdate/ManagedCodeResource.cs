using System;
using MelreTra;

namespace MelreTra.Player.HotUpdate;

/// <summary>
/// Owns managed-code bytes together with an optional lease that is released on disposal.
/// Callers must copy any data that they intend to retain after disposal.
/// </summary>
public sealed class ManagedCodeResource : IDisposable
{
    private IDisposable? _lease;

    public ReadOnlyMemory<byte> bytes { get; }

    public ManagedCodeResource(ReadOnlyMemory<byte> bytes, IDisposable? lease = null)
    {
        this.bytes = bytes;
        _lease = lease;
    }

    public void Dispose()
    {
        // Clearing the field before disposing makes repeated Dispose calls release the lease at
        // most once.
        IDisposable? lease = _lease;
        _lease = null;
        lease?.Dispose();
    }
}
