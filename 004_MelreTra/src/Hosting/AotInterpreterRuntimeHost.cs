namespace MelreTra.Hosting;

/// <summary>Whether this process runs managed code through the AOT interpreter, as a native shell declares before startup.</summary>
public static class AotInterpreterRuntimeHost
{
    public static bool IsInterpreterEnabled { get; private set; }

    public static void DeclareInterpreterEnabled() => IsInterpreterEnabled = true;
}
