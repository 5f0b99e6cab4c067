/*
 * Try-pattern lookup of a BAsset of a given type by path and folder name.
 */
namespace MelreTra;

public interface IResourceAssetProvider
{
    bool TryLoadAsset(string path, string folderName, Type assetType, out BAsset asset);
}
