namespace MelreTra.Platform;

/// <summary>Player preferences kept in PlayerPrefs.yaml under the scope's persistent data path.</summary>
internal sealed class FilePlayerPrefsStorage : IPlayerPrefsStorage
{
    private const string FileName = "PlayerPrefs.yaml";

    public object Identity => this;

    /// <summary>The stored text, or empty when nothing was saved yet.</summary>
    public string Read(PlayerPrefsScope scope)
    {
        var path = Path.Combine(scope.PersistentDataPath, FileName);
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    /// <summary>Writes a sibling file and moves it into place, so a failed write keeps the old preferences.</summary>
    public void Write(PlayerPrefsScope scope, string contents)
    {
        Directory.CreateDirectory(scope.PersistentDataPath);
        var path = Path.Combine(scope.PersistentDataPath, FileName);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, contents);
        if (File.Exists(path)) File.Delete(path);
        File.Move(temporary, path);
    }
}
