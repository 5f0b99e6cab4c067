namespace MelreTra.Platform;

/// <summary>Loads dynamic libraries through the host.</summary>
public interface IPlatformNativeLibraryFactory
{
    /// <summary>Loads the library at the given path or with the given name.</summary>
    IPlatformNativeLibrary Load(string path);
}

/// <summary>A host-loaded native library.</summary>
public interface IPlatformNativeLibrary : IDisposable
{
    /// <summary>Returns the export address, or zero when the library does not define the symbol.</summary>
    nint GetExport(string name);
}
