/*
 * Exposes the application's base, current, temporary and process paths, plus a
 * per-company-and-product persistent data directory, by forwarding every member to an injected
 * IApplicationPaths that the constructor requires to be non-null.
 */
using System;

namespace MelreTra.Platform;

public sealed class ApplicationPathUtility
{
    private readonly IApplicationPaths _implementation;

    public ApplicationPathUtility(IApplicationPaths implementation)
    {
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>
    /// Not cached: each read calls RuntimeServices.GetRequiredService again.
    /// </summary>
    public static ApplicationPathUtility Current => RuntimeServices.GetRequiredService<ApplicationPathUtility>();

    public string BaseDirectory => _implementation.BaseDirectory;

    public string CurrentDirectory => _implementation.CurrentDirectory;
    public string TemporaryDirectory => _implementation.TemporaryDirectory;

    public string ProcessPath => _implementation.ProcessPath;

    public string GetPersistentDataDirectory(string companyName, string productName) => _implementation.GetPersistentDataDirectory(companyName, productName);
}
