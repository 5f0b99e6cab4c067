// Build tool for the net48 targets. Writes a copy of a reference mscorlib.dll whose
// System.Runtime.CompilerServices.RuntimeFeature declares the constant
// DefaultImplementationsOfInterfaces, so the compiler accepts the default interface methods
// that Mono runs. Usage: CorlibFeaturePatch <source mscorlib.dll> <target mscorlib.dll>
using Mono.Cecil;

const string Namespace = "System.Runtime.CompilerServices";
const string Feature = "DefaultImplementationsOfInterfaces";

using var module = ModuleDefinition.ReadModule(args[0]);
var runtimeFeature = module.GetType(Namespace, "RuntimeFeature");
if (runtimeFeature is null)
{
    runtimeFeature = new TypeDefinition(Namespace, "RuntimeFeature",
        TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.Class,
        module.TypeSystem.Object);
    module.Types.Add(runtimeFeature);
}
if (!runtimeFeature.Fields.Any(field => field.Name == Feature))
{
    runtimeFeature.Fields.Add(new FieldDefinition(Feature,
        FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault,
        module.TypeSystem.String) { Constant = Feature });
}
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
module.Write(args[1]);
