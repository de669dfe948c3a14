using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ralvedor.UI.Next.Services;

public sealed record ProjectInfo(string Code, string Title);

public sealed record MinerBootstrap(string Token, string DownloadUrl, string Sha256, string FileName, string PoolUrl);

/// <summary>Cliente HTTP del backend (proyectos y arranque del minero).</summary>
public sealed class BackendClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Lowercase names out, case-insensitive names in.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public BackendClient(string baseUrl)
    {
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public Task<ProjectInfo> GetProjectAsync(string code, CancellationToken cancellationToken = default)
        => SendAsync<ProjectInfo>(HttpMethod.Get, "/api/projects/" + Uri.EscapeDataString(code.Trim()), null,
            "El proyecto «" + code.Trim() + "» no existe.", cancellationToken);

    public Task<MinerBootstrap> GetMinerBootstrapAsync(ProjectInfo project, string nickname)
        => SendAsync<MinerBootstrap>(HttpMethod.Post, "/api/miner/bootstrap", new { project = project.Code, nickname },
            "El backend no reconoce el proyecto «" + project.Code + "».", CancellationToken.None);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string notFound, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new InvalidOperationException(notFound);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("El backend respondió con el error " + (int)response.StatusCode + ".");
            }
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("El backend devolvió una respuesta vacía.");
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("No se pudo conectar con el backend en " + BaseUrl + ".", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("El backend devolvió una respuesta no válida.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's cancellation.
            throw new TimeoutException("El backend no respondió a tiempo.", ex);
        }
    }
}
