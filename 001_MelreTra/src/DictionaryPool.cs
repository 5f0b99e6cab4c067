/*
 * Pools dictionaries, building each new one with the given key comparer; the constructor arguments
 * are handed through to the collection pool base.
 */
using System.Collections.Generic;

namespace MelreTra;

public sealed class DictionaryPool<TKey, TValue>(IEqualityComparer<TKey>? comparer = null, int maxSize = 100, int maxActive = int.MaxValue)
    : CollectionPool<Dictionary<TKey, TValue>, KeyValuePair<TKey, TValue>>(() => new Dictionary<TKey, TValue>(comparer), maxSize, maxActive) { }
