/*
 * Adds an awaitable BTask load, taking an AsyncLoadContext, to the resource provider contract.
 */
namespace MelreTra;

public interface IAsyncResourceProvider : IResourceProvider
{
    BTask<ResourceLoadResult> LoadAsync(string path, string folderName, Type type, AsyncLoadContext context);
}
