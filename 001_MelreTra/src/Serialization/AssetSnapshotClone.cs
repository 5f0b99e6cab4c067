/*
 * Builds deep copies of the scene, prefab, prefab-reference and game-object data models so an
 * edited copy shares no mutable lists, dictionaries or nested model objects with its source. The
 * scene and prefab overloads descend through the reference and game-object overloads, and graph
 * copying is handed to ComponentGraphClone. Strings, Guids and other immutable values are assigned
 * directly.
 */
namespace MelreTra.Serialization;

internal static class AssetSnapshotClone
{
	internal static SceneAssetData Clone(SceneAssetData source) => new()
	{
		Format = source.Format, Version = source.Version, Id = source.Id, Name = source.Name,
		GameObjects = Clone(source.GameObjects), PrefabInstances = [.. source.PrefabInstances.Select(Clone)],
		IsRuntimeSnapshot = source.IsRuntimeSnapshot,
	};

	/// <summary>
	/// BasePrefab is copied through the reference overload, so a prefab's base reference gets its
	/// own ObjectIds dictionary and Baseline list; a null base stays null.
	/// </summary>
	internal static PrefabAssetData Clone(PrefabAssetData source) => new()
	{
		Format = source.Format, Version = source.Version, Id = source.Id, Name = source.Name, Root = source.Root,
		BasePrefab = source.BasePrefab is { } basePrefab ? Clone(basePrefab) : null,
		GameObjects = Clone(source.GameObjects), Instances = [.. source.Instances.Select(Clone)],
	};

	internal static PrefabReferenceData Clone(PrefabReferenceData source) => new()
	{
		Asset = source.Asset, Root = source.Root,
		ObjectIds = new(source.ObjectIds), Baseline = Clone(source.Baseline),
	};

	internal static List<GameObjectData> Clone(List<GameObjectData> source) => [.. source.Select(Clone)];

	internal static List<PrefabReferenceData> Clone(List<PrefabReferenceData> source) => [.. source.Select(Clone)];

	/// <summary>
	/// The Transform, its two vectors and each component are rebuilt as new objects. Both kinds of
	/// Fields dictionary are copied with an ordinal comparer, whatever comparer the source
	/// dictionary had.
	/// </summary>
	internal static GameObjectData Clone(GameObjectData source) => new()
	{
		Id = source.Id, Name = source.Name, Active = source.Active, Tag = source.Tag, Layer = source.Layer,
		IsStatic = source.IsStatic, Parent = source.Parent, PrefabAsset = source.PrefabAsset,
		PrefabSource = source.PrefabSource,
		Transform = new()
		{
			Id = source.Transform.Id, Type = source.Transform.Type, PrefabAsset = source.Transform.PrefabAsset,
			PrefabSource = source.Transform.PrefabSource,
			LocalPosition = new() { X = source.Transform.LocalPosition.X, Y = source.Transform.LocalPosition.Y },
			LocalRotation = source.Transform.LocalRotation,
			LocalScale = new() { X = source.Transform.LocalScale.X, Y = source.Transform.LocalScale.Y },
			Fields = new(source.Transform.Fields, StringComparer.Ordinal), Graph = Clone(source.Transform.Graph),
		},
		Components = [.. source.Components.Select(component => new ComponentData
		{
			Id = component.Id, Type = component.Type, Enabled = component.Enabled,
			PrefabAsset = component.PrefabAsset, PrefabSource = component.PrefabSource,
			Fields = new(component.Fields, StringComparer.Ordinal), Graph = Clone(component.Graph),
		})],
	};

	/// <summary>
	/// A null graph stays null; only a present graph is passed to ComponentGraphClone.
	/// </summary>
	private static ComponentGraphData? Clone(ComponentGraphData? graph) =>
		graph is null ? null : ComponentGraphClone.Clone(graph);
}
