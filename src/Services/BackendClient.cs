namespace Ralvedor.UI.Next.Services;

public sealed record ProjectInfo(string Code, string Title);

public sealed record MinerBootstrap(string Token, string DownloadUrl, string Sha256, string FileName, string PoolUrl);

/// <summary>Cliente HTTP del backend (proyectos y arranque del minero).</summary>
public sealed class BackendClient
{
    public BackendClient(string baseUrl)
    {
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public Task<ProjectInfo> GetProjectAsync(string code, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();

    public Task<MinerBootstrap> GetMinerBootstrapAsync(ProjectInfo project, string nickname)
        => throw new NotImplementedException();
}
