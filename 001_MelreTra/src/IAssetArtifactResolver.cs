/*
 * Contract that turns a source path and asset type into a resolved string.
 */
namespace MelreTra;

public interface IAssetArtifactResolver
{
    string Resolve(string sourcePath, Type assetType);
}
