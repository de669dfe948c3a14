/*
 * Checks that LanguageCatalog maps codes regardless of case, region suffix or alias, falling back
 * to es, and that preparing speech with an uninstalled voice fails.
 */
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

public class SpeechTests
{
    [Theory]
    [InlineData("en-US", "en")]
    [InlineData("PT", "pt")]
    [InlineData("nb", "no")]
    [InlineData("sr_Latn", "sr")]
    [InlineData("ja", "es")]
    [InlineData(null, "es")]
    public void LanguageCatalogMapsCodesToSupportedLanguages(string? code, string expected)
        => Assert.Equal(expected, LanguageCatalog.Get(code).Code);

    [Fact]
    public void PreparingWithAVoiceThatIsNotInstalledIsRefused()
    {
        // A refused voice yields an empty path and a message, and is not recorded as muted.
        var ok = SpeechService.TryPrepareWithVoice("sapi-gone:voz", "Hola", out var path, out var error);

        Assert.False(ok);
        Assert.Equal("", path);
        Assert.Equal("La voz elegida ya no esta instalada.", error);
        Assert.False(SpeechService.LastFailureWasMuted);
    }
}
