using System;

namespace MelreTra
{
    /// <summary>
    /// Tracks and limits runtime memory reservations used by managed asynchronous work.
    ///
    /// A lease should be disposed immediately after the corresponding buffer is released.
    /// This type only accounts for how much memory callers have chosen to reserve.
    /// </summary>
    public sealed class MemoryBudget
    {
        private long _limit;

        public MemoryBudget(long limitBytes)
        {
            LimitBytes = limitBytes;
        }

        public event Action<MemoryBudget> LimitChanged;

        public long LimitBytes
        {
            get => _limit;
            set
            {
                ArgumentOutOfRangeException.ThrowIfNegative(value);
                // Setting the same value again raises no LimitChanged event.
                if (_limit == value) return;

                _limit = value;
                LimitChanged?.Invoke(this);
            }
        }

        public long ReservedBytes { get; private set; }

        /// <summary>
        /// The limit may be lowered below what is already reserved, so this is clamped. Limit 100
        /// with 150 reserved gives 0, not -50.
        /// </summary>
        public long AvailableBytes => Math.Max(0, _limit - ReservedBytes);

        public long RejectedRequests { get; private set; }

        public bool TryReserve(long bytes, out Lease lease)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(bytes);

            // A zero-byte request always succeeds, even when nothing is available.
            if (bytes > AvailableBytes)
            {
                RejectedRequests++;
                lease = null;
                return false;
            }

            ReservedBytes += bytes;
            lease = new Lease(this, bytes);
            return true;
        }

        public sealed class Lease : IDisposable
        {
            private MemoryBudget _owner;

            internal Lease(MemoryBudget owner, long bytes)
            {
                _owner = owner;
                Bytes = bytes;
            }

            public long Bytes { get; }

            /// <summary>
            /// Dispose can be called more than once. Clearing the owner first means the bytes are
            /// returned only once.
            /// </summary>
            public void Dispose()
            {
                var owner = _owner;
                if (owner == null) return;

                _owner = null;
                owner.ReservedBytes -= Bytes;
            }
        }
    }
}
