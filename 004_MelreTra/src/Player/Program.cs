/*
 * Entry point of the desktop Player: it initializes YAML serialization, builds platform and
 * presentation services, and returns the exit code of MelreTraPlayer.Run.
 */
using MelreTra.DependencyInjection;
using MelreTra.Player.StandIns;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

/// <summary>The desktop Player executable.</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        YamlSerialization.Initialize();
        var services = new ServiceCollection()
            .AddMelreTraPlatformServices()
            .AddStandInPresentation();
        return MelreTraPlayer.Run(services, args);
    }
}
