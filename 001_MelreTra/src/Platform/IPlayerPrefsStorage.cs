/*
 * Reads and writes whole preference contents as one string per scope, and exposes an Identity
 * object.
 */
using System;

namespace MelreTra.Platform;

public interface IPlayerPrefsStorage
{
    object Identity { get; }

    string Read(PlayerPrefsScope scope);

    void Write(PlayerPrefsScope scope, string contents);
}
