/*
 * Declares native library loading: Initialize takes a directory and a diagnostics flag that
 * defaults to false, and ResolveImport returns a handle for a library name and assembly.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelreTra.Hosting;

public interface INativeLibraryLoader
{
    void Initialize(string nativeLibraryDirectory, bool reportDiagnostics = default);

    IntPtr ResolveImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);
}
