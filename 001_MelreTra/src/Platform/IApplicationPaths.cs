using System;

namespace MelreTra.Platform;

public interface IApplicationPaths
{
    global::System.String BaseDirectory { get; }

    global::System.String CurrentDirectory { get; }

    global::System.String TemporaryDirectory { get; }

    global::System.String ProcessPath { get; }

    /// <summary>
    /// The data directory depends on both company and product names, so changing either moves
    /// stored data.
    /// </summary>
    global::System.String GetPersistentDataDirectory(
        global::System.String companyName,
        global::System.String productName);
}
