/*
 * Device categories, with Unknown as the zero default value.
 */
namespace MelreTra;

public enum DeviceType
{
    Unknown = 0,
    Handheld = 1,
    Console = 2,
    Desktop = 3,
}
