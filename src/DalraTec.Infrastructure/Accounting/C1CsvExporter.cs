using System.Globalization;
using System.Text;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Exports a ledger account's items (sổ chi tiết vật tư hàng hóa - danh mục) from the store's
/// SOFT C1.DBF to CSV, using the import template headers below.
/// </summary>
public static class C1CsvExporter
{
    /// <summary>Mục VTHH import template, in column order.</summary>
    public static readonly IReadOnlyList<string> Headers =
    [
        "Mã VTHH (*)", "Tên VTHH (*)", "Tính chất (*)",
        "ĐVT chính", "Kho",
        "Tồn đầu năm", "Thành tiền"
    ];

    public static readonly string Header = string.Join(',', Headers);

    /// <summary>Tính chất per ledger account.</summary>
    public static readonly IReadOnlyDictionary<string, string> TinhChatByAccount =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["152"] = "Vật tư hàng hóa",
            ["154"] = "Thành phẩm",
            ["155"] = "Thành phẩm",
            ["156"] = "Hàng hóa"
        };

    public static string Export(string c1Path, string account)
    {
        // A missing C1 file produces a header-only export rather than an error.
        var records = File.Exists(c1Path) ? DbfReader.EnumerateRecords(c1Path) : [];
        return Build(records, account);
    }

    /// <summary>
    /// Builds the export file as CRLF text with the canonical import headers.
    /// </summary>
    public static string Build(IEnumerable<DbfRecord> records, string account)
    {
        var sb = new StringBuilder();
        // Lines end in CRLF on every platform, including the last row.
        sb.Append(Header).Append("\r\n");
        foreach (var fields in BuildRows(records, account))
            sb.Append(string.Join(',', fields.Select(Escape))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Per-VTHH opening rows of <paramref name="account"/> from C1, merged by item code and ordered
    /// by item name. Quantity is formatted with up to 4 decimals, amount with up to 2.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> BuildRows(IEnumerable<DbfRecord> records, string account)
    {
        // An account outside the table gets a blank Tính chất column instead of failing.
        var tinhChat = TinhChatByAccount.GetValueOrDefault(account, string.Empty);
        var rows = new List<(string Code, string Name, string Dvt, string Kho, decimal Qty, decimal Value)>();
        foreach (var record in records)
        {
            if (record.IsDeleted) continue;
            // The account match ignores padding and letter case. Rows with a blank code are
            // dropped because they cannot be merged.
            if (!string.Equals(record.GetString("MATK").Trim(), account, StringComparison.OrdinalIgnoreCase)) continue;
            var code = record.GetString("MAC1").Trim();
            if (code.Length == 0) continue;
            var name = record.GetString("TENC1").Trim();
            var dvt = record.GetString("DVT").Trim();
            var kho = record.GetString("MAKHO").Trim();
            var qty = record.GetDecimal("TON");
            var value = record.GetDecimal("DUNO");
            rows.Add((code, name, dvt, kho, qty, value));
        }
        // Rows whose codes differ only in case merge into one row. Quantity and amount are summed,
        // each text column takes the first non-blank value in file order, and the code keeps the
        // casing of the first row.
        return rows
            .GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var items = group.ToList();
                var name = items.Select(r => r.Name).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
                var dvt = items.Select(r => r.Dvt).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
                var kho = items.Select(r => r.Kho).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
                IReadOnlyList<string> fields =
                [
                    items[0].Code,
                    name,
                    tinhChat,
                    dvt,
                    kho,
                    Num(items.Sum(r => r.Qty), 4),
                    Num(items.Sum(r => r.Value), 2)
                ];
                // The name is carried only for sorting. The order follows the current culture, so
                // it can differ between machines.
                return (name, fields);
            })
            .OrderBy(r => r.name, StringComparer.CurrentCulture)
            .Select(r => r.fields)
            .ToList();
    }

    // Quantity (4 decimals) vs amounts (2 decimals); zero is left blank.
    private static string Num(decimal d, int maxDecimals) =>
        d == 0 ? string.Empty : d.ToString("0." + new string('#', maxDecimals), CultureInfo.InvariantCulture);

    // Cells containing a comma, quote or line break are quoted, with inner quotes doubled.
    private static string Escape(string field)
    {
        return field.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? $"\"{field.Replace("\"", "\"\"")}\""
            : field;
    }
}
