namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    /// <summary>Picks an output by name: an exact Description match first, then a match of the
    /// device name (the part before the parenthesis). -1 when none is found (the default output
    /// is used).</summary>
    private static int FindOutput(dynamic outputs, int count, string preferred)
    {
        if (string.IsNullOrWhiteSpace(preferred))
        {
            return -1;
        }

        string want = preferred.Trim();

        // 1) exact Description match (case-insensitive)
        for (int i = 0; i < count; i++)
        {
            if (string.Equals(Description(outputs[i]).Trim(), want, StringComparison.OrdinalIgnoreCase)) return i;
        }

        // 2) device name (before the parenthesis) match. Virtual outputs are left out, and it is
        // taken only when there is exactly one candidate.
        string head = HeadOf(want);
        // Heads of two characters or fewer are too short to pick a device, so the default output
        // is used.
        if (head.Length <= 2) return -1;
        var byHead = new List<int>();
        for (int i = 0; i < count; i++)
        {
            string desc = Description(outputs[i]);
            if (string.Equals(HeadOf(desc), head, StringComparison.OrdinalIgnoreCase) && !IsVirtual(desc)) byHead.Add(i);
        }
        // No match and several matches both fall back to the default output.
        return byHead.Count == 1 ? byHead[0] : -1;
    }

    private static string HeadOf(string description)
    {
        int paren = description.IndexOf('(');
        // For example, "Speakers (USB)" gives "Speakers"; a leading '(' keeps the whole text.
        return (paren > 0 ? description[..paren] : description).Trim();
    }
}
