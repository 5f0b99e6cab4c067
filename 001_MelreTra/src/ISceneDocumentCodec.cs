/*
 * Reads scenes from a path or from text with a service provider, and writes them out.
 */
namespace MelreTra;

public interface ISceneDocumentCodec
{
    Scene Load(string path, IServiceProvider services);
    Scene Deserialize(string text, IServiceProvider services);
    string Serialize(Scene scene);
    void Save(Scene scene, string path);
}
