/*
 * Describes a packaged Player's manifest and checks it, accepting only the "MelreTra.Player"
 * format at version 1 with a non-blank build version.
 */
namespace MelreTra.Hosting;

/// <summary>The melretra.player file of a packaged Player: which build it is.</summary>
public sealed class HostDeploymentManifest
{
    public string Format { get; set; } = "MelreTra.Player";
    public int Version { get; set; } = 1;
    public string BuildVersion { get; set; } = string.Empty;

    /// <summary>
    /// A new instance passes the format and version checks through its defaults, but still fails
    /// here until BuildVersion is set.
    /// </summary>
    public void Validate()
    {
        if (Format != "MelreTra.Player" || Version != 1)
            throw new InvalidDataException($"Unsupported Player manifest '{Format}' version {Version}.");
        if (string.IsNullOrWhiteSpace(BuildVersion))
            throw new InvalidDataException("The Player manifest has no build version.");
    }
}
