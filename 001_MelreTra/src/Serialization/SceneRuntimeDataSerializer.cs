using System;

namespace MelreTra.Serialization;

/// <summary>
/// Reads scene documents from binary or YAML data.
/// </summary>
internal static class SceneRuntimeDataSerializer
{
    /// <summary>
    /// The format is detected from the bytes themselves; anything not binary is parsed as YAML.
    /// </summary>
    internal static SceneAssetData Deserialize(ReadOnlySpan<byte> bytes) =>
        BinaryDataSerializer.IsBinaryData(bytes)
            ? BinaryDataSerializer.Deserialize<SceneAssetData>(bytes, false)
            : YamlUtility.Deserialize<SceneAssetData>(bytes, false);
}
