/*
 * Names and relative paths that a host uses to find packaged player content: a suffix, directory
 * names, a marker file name, an archive file name, and forward-slash asset paths under Assets.
 */
namespace MelreTra.Hosting;

public static class HostPackagedResourceAddresses
{
    public const string DataDirectorySuffix = "_data";

    public const string NativeLibraryDirectoryName = "assembly";

    public const string NativeLibraryDirectoryMarkerFileName = "melretra.directory";

    public const string ResourcesDirectoryName = "resources";

    public const string PlayerArchiveFileName = "player.bresources";

    public const string RuntimeMetadata = "Assets/__MelreTra/Player/runtime.bmeta";

    public const string BuildTargetManifest = "Assets/__MelreTra/Player/MelreTra.BuildTarget.yaml";

    public const string SplashImage = "Assets/__MelreTra/Player/Splash.png";

    /// <summary>
    /// The trailing slash lets a resource-relative name be appended by plain concatenation.
    /// </summary>
    public const string CoreResourcesPrefix = "Assets/Resources/";
}
