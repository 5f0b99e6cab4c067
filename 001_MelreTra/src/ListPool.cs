using System;
using System.Collections.Generic;

namespace MelreTra;

/// <summary>
/// Reuses list instances and their backing arrays. Returned lists are always cleared.
/// Set <paramref name="maxRetainedCapacity"/> for long-lived pools that occasionally process
/// unusually large batches.
/// </summary>
public sealed class ListPool<T> : ObjectPool<List<T>>
{
    /// <summary>
    /// Released lists are cleared. A list whose capacity grew past maxRetainedCapacity is cut back
    /// to initialCapacity, so with the defaults a list grown to 10000 returns with capacity 0.
    /// </summary>
    public ListPool(int maxSize = 100, int maxActive = int.MaxValue, int initialCapacity = 0, int maxRetainedCapacity = 4096)
        : base(() => new List<T>(initialCapacity), null, list =>
        {
            list.Clear();
            if (list.Capacity > maxRetainedCapacity) list.Capacity = initialCapacity;
        }, null, maxSize, maxActive: maxActive)
    {
        // Validation runs after the base constructor. The lambdas only read these values later,
        // when lists are created or released.
        ArgumentOutOfRangeException.ThrowIfNegative(initialCapacity);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRetainedCapacity, initialCapacity);
    }
}
