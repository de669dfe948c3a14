/*
 * Renders text to a WAV file through one shared speech voice object, `_voice`, which is created on
 * first use and reused by later calls. Callers pick the voice either by language code or by exact
 * token id. Both paths return false with a message in `error` rather than throwing.
 */
namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    /// <summary>
    /// `requireMatch` is passed straight to `SelectSapiVoice`, which decides whether a voice for
    /// `code` counts as found.
    /// </summary>
    private static bool TrySapiWav(string text, string code, bool requireMatch, out string path, out string error)
    {
        path = string.Empty;
        error = string.Empty;
        try
        {
            // A null result after creation means no voice could be created, which is reported as
            // no installed voice.
            _voice ??= CreateVoice();
            if (_voice is null)
            {
                error = "Windows no tiene una voz TTS instalada.";
                return false;
            }
            dynamic voice = _voice;
            if (!SelectSapiVoice(voice, code, requireMatch))
            {
                error = "No hay voz instalada para el idioma " + code + ".";
                return false;
            }
            // Rate and volume are set on every call because `_voice` is shared across calls.
            voice.Rate = 0;
            voice.Volume = 100;
            if (TryRenderWav(voice, text, out path, out string renderError))
                return true;
            error = "No se pudo generar la voz: " + renderError;
            return false;
        }
        catch (Exception exception)
        {
            // Dropping the voice after a failure lets the next call's `??=` create a fresh one.
            ReleaseVoice();
            error = exception.Message;
            Log("error de voz: " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private static bool TrySapiWavById(string text, string tokenId, out string path, out string error)
    {
        path = string.Empty;
        error = string.Empty;
        try
        {
            _voice ??= CreateVoice();
            if (_voice is null)
            {
                error = "Windows no tiene una voz TTS instalada.";
                return false;
            }
            dynamic voice = _voice;
            dynamic voices = voice.GetVoices();
            int count = (int)voices.Count;
            for (int i = 0; i < count; i++)
            {
                dynamic candidate = voices.Item(i);
                string id;
                // Voices whose Id cannot be read are skipped rather than failing the whole search.
                try { id = ((string)candidate.Id) ?? string.Empty; } catch { continue; }
                if (!string.Equals(id, tokenId, StringComparison.OrdinalIgnoreCase)) continue;
                // Breaking out falls through to the not-available error below.
                if (!AssignVoice(voice, candidate)) break;   // no disponible
                voice.Rate = 0;
                voice.Volume = 100;
                if (TryRenderWav(voice, text, out path, out string renderError)) return true;
                error = "No se pudo generar la voz: " + renderError;
                return false;
            }
            // Reached when no token id matched or when assigning the matched voice failed.
            error = "La voz elegida no esta disponible.";
            return false;
        }
        catch (Exception exception)
        {
            ReleaseVoice();
            error = exception.Message;
            Log("error de voz elegida: " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }
}
