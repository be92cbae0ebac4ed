using System.Text;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// One C1 item / opening-stock line read from a VTHH export.
/// </summary>
/// <remarks>
/// Only the columns relevant to 155 materials are captured for the import dialog
/// (account-agnostic): code, name, nature (tính chất), unit, warehouse, opening
/// quantity and opening amount. Other columns of the report are tolerated as
/// extras and ignored, so no account selection is needed.
/// </remarks>
public sealed record VthhRow(
    string? Ma,
    string Ten,
    string? TinhChat,
    string? Dvt,
    string? Kho,
    decimal? TonDauNam,
    decimal? ThanhTien);

/// <summary>
/// Reads the VTHH exports (CSV or Excel) for the 155-material import.
/// </summary>
/// <remarks>
/// Columns are found by their header cues (Mã / Tên / Tính chất / ĐVT / Tồn / Tiền / Kho).
/// Blank rows, a UTF-8 BOM and either delimiter (comma or semicolon) are tolerated.
/// Excel files (.xlsx, .xlsm) are read from their first worksheet; legacy .xls is rejected.
/// </remarks>
public static class VthhCsvReader
{
    public static IReadOnlyList<VthhRow> Load(string path)
    {
        var ext = Path.GetExtension(path);
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
        {
            // A null locale makes each number fall back to CsvGrid.ParseNumAuto, since Excel cells
            // carry no delimiter to infer it from.
            return ParseRows(ExcelGrid.LoadFirstWorksheet(path), null);
        }
        if (ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "File .xls cũ không được hỗ trợ. Hãy lưu lại thành .xlsx rồi import.");
        }

        // Text files are always decoded as UTF-8; a file saved in another code page would give
        // garbled header words, so no columns would match.
        return Parse(Encoding.UTF8.GetString(File.ReadAllBytes(path)));
    }

    /// <summary>CSV text → grid by the shared tokenizer, then column resolution.</summary>
    public static IReadOnlyList<VthhRow> Parse(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return Array.Empty<VthhRow>();
        }

        // The BOM is stripped before delimiter sniffing so it cannot stick to the first header
        // cell and break its match.
        if (content[0] == '\uFEFF')
        {
            content = content[1..];
        }

        // Sniff the delimiter (comma or semicolon) and let the locale follow it:
        // comma-delimited ⇒ en-US, semicolon-delimited ⇒ vi-VN.
        var delim = CsvGrid.DetectDelimiter(content);
        // Semicolon files use vi-VN numbers, so "1.234,56" reads as 1234.56; comma files read
        // "1,234.56" the same way.
        var decimalComma = delim == ';';
        return ParseRows(CsvGrid.Tokenize(content, delim), decimalComma);
    }

    /// <summary>
    /// Resolves the grid's header and data rows into <see cref="VthhRow"/>s.
    /// <paramref name="decimalComma"/> is fixed by the file's own delimiter (comma =>
    /// en-US-style "1,234.56"; semicolon => vi-VN "1.234,56"); <c>null</c> (Excel) salvages
    /// the value instead — see <see cref="CsvGrid.ParseNumAuto"/>.
    /// </summary>
    private static IReadOnlyList<VthhRow> ParseRows(List<List<string>> rows, bool? decimalComma)
    {
        if (rows.Count == 0)
        {
            return Array.Empty<VthhRow>();
        }

        // The header is the first non-empty row; blank rows and preamble are skipped.
        var headerIdx = rows.FindIndex(r => r.Any(c => !string.IsNullOrWhiteSpace(c)));
        if (headerIdx < 0)
        {
            return Array.Empty<VthhRow>();
        }

        var header = rows[headerIdx];
        int iMa = -1, iTen = -1, iTinhChat = -1, iDvt = -1, iKho = -1, iQty = -1, iAmt = -1;
        for (var c = 0; c < header.Count; c++)
        {
            var h = header[c].Trim().ToLowerInvariant();
            if (h.Length == 0) continue;
            // Each header cell claims at most one field, and the first cell to match wins. The
            // check order decides conflicts: "Mã kho" becomes the code column if no "mã" column
            // came before it, and a "Tồn … tiền" header counts as quantity, not amount.
            if (iMa < 0 && h.Contains("mã")) { iMa = c; continue; }

            if (iTen < 0 && h.Contains("tên")) { iTen = c; continue; }

            // "chất" alone already covers "tính chất".
            if (iTinhChat < 0 && (h.Contains("tính chất") || h.Contains("chất"))) { iTinhChat = c; continue; }

            if (iDvt < 0 && (h.Contains("đvt") || h.Contains("đơn vị"))) { iDvt = c; continue; }

            // Opening quantity = "Tồn …" (Tồn đầu năm); opening amount = "… tiền".
            if (iQty < 0 && h.Contains("tồn")) { iQty = c; continue; }

            if (iAmt < 0 && h.Contains("tiền")) { iAmt = c; continue; }

            if (iKho < 0 && h.Contains("kho")) { iKho = c; }
        }

        var result = new List<VthhRow>();
        for (var r = headerIdx + 1; r < rows.Count; r++)
        {
            var cells = rows[r];
            // Missing or short columns give an empty string, never null, so VthhRow text fields
            // hold "" when absent.
            string Get(int idx) => idx < 0 || idx >= cells.Count ? string.Empty : cells[idx].Trim();
            if (cells.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var ten = Get(iTen);
            // A row with no name is dropped even if it has a quantity or an amount.
            if (ten.Length == 0)
            {
                continue;
            }

            result.Add(new VthhRow(
                Get(iMa),
                ten,
                Get(iTinhChat),
                Get(iDvt),
                Get(iKho),
                ParseNum(Get(iQty), decimalComma),
                ParseNum(Get(iAmt), decimalComma)));
        }

        return result;
    }

    /// <summary>Locale-aware decimal parse; a <c>null</c> locale salvages Excel numbers.</summary>
    private static decimal? ParseNum(string? raw, bool? decimalComma) =>
        decimalComma is { } dc ? CsvGrid.ParseNum(raw, dc) : CsvGrid.ParseNumAuto(raw);
}
