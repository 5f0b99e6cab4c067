namespace MelreTra.Launcher;

internal sealed record DotNetEnvironmentSnapshot(
 string? DesktopRuntimeVersion=null,
 string? SdkVersion=null,
 string? RuntimeRoot=null,
 string? SdkRoot=null) {
 /// <summary>
 /// Both version and root are required; a version alone does not count as installed.
 /// </summary>
 public bool HasDesktopRuntime=>DesktopRuntimeVersion is not null&&RuntimeRoot is not null;

 public bool HasSdk=>SdkVersion is not null&&SdkRoot is not null;

 public bool IsReady=>HasDesktopRuntime&&HasSdk;

 public string? DotNetRoot=>RuntimeRoot;

 /// <summary>
 /// Resolves the dotnet executable used for environment checks.
 /// </summary>
 public string? DotNetPath=>(SdkRoot??RuntimeRoot) is {} root
  ? Path.Combine(root,"dotnet.exe")
  : null;

 /// <summary>
 /// Returns the missing components needed for MelreTra.
 /// </summary>
 public string MissingComponents=>HasSdk&&HasDesktopRuntime
  ? string.Empty
  : HasSdk
   ? ".NET 10 Desktop Runtime (x64)"
   : HasDesktopRuntime
    ? ".NET 10 SDK (x64)"
    : ".NET 10 SDK and Desktop Runtime (x64)";
}

internal sealed record DotNetEnvironmentProgress(
 string Stage,
 string Message,
 long Completed=0,
 long Total=0,
 double? Percent=null) {
 /// <summary>
 /// Byte-named aliases for the generic counters, used when a stage reports a download.
 /// </summary>
 public long BytesReceived=>Completed;
 public long TotalBytes=>Total;
}

internal sealed record DotNetEnvironmentInstallResult(
 DotNetEnvironmentSnapshot Snapshot,
 bool Installed=false,
 bool RestartRequired=false,
 bool Cancelled=false) {
 public bool IsReady=>Snapshot.IsReady;
}
