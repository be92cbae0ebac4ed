using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using static DalraTec.Infrastructure.Accounting.ExcelGrid;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Ghi file .xlsx tối giản (OOXML trong zip, không phụ thuộc thư viện bên ngoài) mà
/// <see cref="ExcelGrid"/> đọc lại được. Chuỗi ghi dạng inline; ô của cột số chỉ thành số khi
/// văn bản parse được theo InvariantCulture, còn lại giữ nguyên văn bản (mã giữ số 0 đầu).
/// </summary>
public static class ExcelWorkbookWriter
{
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string RelTypes = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    private const string SheetMl = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

    // Cell style 0 is the default font, 1 the bold one.
    private const string Styles =
        "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
        "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
        "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
        "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
        "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
        "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
        "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>" +
        "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
        "</styleSheet>";

    /// <summary>One sheet with the header in row 1 and the rows below it.</summary>
    public static byte[] Build(string sheetName, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows) =>
        Build([new ExcelWorksheet(sheetName, headers, rows.ToList())]);

    /// <summary>One sheet per worksheet, in order: sheetN.xml is the N-th one.</summary>
    public static byte[] Build(IEnumerable<ExcelWorksheet> worksheets)
    {
        var sheets = worksheets.ToList();
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "[Content_Types].xml", new XElement(ContentTypes + "Types",
                new XElement(ContentTypes + "Default", new XAttribute("Extension", "rels"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ContentTypes + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                Override("/xl/workbook.xml", "sheet.main+xml"),
                Override("/xl/styles.xml", "styles+xml"),
                sheets.Select((_, i) => Override($"/xl/worksheets/sheet{i + 1}.xml", "worksheet+xml"))));
            Add(zip, "_rels/.rels", new XElement(PackageRelationshipsNs + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
            Add(zip, "xl/workbook.xml", new XElement(SpreadsheetNs + "workbook", new XAttribute(XNamespace.Xmlns + "r", RelationshipsNs.NamespaceName),
                new XElement(SpreadsheetNs + "sheets", sheets.Select((sheet, i) => new XElement(SpreadsheetNs + "sheet",
                    new XAttribute("name", sheet.Name), new XAttribute("sheetId", i + 1), new XAttribute(RelationshipsNs + "id", $"rId{i + 1}"))))));
            // The styles part takes the relationship id after the last sheet.
            Add(zip, "xl/_rels/workbook.xml.rels", new XElement(PackageRelationshipsNs + "Relationships",
                sheets.Select((_, i) => Relationship($"rId{i + 1}", "worksheet", $"worksheets/sheet{i + 1}.xml")),
                Relationship($"rId{sheets.Count + 1}", "styles", "styles.xml")));
            Add(zip, "xl/styles.xml", XElement.Parse(Styles));
            for (var i = 0; i < sheets.Count; i++)
                Add(zip, $"xl/worksheets/sheet{i + 1}.xml", Worksheet(sheets[i]));
        }

        return buffer.ToArray();
    }

    private static XElement Worksheet(ExcelWorksheet sheet)
    {
        // Title and subtitle rows are written only when set, so the header row moves down by one
        // row for each. Only data rows hold numbers.
        var rows = new List<(IReadOnlyList<string> Cells, bool Bold, bool Data)>();
        if (!string.IsNullOrEmpty(sheet.Title)) rows.Add((new[] { sheet.Title }, true, false));
        if (!string.IsNullOrEmpty(sheet.Subtitle)) rows.Add((new[] { sheet.Subtitle }, false, false));
        rows.Add((sheet.Headers, sheet.HighlightHeader, false));
        rows.AddRange(sheet.Rows.Select(row => (row, false, true)));
        return new XElement(SpreadsheetNs + "worksheet",
            sheet.ColumnWidths is { Count: > 0 } widths
                ? new XElement(SpreadsheetNs + "cols", widths.Select((width, c) => new XElement(SpreadsheetNs + "col",
                    new XAttribute("min", c + 1), new XAttribute("max", c + 1), new XAttribute("width", width), new XAttribute("customWidth", 1))))
                : null,
            new XElement(SpreadsheetNs + "sheetData", rows.Select((row, r) => new XElement(SpreadsheetNs + "row", new XAttribute("r", r + 1),
                row.Cells.Select((text, c) => Cell(text, ColumnName(c) + (r + 1), row.Bold,
                    row.Data && sheet.NumericColumns?.Contains(c) == true))))));
    }

    /// <summary>
    /// Empty cells are left out; the reader fills the gap from the next cell's reference.
    /// </summary>
    private static XElement? Cell(string text, string reference, bool bold, bool numeric)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var cell = new XElement(SpreadsheetNs + "c", new XAttribute("r", reference), bold ? new XAttribute("s", 1) : null);
        if (numeric && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            cell.Add(new XElement(SpreadsheetNs + "v", value.ToString(CultureInfo.InvariantCulture)));
        else
            cell.Add(new XAttribute("t", "inlineStr"),
                new XElement(SpreadsheetNs + "is", new XElement(SpreadsheetNs + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
        return cell;
    }

    /// <summary>
    /// Zero-based index to column letters: 0 gives "A", 25 "Z", 26 "AA".
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        for (index++; index > 0; index = (index - 1) / 26)
            name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    private static XElement Override(string partName, string type) =>
        new(ContentTypes + "Override", new XAttribute("PartName", partName), new XAttribute("ContentType", SheetMl + type));

    private static XElement Relationship(string id, string type, string target) =>
        new(PackageRelationshipsNs + "Relationship", new XAttribute("Id", id), new XAttribute("Type", RelTypes + type), new XAttribute("Target", target));

    private static void Add(ZipArchive zip, string path, XElement root)
    {
        using var stream = zip.CreateEntry(path).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream, SaveOptions.DisableFormatting);
    }
}
