/*
 * Startup outcomes for the editor and the GitHub package page choices.
 */
namespace MelreTra.Launcher;

internal enum EditorStartupOutcomeKind { Ready, Failed, UnexpectedExit, TimedOut }
internal enum GitHubPackagePage { Install, Update, Remove }
