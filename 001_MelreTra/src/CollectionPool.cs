namespace MelreTra;

/// <summary>
/// Object pool specialized for collections that have a parameterless constructor.
/// </summary>
public class CollectionPool<TCollection, TItem> : ObjectPool<TCollection> where TCollection : class, ICollection<TItem>, new()
{
    /// <summary>Released collections are cleared before they return to the pool.</summary>
    public CollectionPool(Func<TCollection> create, int maxSize = 100, int maxActive = int.MaxValue)
        : base(create, null, static collection => collection.Clear(), null, maxSize, maxActive: maxActive) { }
}
