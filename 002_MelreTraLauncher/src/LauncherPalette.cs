/*
 * Builds the launcher's colour set from personalization preferences. From picks a light or dark
 * base set from the Theme string and an accent hue from the AccentColor string. Colors exposes all
 * twelve members as an array in declaration order.
 */
using System.Drawing;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed record LauncherPalette(
    Color Window,
    Color Sidebar,
    Color Panel,
    Color Raised,
    Color Field,
    Color Border,
    Color Accent,
    Color Primary,
    Color Secondary,
    Color Warning,
    Color Error,
    Color AccentText)
{
    internal static LauncherPalette From(LauncherPersonalization preferences)
    {
        // Only the exact, case-sensitive string "Light" selects the light set. Any other Theme
        // value, including null, gives the dark set.
        var isLight = preferences.Theme == "Light";
        // Each accent name maps to a light-theme variant here and a dark-theme variant below. An
        // unrecognised or null name falls to the last arm in both switches.
        var lightAccent = preferences.AccentColor switch
        {
            "Blue" => Color.FromArgb(36, 105, 196),
            "Purple" => Color.FromArgb(126, 76, 191),
            "Orange" => Color.FromArgb(172, 82, 17),
            "Rose" => Color.FromArgb(188, 57, 99),
            _ => Color.FromArgb(24, 122, 104),
        };
        // The dark-theme variants are brighter versions of the same hues, so they stand out
        // against the dark backgrounds.
        var darkAccent = preferences.AccentColor switch
        {
            "Blue" => Color.FromArgb(122, 177, 246),
            "Purple" => Color.FromArgb(193, 156, 241),
            "Orange" => Color.FromArgb(241, 175, 115),
            "Rose" => Color.FromArgb(244, 151, 179),
            _ => Color.FromArgb(103, 207, 187),
        };
        // The theme-matched accent chosen here is what both palettes pass as AccentText.
        var accent = isLight ? lightAccent : darkAccent;
        return isLight
            ? new LauncherPalette(
                Window: Color.FromArgb(244, 246, 249),
                Sidebar: Color.FromArgb(231, 235, 240),
                Panel: Color.FromArgb(248, 249, 251),
                Raised: Color.FromArgb(254, 254, 254),
                Field: Color.FromArgb(239, 242, 246),
                Border: Color.FromArgb(198, 205, 214),
                Accent: lightAccent,
                Primary: Color.FromArgb(29, 36, 47),
                Secondary: Color.FromArgb(83, 95, 112),
                Warning: Color.FromArgb(147, 87, 15),
                Error: Color.FromArgb(187, 43, 46),
                AccentText: accent)
            : new LauncherPalette(
                Window: Color.FromArgb(30, 32, 35),
                Sidebar: Color.FromArgb(24, 26, 29),
                Panel: Color.FromArgb(39, 42, 46),
                Raised: Color.FromArgb(47, 50, 55),
                Field: Color.FromArgb(52, 55, 60),
                Border: Color.FromArgb(67, 71, 76),
                Accent: lightAccent,
                Primary: Color.FromArgb(236, 238, 240),
                Secondary: Color.FromArgb(166, 172, 178),
                Warning: Color.FromArgb(235, 163, 72),
                Error: Color.FromArgb(235, 105, 96),
                AccentText: accent);
    }

    /// <summary>
    /// Builds a new array on every access, so a caller can change it without touching the palette.
    /// </summary>
    internal Color[] Colors => [
        Window, Sidebar, Panel, Raised, Field, Border, Accent,
        Primary, Secondary, Warning, Error, AccentText
    ];
}
