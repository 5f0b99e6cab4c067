/*
 * Rejects scene and prefab documents that cannot be loaded by throwing InvalidDataException that
 * names the offending value. Scenes must have the exact format tag and version 2. Prefabs leave
 * their header checks to PrefabDocumentValidation. Both kinds then run the same per-GameObject
 * sorting layer and tag checks.
 */
using MelreTra.Platform;

namespace MelreTra.Serialization;

/// <summary>Contains checks for the versioned scene and prefab data contracts.</summary>
internal static class AssetDataValidation
{
    internal static void ValidateScene(SceneAssetData document)
    {
        if (document.Format != "MelreTra.Scene")
            throw new InvalidDataException($"Unsupported document format '{document.Format}'.");
        if (document.Version != 2)
            throw new InvalidDataException($"Unsupported MelreTra scene version {document.Version}.");
        ValidateGameObjects(document.GameObjects, "Scene");
    }

    internal static void ValidatePrefab(PrefabAssetData document)
    {
        PrefabDocumentValidation.Validate(document);
        ValidateGameObjects(document.GameObjects, "Prefab");
    }

    /// <summary>
    /// Stops at the first GameObject that fails, and kind only prefixes the message. A null, empty
    /// or whitespace tag counts as untagged and is never looked up.
    /// </summary>
    private static void ValidateGameObjects(IEnumerable<GameObjectData> gameObjects, string kind)
    {
        foreach (var gameObject in gameObjects)
        {
            if (!SortingLayer.IsValid(gameObject.Layer))
                throw new InvalidDataException($"{kind} GameObject '{gameObject.Name}' has invalid sorting layer {gameObject.Layer}.");
            if (!string.IsNullOrWhiteSpace(gameObject.Tag) && !TagManager.IsDefined(gameObject.Tag))
                throw new InvalidDataException($"{kind} GameObject '{gameObject.Name}' uses undefined tag '{gameObject.Tag}'.");
        }
    }

    internal static void ValidateOptionalRelativePath(string? path, string fieldName)
    {
        // A blank value means the optional field is unset, so it passes without any path checks.
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (RuntimeServices.PathService.IsPathRooted(path) || path.AsSpan().HasPathTraversal(true, "/\\"))
            throw new InvalidDataException($"{fieldName} must be a project-relative path.");
    }
}
