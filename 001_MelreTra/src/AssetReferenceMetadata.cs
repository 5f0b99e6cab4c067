/*
 * Holds metadata that points at an asset by identifier strings, with a local identifier, named
 * settings and a list of sub-assets.
 */
using System.Collections.Generic;

namespace MelreTra;

public sealed class AssetReferenceMetadata
{
    public string Guid { get; set; } = string.Empty;
    public Dictionary<string, string> Settings { get; set; } = [];
    public long LocalIdentifier { get; set; }
    public string ParentGuid { get; set; } = string.Empty;
    public List<AssetReferenceSubAsset> SubAssets { get; set; } = [];
}
