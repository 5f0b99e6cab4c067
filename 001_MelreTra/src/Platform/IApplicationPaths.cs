/*
 * Exposes read-only process and directory paths, plus a persistent data directory keyed by company
 * and product names.
 */
using System;

namespace MelreTra.Platform;

public interface IApplicationPaths
{
    string BaseDirectory { get; }

    string CurrentDirectory { get; }

    string TemporaryDirectory { get; }

    string ProcessPath { get; }

    string GetPersistentDataDirectory(string companyName, string productName);
}
