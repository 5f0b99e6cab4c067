/*
 * Holds a company name, product name and persistent data path as one immutable value.
 */
namespace MelreTra.Platform;

/// <summary>
/// Two scopes are equal only when all three strings match ordinally, which is the default record
/// struct equality.
/// </summary>
public readonly record struct PlayerPrefsScope(
    string CompanyName,
    string ProductName,
    string PersistentDataPath);
