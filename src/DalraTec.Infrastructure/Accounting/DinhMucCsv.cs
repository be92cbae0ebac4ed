/*
 * Reads a dish bill-of-materials file into rows of dish name, material code, unit and optional
 * quantity. Load chooses by extension: .xlsx and .xlsm go through ExcelGrid with automatic number
 * recognition, .xls is rejected, and anything else is decoded as UTF-8 text and passed to Parse.
 * Parse strips a leading byte-order mark, detects the delimiter and takes a semicolon delimiter to
 * mean comma decimals. Both paths end in ParseRows, which locates the header by keyword and keeps
 * only rows that have both a code and a name.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalraTec.Infrastructure.Accounting;

public sealed record BomCsvRow(string DishName, string MaNvl, string Dvt, decimal? SoLuong);

/// <summary>
/// Đọc file định mức do cột <b>Mã NVL</b> điều khiển (dùng chung CsvGrid /
/// ExcelGrid).
/// </summary>
public static class DinhMucBomCsvReader
{
    public static IReadOnlyList<BomCsvRow> Load(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        if (ext.Equals(".xlsx", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xlsm", System.StringComparison.OrdinalIgnoreCase))
        {
            // A null decimalComma makes ParseNum use ParseNumAuto, because an Excel sheet gives no
            // delimiter to infer the decimal mark from.
            return ParseRows(ExcelGrid.LoadFirstWorksheet(path), decimalComma: null);
        }
        if (ext.Equals(".xls", System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("File .xls cũ không được hỗ trợ. Hãy lưu lại thành .xlsx rồi import.");

        var text = System.Text.Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(path));
        return Parse(text);
    }

    public static IReadOnlyList<BomCsvRow> Parse(string content)
    {
        if (string.IsNullOrEmpty(content)) return [];
        if (content[0] == '\uFEFF') content = content[1..];   // BOM do Excel ghi
        var delim = CsvGrid.DetectDelimiter(content);
        // With ';' as the delimiter, true is passed as decimalComma, so "1,5" is read with the
        // comma as the decimal mark.
        var commaDecimals = delim == ';';   // Excel VN dùng phẩy làm dấu thập phân
        return ParseRows(CsvGrid.Tokenize(content, delim),
            decimalComma: commaDecimals);
    }

    private static IReadOnlyList<BomCsvRow> ParseRows(
        List<List<string>> rows, bool? decimalComma)
    {
        if (rows.Count == 0) return [];
        // Bỏ các dòng trắng đầu.
        var headerIndex = rows.FindIndex(r => r.Any(c => !string.IsNullOrWhiteSpace(c)));
        if (headerIndex < 0) return [];

        var headerRow = rows[headerIndex];
        var nameCol = -1; var nvlCol = -1; var dvtCol = -1; var qtyCol = -1;
        for (var i = 0; i < headerRow.Count; i++)
        {
            var c = headerRow[i].Trim().ToLowerInvariant();
            if (c.Length == 0) continue;
            // The else-if chain lets each header claim at most one column, and "nvl" is tested
            // first, so a header like "Tên NVL" becomes the code column rather than the name
            // column.
            if (nvlCol < 0 && c.Contains("nvl")) nvlCol = i;
            else if (nameCol < 0 && c.Contains("tên")) nameCol = i;
            else if (qtyCol < 0 && c.Contains("lượng")) qtyCol = i;
            else if (dvtCol < 0 && c.Contains("đơn vị") && !c.Contains("chính")) dvtCol = i;
        }
        if (nvlCol < 0)
            throw new System.IO.InvalidDataException("File không có cột 'Mã NVL' — không phải file định mức.");
        if (nameCol < 0)
            throw new System.IO.InvalidDataException("File không có cột 'Tên VTHH' — không phải file định mức.");

        var result = new List<BomCsvRow>();
        for (var r = headerIndex + 1; r < rows.Count; r++)
        {
            var cells = rows[r];
            // A missing column index of -1, or a row shorter than the header, yields an empty
            // string rather than throwing.
            string Get(int idx) =>
                idx >= 0 && idx < cells.Count ? cells[idx].Trim() : string.Empty;
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var code = Get(nvlCol);
            var name = Get(nameCol);
            // A quantity that is empty or unparseable still produces a row with a null SoLuong.
            if (code.Length == 0 || name.Length == 0) continue;   // dòng tổng / trống

            result.Add(new BomCsvRow(name, code,
                Get(dvtCol), ParseNum(Get(qtyCol), decimalComma)));
        }
        return result;
    }

    // CSV: theo dấu phân cách đã dò; Excel: tự nhận dạng số.
    private static decimal? ParseNum(string raw, bool? decimalComma) =>
        decimalComma.HasValue
            ? CsvGrid.ParseNum(raw, decimalComma.Value)
            : CsvGrid.ParseNumAuto(raw);
}
