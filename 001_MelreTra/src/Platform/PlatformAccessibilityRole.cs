/*
 * Accessibility roles with explicit values from 0 through 17; Group is 0 and is therefore the
 * default for an unset role.
 */
namespace MelreTra.Platform;

public enum PlatformAccessibilityRole
{
    Group = 0,
    Text = 1,
    Heading = 2,
    Button = 3,
    Toggle = 4,
    RadioButton = 5,
    TextField = 6,
    SearchField = 7,
    Slider = 8,
    ComboBox = 9,
    Image = 10,
    ProgressBar = 11,
    List = 12,
    ListItem = 13,
    ScrollView = 14,
    Menu = 15,
    MenuItem = 16,
    Link = 17,
}
