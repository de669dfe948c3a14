using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralvedor.UI.Next.Services;

public sealed record MinerRuntimeResult(string ExecutablePath, bool Downloaded);

public static class MinerRuntimeManager
{
    private static readonly HttpClient Http = new();

    public static string RuntimeDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "runtime", "miner");

    /// <summary>The miner's config.json in xmrig's form, written by EnsureAsync.</summary>
    internal static string ConfigPath => Path.Combine(RuntimeDirectory, "config.json");

    /// <summary>
    /// Downloads the miner unless the file is already there with the bootstrap's SHA-256, and
    /// writes its config. Never runs it.
    /// </summary>
    public static async Task<MinerRuntimeResult> EnsureAsync(ProjectInfo project, string nickname, MinerBootstrap bootstrap)
    {
        Directory.CreateDirectory(RuntimeDirectory);
        var path = Path.Combine(RuntimeDirectory, Path.GetFileName(bootstrap.FileName));
        var downloaded = false;
        if (!File.Exists(path) || !SameHash(await File.ReadAllBytesAsync(path), bootstrap.Sha256))
        {
            byte[] bytes;
            try
            {
                bytes = await Http.GetByteArrayAsync(bootstrap.DownloadUrl);
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException("No se pudo descargar el minero: " + ex.Message, ex);
            }
            if (!SameHash(bytes, bootstrap.Sha256))
            {
                throw new InvalidDataException("El minero descargado no coincide con su SHA-256; no se ha guardado.");
            }
            // Written under a temporary name first, so a half-written file never carries the real name.
            var temporary = path + ".part";
            await File.WriteAllBytesAsync(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
            downloaded = true;
        }

        var pool = new Dictionary<string, string>
        {
            ["url"] = bootstrap.PoolUrl,
            ["user"] = bootstrap.Token,
            ["pass"] = nickname,
            ["rig-id"] = project.Code
        };
        await File.WriteAllTextAsync(ConfigPath,
            JsonSerializer.Serialize(new { pools = new[] { pool } }, new JsonSerializerOptions { WriteIndented = true }));
        return new MinerRuntimeResult(path, downloaded);
    }

    private static bool SameHash(byte[] bytes, string sha256)
        => string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
}
