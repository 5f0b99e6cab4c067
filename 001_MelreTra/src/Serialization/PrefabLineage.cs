/*
 * Exposes prefab reference data through struct views that share the underlying lists and objects
 * rather than copying them, so a change made through any copy of a view reaches the same data. A
 * default-constructed view throws InvalidOperationException on its first access to Data.
 */
namespace MelreTra.Serialization;

/// <summary>Serialized root baseline and durable instance-root mapping.</summary>
public readonly struct PrefabReferenceSnapshot
{
	private readonly PrefabReferenceData _reference;
	internal PrefabReferenceData Data => _reference ?? throw new InvalidOperationException("The prefab reference is uninitialized.");
	internal PrefabReferenceSnapshot(PrefabReferenceData reference) => _reference = reference;
	public string Asset => Data.Asset;
	public Guid Root => Data.Root;
	public IReadOnlyDictionary<Guid, Guid> ObjectIds => Data.ObjectIds;
	public SerializedHierarchy Baseline => new(Data.Baseline);
	/// <summary>
	/// Stores the hierarchy's own list, not a copy, so later edits through that hierarchy also
	/// change this reference's baseline.
	/// </summary>
	public void SetBaseline(SerializedHierarchy baseline) => Data.Baseline = baseline.Data;
	public PrefabReferenceSnapshot Clone() => new(AssetSnapshotClone.Clone(Data));
	public static PrefabReferenceSnapshot Create(string asset, Guid root,
		IReadOnlyDictionary<Guid, Guid> objectIds)
	{
		ArgumentNullException.ThrowIfNull(asset);
		ArgumentNullException.ThrowIfNull(objectIds);
		// The mapping is copied into a new dictionary, and Baseline starts empty.
		return new(new() { Asset = asset, Root = root, ObjectIds = objectIds.ToDictionary(static pair => pair.Key, static pair => pair.Value) });
	}
}

/// <summary>Enumerates references without exposing the serialized collection.</summary>
public readonly struct PrefabReferenceSet
{
	private readonly List<PrefabReferenceData> _references;
	internal List<PrefabReferenceData> Data => _references ?? throw new InvalidOperationException("The reference set is uninitialized.");
	internal PrefabReferenceSet(List<PrefabReferenceData> references) => _references = references;
	public int Count => Data.Count;
	public PrefabReferenceSnapshot? Find(Guid root)
	{
		// Returns the first reference with this root, whereas Remove deletes every reference with
		// it.
		foreach (var item in Data) if (item.Root == root) return new(item);
		return null;
	}

	public void Add(PrefabReferenceSnapshot reference) => Data.Add(reference.Data);
	public void Remove(Guid root) => Data.RemoveAll(reference => reference.Root == root);
	public void RemoveWhere(Predicate<PrefabReferenceSnapshot> predicate)
	{
		ArgumentNullException.ThrowIfNull(predicate);
		Data.RemoveAll(reference => predicate(new(reference)));
	}

	public Enumerator GetEnumerator() => new(Data.GetEnumerator());

	/// <summary>
	/// Wraps the list's own enumerator and turns each item into a new snapshot. Changing the set
	/// during enumeration makes List&lt;T&gt; throw on the next MoveNext.
	/// </summary>
	public struct Enumerator
	{
		private List<PrefabReferenceData>.Enumerator _enumerator;
		internal Enumerator(List<PrefabReferenceData>.Enumerator enumerator) => _enumerator = enumerator;
		public PrefabReferenceSnapshot Current => new(_enumerator.Current);
		public bool MoveNext() => _enumerator.MoveNext();
		public void Dispose() => _enumerator.Dispose();
	}
}
