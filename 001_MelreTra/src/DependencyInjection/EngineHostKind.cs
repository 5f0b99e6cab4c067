/*
 * Lists engine host kinds; Runtime is 0, so an unset value reads as Runtime.
 */
namespace MelreTra.DependencyInjection;

public enum EngineHostKind
{
    Runtime = 0,
    Editor = 1,
    Player = 2,
    Launcher = 3,
}
