/*
 * Try-pattern load of ResourceContent by path and folder, plus string enumeration for the same
 * pair.
 */
namespace MelreTra;

public interface IResourceProvider
{
    bool TryLoad(string path, string folderName, out ResourceContent content);
    IEnumerable<string> Enumerate(string path, string folderName);
}
