/*
 * Pool contract: items leave through Get, TryGet or Rent and return through Release or TryRelease,
 * with counts, limits and statistics.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelreTra;

public interface IObjectPool<T> : IDisposable where T : class
{
    int CountActive { get; }
    int CountInactive { get; }
    int CountAll { get; }
    int MaxSize { get; }
    int MaxActive { get; }
    bool IsDisposed { get; }
    PoolStatistics Statistics { get; }
    T Get();
    /// <summary>
    /// MaybeNullWhen(false) tells nullability analysis that item may be null when this returns
    /// false.
    /// </summary>
    bool TryGet([MaybeNullWhen(false)] out T item);
    PooledObject<T> Rent();
    void Release(T item);
    bool TryRelease(T item);
    int Prewarm(int targetInactiveCount);
    int Trim(int targetInactiveCount = 0);
    void Clear();
}
