/*
 * Marker attribute applicable only to assemblies, carrying no data.
 */
using System.Reflection;

namespace MelreTra.Hosting;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class RuntimeNativeExecutionAttribute : Attribute;
