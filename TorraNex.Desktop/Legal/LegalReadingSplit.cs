/*
 * Divides text into two column strings by paragraph. Whole paragraphs fill the left column until
 * the next one would push it past half of the total paragraph length. A lone paragraph is instead
 * cut near its middle, at a line break or else a space. Both outputs use "\n" line endings and
 * "\n\n" between paragraphs.
 */
using System.Text.RegularExpressions;

namespace TorraNex.Desktop.Legal;

/// <summary>Divides the text by paragraphs between a left and a right column; a single long block is cut in the middle.</summary>
public static class LegalReadingSplit
{
    public static void SplitIntoTwoColumns(string text, out string leftColumn, out string rightColumn)
    {
        // Normalising CRLF first lets the blank-line pattern match on "\n" alone.
        text = text.Trim().Replace("\r\n", "\n", StringComparison.Ordinal);
        if (string.IsNullOrEmpty(text)) {
            leftColumn = "";
            rightColumn = "";
            return;
        }

        // A blank line, even one holding spaces or tabs, separates paragraphs. Lengths below count
        // paragraph text only, not separators.
        var blocks = Regex.Split(text, @"\n\s*\n")
            .Select(p => p.Trim().Replace("\r\n", "\n", StringComparison.Ordinal))
            .Where(p => p.Length > 0)
            .ToList();

        if (blocks.Count == 0) {
            leftColumn = text;
            rightColumn = "";
            return;
        }

        if (blocks.Count == 1) {
            SplitSingleBlockAtMidpoint(blocks[0], out leftColumn, out rightColumn);
            return;
        }

        var total = blocks.Sum(p => p.Length);
        var target = total / 2;
        var left = new List<string>();
        var leftLen = 0;
        var i = 0;
        for (; i < blocks.Count; i++) {
            var len = blocks[i].Length;
            // The first paragraph always goes left, even when it alone exceeds the target.
            // Example: lengths 10, 30 and 20 give total 60 and target 30. 10 goes left, then
            // 10+30=40>30 stops, so the right column gets 30 and 20.
            if (left.Count > 0 && leftLen + len > target)
                break;

            left.Add(blocks[i]);
            leftLen += len;
        }

        var right = blocks.Skip(i).ToList();
        if (right.Count == 0 && left.Count > 1) {
            right.Add(left[^1]);
            left.RemoveAt(left.Count - 1);
        }

        leftColumn = string.Join("\n\n", left);
        rightColumn = string.Join("\n\n", right);
    }

    private static void SplitSingleBlockAtMidpoint(string block, out string left, out string right)
    {
        // Blocks shorter than 80 characters stay whole in the left column.
        if (block.Length < 80) {
            left = block;
            right = "";
            return;
        }

        // Prefer the last newline at or before the middle. If none exists or it lies in the first
        // quarter, take the first newline after the middle. Example: length 200 gives middle 100,
        // and a newline at 30 is below 50, so the forward search is used.
        var idx = block.Length / 2;
        var cut = block.LastIndexOf('\n', idx);
        if (cut < block.Length / 4)
            cut = block.IndexOf('\n', idx);
        // A result of 0 or -1 means no usable newline, so spaces are tried with the same rule.
        if (cut <= 0) {
            cut = block.LastIndexOf(' ', idx);
            if (cut < block.Length / 4)
                cut = block.IndexOf(' ', idx);
        }

        if (cut <= 0) {
            left = block;
            right = "";
            return;
        }

        // The separator character starts the right part and is removed by TrimStart.
        left = block[..cut].TrimEnd();
        right = block[cut..].TrimStart();
    }
}
