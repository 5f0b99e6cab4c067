/*
 * Wraps a list of game-object data with lookups, parent edits, splicing of sub-hierarchies, JSON
 * conversion and bulk rewrites of tags, layers and scalar values. Objects are matched by Id. Every
 * mutation changes the shared list in place, so all copies of the struct see it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelreTra.Serialization;

/// <summary>Owned list of serialized game objects.</summary>
public readonly struct SerializedHierarchy
{
	private readonly List<GameObjectData> _objects;
	internal List<GameObjectData> Data => _objects ?? throw new InvalidOperationException("The hierarchy snapshot is uninitialized.");
	/// <summary>
	/// A List argument is wrapped as is, with no copy; any other read-only list is copied into a
	/// new List.
	/// </summary>
	internal SerializedHierarchy(IReadOnlyList<GameObjectData> objects) => _objects = objects as List<GameObjectData> ?? [.. objects];
	public int Count => Data.Count;

	public SerializedHierarchy Clone() => new(AssetSnapshotClone.Clone(Data));
	public SerializedHierarchy Reachable(Guid root) => new(PrefabHierarchyTopology.Reachable(Data, root));
	public int Depth(Guid root) => PrefabHierarchyTopology.Depth(root, Data);

	public bool Contains(Guid id)
	{
		foreach (var item in Data) if (item.Id == id) return true;
		return false;
	}

	public HashSet<Guid> CollectObjectIds()
	{
		var result = new HashSet<Guid>(Data.Count);
		foreach (var item in Data) result.Add(item.Id);
		return result;
	}

	public Guid? ParentOf(Guid id) => Find(id).Parent;
	public void SetParent(Guid id, Guid? parent) => Find(id).Parent = parent;

	/// <summary>
	/// The ids are collected first, so removed may be this same hierarchy. The appended objects are
	/// the replacement's own instances, not copies.
	/// </summary>
	public void Replace(SerializedHierarchy removed, SerializedHierarchy replacement)
	{
		var ids = new HashSet<Guid>();
		foreach (var item in removed.Data) ids.Add(item.Id);
		var appended = replacement.Data;
		// When replacement wraps this very list, RemoveAll would shrink it before AddRange runs,
		// so a copy is appended instead.
		if (ReferenceEquals(Data, appended)) appended = new(appended);
		Data.RemoveAll(item => ids.Contains(item.Id));
		Data.AddRange(appended);
	}

	public JsonNode ToJson() => JsonSerializer.SerializeToNode(Data)!;
	public static SerializedHierarchy FromJson(JsonNode node)
	{
		ArgumentNullException.ThrowIfNull(node);
		return new(JsonSerializer.Deserialize<List<GameObjectData>>(node) ?? throw new InvalidDataException("An object graph is required."));
	}

	/// <summary>
	/// Exactly one match is required: duplicate ids or an absent id throw instead of picking one.
	/// </summary>
	private GameObjectData Find(Guid id) =>
		Data.Where(item => item.Id == id).Count() switch
		{
			1 => Data.Single(item => item.Id == id),
			> 1 => throw new InvalidOperationException("The object graph contains duplicate identities."),
			_ => throw new InvalidOperationException("The object is absent from the snapshot."),
		};

	/// <summary>Updates the tag and layer of every object.</summary>
	public int RewriteMetadata(Func<string, string>? tags = null, Func<ulong, ulong>? layers = null)
	{
		// Tag and layer changes are counted separately, so an object whose tag and layer both
		// change adds 2. A null callback leaves that property unchecked.
		var changed = 0;
		foreach (var item in Data)
		{
			if (tags is not null)
			{
				var next = tags(item.Tag);
				// A null tag from the callback throws after earlier objects have already been
				// changed.
				ArgumentNullException.ThrowIfNull(next);
				if (!string.Equals(next, item.Tag, StringComparison.Ordinal)) { item.Tag = next; changed++; }
			}
			if (layers is not null)
			{
				var next = layers(item.Layer);
				if (next != item.Layer) { item.Layer = next; changed++; }
			}
		}
		return changed;
	}

	/// <summary>Rewrites field values and scalar graph members of every Transform and component.</summary>
	public int RewriteScalars(Func<string, string?, string, string> rewrite)
	{
		ArgumentNullException.ThrowIfNull(rewrite);
		var changed = 0;
		foreach (var item in Data)
		{
			changed += RewriteValues(item.Transform.Fields, item.Transform.Graph);
			foreach (var component in item.Components) changed += RewriteValues(component.Fields, component.Graph);
		}
		return changed;

		// Counts distinct changed names per Transform or component, ignoring case. A changed field
		// Speed and a changed scalar member speed add 1, not 2. Field values reach the callback
		// with a null type.
		int RewriteValues(Dictionary<string, string> fields, ComponentGraphData? graph)
		{
			HashSet<string>? names = null;
			foreach (var key in fields.Keys.ToArray())
			{
				var value = fields[key];
				var next = rewrite(key, null, value);
				ArgumentNullException.ThrowIfNull(next);
				if (!string.Equals(value, next, StringComparison.Ordinal))
				{
					fields[key] = next;
					(names ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(key);
				}
			}
			if (graph is not null)
			{
				foreach (var member in graph.Members)
				{
					var value = member.Value;
					// Only members whose value kind is exactly Scalar are offered to the callback.
					if (!string.Equals(value.Kind, "Scalar", StringComparison.Ordinal)) continue;
					var next = rewrite(member.Name, value.Type, value.Value);
					ArgumentNullException.ThrowIfNull(next);
					if (!string.Equals(value.Value, next, StringComparison.Ordinal))
					{
						value.Value = next;
						(names ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(member.Name);
					}
				}
			}
			return names?.Count ?? 0;
		}
	}
}
