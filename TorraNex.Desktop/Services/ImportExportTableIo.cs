using ClosedXML.Excel;
using System.Globalization;
using System.Text;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Reads the import files into a header row and data rows of trimmed text cells. Row numbers in
/// error messages count the header as row 1, as the spreadsheet does.
/// </summary>
internal static class ImportExportTableIo
{
    public sealed record Table(IReadOnlyList<string> Headers, IReadOnlyList<string[]> Rows);

    /// <summary>
    /// The first worksheet: row 1 is the header, every later row up to the last used one is a data
    /// row (blank rows included, so row numbers match the sheet). Numbers are read as
    /// invariant-culture text.
    /// </summary>
    public static Table ReadExcel(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        var records = new List<string[]>();
        for (var r = 1; r <= lastRow; r++)
            records.Add(Enumerable.Range(1, lastCol)
                .Select(c => ws.Cell(r, c).Value.ToString(CultureInfo.InvariantCulture).Trim())
                .ToArray());
        return ToTable(records);
    }

    /// <summary>
    /// Comma-separated text: a field in double quotes may hold commas, line breaks and doubled
    /// quotes ("") standing for one quote.
    /// </summary>
    public static Table ReadCsv(string path)
    {
        var text = File.ReadAllText(path);
        var records = new List<string[]>();
        var fields = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"')
                    cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else
                    quoted = false;
            }
            else if (ch == '"')
                quoted = true;
            else if (ch == ',')
            {
                fields.Add(cell.ToString().Trim());
                cell.Clear();
            }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                fields.Add(cell.ToString().Trim());
                cell.Clear();
                records.Add(fields.ToArray());
                fields.Clear();
            }
            else
                cell.Append(ch);
        }

        // The last line needs no line break after it.
        if (cell.Length > 0 || fields.Count > 0)
        {
            fields.Add(cell.ToString().Trim());
            records.Add(fields.ToArray());
        }

        return ToTable(records);
    }

    private static Table ToTable(List<string[]> records) =>
        new(records.Count == 0 ? Array.Empty<string>() : records[0], records.Skip(1).ToList());

    /// <summary>
    /// Header name (trimmed, case-sensitive) to column index; blank headers are left out and a
    /// repeated header keeps its first column.
    /// </summary>
    public static Dictionary<string, int> HeaderIndexMap(IReadOnlyList<string> headers)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < headers.Count; i++)
        {
            var h = headers[i].Trim();
            if (h.Length > 0)
                map.TryAdd(h, i);
        }

        return map;
    }

    /// <summary>The trimmed cell under <paramref name="column"/>; a row shorter than the header gives "".</summary>
    public static string GetCell(Dictionary<string, int> map, string[] cells, string column, int lineNo)
    {
        if (!map.TryGetValue(column, out var i))
            throw new InvalidOperationException($"Row {lineNo}: the file has no \"{column}\" column.");
        return i < cells.Length ? cells[i].Trim() : "";
    }

    /// <summary>False, with <see cref="Guid.Empty"/>, for blank or unparsable text.</summary>
    public static bool TryParseGuid(string text, out Guid value) => Guid.TryParse(text.Trim(), out value);

    /// <summary>True/false in any letter case, 1/0 and yes/no.</summary>
    public static bool TryParseBool(string text, out bool value)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "true" or "1" or "yes":
                value = true;
                return true;
            case "false" or "0" or "no":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    /// <summary>
    /// A number in the invariant culture (decimal point, no thousands separators); anything else,
    /// blank included, is refused with the row and column named.
    /// </summary>
    public static decimal ParseDecimalInvariant(string text, int lineNo, string column)
    {
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return value;
        throw new InvalidOperationException($"Row {lineNo}: \"{text}\" is not a number (column \"{column}\").");
    }
}
