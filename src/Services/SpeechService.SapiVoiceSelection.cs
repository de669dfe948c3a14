/*
 * Picks a SAPI voice for a language code in three passes over the installed voices, stopping at
 * the first one that AssignVoice accepts. The passes match, in order, an exact language id, then
 * the primary language part of the id, then description hints. If nothing matches and a match is
 * not required, the current voice is kept and reported as active.
 */
using System;
using System.Linq;

namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    private static bool SelectSapiVoice(dynamic voice, string code, bool requireMatch)
    {
        try
        {
            dynamic voices = voice.GetVoices();
            var count = (int)voices.Count;
            // An unknown code gives an empty id list and a primary id of -1, so the first two
            // passes match nothing.
            var ids = LanguageIds.TryGetValue(code, out var exact) ? exact : Array.Empty<int>();
            var primaryId = PrimaryLanguageId.TryGetValue(code, out var pid) ? pid : -1;

            for (var index = 0; index < count; index++)
            {
                var token = voices.Item(index);
                int languageId = ReadLanguageId(token);
                if (languageId > 0 && ids.Contains(languageId))
                {
                    if (AssignVoice(voice, token))
                    {
                        return true;
                    }
                }
            }
            if (primaryId >= 0)
            {
                for (var index = 0; index < count; index++)
                {
                    var token = voices.Item(index);
                    int languageId = ReadLanguageId(token);
                    // The low 10 bits of a Windows language id are its primary language, so 0x0409
                    // & 0x3ff is 0x09.
                    if (languageId > 0 && (languageId & 0x3ff) == primaryId)
                    {
                        if (AssignVoice(voice, token))
                        {
                            return true;
                        }
                    }
                }
            }
            if (VoiceHints.TryGetValue(code, out var hints))
            {
                for (var index = 0; index < count; index++)
                {
                    var token = voices.Item(index);
                    string text = (string)token.GetDescription() ?? string.Empty;
                    if (hints.Any(hint => text.Contains(hint, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (AssignVoice(voice, token))
                        {
                            return true;
                        }
                    }
                }
            }
            // The fallback still returns true, with the name and language taken from the current
            // voice.
            if (!requireMatch)
            {
                ActiveVoiceName = (string)voice.Voice.GetDescription() ?? string.Empty;
                ActiveVoiceLanguage = (string)voice.Voice.GetAttribute("Language") ?? string.Empty;
                return true;
            }
        }
        catch
        {
        }
        // This is reached when a match is required and no pass assigned a voice, or when any COM
        // call threw.
        return false;
    }
}
