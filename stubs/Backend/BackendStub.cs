// Stand-in for the Ralvedor backend: projects from a JSON file, miner bootstrap and download,
// plain translation and computed speech, over HTTP on loopback only (http://localhost:<port>).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralvedor.Stubs.Backend;

public sealed class BackendStub : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly WebApplication _app;
    private readonly Dictionary<string, string> _projects;
    private readonly string _minerFile;

    private BackendStub(int port, Dictionary<string, string> projects, string minerFile)
    {
        BaseUrl = $"http://localhost:{port}";
        _projects = projects;
        _minerFile = minerFile;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, ProcessLifetime>();
        // 127.0.0.1 and ::1: Kestrel answers any Host header and needs no rights on Windows.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port));
        _app = builder.Build();
        _app.Run(HandleAsync);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public string BaseUrl { get; }

    /// <summary>Serves the projects in <paramref name="projectsFile"/> ([{code,title}]) and <paramref name="minerFile"/> as the miner.</summary>
    public static BackendStub Start(int port, string projectsFile, string minerFile)
    {
        var projects = JsonSerializer.Deserialize<List<Project>>(File.ReadAllText(projectsFile), JsonOptions) ?? [];
        return new BackendStub(port, projects.ToDictionary(p => p.Code, p => p.Title, StringComparer.OrdinalIgnoreCase),
            Path.GetFullPath(minerFile));
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value!.TrimEnd('/');
        (int Status, string Type, byte[] Body) answer;
        try
        {
            answer = (request.Method, path) switch
            {
                ("GET", _) when path.StartsWith("/api/projects/") =>
                    GetProject(Uri.UnescapeDataString(path["/api/projects/".Length..])),
                ("POST", "/api/miner/bootstrap") => Bootstrap(await ReadBodyAsync(request)),
                ("GET", "/api/miner/download") => (200, "application/octet-stream", File.ReadAllBytes(_minerFile)),
                ("POST", "/api/translate") => Translate(await ReadBodyAsync(request)),
                ("POST", "/api/tts") => (200, "audio/wav", Speech((await ReadBodyAsync(request))["text"]?.GetValue<string>() ?? "")),
                _ => Json(404, new { error = "not found" })
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            answer = Json(400, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            answer = Json(500, new { error = ex.Message });
        }

        var response = context.Response;
        response.StatusCode = answer.Status;
        response.ContentType = answer.Type;
        response.ContentLength = answer.Body.Length;
        await response.Body.WriteAsync(answer.Body);
    }

    private (int, string, byte[]) GetProject(string code)
        => _projects.TryGetValue(code, out var title)
            ? Json(200, new { code = Canonical(code), title })
            : Json(404, new { error = "unknown project" });

    private (int, string, byte[]) Bootstrap(JsonNode body)
    {
        var code = body["project"]?.GetValue<string>() ?? "";
        var nickname = body["nickname"]?.GetValue<string>() ?? "";
        if (!_projects.ContainsKey(code))
        {
            return Json(404, new { error = "unknown project" });
        }
        var token = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(code) + "\n" + nickname)))[..32];
        return Json(200, new
        {
            token,
            downloadUrl = BaseUrl + "/api/miner/download",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_minerFile))),
            fileName = Path.GetFileName(_minerFile),
            // Written into the miner's config only; the stand-in miner never connects to it.
            poolUrl = "127.0.0.1:3333"
        });
    }

    private static (int, string, byte[]) Translate(JsonNode body)
    {
        var target = body["target"]?.GetValue<string>() ?? "";
        var texts = body["texts"]?.AsArray().Select(text => text?.GetValue<string>() ?? "") ?? [];
        return Json(200, new { translations = texts.Select(text => $"[{target}] {text}").ToArray() });
    }

    /// <summary>8 kHz 16-bit mono WAV: 0.1 s of silence, then 50 ms of tone per character, its pitch taken from the character.</summary>
    private static byte[] Speech(string text)
    {
        const int rate = 8000, lead = rate / 10, perChar = rate / 20;
        var samples = lead + perChar * text.Length;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            var frequency = i < lead ? 0 : 200 + text[(i - lead) / perChar] % 64 * 15;
            writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / rate) * 6000));
        }
        writer.Flush();
        return stream.ToArray();
    }

    private string Canonical(string code) => _projects.Keys.First(key => string.Equals(key, code, StringComparison.OrdinalIgnoreCase));

    private static async Task<JsonNode> ReadBodyAsync(HttpRequest request)
        => await JsonNode.ParseAsync(request.Body) ?? throw new JsonException("empty body");

    private static (int, string, byte[]) Json(int status, object value)
        => (status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));

    private sealed record Project(string Code, string Title);
}

/// <summary>Leaves Ctrl+C and SIGTERM to the process: the host's console lifetime would take them and keep the process.</summary>
internal sealed class ProcessLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
