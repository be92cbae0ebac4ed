/*
 * Turns invoice headers into one worksheet of strings through ExcelWorkbookWriter, with one row
 * per invoice across the 17 columns of Headers. Discount, fee and check result are read from the
 * invoice's stored raw JSON when the entity does not supply them. JSON that is missing or will not
 * parse just leaves those cells blank.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DalraTec.Domain.Entities;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>Xuất danh sách hóa đơn ra bảng tính Excel.</summary>
public static class InvoiceListExcelExporter
{
    /// <summary>
    /// The order here must match the value order in ToRow and the 17 widths passed in Build.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Ký hiệu hóa đơn", "Số hóa đơn", "Ngày lập", "MST người bán", "Tên người bán",
        "MST người mua", "Tên người mua", "Địa chỉ người mua", "Tổng tiền chưa thuế", "Tổng tiền thuế",
        "Tổng tiền chiết khấu thương mại", "Tổng tiền phí", "Tổng tiền thanh toán", "Đơn vị tiền tệ",
        "Tỷ giá", "Trạng thái hóa đơn", "Kết quả kiểm tra hóa đơn"
    ];

    public static byte[] Build(IEnumerable<InvoiceHeader> source, DateTime from, DateTime to, bool isPurchase)
    {
        var rows = source.Select(ToRow).ToList();
        return ExcelWorkbookWriter.Build(
        [
            new ExcelWorksheet(isPurchase ? "Hóa đơn mua vào" : "Hóa đơn bán ra", Headers, rows, new HashSet<int> { 8, 9, 10, 11, 12, 14 },
                "DANH SÁCH HÓA ĐƠN",
                $"Từ ngày {from:dd/MM/yyyy} đến ngày {to:dd/MM/yyyy}",
                [20, 17, 15, 21, 38, 21, 38, 43, 22, 20, 25, 18, 23, 17, 12, 25, 31],
                true)
        ]);
    }

    private static IReadOnlyList<string> ToRow(InvoiceHeader invoice)
    {
        var raw = ReadListJson(invoice.InvoiceRaw?.RawJson);
        // Discount prefers the entity's value and reads JSON "tgtckhau" only when that is null.
        // Fee always comes from JSON.
        var discount = invoice.DiscountAmount ?? ReadDecimal(raw, "tgtckhau");
        var fee = ReadDecimal(raw, "tgtphi");
        return
        [
            invoice.InvoiceSymbol ?? "", invoice.InvoiceNumber, invoice.InvoiceDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            invoice.Seller?.TaxCode ?? "", invoice.Seller?.CompanyName ?? invoice.Seller?.Name ?? "",
            invoice.Buyer?.TaxCode ?? "", invoice.Buyer?.DisplayName ?? "", invoice.Buyer?.Address ?? "",
            Number(invoice.TotalAmountBeforeTax), Number(invoice.TotalTaxAmount),
            discount.HasValue ? Number(discount.Value) : "", fee.HasValue ? Number(fee.Value) : "",
            Number(invoice.TotalAmount), invoice.CurrencyCode ?? "",
            invoice.ExchangeRate.HasValue ? Number(invoice.ExchangeRate.Value) : "",
            invoice.GdtInvoiceStatusText ?? "", ReadText(raw, "kqkt") ?? ReadText(raw, "kqkiemtra") ?? ""
        ];
    }

    private static JObject? ReadListJson(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return null;
        }

        try
        {
            var root = JObject.Parse(rawJson);
            // Invoice fields may sit under a "list" object or at the root. If "list" is missing or
            // is not an object, the root is used. Malformed JSON gives null, which blanks every
            // cell drawn from JSON.
            return root["list"] as JObject ?? root;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only scalar values count. An object or array under the key gives null, and the text is
    /// trimmed.
    /// </summary>
    private static string? ReadText(JObject? raw, string key) => raw?[key] is JValue value ? value.ToString(CultureInfo.InvariantCulture).Trim() : null;

    private static decimal? ReadDecimal(JObject? raw, string key)
    {
        var text = ReadText(raw, key);
        // Text is parsed in the invariant culture, so "1,234.50" reads as 1234.50. Blank or
        // unparsable text gives null and leaves the cell empty.
        return !string.IsNullOrWhiteSpace(text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Keeps every significant decimal, with no trailing zeros and no group separators: 1500.00
    /// gives "1500", 0.250 gives "0.25".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
}
