/*
 * Initialization load points with explicit values, so AfterSceneLoad stays 0 whatever the
 * declaration order.
 */
namespace MelreTra;

public enum RuntimeInitializeLoadType
{
    AfterSceneLoad = 0,
    BeforeSceneLoad = 1,
    AfterAssembliesLoaded = 2,
    BeforeSplashScreen = 3,
    SubsystemRegistration = 4,
}
