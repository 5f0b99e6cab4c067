/*
 * Immutable snapshot of a startup step, which validation reads to fail or advance.
 */
namespace MelreTra.Player;

public readonly record struct PlayerStartupState(
    string Phase,
    string Status,
    string Error,
    bool CanAdvance,
    bool IsFailure);
