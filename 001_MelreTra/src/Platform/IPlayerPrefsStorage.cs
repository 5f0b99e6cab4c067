using System;

namespace MelreTra.Platform;

/// <summary>
/// Identity lets callers tell whether two storages refer to the same backing store.
/// </summary>
public interface IPlayerPrefsStorage
{
    global::System.Object Identity { get; }

    global::System.String Read(
        global::MelreTra.Platform.PlayerPrefsScope scope);

    void Write(
        global::MelreTra.Platform.PlayerPrefsScope scope,
        global::System.String contents);
}
