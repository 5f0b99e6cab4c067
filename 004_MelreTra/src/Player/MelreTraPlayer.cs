using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

/// <summary>Host infrastructure supplied by desktop Player and native shell startup.</summary>
public static class MelreTraPlayer
{
    /// <summary>Environment variable carrying the native startup cache directory.</summary>
    public const string PersistentDataPathEnvironmentVariable = "MELRETRA_PLAYER_PERSISTENT_DATA_PATH";
    /// <summary>Environment variable enabling native diagnostics for nested runs.</summary>
    public const string NativeDiagnosticsEnvironmentVariable = "MELRETRA_PLAYER_NATIVE_DIAGNOSTICS";

    /// <summary>Returns non-diagnostics arguments with each known host option and its value removed.</summary>
    /// <exception cref="ArgumentException">A required diagnostics option value is missing.</exception>
    public static string[] FilterHostArguments(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Matched case-insensitively, in either the separate "--option value" form or the inline
        // "--option=value" form.
        var diagnosticsOptions = new[] { "--diagnostics-host", "--diagnostics-port", "--diagnostics-token" };
        var filtered = new List<string>(arguments.Count);
        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (diagnosticsOptions.Contains(argument, StringComparer.OrdinalIgnoreCase))
            {
                // An option in last position has no value to drop, so it is rejected rather than
                // silently removed.
                if (index + 1 >= arguments.Count)
                {
                    throw new ArgumentException($"A value is required after '{argument}'.");
                }
                // The next element is always treated as the value, even if it looks like another
                // option. For example, ["--diagnostics-port", "9000", "game"] becomes ["game"].
                index++;
                continue;
            }
            // The inline form is a single element: "--diagnostics-token=abc" is dropped whole,
            // while a bare "--diagnostics-tokenx" is kept.
            if (!diagnosticsOptions.Any(option => argument.StartsWith(option + "=", StringComparison.OrdinalIgnoreCase)))
            {
                filtered.Add(argument);
            }
        }
        return filtered.ToArray();
    }

    /// <summary>Runs the registered host from command-line arguments.</summary>
    public static int Run(params string[] args) => Run(new ServiceCollection(), args);

    /// <summary>Runs the registered host with native-owned infrastructure services.</summary>
    public static int Run(IServiceCollection services, params string[] args)
        => PlayerHostRegistry.Current.Run(services, args);

    /// <summary>Resolves the default property-configured project path without browser UI.</summary>
    public static string ResolveDefaultProjectPath(string? playerDirectory = null)
        => ResolveDefaultProjectPath(new ServiceCollection(), playerDirectory);

    /// <summary>Resolves the default project with native-owned infrastructure services.</summary>
    public static string ResolveDefaultProjectPath(IServiceCollection services, string? playerDirectory = null)
        => PlayerHostRegistry.Current.ResolveDefaultProjectPath(services, playerDirectory);

    /// <summary>Creates a validated runtime session without launching the default host loop.</summary>
    public static IPlayerRuntimeSession CreateRuntimeSession(
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
        => CreateRuntimeSession(new ServiceCollection(), projectPath, declareAotInterpreter, persistentDataPath);

    /// <summary>Creates a validated runtime session with native-owned infrastructure services.</summary>
    public static IPlayerRuntimeSession CreateRuntimeSession(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
        => PlayerHostRegistry.Current.CreateRuntimeSession(
            services,
            projectPath,
            declareAotInterpreter,
            persistentDataPath);

    /// <summary>Validates a project using the same runtime contracts as startup.</summary>
    public static void Validate(
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
        => Validate(new ServiceCollection(), projectPath, declareAotInterpreter, persistentDataPath);

    /// <summary>Validates a project with native-owned infrastructure services.</summary>
    public static void Validate(
        IServiceCollection services,
        string projectPath,
        bool declareAotInterpreter = false,
        string? persistentDataPath = null)
        => PlayerHostRegistry.Current.Validate(
            services,
            projectPath,
            declareAotInterpreter,
            persistentDataPath);
}
