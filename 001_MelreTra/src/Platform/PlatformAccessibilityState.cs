/*
 * Bit flags for accessibility state that can be combined; for example, Focused | Checked gives
 * 0x06.
 */
using System;

namespace MelreTra.Platform;

[
    Flags
]
public enum PlatformAccessibilityState
{
    None = 0x00000000,
    Disabled = 0x00000001,
    Focused = 0x00000002,
    Checked = 0x00000004,
    Selected = 0x00000008,
    ReadOnly = 0x00000010,
    Password = 0x00000020
}
