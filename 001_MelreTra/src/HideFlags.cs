/*
 * Single-bit values meant to be OR-combined; the last two members are preset combinations.
 */
namespace MelreTra;

public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    /// <summary>
    /// Equals 20, from 4 | 16.
    /// </summary>
    DontSave = DontSaveInEditor | DontSaveInBuild,
    /// <summary>
    /// Equals 23, from 1 | 2 | 20.
    /// </summary>
    HideAndDontSave = HideInHierarchy | HideInInspector | DontSave,
}
