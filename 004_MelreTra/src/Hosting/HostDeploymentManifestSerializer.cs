/*
 * Converts a HostDeploymentManifest to and from YAML bytes, and reads or writes it in a player
 * directory. Serialize validates before encoding and Deserialize validates after decoding. Load
 * and Save go through these two methods, so a manifest is validated both on the way in and on the
 * way out. The short overloads use the RuntimeServices file system and path service.
 */
using MelreTra.Platform;

namespace MelreTra.Hosting;

/// <summary>
/// The manifest file is always named melretra.player and sits in the player directory.
/// </summary>
public static class HostDeploymentManifestSerializer
{
    public static byte[] Serialize(HostDeploymentManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Validation runs before encoding, so an invalid manifest throws and no bytes are
        // produced.
        manifest.Validate();
        return YamlUtility.SerializeToUtf8Bytes(manifest);
    }

    public static HostDeploymentManifest Deserialize(ReadOnlySpan<byte> bytes)
    {
        var manifest = YamlUtility.Deserialize<HostDeploymentManifest>(bytes, true);
        // Because validation runs after decoding, Load never returns a manifest that Validate
        // rejects.
        manifest.Validate();
        return manifest;
    }

    public static HostDeploymentManifest Load(string playerDirectory)
        => Load(playerDirectory, RuntimeServices.FileSystem, RuntimeServices.PathService);

    public static HostDeploymentManifest Load(string playerDirectory, FileUtility fileSystem, PathUtility pathService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerDirectory);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(pathService);

        // The directory is passed through GetFullPath before the manifest file name is appended.
        var path = pathService.Combine(
            pathService.GetFullPath(playerDirectory),
            "melretra.player");
        // A missing file throws FileNotFoundException with the combined path, so ReadAllBytes is
        // not reached.
        if (!fileSystem.FileExists(path))
            throw new FileNotFoundException("The Player bootstrap manifest was not found.", path);

        return Deserialize(fileSystem.ReadAllBytes(path));
    }

    public static void Save(HostDeploymentManifest manifest, string playerDirectory)
        => Save(manifest, playerDirectory, RuntimeServices.FileSystem, RuntimeServices.PathService);

    public static void Save(
        HostDeploymentManifest manifest,
        string playerDirectory,
        FileUtility fileSystem,
        PathUtility pathService)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(playerDirectory);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(pathService);

        // Serialize is evaluated after CreateDirectory, so a manifest that fails validation throws
        // before anything is written, but after the directory exists.
        fileSystem.CreateDirectory(playerDirectory);
        fileSystem.WriteAllBytes(
            pathService.Combine(
                pathService.GetFullPath(playerDirectory),
                "melretra.player"),
            Serialize(manifest));
    }
}
