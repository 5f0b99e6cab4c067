namespace MelreTra;

/// <summary>Owns one cancellation callback. Disposing before cancellation removes that callback without running it. Disposing the source drops its callbacks.</summary>
public readonly struct BCancellationRegistration : IDisposable, IEquatable<BCancellationRegistration>
{
    private readonly BCancellationSource.RegistrationNode? _node;

    /// <summary>
    /// Only a source creates a registration with a node; default registrations do nothing on
    /// Dispose.
    /// </summary>
    internal BCancellationRegistration(BCancellationSource.RegistrationNode node) => _node = node;

    /// <summary>Removes the callback if it has not run yet.</summary>
    public void Dispose() => _node?.Dispose();

    /// <summary>
    /// Registrations are equal only when they share the same node; two default registrations are
    /// equal.
    /// </summary>
    public bool Equals(BCancellationRegistration other) => ReferenceEquals(_node, other._node);
    public override bool Equals(object? value) => value is BCancellationRegistration registration && Equals(registration);
    public override int GetHashCode() => _node?.GetHashCode() ?? 0;
    public static bool operator ==(BCancellationRegistration left, BCancellationRegistration right) => left.Equals(right);
    public static bool operator !=(BCancellationRegistration left, BCancellationRegistration right) => !left.Equals(right);
}
