/*
 * Describes one .NET download as an immutable record: its version, source URL, SHA-512 string, and
 * whether it is an SDK.
 */
using System;

namespace MelreTra.Launcher;

internal sealed record DotNetEnvironmentInstaller(
    string Version,
    Uri Url,
    string Sha512,
    bool IsSdk);
