namespace MelreTra.Hosting;

/// <summary>
/// Applies the global engine service tick shared by host loops.
/// </summary>
public static class HostRuntimeFrame
{
    /// <summary>
    /// Advances tasked behaviors, invokes host rendering, and clears one-frame input.
    /// </summary>
    /// <param name="elapsed">Time represented by the external host loop.</param>
    /// <param name="update">Host update and render callback.</param>
    public static void Advance(TimeSpan elapsed, Action<TimeSpan> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Negative time is rejected here rather than clamped, unlike
        // WindowScenePresentation.Advance.
        if (elapsed < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(elapsed));
        try
        {
            BTaskScheduler.Main.Tick(elapsed);
            update(elapsed);
        }
        finally
        {
            Input.EndFrame();
        }
    }

    /// <summary>
    /// Advances attached per-scene behavior services from the host-supplied fixed time step.
    /// </summary>
    /// <param name="runtimes">Scene runtimes to tick.</param>
    /// <param name="elapsed">Time represented by the external host loop.</param>
    public static bool TickScenes(
        IReadOnlyList<SceneRuntime> runtimes,
        TimeSpan elapsed)
    {
        // Scenes are not ticked while the app is unfocused unless background running is enabled;
        // false tells the caller nothing advanced.
        if (!Application.isFocused && !Application.runInBackground) return false;
        // Elapsed time is converted to fixed point so every scene advances by the same
        // deterministic step.
        SceneRuntime.TickAll(runtimes, Fix64.FromTimeSpan(elapsed));
        return true;
    }
}
