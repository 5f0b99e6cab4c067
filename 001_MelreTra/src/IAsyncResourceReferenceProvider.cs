/*
 * Adds an awaitable step that prepares a reference for a path and folder and yields a bool.
 */
namespace MelreTra;

public interface IAsyncResourceReferenceProvider : IResourceReferenceOwner, IResourceProvider
{
    BTask<bool> PrepareReferenceAsync(string path, string folderName, AsyncLoadContext context);
}
