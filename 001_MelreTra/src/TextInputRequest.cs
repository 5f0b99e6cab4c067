namespace MelreTra;

/// <summary>An active platform text-input session.</summary>
public sealed record TextInputRequest(long Id, string Text, int Anchor, int Caret, bool Password, bool Multiline);
