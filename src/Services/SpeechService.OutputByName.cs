namespace Ralvedor.UI.Next.Services;


internal static partial class SpeechService
{
    /// <summary>名前で出力先を選ぶ。Description の完全一致 → デバイス名(括弧前)の一致の順。
    /// 見つからなければ -1(既定の出力先を使用する)。</summary>
    private static int FindOutput(dynamic outputs, int count, string preferred)
    {
        if (string.IsNullOrWhiteSpace(preferred))
        {
            return -1;
        }

        string want = preferred.Trim();

        // 1) Description の完全一致(大文字小文字無視)
        for (int i = 0; i < count; i++)
        {
            if (string.Equals(Description(outputs[i]).Trim(), want, StringComparison.OrdinalIgnoreCase)) return i;
        }

        // 2) デバイス名(括弧前)の一致。仮想の出力は除き、候補が 1 件のときだけ採用する。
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
