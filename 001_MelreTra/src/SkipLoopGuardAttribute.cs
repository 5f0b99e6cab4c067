namespace MelreTra;

/// <summary>Marks a method whose loops the loop execution guard leaves unchecked.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, Inherited = false)]
public sealed class SkipLoopGuardAttribute : Attribute
{
}
