namespace Ralvedor.UI.Next.Services;

/// <summary>Una voz que se puede elegir: Id "sapi:…", "onecore:…" u "online".</summary>
public sealed record VoiceOption(string Id, string Name, string LanguageCode, string Source);
