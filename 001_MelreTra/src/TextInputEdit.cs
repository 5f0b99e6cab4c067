using System.Runtime;

namespace MelreTra
{
    /// <summary>Text edit command.</summary>
    /// <remarks>
    /// It represents one-time occurrence of some text input event.
    /// </remarks>
    public sealed record TextInputEdit
    (
        long Id,
        string Text,
        int Anchor,
        int Caret
    );
}
