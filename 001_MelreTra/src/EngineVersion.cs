/*
 * Reads the assembly's informational version once and strips build metadata from the first '+', so
 * "1.2.3+abc" becomes "1.2.3".
 */
using System.Reflection;

namespace MelreTra;

public static class EngineVersion
{
    public static string Current { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var version = typeof(EngineVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion;
        var metadataSeparator = version.IndexOf('+');
        return metadataSeparator < 0 ? version : version[..metadataSeparator];
    }
}
