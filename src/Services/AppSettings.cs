using System.IO;
using System.Text.Json;

namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Ajustes del usuario, guardados como JSON en %LOCALAPPDATA%\Ralvedor\settings.json.
/// Un archivo o campo que falta toma el valor por defecto.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvedor", "settings.json");

    public string Language { get; set; } = "es";
    public string SpeechVoiceId { get; set; } = "";
    public string BackendBaseUrl { get; set; } = "http://localhost:5080";
    public string ProjectCode { get; set; } = "";
    public string Nickname { get; set; } = "";
    public bool ResourceProtectionEnabled { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMiningWithWindows { get; set; }
    public double CpuHigh { get; set; } = 70;
    public int CpuHighSeconds { get; set; } = 10;
    public double CpuCritical { get; set; } = 90;
    public int CpuCriticalSeconds { get; set; } = 30;
    public double RamHigh { get; set; } = 85;
    public int RamHighSeconds { get; set; } = 20;
    public double RamCritical { get; set; } = 95;
    public double CpuLow { get; set; } = 40;
    public double RamLow { get; set; } = 75;
    public string MinerName { get; set; } = "xmrig";
    public int ServiceControlPort { get; set; } = 45870;
    public int ClientListenPort { get; set; } = 45871;
    public int MinerApiPort { get; set; } = 45872;

    public static AppSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            return new AppSettings();
        }
        // An unreadable file starts with the defaults rather than stopping the program.
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
