using NAudio.CoreAudioApi;

namespace Ralvedor.UI.Next.Services;

public sealed record AudioEndpointInfo(string Name, double Volume, bool IsAudible);

/// <summary>
/// The default render endpoint through Core Audio. Where it cannot be read (not Windows,
/// no device), the device counts as audible with no name, so speech is still tried.
/// </summary>
internal static class DefaultAudioDevice
{
    public static AudioEndpointInfo Read()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var endpoint = device.AudioEndpointVolume;
            double volume = endpoint.MasterVolumeLevelScalar;
            return new AudioEndpointInfo(device.FriendlyName ?? string.Empty, volume, !endpoint.Mute && volume > 0);
        }
        catch
        {
            return new AudioEndpointInfo(string.Empty, 1, true);
        }
    }

    /// <summary>Unmutes the default device and raises a zero volume.</summary>
    public static bool MakeAudible()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var endpoint = device.AudioEndpointVolume;
            endpoint.Mute = false;
            if (endpoint.MasterVolumeLevelScalar <= 0)
            {
                endpoint.MasterVolumeLevelScalar = 0.5f;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The default device's name, or null when it cannot be read.</summary>
    public static string? RenderDeviceName() => Read().Name is { Length: > 0 } name ? name : null;
}
