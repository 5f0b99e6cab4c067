/*
 * Try-pattern lookup of a BObject of a given type by path and folder name.
 */
namespace MelreTra;

public interface IResourceObjectProvider
{
    bool TryLoadObject(string path, string folderName, Type objectType, out BObject value);
}
