namespace MelreTra;

/// <summary>Cancellation signal converted by <see cref="AsyncOperation"/> to terminal cancellation.</summary>
public sealed class BOperationCanceledException(BCancellationToken cancellationToken)
    : Exception("The MelreTra operation was canceled.")
{
    /// <summary>
    /// The token is kept for AsyncOperation to pass on when it ends as canceled.
    /// </summary>
    public BCancellationToken CancellationToken { get; } = cancellationToken;
}
