/*
 * Adds ContainsReference, a yes-or-no check for a path and folder name pair.
 */
namespace MelreTra;

public interface IResourceReferenceOwner : IResourceProvider
{
    bool ContainsReference(string path, string folderName);
}
