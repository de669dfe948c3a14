namespace Ralvedor.UI.Next.Services;

/// <summary>What IDialogHost shows: a title and a message.</summary>
public sealed record ConfirmRequest(string Title, string Message);
