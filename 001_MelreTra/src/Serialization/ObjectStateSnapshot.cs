/*
 * Wraps a captured member graph of one object so it can be restored onto an object, copied, or
 * written to and read from YAML. Capture and Restore reject null or destroyed objects and delegate
 * the graph work to ComponentObjectGraphSerializer. The nested adapter lets YamlUtility store the
 * snapshot as its ComponentGraphData and refuses any graph version other than 1 when reading it
 * back.
 */
namespace MelreTra.Serialization;

/// <summary>Captured persistent member state of one object.</summary>
[SerializationDataAdapter(typeof(Adapter))]
public sealed class ObjectStateSnapshot
{
	private readonly ComponentGraphData _data;
	private ObjectStateSnapshot(ComponentGraphData data) => _data = data;
	public int Version => _data.Version;
	public int MemberCount => _data.Members.Count;

	public static ObjectStateSnapshot Capture(BObject source, IEnumerable<string>? memberNames = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		ObjectDisposedException.ThrowIf(source.isDestroyed, source);
		// A null selection captures the whole object, while an empty selection reaches the
		// filtered path below and captures zero members.
		if (memberNames is null) return new(ComponentObjectGraphSerializer.Capture(source));
		var requested = new HashSet<string>(memberNames, StringComparer.Ordinal);
		// Remove both filters and checks off names. Requesting hp, speed and foo against
		// persistent hp, speed and mana keeps hp and speed and leaves foo in the set, which makes
		// the next line throw. Duplicate requested names collapse in the set.
		var members = ComponentObjectGraphSerializer.PersistentMembers(source)
			.Where(member => requested.Remove(member.Name)).ToArray();
		if (requested.Count != 0) throw new ArgumentException("The selection contains a member that is not persistent on the source object.", nameof(memberNames));
		return new(ComponentObjectGraphSerializer.Capture(source, members));
	}

	public void Restore(BObject target, Func<Guid, BObject?>? sceneObjectResolver = null)
	{
		ArgumentNullException.ThrowIfNull(target);
		ObjectDisposedException.ThrowIf(target.isDestroyed, target);
		ComponentObjectGraphSerializer.Restore(target, _data, sceneObjectResolver);
	}

	public ObjectStateSnapshot Clone() => new(ComponentObjectGraphSerializer.Clone(_data));
	public string ToYaml() => YamlUtility.Serialize(this);
	public static ObjectStateSnapshot Parse(string yaml) => YamlUtility.Deserialize<ObjectStateSnapshot>(yaml);

	private sealed class Adapter : SerializationDataAdapter
	{
		public override Type ObjectType => typeof(ObjectStateSnapshot);
		/// <summary>
		/// These trimming attributes keep the public constructors and properties of the graph data
		/// types, which are reached through the returned Type rather than by direct reference.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(
			System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors
			| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields
			| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties)]
		public override Type DataType
		{
			[System.Diagnostics.CodeAnalysis.DynamicDependency(
				System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors
				| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties,
				typeof(ComponentGraphData))]
			[System.Diagnostics.CodeAnalysis.DynamicDependency(
				System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors
				| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties,
				typeof(SerializedMemberData))]
			[System.Diagnostics.CodeAnalysis.DynamicDependency(
				System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors
				| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties,
				typeof(SerializedValueData))]
			[System.Diagnostics.CodeAnalysis.DynamicDependency(
				System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors
				| System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties,
				typeof(SerializedDictionaryEntryData))]
			get => typeof(ComponentGraphData);
		}
		public override object CaptureData(object value) => ((ObjectStateSnapshot)value)._data;
		public override object RestoreData(object data)
		{
			var graph = (ComponentGraphData)data;
			// Only version 1 graphs are accepted; any other version fails before a snapshot is
			// built.
			if (graph.Version != 1)
				throw new InvalidDataException($"Unsupported component object graph version {graph.Version}.");
			return new ObjectStateSnapshot(graph);
		}
	}
}
