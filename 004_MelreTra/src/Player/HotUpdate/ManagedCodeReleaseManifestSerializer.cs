/*
 * Converts release manifests to and from bytes and validates them on every path. Serialize writes
 * YAML, SerializeRuntime compiles that YAML into binary data, and Deserialize detects which of the
 * two forms it was given.
 */
using System;
using System.Threading;

namespace MelreTra.Player.HotUpdate;

public static class ManagedCodeReleaseManifestSerializer
{
    public static byte[] Serialize(ManagedCodeReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        manifest.Validate();
        return YamlUtility.SerializeToUtf8Bytes(manifest);
    }

    public static byte[] SerializeRuntime(
        ManagedCodeReleaseManifest manifest,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return BinaryDataSerializer.CompileYaml(Serialize(manifest), cancellationToken);
    }

    public static ManagedCodeReleaseManifest Deserialize(ReadOnlySpan<byte> bytes)
    {
        // Detecting the format lets one reader accept both the YAML and the compiled binary forms.
        ManagedCodeReleaseManifest manifest = BinaryDataSerializer.IsBinaryData(bytes)
            ? BinaryDataSerializer.Deserialize<ManagedCodeReleaseManifest>(bytes, true)
            : YamlUtility.Deserialize<ManagedCodeReleaseManifest>(bytes, true);
        // Validated after either branch, so both formats meet the same checks before use.
        manifest.Validate();
        return manifest;
    }
}
