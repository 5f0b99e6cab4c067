/*
 * Pools hash sets, building each new set with the given element comparer.
 */
using System.Collections.Generic;

namespace MelreTra;

public sealed class HashSetPool<T>(IEqualityComparer<T>? comparer = null, int maxSize = 100, int maxActive = int.MaxValue)
    : CollectionPool<HashSet<T>, T>(() => new HashSet<T>(comparer), maxSize, maxActive) { }
