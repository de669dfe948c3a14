using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Reading of the headline aloud with the Windows voices that are already installed
/// in OneCore or SAPI, or with the backend's neural voice.
/// </summary>
internal static partial class SpeechService
{
    /// <summary>
    /// COM late binding through dynamic. Any failure, such as a bad token, becomes false instead of
    /// an exception.
    /// </summary>
    private static bool AssignVoice(dynamic sapi, dynamic token)
    {
        try
        {
            sapi.Voice = token;
            ActiveVoiceName = (string)(sapi.Voice.GetDescription() ?? string.Empty);
            ActiveVoiceLanguage = (string)(sapi.Voice.GetAttribute("Language") ?? string.Empty);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A SAPI token's language LCID, "409" or "0x0409". 0 when there is none
    /// or it does not parse.
    /// </summary>
    private static int ReadLanguageId(dynamic token)
    {
        try
        {
            string raw = (string)(token.GetAttribute("Language") ?? "");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0;
            }

            string value = raw.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // The rest is always parsed as hex, with or without the prefix, so "409" and
                // "0x0409" both give 0x409 = 1033.
                value = value[2..];
            }

            return int.TryParse(value, System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out int id) ? id : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Synthesizes with a OneCore voice into a temporary WAV. <paramref name="byId"/>
    /// picks the voice by exact Id (the user's choice) instead of by language.
    /// </summary>
    private static bool TryOneCoreWav(string text, string code, out string path, out string error, bool byId = false)
    {
        path = string.Empty;
        error = string.Empty;
        try
        {
            using SpeechSynthesizer synthesizer = new();
            VoiceInformation voice = null;
            foreach (VoiceInformation candidate in SpeechSynthesizer.AllVoices)
            {
                // By Id the whole Id must match. By language "es" matches "es-ES" or "es-MX" but
                // not a bare "es". The first match in AllVoices order is used.
                if (byId
                        ? string.Equals(candidate.Id, code, StringComparison.OrdinalIgnoreCase)
                        : (!string.IsNullOrWhiteSpace(candidate.Language)
                           && candidate.Language.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase)))
                {
                    voice = candidate;
                    break;
                }
            }

            if (voice == null)
            {
                error = byId ? "La voz elegida ya no esta instalada." : "OneCore no tiene voz para " + code + ".";
                return false;
            }

            synthesizer.Voice = voice;
            using SpeechSynthesisStream stream = synthesizer
                .SynthesizeTextToStreamAsync(text)
                .AsTask()
                .GetAwaiter()
                .GetResult();
            byte[] wav = ReadSpeechStream(stream);
            // Output under 1 KiB counts as no speech, such as a stream holding little beyond a
            // header.
            if (wav.Length < 1024)
            {
                error = "La voz OneCore genero un audio vacio.";
                return false;
            }

            path = Path.Combine(Path.GetTempPath(), "ralvedor-tts-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(path, wav);
            // The active voice is recorded only after the file is written, so a failed attempt
            // leaves the previous one.
            ActiveVoiceName = voice.DisplayName;
            ActiveVoiceLanguage = voice.Language;
            return true;
        }
        catch (Exception ex)
        {
            path = string.Empty;
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static byte[] ReadSpeechStream(SpeechSynthesisStream stream)
    {
        // LoadAsync takes a uint count. The whole stream is loaded in one call so ReadBytes can
        // fill the array.
        uint size = (uint)stream.Size;
        byte[] data = new byte[(int)size];
        using IInputStream input = stream.GetInputStreamAt(0);
        using DataReader reader = new(input);
        // GetResult rethrows the original exception, not an AggregateException, so callers see its
        // real type and message.
        reader
            .LoadAsync(size)
            .AsTask()
            .GetAwaiter()
            .GetResult();
        reader.ReadBytes(data);
        return data;
    }

    /// <summary>
    /// The backend's neural voice: POST /api/tts -> MP3 bytes, saved to a
    /// temporary file. <paramref name="code"/> is the language sent with the
    /// request; the backend picks the concrete voice behind it.
    /// </summary>
    private static bool TryOnlineWav(string text, string code, out string path, out string error)
    {
        path = string.Empty;
        error = string.Empty;
        try
        {
            // The trailing slash is trimmed so the "/api/tts" join never doubles it. A null
            // setting becomes empty and is rejected.
            string baseUrl = (App.Settings.BackendBaseUrl ?? string.Empty).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                error = "Sin direccion del backend para la voz en linea.";
                return false;
            }

            // Same lowercase naming as the rest of the backend's JSON, not .NET's
            // PascalCase.
            var body = new { text, language = code };
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = VoiceHttp.PostAsync($"{baseUrl}/api/tts", content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                error = "El backend respondio " + ((int)response.StatusCode) + ".";
                return false;
            }

            byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            if (bytes.Length < 1024)
            {
                error = "La voz en linea llego vacia.";
                return false;
            }

            path = Path.Combine(Path.GetTempPath(), "ralvedor-tts-" + Guid.NewGuid().ToString("N") + ".mp3");
            File.WriteAllBytes(path, bytes);
            // This records the fixed online id, not whatever concrete voice the backend chose.
            ActiveVoiceName = OnlineVoiceId;
            ActiveVoiceLanguage = code;
            return true;
        }
        catch (Exception ex)
        {
            path = string.Empty;
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static Dictionary<int, string> CodeByLcid()
    {
        // The map is built once and reused on later calls.
        if (_codeByLcid != null)
        {
            return _codeByLcid;
        }

        var map = new Dictionary<int, string>();
        foreach (KeyValuePair<string, int[]> entry in LanguageIds)
        {
            foreach (int id in entry.Value)
            {
                // Later overwrites earlier, in the table's order
                map[id] = entry.Key;
            }
        }

        _codeByLcid = map;
        return map;
    }

    private static Dictionary<int, string> CodeByPrimary()
    {
        if (_codeByPrimary != null)
        {
            return _codeByPrimary;
        }

        var map = new Dictionary<int, string>();
        foreach (KeyValuePair<string, int> entry in PrimaryLanguageId)
        {
            // TryAdd keeps the first code met for a primary id, so a later entry sharing that
            // primary never replaces it.
            map.TryAdd(entry.Value, entry.Key);
        }

        // Primary language 26 (0x1A) is shared by hr and sr; it resolves to hr.
        map[26] = "hr";
        // This is set after the loop, so hr wins for 26 whatever order the table has.
        _codeByPrimary = map;
        return map;
    }

    /// <summary>
    /// Maps a Windows LCID to its code. The table lists the full LCIDs; the
    /// fallback matches the primary language part so the others still resolve.
    /// </summary>
    private static string CodeFromLcid(int lcid)
    {
        // 0 is what ReadLanguageId returns for a missing or unparsable language, so it maps to no
        // code.
        if (lcid <= 0)
        {
            return "";
        }

        // Exact LCIDs are tried first, so a regional entry in the table beats the primary
        // fallback. For example 0x081A, if absent, gives 0x081A & 0x3FF = 0x1A = 26, which is hr.
        if (CodeByLcid().TryGetValue(lcid, out string code))
        {
            return code;
        }

        // The low ten bits are the primary language, the rest the sublanguage
        return CodeByPrimary().TryGetValue(lcid & 0x3FF, out string byPrimary)
            ? byPrimary
            : "";
    }
}
