/*
 * Tracks cancellation callbacks in a doubly linked list of RegistrationNode objects and runs them
 * once, in registration order, when Cancel is called. Register appends a node and returns a
 * registration; disposing that registration calls Remove to unlink the node. Dispose drops every
 * callback without running it. No locking is done anywhere in the class.
 */
namespace MelreTra;

/// <summary>Cooperative cancellation owner independent of the .NET CoreLib token types.</summary>
public sealed class BCancellationSource : IDisposable
{
    private bool _isCancellationRequested;
    private bool _disposed;
    private RegistrationNode? _first;
    private RegistrationNode? _last;

    /// <summary>Token for passing to cooperative async work. Cancellation callbacks use <see cref="BCancellationToken.Register(Action)"/>.</summary>
    public BCancellationToken Token => new(this);

    /// <summary>True once cancellation has been requested; remains true after disposal.</summary>
    public bool IsCancellationRequested => _isCancellationRequested;

    /// <summary>Requests cancellation exactly once. False means cancellation was already requested; a disposed source throws.</summary>
    public bool Cancel()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_isCancellationRequested)
            return false;

        _isCancellationRequested = true;

        // snapshot the registrations before any callback runs
        for (var node = _first; node is not null; node = node.Next)
            node.CancellationNext = node.Next;

        // The CancellationNext chain is separate from Next, so a callback that disposes a later
        // registration can unlink it through Remove without breaking this walk. That node's
        // callback is cleared by Detach, so Invoke then skips it.
        var notifications = _first;
        // Emptying the list before any callback runs means a registration disposed during the
        // callbacks finds no head or tail equal to itself, so the list stays empty.
        _first = null;
        _last = null;
        try
        {
            while (notifications is not null)
            {
                var node = notifications;
                notifications = node.CancellationNext;
                node.CancellationNext = null;
                // Detaching before invoking makes disposing this registration from inside its own
                // callback a no-op.
                node.DetachOwner();
                node.Invoke();
            }
        }
        finally
        {
            // Links remain here only if something escaped the loop; the remaining nodes are
            // unchained and their callbacks never run.
            while (notifications is not null)
            {
                var next = notifications.CancellationNext;
                notifications.CancellationNext = null;
                notifications = next;
            }
        }

        return true;
    }

    /// <summary>Releases registrations. established cancellation remains visible through <see cref="IsCancellationRequested"/>.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Cancellation state is kept; only the callbacks are released, and none of them run.
        _disposed = true;
        var node = _first;
        _first = null;
        _last = null;
        while (node is not null)
        {
            var next = node.Next;
            node.Detach();
            node = next;
        }
    }

    internal BCancellationRegistration Register(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A late registration runs its callback right away on the caller, outside the try/catch
        // that Cancel uses, so any exception reaches the caller. The default registration returned
        // has no node, and disposing it does nothing.
        if (_isCancellationRequested)
        {
            callback();
            return default;
        }

        var node = new RegistrationNode(this, callback);
        if (_last is null)
        {
            _first = node;
        }
        else
        {
            _last.Next = node;
            node.Previous = _last;
        }

        _last = node;
        return new BCancellationRegistration(node);
    }

    /// <summary>
    /// Example: during Cancel with nodes A then B, disposing B from A's callback finds B.Previous
    /// still pointing at the detached A and _last already null. Only A's stale Next changes, and
    /// the emptied list stays empty.
    /// </summary>
    private void Remove(RegistrationNode node)
    {
        var previous = node.Previous;
        if (previous is not null)
            previous.Next = node.Next;
        else if (ReferenceEquals(_first, node))
            _first = node.Next;

        var next = node.Next;
        if (next is not null)
            next.Previous = node.Previous;
        else if (ReferenceEquals(_last, node))
            _last = node.Previous;

        node.Detach();
    }

    internal sealed class RegistrationNode(BCancellationSource? owner, Action? callback) : IDisposable
    {
        private BCancellationSource? _owner = owner;
        private Action? _callback = callback;

        internal RegistrationNode? Previous { get; set; }
        internal RegistrationNode? Next { get; set; }
        internal RegistrationNode? CancellationNext { get; set; }

        public void Dispose() => _owner?.Remove(this);

        internal void Invoke()
        {
            // Clearing the callback before the call means each node runs at most once.
            var callback = _callback;
            _callback = null;
            if (callback is null)
                return;

            try { callback(); }
            catch (Exception ex)
            {
                AsyncHostBridge.WriteDiagnostic($"Unhandled BTask cancellation callback exception: {ex}");
            }
        }

        internal void Detach()
        {
            DetachOwner();
            _callback = null;
        }

        internal void DetachOwner()
        {
            _owner = null;
            Previous = null;
            Next = null;
        }
    }
}
