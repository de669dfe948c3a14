namespace Ralvedor.UI.Next.Services;

public sealed record MiningStartResult(bool Started, string Message);

public static class MiningCoordinator
{
    public static Task<MiningStartResult> StartAsync() => StartAsync(App.Settings, App.Backend);

    internal static Task<MiningStartResult> StartAsync(AppSettings settings, BackendClient backend)
        => throw new NotImplementedException();
}
