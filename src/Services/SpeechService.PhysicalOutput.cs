/*
 * Picks an audio output by scanning dynamic device tokens for the first one that is not virtual
 * and whose description names speakers or headphones in Spanish or English; it returns that index,
 * or -1 if none matches. Descriptions come from a late-bound GetDescription call that yields an
 * empty string on failure, so an unreadable device matches nothing. Language tags are reduced to a
 * lowercase base code.
 */
using System;
using System.Linq;

namespace Ralvedor.UI.Next.Services
{
    internal static partial class SpeechService
    {
        private static int FindPhysicalOutput(dynamic outputs, int count)
        {
            for (int i = 0; i < count; i++)
            {
                string description = Description(outputs[i]);
                if (!IsVirtual(description))
                {
                    // A physical device whose description lacks all four words is skipped.
                    if (description.Contains("altavoces", StringComparison.OrdinalIgnoreCase) || description.Contains("speakers", StringComparison.OrdinalIgnoreCase) || description.Contains("auriculares", StringComparison.OrdinalIgnoreCase) || description.Contains("headphones", StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private static bool IsVirtual(string description)
        {
            if (!description.Contains("virtual", StringComparison.OrdinalIgnoreCase) && !description.Contains("animaze", StringComparison.OrdinalIgnoreCase) && !description.Contains("droidcam", StringComparison.OrdinalIgnoreCase) && !description.Contains("cable", StringComparison.OrdinalIgnoreCase) && !description.Contains("voicemeeter", StringComparison.OrdinalIgnoreCase) && !description.Contains("vb-audio", StringComparison.OrdinalIgnoreCase))
            {
                // A description containing "nvidia" counts as virtual even when none of the other
                // markers appear.
                return description.Contains("nvidia", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        private static string Description(object token)
        {
            try
            {
                // Any exception, such as a missing method or a non-string result, becomes an empty
                // string.
                return (string)((dynamic)token).GetDescription() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return "es";
            }

            string text = language.Trim().ToLowerInvariant();
            int hyphen = text.IndexOf('-');
            // Testing hyphen > 0 leaves a tag that starts with a hyphen whole; "pt-BR" becomes
            // "pt", and "nb-NO" becomes "nb" and then "no".
            if (hyphen > 0)
            {
                text = text.Substring(0, hyphen);
            }
            if (text == "nb" || text == "nn")
            {
                return "no";
            }
            return text;
        }
    }
}
