namespace MelreTra;

/// <summary>Cancellation observer analogous to <c>System.Threading.CancellationToken</c>.</summary>
public readonly struct BCancellationToken : IEquatable<BCancellationToken>
{
    private readonly BCancellationSource? _source;

    internal BCancellationToken(BCancellationSource source) => _source = source;

    /// <summary>Default token that cannot be canceled.</summary>
    public static BCancellationToken None => default;

    /// <summary>False only for <see cref="None"/>.</summary>
    public bool CanBeCanceled => _source is not null;

    /// <summary>True after the owning source requested cancellation.</summary>
    public bool IsCancellationRequested => _source?.IsCancellationRequested ?? false;

    /// <summary>Throws <see cref="BOperationCanceledException"/> when cancellation was requested.</summary>
    public void ThrowIfCancellationRequested()
    {
        // The exception carries this token so AsyncOperation can report which token canceled it.
        if (IsCancellationRequested)
            throw new BOperationCanceledException(this);
    }

    /// <summary>Invoked synchronously during <see cref="BCancellationSource.Cancel"/>; registering on an already-canceled token invokes immediately on the caller thread. Exceptions from callbacks run by cancellation are diagnosed and do not alter cancellation.</summary>
    public BCancellationRegistration Register(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // The default token never registers and returns a registration that does nothing.
        return _source?.Register(callback) ?? default;
    }

    /// <summary>
    /// Tokens are equal only when they come from the same source; all default tokens are equal.
    /// </summary>
    public bool Equals(BCancellationToken other) => ReferenceEquals(_source, other._source);
    public override bool Equals(object? value) => value is BCancellationToken token && Equals(token);
    public override int GetHashCode() => _source?.GetHashCode() ?? 0;
    public static bool operator ==(BCancellationToken left, BCancellationToken right) => left.Equals(right);
    public static bool operator !=(BCancellationToken left, BCancellationToken right) => !left.Equals(right);
}
