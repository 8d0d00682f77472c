/*
 * Splits merged third-party notice Markdown into titled sections by reading it line by line. Parse
 * tracks fenced code blocks so that fenced lines are kept verbatim and headings inside them are
 * ignored. A "## " line closes the current section and starts a new one. A "# " line seen before
 * any content only renames the first section. Lines outside fences pass through ToPlainText, and
 * AddSection flushes the buffered lines each time a section ends.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Scanner.Desktop.Features.Support;

/// <summary>
/// 将合并后的第三方许可 Markdown 拆成多个可滚动阅读的标题块。
/// </summary>
public sealed record ThirdPartyNoticeSection(string Title, string Text)
{
    /// <summary>
    /// Matches a run of non-backtick text between single backticks; empty pairs are not matched.
    /// </summary>
    private static readonly Regex InlineCode = new(
        @"`([^`]+)`",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// 解析 Markdown 章节；围栏代码中的伪标题和前置说明不会被拆成独立块。
    /// </summary>
    public static IReadOnlyList<ThirdPartyNoticeSection> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var sections = new List<ThirdPartyNoticeSection>();
        var lines = new List<string>();
        // Title used for any content that comes before the first heading.
        var title = "使用与归属说明";
        // Once true, a section is kept even if its body is empty.
        var hasHeading = false;

        void AddSection()
        {
            // Leading and trailing blank lines are trimmed. A blank preamble before the first
            // heading produces no section.
            var start = 0;
            while (start < lines.Count && string.IsNullOrWhiteSpace(lines[start]))
            {
                start++;
            }

            var end = lines.Count;
            while (end > start && string.IsNullOrWhiteSpace(lines[end - 1]))
            {
                end--;
            }

            if (start < end || hasHeading)
            {
                sections.Add(new ThirdPartyNoticeSection(
                    title,
                    string.Join("\n", lines.GetRange(start, end - start))));
            }

            lines.Clear();
        }

        // A fenceLength of 0 means the reader is outside a fence.
        var fenceCharacter = '\0';
        var fenceLength = 0;

        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            // Fence lines that open or close a block are dropped. Any other fence-looking line
            // inside a block falls through and is kept as text.
            if (TryReadFence(
                line,
                out var character,
                out var length,
                out var suffix))
            {
                if (fenceLength == 0)
                {
                    fenceCharacter = character;
                    fenceLength = length;
                    continue;
                }

                // A fence closes only with the same character, at least the opening length, and no
                // suffix. For example, ```` closes ``` but ~~~ does not.
                if (character == fenceCharacter
                    && length >= fenceLength
                    && string.IsNullOrWhiteSpace(suffix))
                {
                    fenceLength = 0;
                    continue;
                }
            }

            if (fenceLength > 0)
            {
                // Fenced lines skip ToPlainText, so backticks and links inside them stay
                // unchanged.
                lines.Add(line);
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                AddSection();
                title = ToPlainText(line[3..].Trim());
                if (title.Length == 0)
                {
                    title = "未命名许可";
                }

                hasHeading = true;
                continue;
            }

            // A "# " heading applies only while nothing but blank lines has been buffered and no
            // heading has been seen yet.
            if (!hasHeading
                && sections.Count == 0
                && lines.All(string.IsNullOrWhiteSpace)
                && line.StartsWith("# ", StringComparison.Ordinal))
            {
                title = ToPlainText(line[2..].Trim());
                if (title.Length == 0)
                {
                    title = "使用与归属说明";
                }

                hasHeading = true;
                continue;
            }

            lines.Add(ToPlainText(line));
        }

        // Flushes the last section, including a section whose fence was never closed.
        AddSection();
        return sections.AsReadOnly();
    }

    private static bool TryReadFence(
        string line,
        out char character,
        out int length,
        out string suffix)
    {
        var trimmedStart = line.TrimStart(' ');
        character = trimmedStart.Length == 0 ? '\0' : trimmedStart[0];
        length = 0;
        suffix = "";
        // Only spaces count as indentation. More than three leading spaces, or a tab, means the
        // line is not a fence.
        if (line.Length - trimmedStart.Length > 3
            || (character != '`' && character != '~'))
        {
            return false;
        }

        while (length < trimmedStart.Length && trimmedStart[length] == character)
        {
            length++;
        }

        if (length < 3)
        {
            return false;
        }

        suffix = trimmedStart[length..];
        return true;
    }

    /// <summary>
    /// 将常见 Markdown 语法替换为可读纯文本；链接保留文本与 URL，
    /// 括号匹配以正确处理官方许可正文里提到 `(C)` 等内容的 URL。
    /// </summary>
    private static string ToPlainText(string text)
    {
        // Inline code is unwrapped first, so the link scan below works on the text without
        // backticks.
        text = InlineCode.Replace(text, "$1");

        var output = new StringBuilder();
        var position = 0;

        while (position < text.Length)
        {
            var open = text.IndexOf('[', position);
            var separator = open < 0 ? -1 : text.IndexOf("](", open, StringComparison.Ordinal);
            if (separator < 0)
            {
                output.Append(text.AsSpan(position));
                break;
            }

            var destinationStart = separator + 2;
            var end = destinationStart;
            // Counts parentheses in the destination, starting at 1 for the "(" of "](". A
            // backslash skips the character after it, but the backslash itself stays in the
            // output.
            var depth = 1;
            while (end < text.Length)
            {
                if (text[end] == '\\' && end + 1 < text.Length)
                {
                    end++;
                }
                else if (text[end] == '(')
                {
                    depth++;
                }
                else if (text[end] == ')' && --depth == 0)
                {
                    break;
                }

                end++;
            }

            // If the parentheses never balance, the rest of the text is copied unchanged.
            if (depth != 0)
            {
                output.Append(text.AsSpan(position));
                break;
            }

            // For "see [MIT](a(C)b)", depth goes 1→2→1→0 at the last ")", and the output is "see
            // MIT（a(C)b）".
            output.Append(text.AsSpan(position, open - position));
            output.Append(text.AsSpan(open + 1, separator - open - 1));
            output.Append('（').Append(text.AsSpan(destinationStart, end - destinationStart)).Append('）');
            position = end + 1;
        }

        return output.ToString();
    }
}
