namespace MelreTra
{
    /// <summary>
    /// Result of an engine-specific resource import hook.
    /// </summary>
    public readonly record struct ResourceLoadResult(
        bool Handled,
        object Asset);
}
