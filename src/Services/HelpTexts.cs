namespace Ralvedor.UI.Next.Services;

/// <summary>El texto que muestra y lee la ventana de explicación de un SpeakButton.</summary>
public static class HelpTexts
{
    public static string Resolve(string subject, string spokenText) => (spokenText ?? string.Empty).Trim();
}
