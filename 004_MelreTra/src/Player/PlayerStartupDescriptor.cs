/*
 * Groups a project path, a native library directory and a host deployment manifest into one
 * value-equal record.
 */
using MelreTra.Hosting;

namespace MelreTra.Player;

public sealed record PlayerStartupDescriptor(
    string ProjectPath,
    string NativeLibraryDirectory,
    HostDeploymentManifest Manifest);
