using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Hosting;

public interface INativeLibraryLoader
{
    void Initialize(
        global::System.String nativeLibraryDirectory,
        global::System.Boolean reportDiagnostics = default);

    /// <summary>
    /// Returns a native handle for a DllImport; the search path is null when the import gives none.
    /// </summary>
    global::System.IntPtr ResolveImport(
        global::System.String libraryName,
        global::System.Reflection.Assembly assembly,
        global::System.Nullable<global::System.Runtime.InteropServices.DllImportSearchPath> searchPath);
}
