/*
 * Turns GTGT statement rows into a single worksheet, or into a one-sheet workbook's bytes, with
 * seller or buyer headings and sheet name chosen by isPurchase. It writes one text row per input
 * row and a closing totals row.
 */
using System.Globalization;
using System.IO.Compression;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// One printed row of the GTGT revenue/purchase statement.
/// </summary>
public sealed record GtgtStatementExcelRow(
    int Index,
    string TemplateCode,
    string InvoiceSymbol,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string PartnerName,
    string PartnerTaxCode,
    decimal AmountBeforeTax,
    decimal TaxAmount,
    string Note);

public static class GtgtStatementExcelExporter
{
    public static byte[] Build(IEnumerable<GtgtStatementExcelRow> source, bool isPurchase) =>
        ExcelWorkbookWriter.Build([BuildSheet(source, isPurchase)]);

    public static ExcelWorksheet BuildSheet(IEnumerable<GtgtStatementExcelRow> source, bool isPurchase)
    {
        // The source is materialized once because the rows are both projected and summed.
        var rows = source.ToList();
        var partnerNameLabel = isPurchase ? "Tên người bán" : "Tên người mua";
        var partnerTaxLabel = isPurchase ? "MST người bán" : "MST người mua";
        var amountLabel = isPurchase
            ? "Giá trị HHDV mua vào chưa thuế"
            : "Giá trị HHDV bán ra chưa thuế";
        var headers = new[]
        {
            "STT", "Mẫu số HĐ", "Ký hiệu HĐ", "Số hóa đơn", "Ngày lập HĐ",
            partnerNameLabel, partnerTaxLabel, amountLabel, "Thuế GTGT", "Ghi chú"
        };
        // Values use the invariant culture. Dates print as dd/MM/yyyy and amounts with at most two
        // decimals, so 1500.50 prints "1500.5" and 1000 prints "1000".
        var dataRows = rows.Select(r => (IReadOnlyList<string>)[
            r.Index.ToString(CultureInfo.InvariantCulture),
            r.TemplateCode, r.InvoiceSymbol, r.InvoiceNumber,
            r.InvoiceDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            r.PartnerName, r.PartnerTaxCode,
            r.AmountBeforeTax.ToString("0.##", CultureInfo.InvariantCulture),
            r.TaxAmount.ToString("0.##", CultureInfo.InvariantCulture),
            r.Note
        ]).ToList();
        // Totals row for the value and tax columns.
        dataRows.Add([
            "", "", "", "", "", "TỔNG CỘNG", "",
            rows.Sum(r => r.AmountBeforeTax).ToString("0.##", CultureInfo.InvariantCulture),
            rows.Sum(r => r.TaxAmount).ToString("0.##", CultureInfo.InvariantCulture), ""
        ]);

        // The set lists column indexes 0, 7 and 8, which are the index, value and tax columns. An
        // empty source still yields the headers and a totals row of zeros.
        return new ExcelWorksheet(isPurchase ? "BK mua vào" : "BK bán ra", headers, dataRows,
            new HashSet<int> { 0, 7, 8 });
    }
}
