/*
 * Turns text into speech by rendering it to a temporary WAV file through SAPI COM objects and
 * playing that file with SoundPlayer. TryPrepareWav first rejects empty text, runs with speech
 * disabled for tests, and a muted default device. It then works under a lock, trying voices in a
 * fixed order: the voice chosen in settings, a SAPI voice for the requested language, a OneCore
 * voice, an online voice, and finally Spanish. TrySpeak prepares a file and plays it, while
 * callers that prepare without playing pass the path to DiscardWav. LastFailureWasMuted and
 * LastVoiceWasFallback describe only the latest preparation, because each call resets them.
 * PlayWav keeps one player and one file at a time and replaces the previous pair when a new sound
 * starts.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Ralvedor.UI.Next.Services;

/// <summary>Lee respuestas en voz alta. La frase se renderiza a un archivo WAV temporal
/// (SAPI.SpFileStream) y se reproduce con SoundPlayer por el dispositivo predeterminado.</summary>
internal static partial class SpeechService
{
    /// <summary>
    /// Written to the stream's Format.Type in TryRenderWav. If that assignment throws, the stream
    /// keeps its default format.
    /// </summary>
    private const int WavFormat22kHz16BitMono = 22;
    /// <summary>
    /// Open mode passed to SpFileStream.Open so that the temporary path is created for writing.
    /// </summary>
    private const int SsfmCreateForWrite = 3;
    private const string OnlineVoiceId = "online";

    private static dynamic? _voice;
    /// <summary>
    /// _player and _playingFile change together in PlayWav. The file is the one the current player
    /// reads, and it is deleted once the next sound replaces it.
    /// </summary>
    private static System.Media.SoundPlayer? _player;
    private static string? _playingFile;
    private static Dictionary<int, string>? _codeByLcid;
    private static Dictionary<int, string>? _codeByPrimary;

    /// <summary>True cuando el ultimo fallo fue audio muteado (distinto de "no hay voz").</summary>
    public static bool LastFailureWasMuted { get; private set; }

    /// <summary>True cuando no hubo voz para el idioma pedido: el ultimo WAV se sintetizo
    /// en espanol como respaldo, o no se pudo sintetizar.</summary>
    public static bool LastVoiceWasFallback { get; private set; }

    /// <summary>
    /// When no WAV could be made, this returns false with the preparation error and plays nothing.
    /// On success, playback starts and the method returns without waiting for the sound to end.
    /// </summary>
    public static bool TrySpeak(string text, out string error)
    {
        if (!TryPrepareWav(text, out var wavPath, out error))
        {
            return false;
        }
        PlayWav(wavPath);
        Log($"hablando: {Shorten(text)}");
        return true;
    }

    /// <summary>Prepara el WAV de una respuesta sin reproducirlo.</summary>
    public static bool TryPrepareWav(string text, out string wavPath, out string error, string? language = null)
    {
        // Outputs, flags and active voice fields are cleared first, so a failure never reports the
        // voice or flags of an earlier call.
        wavPath = string.Empty;
        error = string.Empty;
        LastFailureWasMuted = false;
        LastVoiceWasFallback = false;
        ActiveVoiceName = string.Empty;
        ActiveVoiceLanguage = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "No hay texto que leer.";
            return false;
        }
        if (TtsDisabledForTest())
        {
            error = "TTS desactivado para la prueba de respaldo.";
            return false;
        }
        // The mute check runs before any synthesis. For example, a device volume of 0.5 is
        // reported as "50 % de volumen".
        var device = DefaultAudioDevice.Read();
        if (!device.IsAudible)
        {
            LastFailureWasMuted = true;
            var fader = string.IsNullOrWhiteSpace(device.Name) ? "el altavoz predeterminado" : device.Name;
            error = $"Windows tiene silenciado {fader} ({Math.Round(device.Volume * 100)} % de volumen).";
            Log($"salida silenciada: {error}");
            return false;
        }
        var desired = NormalizeLanguage(language);
        // Voice attempts run one at a time under Gate, and ActiveVoiceName is read back in the log
        // lines after each successful attempt.
        lock (Gate)
        {
            // la voz que el usuario eligio en Ajustes va primero
            var chosen = (App.Settings.SpeechVoiceId ?? "").Trim();
            if (chosen.Length > 0 &&
                TryConfiguredVoice(text, chosen, desired, out wavPath, out var chosenError))
            {
                Log($"voz elegida: {ActiveVoiceName}");
                return true;
            }

            // 1) voz SAPI del idioma y, si no hay, voz OneCore
            if (TrySapiWav(text, desired, true, out wavPath, out error))
            {
                Log($"voz {desired}: {ActiveVoiceName}");
                return true;
            }
            // The OneCore error is stored in sapiError. It becomes the final message when the
            // online attempt leaves no error text.
            if (TryOneCoreWav(text, desired, out wavPath, out var sapiError, false))
            {
                Log($"voz OneCore {desired}: {ActiveVoiceName}");
                return true;
            }

            // 2) voz en linea del idioma
            if (TryOnlineWav(text, desired, out wavPath, out var onlineError))
            {
                Log($"voz en linea {desired}: {ActiveVoiceName}");
                return true;
            }

            // 3) sin voz del idioma: respaldo con la voz en espanol
            if (!string.Equals(desired, "es", StringComparison.OrdinalIgnoreCase) &&
                TrySapiWav(text, "es", true, out wavPath, out var fallbackError))
            {
                LastVoiceWasFallback = true;
                Log($"sin voz para {desired} (OneCore: {sapiError}; linea: {onlineError}); se usa {ActiveVoiceName}");
                return true;
            }

            // Error preference is the online error first, then the OneCore error, then a generic
            // message.
            error = string.IsNullOrWhiteSpace(onlineError) ? sapiError : onlineError;
            if (string.IsNullOrWhiteSpace(error))
            {
                error = "Windows no tiene una voz instalada para este idioma.";
            }
            // Also set on failure, matching the property summary: no voice existed for the
            // requested language.
            LastVoiceWasFallback = true;
            Log($"sin voz para {desired}: {error}");
            return false;
        }
    }

    /// <summary>Borra un WAV preparado que no llega a reproducirse.</summary>
    public static void DiscardWav(string path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            TryDelete(path);
        }
    }

    /// <summary>Quita el silencio del altavoz predeterminado e informa el volumen resultante.</summary>
    public static bool EnableDefaultSound(out string detail)
    {
        var ok = DefaultAudioDevice.MakeAudible();
        var after = DefaultAudioDevice.Read();
        detail = ok
            ? $"Sonido activado en {(string.IsNullOrWhiteSpace(after.Name) ? "el altavoz predeterminado" : after.Name)} ({Math.Round(after.Volume * 100)} %)."
            : "No se pudo cambiar el sonido del sistema.";
        Log($"activar sonido: {detail}");
        return ok;
    }

    public static bool RunDiagnostic(out string detail)
    {
        var device = DefaultAudioDevice.Read();
        var ok = TrySpeak("Prueba de voz de Ralvedor. Si escuchas esta frase, el altavoz funciona.", out var error);
        detail = ok
            ? $"Voz iniciada. Altavoz: {(string.IsNullOrWhiteSpace(device.Name) ? "predeterminado" : device.Name)} ({Math.Round(device.Volume * 100)} %)."
            : $"Fallo de voz: {error}";
        Log($"diagnostico: {detail}");
        return ok;
    }

    /// <summary>Renderiza una frase SAPI a un archivo WAV temporal (22 kHz, 16 bits, mono)
    /// sin reproducirla.</summary>
    private static bool TryRenderWav(dynamic voice, string text, out string path, out string error)
    {
        // The "N" Guid format gives every render its own file name, so a new render never
        // overwrites a file still being played.
        path = Path.Combine(Path.GetTempPath(), "ralvedor-tts-" + Guid.NewGuid().ToString("N") + ".wav");
        dynamic? stream = null;
        try
        {
            var streamType = Type.GetTypeFromProgID("SAPI.SpFileStream");
            if (streamType is null)
            {
                error = "SAPI.SpFileStream no esta disponible.";
                return false;
            }
            stream = Activator.CreateInstance(streamType);
            if (stream is null)
            {
                error = "No se pudo crear el flujo de audio.";
                return false;
            }
            dynamic fs = stream;
            fs.Open(path, SsfmCreateForWrite, false);
            try
            {
                // Errors here are swallowed, and synthesis continues in the stream's default
                // format.
                fs.Format.Type = WavFormat22kHz16BitMono;
            }
            catch
            {
            }
            // The voice is pointed at the file stream, the synchronous Speak is followed by
            // WaitUntilDone with a limit of 20 000 ms, and Close finishes the file before its size
            // is checked.
            voice.AudioOutputStream = fs;
            voice.Speak(text, 0); // sincrono
            voice.WaitUntilDone(20_000);
            fs.Close();

            var file = new FileInfo(path);
            // A file under 1024 bytes counts as empty speech.
            if (!file.Exists || file.Length < 1024)
            {
                error = "El WAV generado esta vacio.";
                return false;
            }
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Any COM or binder exception becomes a "Type: message" error, and the partial file is
            // removed.
            error = $"{ex.GetType().Name}: {ex.Message}";
            TryDelete(path);
            return false;
        }
        finally
        {
            // The finally block releases the COM stream on every path, including the early
            // returns.
            if (stream is not null && Marshal.IsComObject(stream))
            {
                Marshal.FinalReleaseComObject(stream);
            }
        }
    }

    private static void PlayWav(string path)
    {
        // Load runs before the fields are swapped, so a file that fails to load throws before the
        // current player is touched.
        var next = new System.Media.SoundPlayer(path);
        next.Load(); // carga el WAV completo antes de reproducir
        var previous = _player;
        var previousFile = _playingFile;
        _player = next;
        _playingFile = path;
        try
        {
            // Stop or Dispose errors are ignored so that the new sound still starts.
            previous?.Stop();
            previous?.Dispose();
        }
        catch
        {
        }
        next.Play();
        // The previous file is deleted only after its player has been stopped and the new sound
        // has begun.
        if (!string.IsNullOrWhiteSpace(previousFile))
        {
            TryDelete(previousFile);
        }
        // el WAV se borra a los dos minutos
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            TryDelete(path);
        });
    }

    /// <summary>
    /// Missing files are skipped and deletion errors are swallowed, so cleanup never throws to
    /// callers.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static bool TtsDisabledForTest()
    {
        // The variable must be exactly "1"; any other value leaves speech enabled.
        if (string.Equals(Environment.GetEnvironmentVariable("RALVEDOR_DISABLE_TTS"), "1", StringComparison.Ordinal))
        {
            return true;
        }
        // Matches "--no-tts" in any letter case, anywhere in the argument list.
        return Environment.GetCommandLineArgs().Any(argument =>
            string.Equals(argument, "--no-tts", StringComparison.OrdinalIgnoreCase));
    }

    private static dynamic? CreateVoice()
    {
        // Returns null when the SAPI.SpVoice ProgID is not registered, and only a created voice
        // has its audio output selected.
        var type = Type.GetTypeFromProgID("SAPI.SpVoice");
        var voice = type is null ? null : Activator.CreateInstance(type);
        if (voice is not null) SelectAudioOutput(voice);
        return voice;
    }
}
