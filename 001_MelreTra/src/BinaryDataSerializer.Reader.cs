/*
 * Reads one compiled node into a target type. ReadValue looks up the type's binding plan, settles
 * null and adapter types first, then picks a reader by node kind. Sequence, Dictionary and Mapping
 * each read an item count and then every item through Read at one more depth. Map keys are indexes
 * into the string table, tracked in a SeenKeys value. Scalar text is converted by target type
 * using the invariant culture.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace MelreTra;

/// <summary>
/// The reading half of the compiled "BDAT" format that YamlBinaryCompiler writes: each node is a
/// kind byte, then a string index for a scalar, or a count and the items (for a map, key index
/// and value) for a collection. Values bind to their target types through the binding and type
/// plans.
/// </summary>
public static partial class BinaryDataSerializer
{
    private ref partial struct Reader
    {
        private object? ReadValue(Kind kind, Type expected, int depth)
        {
            // The factory builds a plan the first time a type is asked for; later lookups reuse
            // it.
            var plan = BindingPlans.GetValue(expected, static type => new BindingPlan(type));
            if (kind == Kind.Null)
                return plan.AllowNull ? null : throw new InvalidDataException($"Compiled data cannot bind null to '{plan.Type.FullName}'.");
            // An adapter type is read as its DataType and then converted back; when that read
            // gives null, RestoreData is not called and the result is null.
            if (plan.Adapter is { } adapter)
                return Read(adapter.DataType, depth) is { } data ? adapter.RestoreData(data) : null;
            // The Fix64 case comes before the dictionary and plain-mapping cases, so a mapping
            // bound for Fix64 always goes to LegacyFix64.
            return kind switch
            {
                Kind.Scalar => Scalar(Text(), plan.Type),
                Kind.Sequence when plan.SequenceElement is { } element => Sequence(plan, element, depth),
                Kind.Mapping when plan.Type == typeof(Fix64) => LegacyFix64(depth),
                Kind.Mapping when plan.DictionaryValue is { } value => Dictionary(plan, plan.DictionaryKey ?? typeof(string), value, depth),
                Kind.Mapping when plan.PlainMapping => Mapping(plan.Type, depth),
                Kind.Sequence or Kind.Mapping => throw new InvalidDataException($"Compiled data has a {kind} where '{plan.Type.FullName}' is expected."),
                _ => throw new InvalidDataException("Compiled data contains an unknown node kind."),
            };
        }

        private object Sequence(BindingPlan plan, Type element, int depth)
        {
            var count = Count(MaximumCollectionCount);
            // An array target gets an array of exactly count elements; any other sequence target
            // gets a List of the element type, filled by Add.
            var items = plan.IsArray ? Array.CreateInstance(element, count) : null;
            var list = items is null ? (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))! : null;
            for (var index = 0; index < count; index++)
            {
                var item = Read(element, depth + 1);
                if (items is not null) items.SetValue(item, index);
                else list!.Add(item);
            }
            return (object?)items ?? list!;
        }

        private object Dictionary(BindingPlan plan, Type key, Type value, int depth)
        {
            var count = Count(MaximumCollectionCount);
            // For an object target the result is always Dictionary<string, object>, whatever key
            // and value types were passed.
            var result = (IDictionary)Activator.CreateInstance(plan.Type == typeof(object)
                ? typeof(Dictionary<string, object>)
                : typeof(Dictionary<,>).MakeGenericType(key, value))!;
            // The stack buffer holds at most 16 ints: a map of 40 entries still gets 16 slots, and
            // SeenKeys is given the full count of 40.
            Span<int> small = stackalloc int[Math.Min(count, 16)];
            var seen = new SeenKeys(small, count);
            for (var index = 0; index < count; index++)
            {
                var name = Key(ref seen, Count(_strings.Length - 1), _strings);
                // Guid keys are parsed from the key text; any other key type is stored as the text
                // itself.
                result[key == typeof(Guid) ? Guid.Parse(name) : name] = Read(value, depth + 1);
            }
            return result;
        }

        /// <summary>
        /// Binds a map member by member. An unknown key fails in strict mode and is skipped
        /// otherwise; strict mode also refuses null for a member that does not allow it.
        /// </summary>
        private object Mapping(Type type, int depth)
        {
            var typePlan = Plans.GetValue(type, static target => new TypePlan(target));
            // nonPublic: true lets a type whose parameterless constructor is not public still be
            // created.
            var target = Activator.CreateInstance(type, nonPublic: true)
                ?? throw new InvalidDataException($"Compiled data cannot create '{type.FullName}'.");
            var count = Count(MaximumCollectionCount);
            Span<int> small = stackalloc int[Math.Min(count, 16)];
            var seen = new SeenKeys(small, count);
            for (var index = 0; index < count; index++)
            {
                var name = Key(ref seen, Count(_strings.Length - 1), _strings);
                if (!typePlan.Members.TryGetValue(name, out var member))
                {
                    if (_strict)
                        throw new InvalidDataException($"Compiled data member '{name}' is not a writable member of '{type.FullName}'.");
                    // The unknown member's value is still read, as object, so the reader moves
                    // past it to the next key.
                    Read(typeof(object), depth + 1);
                    continue;
                }
                var value = Read(member.Type, depth + 1);
                // Outside strict mode a null value is set even on a member whose plan disallows
                // null.
                if (value is null && _strict && !member.AllowNull)
                    throw new InvalidDataException($"Compiled data member '{name}' of '{type.FullName}' cannot be null.");
                member.Set(target, value);
            }
            return target;
        }

        /// <summary>The older Fix64 mapping that YAML reads too: one integer rawValue, the stored bits.</summary>
        private Fix64 LegacyFix64(int depth)
        {
            // The checks run in order: a count of exactly one, then a key of rawValue or RawValue,
            // then a value that reads as a long.
            if (Count(MaximumCollectionCount) != 1 || Text() is not ("rawValue" or "RawValue") || Read(typeof(long), depth + 1) is not long raw)
                throw new InvalidDataException("A legacy Fix64 mapping must contain exactly one integer rawValue.");
            return Fix64.FromRaw(raw);
        }

        private static object Scalar(string text, Type type)
        {
            var invariant = CultureInfo.InvariantCulture;
            // An object target keeps the scalar as its raw string.
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type == typeof(Fix64)) return Fix64.Parse(text);
            // Enum names match case-insensitively, so "info" binds LogType.Info.
            if (type.IsEnum) return Enum.Parse(type, text, ignoreCase: true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(char)) return text.Length == 1 ? text[0] : throw new FormatException($"'{text}' is not one character.");
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, invariant, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, invariant);
            // Remaining primitives and decimal use the invariant culture, so "1.5" reads the same
            // whatever the machine's culture.
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(text, type, invariant);
            if (SerializationCallbackBridge.IsEngineObject(type)) return SerializationCallbackBridge.DeserializeScalar(text, type);
            throw new InvalidDataException($"Compiled data has a scalar where '{type.FullName}' is expected.");
        }
    }
}
