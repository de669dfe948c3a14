using System.Net.NetworkInformation;

namespace Ralvedor.UI.Next.Services;

public sealed record ServiceStatus(bool IsRunning);

/// <summary>El servicio local está en ejecución cuando un socket UDP escucha en su puerto de control.</summary>
public static class ServiceStatusReader
{
    public static ServiceStatus Read() => Read(App.RuntimeConfig.ServiceControlPort);

    internal static ServiceStatus Read(int port)
        => new(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(endpoint => endpoint.Port == port));
}
