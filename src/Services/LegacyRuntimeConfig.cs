using System.IO;

namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Nombre del minero y puertos del servicio local, tomados de los ajustes.
/// </summary>
public sealed class LegacyRuntimeConfig
{
    public string MinerName { get; private init; } = "";
    public int ServiceControlPort { get; private init; }
    public int ClientListenPort { get; private init; }
    public int MinerApiPort { get; private init; }
    public bool HasServicePorts { get; private init; }

    /// <summary>El archivo del minero en runtime\miner, o vacío cuando aún no se ha preparado.</summary>
    public string MinerExecutablePath { get; private init; } = "";

    public static LegacyRuntimeConfig Load(AppSettings settings)
    {
        var control = settings.ServiceControlPort;
        var listen = settings.ClientListenPort;
        return new LegacyRuntimeConfig
        {
            MinerName = settings.MinerName,
            ServiceControlPort = control,
            ClientListenPort = listen,
            MinerApiPort = settings.MinerApiPort,
            HasServicePorts = control is > 0 and <= 65535 && listen is > 0 and <= 65535 && control != listen,
            MinerExecutablePath = FindMiner(settings.MinerName)
        };
    }

    private static string FindMiner(string name)
    {
        var directory = MinerRuntimeManager.RuntimeDirectory;
        if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(directory))
        {
            return "";
        }
        return Directory.EnumerateFiles(directory).FirstOrDefault(file =>
            string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase)) ?? "";
    }
}
