/// <summary>Tách ghi chú phát hành (Markdown) thành từng dòng có loại:
/// tiêu đề, gạch đầu dòng, dòng mở đầu, thân.</summary>
internal static class ChangeNotes
{
    /// <summary>
    /// CR is stripped before splitting on LF. Blank lines are skipped, and only the first non-blank
    /// line can be Summary.
    /// </summary>
    public static List<(NoteKind Kind, string Text)> Parse(string? notes)
    {
        var lines = new List<(NoteKind, string)>();
        var first = true;
        foreach (var raw in (notes ?? "").Replace("\r", "").Split('\n'))
        {
            var s = raw.Trim();
            if (s.Length == 0)
            {
                continue;
            }
            // Needs "## " exactly, so "### x" or "##x" becomes plain text.
            if (s.StartsWith("## ", StringComparison.Ordinal))
            {
                lines.Add((NoteKind.Heading, s.Substring(3).Trim()));
            }
            else if (s.StartsWith("- ", StringComparison.Ordinal))
            {
                lines.Add((NoteKind.Bullet, s.Substring(2).Trim()));
            }
            else
            {
                lines.Add((first ? NoteKind.Summary : NoteKind.Text, s));
            }
            // Cleared after any kind, so a leading heading or bullet means there is no Summary.
            first = false;
        }
        return lines;
    }

    /// <summary>Dòng mở đầu nếu dòng đầu tiên là văn bản thường; không thì null.</summary>
    public static string? Summary(string? notes)
    {
        foreach (var (kind, text) in Parse(notes))
        {
            // Only the first parsed line is examined.
            return kind == NoteKind.Summary ? text : null;
        }
        return null;
    }
}
