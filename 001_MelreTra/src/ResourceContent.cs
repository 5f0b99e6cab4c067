namespace MelreTra
{
    /// <summary>
    /// Bytes read for a resource path.
    /// The bytes are deliberately left to be interpreted by callers.
    /// </summary>
    public sealed record ResourceContent(
        string Path,
        byte[] Bytes);
}
