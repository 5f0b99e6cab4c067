namespace MelreTra;

/// <summary>
/// Object pool specialized for collections that have a parameterless constructor.
/// </summary>
public class CollectionPool<TCollection, TItem> : ObjectPool<TCollection> where TCollection : class, ICollection<TItem>, new()
{
}
