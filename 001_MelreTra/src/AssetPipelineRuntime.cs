using System.Runtime.CompilerServices;
using MelreTra.Hosting;

namespace MelreTra;

public static class AssetPipelineRuntime
{
    /// <summary>Publishes the default source-document serializers when this assembly loads.</summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        // Runs automatically when the module loads, so the defaults exist before first use.
        AssetReferenceResolver.Register();
        HostAssemblyRegistry.RegisterAnchor(typeof(AssetPipelineRuntime));
    }
}
