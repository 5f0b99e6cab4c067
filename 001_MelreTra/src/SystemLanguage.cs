/*
 * System languages with Unknown as 0, so an unset language reads as Unknown.
 */
namespace MelreTra;

public enum SystemLanguage
{
    Unknown = 0,
    ChineseSimplified = 1,
    ChineseTraditional = 2,
    English = 3,
    French = 4,
    German = 5,
    Italian = 6,
    Japanese = 7,
    Korean = 8,
    Portuguese = 9,
    Russian = 10,
    Spanish = 11,
}
