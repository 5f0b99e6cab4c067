/*
 * Forwards native import resolution to the INativeLibraryLoader it was constructed with. Current
 * fetches the registered instance from RuntimeServices instead of keeping one of its own.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Hosting;

public sealed class NativeLibraryUtility
{
    private readonly INativeLibraryLoader? _implementation;
    public NativeLibraryUtility(INativeLibraryLoader implementation)
        => _implementation = implementation;

    public static NativeLibraryUtility Current =>
        RuntimeServices.GetRequiredService<NativeLibraryUtility>();

    public nint ResolveImport(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath) =>
        _implementation!.ResolveImport(libraryName, assembly, searchPath);
}
