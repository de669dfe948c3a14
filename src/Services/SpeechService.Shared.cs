using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    /// <summary>Serializes synthesis: the SAPI voice is shared by every call.</summary>
    private static readonly object Gate = new();

    private static readonly HttpClient VoiceHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string _selectedOutput = "predeterminada";

    /// <summary>Full Windows LCIDs of each UI language, in the order of LanguageCatalog.</summary>
    private static readonly Dictionary<string, int[]> LanguageIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = [0x0C0A, 0x040A, 0x080A, 0x2C0A, 0x340A, 0x240A, 0x540A],
        ["en"] = [0x0409, 0x0809, 0x0C09, 0x1009, 0x1409, 0x1809],
        ["pt"] = [0x0416, 0x0816],
        ["fr"] = [0x040C, 0x080C, 0x0C0C, 0x100C],
        ["de"] = [0x0407, 0x0807, 0x0C07],
        ["it"] = [0x0410, 0x0810],
        ["no"] = [0x0414, 0x0814],
        ["hr"] = [0x041A, 0x101A],
        ["sr"] = [0x241A, 0x281A, 0x081A, 0x0C1A]
    };

    /// <summary>Primary language id (low 10 bits of the LCID); hr and sr share 0x1A.</summary>
    private static readonly Dictionary<string, int> PrimaryLanguageId = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = 0x0A,
        ["en"] = 0x09,
        ["pt"] = 0x16,
        ["fr"] = 0x0C,
        ["de"] = 0x07,
        ["it"] = 0x10,
        ["no"] = 0x14,
        ["hr"] = 0x1A,
        ["sr"] = 0x1A
    };

    /// <summary>Words that a voice's description holds for each language.</summary>
    private static readonly Dictionary<string, string[]> VoiceHints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = ["Spanish", "Español"],
        ["en"] = ["English", "Inglés"],
        ["pt"] = ["Portuguese", "Português"],
        ["fr"] = ["French", "Français"],
        ["de"] = ["German", "Deutsch"],
        ["it"] = ["Italian", "Italiano"],
        ["no"] = ["Norwegian", "Norsk"],
        ["hr"] = ["Croatian", "Hrvatski"],
        ["sr"] = ["Serbian", "Srpski"]
    };

    public static string ActiveVoiceName { get; private set; } = string.Empty;

    public static string ActiveVoiceLanguage { get; private set; } = string.Empty;

    /// <summary>Releases the shared SAPI voice, so the next call creates a new one.</summary>
    private static void ReleaseVoice()
    {
        var voice = _voice;
        _voice = null;
        try
        {
            if (voice is not null && Marshal.IsComObject(voice))
            {
                Marshal.FinalReleaseComObject(voice);
            }
        }
        catch
        {
        }
    }

    private static string Shorten(string text)
    {
        var value = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= 80 ? value : value[..77] + "...";
    }

    /// <summary>One line to speech.log beside translation.log; logging never fails a call.</summary>
    private static void Log(string message)
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvedor");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "speech.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }
}
