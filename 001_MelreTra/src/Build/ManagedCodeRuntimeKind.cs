/*
 * Names two managed runtime kinds, with CoreClr fixed at 0 and so the default value.
 */
namespace MelreTra.Build;

public enum ManagedCodeRuntimeKind
{
    CoreClr = 0,
    AotInterpreter = 1,
}
