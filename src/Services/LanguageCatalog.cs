namespace Ralvedor.UI.Next.Services;

public sealed record LanguageOption(string Code, string Name);

/// <summary>Idiomas de la interfaz. Un código regional o desconocido se reduce a uno de ellos.</summary>
public static class LanguageCatalog
{
    private static readonly LanguageOption[] Languages =
    [
        new("es", "Español"),
        new("en", "English"),
        new("pt", "Português"),
        new("fr", "Français"),
        new("de", "Deutsch"),
        new("it", "Italiano"),
        new("no", "Norsk"),
        new("hr", "Hrvatski"),
        new("sr", "Srpski")
    ];

    public static LanguageOption Get(string? code)
    {
        var value = (code ?? string.Empty).Trim().ToLowerInvariant();
        var cut = value.IndexOfAny(['-', '_']);
        if (cut > 0)
        {
            value = value[..cut];
        }
        if (value is "nb" or "nn")
        {
            value = "no";
        }
        return Languages.FirstOrDefault(option => option.Code == value) ?? Languages[0];
    }
}
