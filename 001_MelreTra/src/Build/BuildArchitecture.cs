/*
 * Enumerates CPU architectures for builds, each pinned to an explicit integer value.
 */
namespace MelreTra.Build;

public enum BuildArchitecture
{
    X64 = 0,
    Arm64 = 1,
    Arm = 2,
    Wasm32 = 3,
}
