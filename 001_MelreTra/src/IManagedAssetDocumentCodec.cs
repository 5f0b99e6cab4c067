/*
 * Loads a BObject from a path and saves one to a path.
 */
namespace MelreTra;

public interface IManagedAssetDocumentCodec
{
    BObject Load(string path);
    void Save(BObject asset, string path);
}
