/*
 * Reads the first worksheet of an .xlsx file into rows of cell strings by opening the file as a
 * zip archive and parsing its XML parts directly. It finds the first sheet entry in the workbook
 * and follows its relationship id to the worksheet part. It then loads the shared string table and
 * turns each row element into a list of strings placed by column letter. Values come back as
 * stored text, with no number or date formatting, and missing workbook parts raise
 * InvalidDataException.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>Lưới chuỗi từ sheet đầu tiên của file .xlsx (OOXML, không phụ thuộc thư viện bên ngoài).</summary>
public static class ExcelGrid
{
    internal static readonly XNamespace SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    internal static readonly XNamespace RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    internal static readonly XNamespace PackageRelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static List<List<string>> LoadFirstWorksheet(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var workbookEntry = zip.GetEntry("xl/workbook.xml")
                            ?? throw new InvalidDataException("File Excel khong hop le: thieu xl/workbook.xml.");
        using var workbookStream = workbookEntry.Open();
        var workbook = XDocument.Load(workbookStream);
        var firstSheet = workbook.Root?.Element(SpreadsheetNs + "sheets")?
            .Elements(SpreadsheetNs + "sheet").FirstOrDefault()
                         ?? throw new InvalidDataException("File Excel khong co sheet nao.");
        // The sheet element names its worksheet only through an r:id attribute, so the actual part
        // path must be looked up in workbook.xml.rels.
        var relId = firstSheet.Attribute(RelationshipsNs + "id")?.Value;
        if (string.IsNullOrWhiteSpace(relId))
            throw new InvalidDataException("File Excel khong hop le: sheet thieu relationship id.");

        var relationshipsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels")
                                 ?? throw new InvalidDataException("File Excel khong hop le: thieu workbook relationships.");
        using var relationshipsStream = relationshipsEntry.Open();
        var relationships = XDocument.Load(relationshipsStream);
        var target = relationships.Root?.Elements(PackageRelationshipsNs + "Relationship")
            .FirstOrDefault(e => string.Equals(e.Attribute("Id")?.Value, relId, StringComparison.Ordinal))?
            .Attribute("Target")?.Value;
        if (string.IsNullOrWhiteSpace(target))
            throw new InvalidDataException("File Excel khong hop le: khong tim thay worksheet.");

        // Relationship targets are relative to the workbook part, so "worksheets/sheet1.xml"
        // resolves to "xl/worksheets/sheet1.xml".
        var sheetPath = ResolveRelationshipTarget("xl/workbook.xml", target);
        var sheetEntry = zip.GetEntry(sheetPath)
                         ?? throw new InvalidDataException($"File Excel khong hop le: thieu {sheetPath}.");
        var sharedStrings = LoadSharedStrings(zip);
        using var sheetStream = sheetEntry.Open();
        var sheet = XDocument.Load(sheetStream);
        var rows = new List<List<string>>();
        // Each row element becomes one entry, in document order. The row number in its r attribute
        // is not read, so rows skipped in the file leave no blank entries.
        foreach (var rowElement in sheet.Descendants(SpreadsheetNs + "sheetData")
                     .Elements(SpreadsheetNs + "row"))
        {
            var values = new List<string>();
            var nextIndex = 0;
            foreach (var cell in rowElement.Elements(SpreadsheetNs + "c"))
            {
                // Cells are placed by their reference, and gaps are filled with empty strings:
                // cells A1 and C1 give ["x", "", "y"]. A cell without a usable reference takes the
                // slot after the previous cell.
                var index = ParseColumnIndex(cell.Attribute("r")?.Value) ?? nextIndex;
                while (values.Count < index) values.Add(string.Empty);
                values.Add(ReadCellText(cell, sharedStrings));
                nextIndex = index + 1;
            }

            // Trailing blank cells are removed, but a row that ends up empty is still added.
            TrimTrailingEmptyCells(values);
            rows.Add(values);
        }

        return rows;
    }

    private static IReadOnlyList<string> LoadSharedStrings(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return Array.Empty<string>();
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        if (doc.Root is null) return Array.Empty<string>();
        // Each si entry becomes one string by joining all of its t texts, so rich text runs merge
        // into one value. The list position is the index that type "s" cells refer to.
        return doc.Root.Elements(SpreadsheetNs + "si")
            .Select(si => string.Concat(si.Descendants(SpreadsheetNs + "t").Select(t => t.Value)))
            .ToList();
    }

    private static string ReadCellText(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        var type = cell.Attribute("t")?.Value;
        if (string.Equals(type, "inlineStr", StringComparison.Ordinal))
        {
            return string.Concat(cell.Descendants(SpreadsheetNs + "t").Select(t => t.Value)).Trim();
        }

        var raw = cell.Element(SpreadsheetNs + "v")?.Value ?? string.Empty;
        // A shared-string index that does not parse or is out of range falls through, and the raw
        // index text is returned.
        if (string.Equals(type, "s", StringComparison.Ordinal) &&
            int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedIndex) &&
            sharedIndex >= 0 && sharedIndex < sharedStrings.Count)
        {
            return sharedStrings[sharedIndex].Trim();
        }

        // Booleans are stored as 1 or 0. Every other type, including numbers and dates, returns
        // the stored v text as is, for example a date as its serial number.
        if (string.Equals(type, "b", StringComparison.Ordinal)) return raw == "1" ? "TRUE" : "FALSE";
        return raw.Trim();
    }

    private static int? ParseColumnIndex(string? cellRef)
    {
        if (string.IsNullOrWhiteSpace(cellRef)) return null;
        var value = 0;
        var sawLetter = false;
        foreach (var ch in cellRef)
        {
            if (!char.IsLetter(ch)) break;
            // Letters are read as base-26 digits with A=1: "AB3" gives 1*26+2=28, which is
            // returned as the zero-based index 27. Reading stops at the first non-letter.
            value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            sawLetter = true;
        }

        // Null when the reference has no leading letter, so the caller falls back to the next
        // position.
        return sawLetter ? value - 1 : null;
    }

    private static string ResolveRelationshipTarget(string sourcePath, string target)
    {
        target = target.Replace('\\', '/');
        // A leading slash marks a path from the package root, so the source directory is not
        // prefixed.
        if (target.StartsWith("/", StringComparison.Ordinal)) return target.TrimStart('/');
        var baseDir = Path.GetDirectoryName(sourcePath)?.Replace('\\', '/') ?? string.Empty;
        var combined = baseDir.Length == 0 ? target : baseDir + "/" + target;
        var parts = combined.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var normalized = new List<string>();
        foreach (var part in parts)
        {
            if (part == ".") continue;
            // A ".." segment drops the previous segment; at the root it is ignored rather than
            // escaping the package.
            if (part == "..")
            {
                if (normalized.Count > 0) normalized.RemoveAt(normalized.Count - 1);
                continue;
            }

            normalized.Add(part);
        }

        return string.Join('/', normalized);
    }

    private static void TrimTrailingEmptyCells(List<string> values)
    {
        for (var i = values.Count - 1; i >= 0; i--)
        {
            if (!string.IsNullOrWhiteSpace(values[i])) break;
            values.RemoveAt(i);
        }
    }
}
