using System.IO;

namespace Ralvedor.UI.Next.Services;

public sealed record MinerRuntimeResult(string ExecutablePath, bool Downloaded);

public static class MinerRuntimeManager
{
    public static string RuntimeDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "runtime", "miner");

    public static Task<MinerRuntimeResult> EnsureAsync(ProjectInfo project, string nickname, MinerBootstrap bootstrap)
        => throw new NotImplementedException();
}
