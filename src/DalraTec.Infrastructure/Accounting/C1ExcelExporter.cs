using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Renders the VTHH export (<see cref="C1CsvExporter"/> row set) as a .xlsx file — same headers,
/// rows and order as the CSV.
/// </summary>
public static class C1ExcelExporter
{
    public static byte[] Export(string c1Path, string account) =>
        ExportWithCount(c1Path, account).Bytes;

    public static (byte[] Bytes, int ItemCount) ExportWithCount(string c1Path, string account)
    {
        var records = File.Exists(c1Path) ? DbfReader.EnumerateRecords(c1Path) : [];
        // Materialised once so the returned count equals the rows written to the sheet.
        var rows = C1CsvExporter.BuildRows(records, account).ToList();
        // The sheet name comes from the account, e.g. "c1_156".
        return (ExcelWorkbookWriter.Build($"c1_{account}", C1CsvExporter.Headers, rows), rows.Count);
    }

    public static byte[] Build(IEnumerable<DbfRecord> records, string account) =>
        ExcelWorkbookWriter.Build($"c1_{account}", C1CsvExporter.Headers, C1CsvExporter.BuildRows(records, account));
}
