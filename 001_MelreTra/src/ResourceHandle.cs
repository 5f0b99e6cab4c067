using System;

namespace MelreTra
{
    /// <summary>
    /// Owns one strong reference to a loaded asset.
    /// Owners should dispose deterministically.
    /// </summary>
    public sealed class ResourceHandle<T> : IDisposable
        where T : class
    {
        private Action _release;

        internal ResourceHandle(T asset, Action release)
        {
            this.asset = asset ?? throw new ArgumentNullException(nameof(asset));
            _release = release ?? throw new ArgumentNullException(nameof(release));
        }

        public T asset { get; }
        public bool isValid => _release != null;

        public void Dispose()
        {
            // Clearing the release first makes Dispose idempotent. The release runs at most once,
            // and isValid turns false.
            var release = _release;
            _release = null;
            release?.Invoke();
        }
    }
}
