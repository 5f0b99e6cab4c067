/*
 * Network reachability states; NotReachable is 0 and therefore the default value.
 */
namespace MelreTra;

public enum NetworkReachability
{
    NotReachable = 0,
    ReachableViaCarrierDataNetwork = 1,
    ReachableViaLocalAreaNetwork = 2,
}
