/*
 * Kinds of file change that a launcher update can make.
 */
namespace MelreTra.Launcher;

internal enum LauncherUpdateChangeKind { Added, Modified, Deleted }
