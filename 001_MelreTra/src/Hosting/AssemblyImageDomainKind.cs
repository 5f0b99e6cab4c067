/*
 * Distinguishes collectible and interpreter assembly image domains, with Collectible as the zero
 * default.
 */
namespace MelreTra.Hosting;

public enum AssemblyImageDomainKind
{
    Collectible = 0,
    Interpreter = 1,
}
