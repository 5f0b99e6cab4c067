// Stand-in for Microsoft's .NET 10 Windows installers, windowsdesktop-runtime-<version>-win-x64.exe
// and dotnet-sdk-<version>-win-x64.exe, which the Hub downloads and runs; they are Windows programs
// and cannot run here. Saved under one of those names, it installs that component into the root of
// the dotnet on PATH, as far as `dotnet --list-runtimes` and `--list-sdks` read it: the folder
// shared/Microsoft.WindowsDesktop.App/<version>/ with its deps.json, or sdk/<version>/ with its
// dotnet.dll. It exits 0 once installed, 1 for another name or without a dotnet on PATH.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Program
{
    private static int Main()
    {
        var name = Path.GetFileName(typeof(Program).Assembly.Location);
        var match = Regex.Match(name, @"^(?<component>windowsdesktop-runtime|dotnet-sdk)-(?<version>.+)-win-x64\.exe$", RegexOptions.IgnoreCase);
        var root = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
            .FirstOrDefault(folder => folder.Length > 0 && File.Exists(Path.Combine(folder, "dotnet")));
        if (!match.Success || root == null) return 1;
        var version = match.Groups["version"].Value;
        var sdk = match.Groups["component"].Value.Equals("dotnet-sdk", StringComparison.OrdinalIgnoreCase);
        var folder = sdk ? Path.Combine(root, "sdk", version) : Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", version);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, sdk ? "dotnet.dll" : "Microsoft.WindowsDesktop.App.deps.json"), sdk ? string.Empty : "{}");
        return 0;
    }
}
