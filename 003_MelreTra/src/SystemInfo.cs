/*
 * Exposes device and graphics facts through static properties. Operating system data comes from
 * RuntimeServices.PlatformService, and GPU data from the currently active graphics capabilities.
 * Several values are fixed rather than queried: one processor, a desktop device, and no location
 * or vibration support.
 */
using MelreTra.Rendering.Rhi;

namespace MelreTra;

public static class SystemInfo
{
    public static string operatingSystem => RuntimeServices.PlatformService.OperatingSystemDescription;
    /// <summary>
    /// Any platform that is neither Windows nor macOS reports "Linux".
    /// </summary>
    public static string operatingSystemFamily => RuntimeServices.PlatformService.IsWindows ? "Windows" : RuntimeServices.PlatformService.IsMacOS ? "macOS" : "Linux";
    public static string deviceName => RuntimeServices.PlatformService.MachineName;
    /// <summary>
    /// Reports the operating system architecture name, not a hardware model.
    /// </summary>
    public static string deviceModel => RuntimeServices.PlatformService.OperatingSystemArchitecture.ToString();
    public static string processorType => RuntimeServices.PlatformService.ProcessArchitecture.ToString();
    public static int processorCount => 1;
    public static int systemMemorySize => RuntimeServices.PlatformService.AvailableMemoryMegabytes;
    public static DeviceType deviceType => DeviceType.Desktop;
    public static bool supportsLocationService => false;
    public static bool supportsVibration => false;
    /// <summary>
    /// Re-read on every access, so the graphics properties follow the current device. It is null
    /// when no device is active, and the properties then fall back to "Unknown", false or 0.
    /// </summary>
    private static GraphicsDeviceCapabilities? Graphics => GraphicsUtility.Current.ActiveCapabilities;
    public static string graphicsDeviceName => Graphics?.DeviceName ?? "Unknown";
    public static string graphicsDeviceVendor => Graphics?.DeviceVendor ?? "Unknown";
    public static string graphicsDeviceVersion => Graphics?.ApiVersion ?? "Unknown";
    public static string graphicsDeviceType => Graphics?.Backend.ToString() ?? "Unknown";
    public static bool supportsComputeShaders => Graphics?.SupportsComputeShaders ?? false;
    public static bool supportsInstancing => Graphics?.SupportsInstancing ?? false;
    public static bool supportsRenderTextures => Graphics?.Supports(GraphicsDeviceFeatures.RenderTargets) ?? false;
    public static int maxTextureSize => Graphics?.MaxTextureSize ?? 0;
}
