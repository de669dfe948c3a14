namespace Ralvedor.UI.Next.Services;

public sealed record ServiceStatus(bool IsRunning);

public static class ServiceStatusReader
{
    public static ServiceStatus Read() => throw new NotImplementedException();
}
