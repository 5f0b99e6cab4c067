/*
 * Startup contracts: a resolver maps an argument list to a startup descriptor and finds a default
 * project path, alongside a startup log with its path, a line writer, and a content fingerprint.
 */
namespace MelreTra.Player;

public interface IPlayerStartupResolver
{
    string BaseDirectory { get; }

    string PersistentDataPath { get; }

    PlayerStartupDescriptor Resolve(IReadOnlyList<string> arguments);

    /// <summary>
    /// playerDirectory may be omitted and then defaults to null.
    /// </summary>
    string ResolveDefaultProjectPath(string? playerDirectory = null);
}

public interface IPlayerStartupLog : IDisposable
{
    string LogPath { get; }
}

public interface IPlayerLogWriter : IDisposable
{
    /// <summary>
    /// flush defaults to false; Flush forces pending output.
    /// </summary>
    void Write(string line, bool flush = false);

    void Flush();
}

public interface IPlayerContentKey
{
    string Fingerprint { get; }
}
