using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AionDPS.Ui;

/// <summary>
/// Renderizador ASCII alinhado por caractere (HTML <pre> com espaços). Padding feito em código — independente de
/// como markdown-it trata `|` e colunas de largura variável, e independente da largura da codepage do chat.
/// </summary>
public static class AsciiTable
{
    public static string Render(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<bool> rightAlign)
    {
        // No rows gives an empty string, not a header-only table.
        if (rows.Count == 0) return "";
        var width = new int[headers.Count];
        for (var c = 0; c < headers.Count; c++)
        {
            width[c] = headers[c].Length;
            // Column width is the longest of header and cells; missing or null cells count as
            // empty, so rows shorter than the header are allowed. Cells beyond the header count
            // are dropped.
            foreach (var r in rows) width[c] = Math.Max(width[c], Cell(r, c).Length);
        }
        var sb = new StringBuilder();
        sb.AppendLine("```");
        AppendRow(sb, headers, width, rightAlign);
        sb.AppendLine(string.Join("  ", width.Select(w => new string('-', w))));
        foreach (var r in rows) AppendRow(sb, r, width, rightAlign);
        sb.AppendLine("```");
        return sb.ToString();
    }

    private static void AppendRow(StringBuilder sb, IReadOnlyList<string> row, int[] width, IReadOnlyList<bool> rightAlign)
    {
        var parts = new List<string>(width.Length);
        for (var c = 0; c < width.Length; c++)
        {
            var cell = Cell(row, c);
            // Columns without a rightAlign entry are left aligned. Columns are separated by two
            // spaces and trailing padding is trimmed from each line.
            parts.Add(c < rightAlign.Count && rightAlign[c] ? cell.PadLeft(width[c]) : cell.PadRight(width[c]));
        }
        sb.AppendLine(string.Join("  ", parts).TrimEnd());
    }

    private static string Cell(IReadOnlyList<string> row, int index) => index < row.Count ? (row[index] ?? "") : "";
}
