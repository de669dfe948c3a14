using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    public static IReadOnlyList<VoiceOption> GetAvailableVoices()
    {
        var voices = new List<VoiceOption>();
        // Keys are "shortName|languageCode", compared case-insensitively, so "Zira|en" and
        // "ZIRA|EN" count as one voice.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // SAPI is reached late-bound through its ProgID; the whole classic pass sits in one
            // try, so a failure here only leaves the list empty.
            var type = Type.GetTypeFromProgID("SAPI.SpVoice");
            var voice = type is null ? null : Activator.CreateInstance(type);
            if (voice is not null)
            {
                dynamic sapi = voice;
                var items = sapi.GetVoices();
                var total = (int)items.Count;
                for (var index = 0; index < total; index++)
                {
                    var token = items.Item(index);
                    var name = (string)token.GetDescription() ?? "";
                    var id = "";
                    try
                    {
                        id = (string)token.Id ?? "";
                    }
                    catch
                    {
                        // A voice without an id is skipped below.
                    }
                    var code = CodeFromLcid(ReadLanguageId(token));
                    var shortName = ShortVoiceName(name, code);
                    // An entry needs both a usable short name and a token id, because the id
                    // becomes the "sapi:" key used later to select the voice.
                    if (shortName.Length == 0 || id.Length == 0) continue;
                    // Only the first classic voice for each name and language pair is kept.
                    if (found.Add(shortName + "|" + code))
                        voices.Add(new VoiceOption("sapi:" + id, shortName, code, "sapi"));
                }
                if (Marshal.IsComObject(voice)) Marshal.FinalReleaseComObject(voice);
            }
        }
        catch
        {
            // A device without the classic synthesizer is valid: the modern
            // catalogue may still provide its own voices.
        }
        try
        {
            foreach (var voice in Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices)
            {
                // Only the primary language subtag is kept, so "en-US" becomes "en" to match the
                // classic codes.
                var code = (voice.Language ?? "").Split('-')[0].ToLowerInvariant();
                var name = ShortVoiceName(voice.DisplayName ?? "", code);
                if (name.Length == 0) continue;
                // A same-named classic entry cannot tell its language; the
                // catalogue has the metadata, so replace that guess.
                found.Remove(name + "|" + code);
                if (!found.Add(name + "|" + code)) continue;
                // Inserting at the front puts catalogue voices ahead of classic ones, so the
                // dedupe pass below meets them first.
                voices.Insert(0, new VoiceOption("onecore:" + voice.Id, name, code, "onecore"));
            }
        }
        catch
        {
            // Classic Windows voices still work if this catalogue is absent
            // or unavailable in a particular session.
        }
        // Exact duplicates can appear from both catalogues.
        var ordered = new List<VoiceOption>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var voice in voices)
        {
            // A classic entry is dropped when a voice with the same name and language came
            // earlier; catalogue entries are never dropped here.
            if (voice.Source == "sapi" && keys.Contains(voice.Name + "|" + voice.LanguageCode))
                continue;
            keys.Add(voice.Name + "|" + voice.LanguageCode);
            ordered.Add(voice);
        }
        // Group by language, then by name within each language.
        ordered.Sort((left, right) =>
        {
            var language = string.Compare(left.LanguageCode, right.LanguageCode,
                StringComparison.OrdinalIgnoreCase);
            return language != 0 ? language
                : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        });
        return ordered;
    }

    /// <summary>
    /// Rebuilds the whole catalogue on every call, then compares full prefixed ids
    /// case-insensitively.
    /// </summary>
    public static VoiceOption? FindVoice(string voiceId) =>
        string.IsNullOrWhiteSpace(voiceId)
            ? null
            : GetAvailableVoices().FirstOrDefault(voice =>
                string.Equals(voice.Id, voiceId, StringComparison.OrdinalIgnoreCase));

    public static bool TryPrepareWithVoice(string? voiceId, string text, out string path,
                                           out string error, string? language = null)
    {
        path = ""; error = "";
        // These shared status values are cleared first so callers never read results left over
        // from an earlier attempt.
        LastVoiceWasFallback = false;
        LastFailureWasMuted = false;
        ActiveVoiceName = "";
        ActiveVoiceLanguage = "";
        // Without a specific voice, keep the normal spoken-language choice.
        if (string.IsNullOrWhiteSpace(voiceId))
            return TryPrepareWav(text, out path, out error,
                language ?? TranslationService.CurrentLanguage);
        // The muted check runs before the lock and before any synthesis, and marks
        // LastFailureWasMuted so callers can tell this failure apart.
        var endpoint = DefaultAudioDevice.Read();
        if (!endpoint.IsAudible)
        {
            LastFailureWasMuted = true;
            var name = string.IsNullOrWhiteSpace(endpoint.Name)
                ? "el altavoz predeterminado" : endpoint.Name;
            error = "Windows tiene silenciado " + name + " (" +
                Math.Round(endpoint.Volume * 100d) + " % de volumen).";
            return false;
        }
        lock (Gate)
        {
            var prepared = TryConfiguredVoice(text, voiceId, language, out path, out error);
            if (prepared) Log("prueba de voz: " + ActiveVoiceName);
            return prepared;
        }
    }

    private static bool TryConfiguredVoice(string text, string voiceId, string? language,
                                           out string path, out string error)
    {
        // The prefix picks the engine, and the rest of the id is passed on: "sapi:" is five
        // characters, so "sapi:X" hands over "X".
        if (voiceId.StartsWith("sapi:", StringComparison.OrdinalIgnoreCase))
            return TrySapiWavById(text, voiceId[5..], out path, out error);
        if (voiceId.StartsWith("onecore:", StringComparison.OrdinalIgnoreCase))
            return TryOneCoreWav(text, voiceId[8..], out path, out error, true);
        if (string.Equals(voiceId, OnlineVoiceId, StringComparison.OrdinalIgnoreCase))
            return TryOnlineWav(text, language ?? TranslationService.CurrentLanguage, out path, out error);
        // An id with no known prefix and not equal to OnlineVoiceId falls through to this error.
        path = ""; error = "La voz elegida ya no esta instalada.";
        return false;
    }

    /// <summary>
    /// "Microsoft Zira Desktop - English (United States)" loses everything from " - ", then the
    /// ten-character "Microsoft " prefix, then " Desktop", leaving "Zira".
    /// </summary>
    private static string ShortVoiceName(string description, string code)
    {
        var name = (description ?? "").Trim();
        var suffix = name.IndexOf(" - ", StringComparison.Ordinal);
        // The check is suffix > 0 rather than >= 0, so a description that begins with " - " keeps
        // its full text.
        if (suffix > 0) name = name[..suffix];
        if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
            name = name[10..];
        foreach (var platform in new[] { " Desktop", " Mobile" })
            if (name.EndsWith(platform, StringComparison.OrdinalIgnoreCase))
                name = name[..^platform.Length];
        return name.Trim();
    }
}
