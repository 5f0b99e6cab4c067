/*
 * Lends reusable objects. Get and TryGet pop the most recently cached object or call the factory,
 * record the rental with a new generation number, then run onGet. Release, TryRelease and
 * PooledObject disposal remove the rental and run onRelease, then either cache the object while
 * fewer than MaxSize are inactive and the pool is not disposed, or destroy it through onDestroy.
 * The inactive stack and the _cached set always hold the same objects, so ownership checks need no
 * stack scan. Every public mutator runs inside BeginOperation, whose busy flag rejects a callback
 * that calls back into the same pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MelreTra;

/// <summary>
/// Single-threaded object pool using a reference-equality dictionary for active rentals,
/// an inactive stack, and a reference-equality set for cached uniqueness. Callbacks
/// must not recursively mutate the same pool. Objects whose callbacks fail are destroyed.
/// </summary>
public class ObjectPool<T> : IObjectPool<T>, IDisposable where T : class
{
    /// <summary>
    /// Maps each rented object to its rental generation; reference equality keeps two distinct
    /// objects apart even when T overrides Equals.
    /// </summary>
    private readonly Dictionary<T, long> _active = new(ReferenceEqualityComparer.Instance);
    private readonly Func<T> _create;
    private readonly Action<T>? _onGet, _onRelease, _onDestroy;
    private readonly Stack<T> _inactive;
    /// <summary>
    /// Lets Release tell a double release (object sits here) from a foreign object, and lets Owns
    /// answer without walking the stack.
    /// </summary>
    private readonly HashSet<T> _cached = new(ReferenceEqualityComparer.Instance);
    private bool _busy;
    /// <summary>
    /// Pre-incremented for every rental, so the first rental gets generation 1 and a re-rented
    /// object always gets a larger number than any earlier handle holds.
    /// </summary>
    private long _generation;
    private int _peakActive;
    private long _created, _gets, _reused, _released, _destroyed;

    public int CountActive => _active.Count;
    public int CountInactive => _inactive.Count;
    public int CountAll => CountActive + CountInactive;
    public int MaxSize { get; }
    public int MaxActive { get; }
    public bool IsDisposed { get; private set; }
    /// <summary>
    /// Builds a new snapshot on each read; later pool activity does not change a snapshot already
    /// taken.
    /// </summary>
    public PoolStatistics Statistics => new(CountActive, CountInactive, _peakActive, _created, _gets, _reused, _released, _destroyed);

    /// <summary>
    /// Active and inactive objects count against different limits. Keep <paramref name="maxActive"/>
    /// no greater than maxSize so releases never create or destroy an object.
    /// </summary>
    public ObjectPool(Func<T> create, Action<T>? onGet = null, Action<T>? onRelease = null, Action<T>? onDestroy = null, int maxSize = 100, int defaultCapacity = 0, int maxActive = int.MaxValue)
    {
        // maxSize must be at least 1, defaultCapacity must lie between 0 and maxSize, and
        // maxActive must be at least 1.
        ArgumentNullException.ThrowIfNull(create);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSize, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(defaultCapacity);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(defaultCapacity, maxSize);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxActive, 1);
        // The empty call makes sure the static constructor of PoolMethodPreparation has run for
        // this T before the pool is used.
        PoolMethodPreparation<T>.Prepare();
        _create = create;
        _onGet = onGet;
        _onRelease = onRelease;
        _onDestroy = onDestroy;
        MaxSize = maxSize;
        MaxActive = maxActive;
        // defaultCapacity only presizes the stack; no objects are created until Get or Prewarm.
        _inactive = new Stack<T>(defaultCapacity);
    }

    public T Get()
    {
        // Disposing the guard clears the busy flag even when TryGetCore throws, so one failed call
        // does not lock the pool.
        using var _ = BeginOperation();
        if (!TryGetCore(out T item)) throw new InvalidOperationException("The pool's active rental limit was reached.");
        return item;
    }

    public bool TryGet([MaybeNullWhen(false)] out T item)
    {
        using var _ = BeginOperation();
        return TryGetCore(out item);
    }

    public PooledObject<T> Rent()
    {
        T item = Get();
        // Get leaves the object in _active, so this lookup reads the generation it was just given.
        return new PooledObject<T>(this, item, _active[item]);
    }

    public void Release(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        using var _ = BeginOperation();
        // The rental is removed before onRelease runs, so a throwing callback still ends the
        // rental.
        if (!_active.Remove(item)) throw new InvalidOperationException(_cached.Contains(item) ? "Object was already released." : "Object does not belong to this pool or is no longer active.");
        ReturnCore(item);
    }

    public bool TryRelease(T item)
    {
        using var _ = BeginOperation();
        // Null, foreign and already released objects give false, but an exception from onRelease
        // or onDestroy still propagates.
        if (item is null || !_active.Remove(item)) return false;
        ReturnCore(item);
        return true;
    }

    /// <summary>Reports whether the object was created by and has not yet been destroyed by this pool.</summary>
    public bool Owns(T item) => item != null && (_active.ContainsKey(item) || _cached.Contains(item));
    public bool IsActive(T item) => item != null && _active.ContainsKey(item);

    public int Prewarm(int targetInactiveCount)
    {
        using var _ = BeginOperation();
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        ValidateInactiveCount(targetInactiveCount);
        // With a target of 10 and 4 inactive, 6 objects are created; a pool already at or above
        // the target creates none and returns 0.
        int needed = Math.Max(0, targetInactiveCount - CountInactive);
        using var _guard = LoopExecutionGuard.AllowIterations(needed);
        for (int i = 0; i < needed; i++)
        {
            T item = CreateItem();
            // New objects go through the same onRelease step as returned ones before caching; if
            // it throws, that object is destroyed and the loop stops, leaving earlier ones cached.
            try { _onRelease?.Invoke(item); }
            catch (Exception failure) { DestroyAfterFailure(item, failure); throw; }
            Cache(item);
        }
        return needed;
    }

    public int Trim(int targetInactiveCount = 0)
    {
        using var _ = BeginOperation();
        ValidateInactiveCount(targetInactiveCount);
        return TrimCore(targetInactiveCount);
    }

    /// <summary>
    /// Destroys every inactive object; active rentals are left alone.
    /// </summary>
    public void Clear() => Trim();

    public void Dispose()
    {
        using var _ = BeginOperation();
        if (IsDisposed) return;
        // Set before trimming so that rentals released later are destroyed instead of cached.
        IsDisposed = true;
        TrimCore(0);
    }

    /// <summary>
    /// False when the object is not rented, or when it was released and rented again under a newer
    /// generation.
    /// </summary>
    internal bool IsRentalActive(T item, long generation) => _active.TryGetValue(item, out long active) && active == generation;

    internal void ReleaseRental(T item, long generation)
    {
        using var _ = BeginOperation();
        // A stale handle silently does nothing instead of releasing someone else's rental of the
        // same object.
        if (!IsRentalActive(item, generation)) return;
        _active.Remove(item);
        ReturnCore(item);
    }

    private bool TryGetCore([MaybeNullWhen(false)] out T item)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // The limit is checked before popping, so a refused request leaves the inactive stack
        // untouched.
        if (CountActive >= MaxActive) { item = default; return false; }
        bool reused = _inactive.TryPop(out T? cached);
        item = reused ? cached! : CreateItem();
        if (reused) _cached.Remove(item);
        // The rental is recorded before onGet so the object counts as owned during the callback;
        // on failure it is removed and destroyed.
        _active.Add(item, ++_generation);
        try { _onGet?.Invoke(item); }
        catch (Exception failure) { _active.Remove(item); DestroyAfterFailure(item, failure); throw; }
        // Counters move only after onGet succeeds, so a failed rental counts as created and
        // destroyed but not as a get.
        _gets++;
        if (reused) _reused++;
        _peakActive = Math.Max(_peakActive, CountActive);
        return true;
    }

    private T CreateItem()
    {
        T? item = _create();
        if (item is null) throw new InvalidOperationException("The pool factory returned null.");
        // Rejects a factory that hands back an object already rented or cached, which would
        // otherwise be tracked twice.
        if (Owns(item)) throw new InvalidOperationException("The pool factory returned an object already owned by this pool.");
        _created++;
        return item;
    }

    private void ReturnCore(T item)
    {
        try { _onRelease?.Invoke(item); }
        catch (Exception failure) { DestroyAfterFailure(item, failure); throw; }
        // Reached only when onRelease succeeded; a failed release is counted as destroyed, not
        // released.
        _released++;
        // With MaxSize 2 and two objects already inactive, a third release destroys its object.
        if (!IsDisposed && CountInactive < MaxSize) Cache(item);
        else DestroyItem(item);
    }

    private void Cache(T item)
    {
        _inactive.Push(item);
        _cached.Add(item);
    }

    private void DestroyItem(T item)
    {
        // Counted before the callback runs, so an object whose onDestroy throws is still counted
        // as destroyed.
        _destroyed++;
        _onDestroy?.Invoke(item);
    }

    private void DestroyAfterFailure(T item, Exception failure)
    {
        try { DestroyItem(item); }
        catch (Exception cleanupFailure) { throw new AggregateException("Pool callback and cleanup both failed.", failure, cleanupFailure); }
    }

    private int TrimCore(int target)
    {
        // With 7 inactive and a target of 3, the 4 most recently cached objects are popped and
        // destroyed.
        int removal = Math.Max(0, CountInactive - target);
        using var _guard = LoopExecutionGuard.AllowIterations(removal);
        List<Exception>? failures = null;
        for (int i = 0; i < removal; i++)
        {
            T item = _inactive.Pop();
            // Dropped from _cached before destruction, so an object whose onDestroy fails is no
            // longer owned; the loop goes on and collects the failures.
            _cached.Remove(item);
            try { DestroyItem(item); }
            catch (Exception failure) { (failures ??= []).Add(failure); }
        }
        if (failures != null) throw new AggregateException("One or more pooled objects could not be destroyed.", failures);
        return removal;
    }

    private void ValidateInactiveCount(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // A target above MaxSize is rejected because the pool could never keep that many inactive.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, MaxSize);
    }

    private Operation BeginOperation()
    {
        // Only guards reentrance on one thread; the pool has no locking.
        if (_busy) throw new InvalidOperationException("Pool callbacks cannot recursively mutate the same pool.");
        _busy = true;
        return new(this);
    }

    private readonly struct Operation(ObjectPool<T> pool) : IDisposable
    {
        public void Dispose() => pool._busy = false;
    }
}

/// <summary>Owned rental. Disposing releases only that rental generation.</summary>
public sealed class PooledObject<T> : IDisposable where T : class
{
    private ObjectPool<T>? _pool;
    private readonly T _value;
    private readonly long _generation;

    internal PooledObject(ObjectPool<T> pool, T value, long generation)
    {
        _pool = pool;
        _value = value;
        _generation = generation;
    }

    /// <summary>
    /// Also true when the object was released directly through the pool, since that ends this
    /// generation.
    /// </summary>
    public bool IsReturned => _pool == null || !_pool.IsRentalActive(_value, _generation);
    public T Value => IsReturned ? throw new ObjectDisposedException(nameof(PooledObject<T>)) : _value;

    public void Dispose()
    {
        ObjectPool<T>? pool = _pool;
        if (pool == null) return;
        try { pool.ReleaseRental(_value, _generation); }
        finally { if (!pool.IsRentalActive(_value, _generation)) _pool = null; }
    }
}

internal static class PoolMethodPreparation<T> where T : class
{
    static PoolMethodPreparation()
    {
        // Does nothing unless running on Windows with JIT-compiled dynamic code and a runtime not
        // named Mono.
        if (!(OperatingSystem.IsWindows() && RuntimeFeature.IsDynamicCodeSupported && RuntimeFeature.IsDynamicCodeCompiled && !RuntimeInformation.FrameworkDescription.StartsWith("Mono", StringComparison.OrdinalIgnoreCase))) return;
        // Looks up Release and ReturnCore by name, each taking one T, and asks the runtime to
        // prepare them before their first call.
        foreach (string name in new[] { nameof(ObjectPool<T>.Release), "ReturnCore" })
            if (typeof(ObjectPool<T>).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(T)], null) is { } method)
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
    }

    /// <summary>
    /// The empty body exists only so that calling it runs the static constructor the first time for
    /// each T.
    /// </summary>
    internal static void Prepare() { }
}

/// <summary>Immutable pool counters. Active counts live rentals.</summary>
public readonly record struct PoolStatistics(int CountActive, int CountInactive, int PeakActive, long TotalCreated, long TotalGets, long TotalReused, long TotalReleased, long TotalDestroyed);
