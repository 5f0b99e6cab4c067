namespace MelreTra.Serialization;

internal static class SerializationModelDefaults
{
	/// <summary>
	/// This value is read each time a TransformData is created, so Register affects only objects
	/// created later, including those being deserialized.
	/// </summary>
	private static Func<string> _transformTypeName = static () => "MelreTra.Transform";
	internal static string TransformTypeName() => _transformTypeName();

	/// <summary>Replaces the source of the default transform type name.</summary>
	internal static void Register(Func<string> transformTypeName) =>
		_transformTypeName = transformTypeName ?? throw new ArgumentNullException(nameof(transformTypeName));
}

/// <summary>Serialized form of one managed asset.</summary>
internal sealed class ManagedAssetData
{
	public HideFlags HideFlags { get; set; }
	public ComponentGraphData? Graph { get; set; }
	/// <summary>
	/// These defaults identify the stored format when a value is written.
	/// </summary>
	public string Format { get; set; } = "MelreTra.ManagedAsset";
	public int Version { get; set; } = 1;
	public string TypeName { get; set; } = string.Empty;
	public string Data { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;
}

/// <summary>One serialized GameObject and its owned components.</summary>
internal sealed class GameObjectData
{
	public Guid Id { get; set; }
	public string Name { get; set; } = "GameObject";
	public bool Active { get; set; } = true;
	public string Tag { get; set; } = "Untagged";
	public ulong Layer { get; set; } = SortingLayer.Default;
	public bool IsStatic { get; set; }
	public Guid? Parent { get; set; }
	public Guid? PrefabAsset { get; set; }
	public Guid? PrefabSource { get; set; }

	public TransformData Transform { get; set; } = new();

	public List<ComponentData> Components { get; set; } = [];
}

/// <summary>One owned Transform component value.</summary>
internal sealed class TransformData
{
	public Guid Id { get; set; }
	/// <summary>
	/// Evaluated per instance, so the registered name in effect at construction is the one used.
	/// </summary>
	public string Type { get; set; } = SerializationModelDefaults.TransformTypeName();
	public Guid? PrefabAsset { get; set; }
	public Guid? PrefabSource { get; set; }
	public FixedVector2Data LocalPosition { get; set; } = new();
	/// <summary>
	/// Rotation is kept as text, like the vector components.
	/// </summary>
	public string LocalRotation { get; set; } = "0";
	/// <summary>
	/// The default scale is (1, 1), and position defaults to (0, 0).
	/// </summary>
	public FixedVector2Data LocalScale { get; set; } = new(1, 1);
	public Dictionary<string, string> Fields { get; set; } = [];
	public ComponentGraphData? Graph { get; set; }
}

/// <summary>One serialized component value.</summary>
internal sealed class ComponentData
{
	public Guid Id { get; set; }
	public string Type { get; set; } = string.Empty;
	public bool Enabled { get; set; } = true;
	public Dictionary<string, string> Fields { get; set; } = [];
	public Guid? PrefabAsset { get; set; }
	public Guid? PrefabSource { get; set; }
	public ComponentGraphData? Graph { get; set; }
}

/// <summary>Reference from an instance root to its prefab asset.</summary>
internal sealed class PrefabReferenceData
{
	public string Asset { get; set; } = string.Empty;
	public Guid Root { get; set; }
	public Dictionary<Guid, Guid> ObjectIds { get; set; } = [];
	public List<GameObjectData> Baseline { get; set; } = [];
}

/// <summary>Fixed-point two-dimensional vector stored as exact strings.</summary>
internal sealed class FixedVector2Data
{
	public FixedVector2Data() { }
	public FixedVector2Data(Vector2 value)
	{
		// Written with Fix64.ToString and read back by Fix64.Parse in ToVector2, so both must
		// agree on the text format.
		X = value.x.ToString();
		Y = value.y.ToString();
	}

	public FixedVector2Data(Fix64 x, Fix64 y) : this(new Vector2(x, y)) { }
	public string X { get; set; } = "0";
	public string Y { get; set; } = "0";
	public Vector2 ToVector2() => new(Fix64.Parse(X), Fix64.Parse(Y));
}

/// <summary>Serialized form of one scene: its game objects and the prefab placements among them.</summary>
internal sealed class SceneAssetData
{
	public string Format { get; set; } = "MelreTra.Scene";
	public int Version { get; set; } = 2;
	public Guid Id { get; set; }
	public string Name { get; set; } = string.Empty;
	public List<GameObjectData> GameObjects { get; set; } = [];
	public List<PrefabReferenceData> PrefabInstances { get; set; } = [];
	/// <summary>True for a capture of a running or runtime-only scene.</summary>
	public bool IsRuntimeSnapshot { get; set; }
}

/// <summary>Serialized form of one prefab: a hierarchy under Root, an optional base and nested placements.</summary>
internal sealed class PrefabAssetData
{
	public string Format { get; set; } = "MelreTra.Prefab";
	public int Version { get; set; } = 3;
	public Guid Id { get; set; }
	public string Name { get; set; } = string.Empty;
	public Guid Root { get; set; }
	public PrefabReferenceData? BasePrefab { get; set; }
	public List<GameObjectData> GameObjects { get; set; } = [];
	public List<PrefabReferenceData> Instances { get; set; } = [];
}
