/*
 * Groups the live DBF rows of issue vouchers into one summary per voucher, keyed by trimmed date,
 * MACTU, CTGS and SOCT1. Load reads the PS file and resolves the mapped finished-goods code, while
 * Build takes any record sequence and defaults that code to 10. The summary fields come from the
 * first non-blank value across a voucher's lines, and the amount is the sum of SOTIEN. The list is
 * sorted by newest date first, then by code, CTGS and SOCT1.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed record PsWarehouseVoucher(
    DateOnly Date,
    string Mactu,
    string Ctgs,
    string SoCt1,
    string InvoiceNumber,
    string CustomerName,
    string Description,
    string ItemSummary,
    decimal Amount,
    int LineCount,
    string SearchText)
{
    /// <summary>
    /// Any code other than 06 is labelled as finished goods, including a mapped code that differs
    /// from 10.
    /// </summary>
    public string TypeName => Mactu == PsWarehouseVoucherReader.InventoryIssueMactu
        ? "Phiếu xuất kho"
        : "Xuất kho thành phẩm";

    public string TypeDisplay => $"{TypeName} ({Mactu})";

    public string DateText => Date.ToString("dd/MM/yyyy");

    /// <summary>
    /// With Description "A" and ItemSummary "" the result is "A". When both are non-empty it is "A
    /// — B".
    /// </summary>
    public string DetailDisplay => Description.Length == 0
        ? ItemSummary
        : ItemSummary.Length == 0
            ? Description
            : $"{Description} — {ItemSummary}";
}

public static class PsWarehouseVoucherReader
{
    /// <summary>Mã con chữ «Phiếu xuất kho» — cố định, không phụ thuộc config.</summary>
    public const string InventoryIssueMactu = "06";

    /// <summary>Mã con chữ xuất kho thành phẩm mặc định trước khi ánh xạ.</summary>
    public const string FinishedGoodsIssueMactu = "10";

    /// <summary>
    /// A missing file gives an empty list, but the mapping is still resolved.
    /// </summary>
    public static IReadOnlyList<PsWarehouseVoucher> Load(string psPath)
        => Build(
            File.Exists(psPath)
                ? DbfReader.EnumerateRecords(psPath)
                : Enumerable.Empty<DbfRecord>(),
            FinishedGoodsVoucherMapping.ResolveForPs(psPath));

    public static IReadOnlyList<PsWarehouseVoucher> Build(
        IEnumerable<DbfRecord> records,
        string finishedGoodsMactu = FinishedGoodsIssueMactu)
    {
        var byVoucher = new Dictionary<VoucherKey, List<DbfRecord>>();

        foreach (var record in records)
        {
            if (record.IsDeleted)
                continue;

            if (record.GetDate("NGAYGS") is not { } date)
                continue;

            var mactu = record.GetString("MACTU").Trim();
            // Only code 06 and the single finished-goods code pass. Any other code, including 10
            // once a different code is mapped, is dropped.
            if (mactu != InventoryIssueMactu && mactu != finishedGoodsMactu)
                continue;

            // The key's strings compare case-sensitively, so CTGS values differing only in case
            // form separate vouchers.
            var key = new VoucherKey(
                date,
                mactu,
                record.GetString("CTGS").Trim(),
                record.GetString("SOCT1").Trim());

            if (!byVoucher.TryGetValue(key, out var lines))
            {
                lines = [];
                byVoucher[key] = lines;
            }

            lines.Add(record);
        }

        return byVoucher
            .Select(pair => BuildVoucher(pair.Key, pair.Value))
            .OrderByDescending(v => v.Date)
            .ThenBy(v => v.Mactu, StringComparer.Ordinal)
            .ThenBy(v => v.Ctgs, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.SoCt1, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>SOHD trống, SOCT1 dạng «130626-30/06 - 90XK».</summary>
    private static PsWarehouseVoucher BuildVoucher(
        VoucherKey key,
        IReadOnlyList<DbfRecord> lines)
    {
        var invoice = FirstNonEmpty(lines.Select(r => r.GetString("SOHD")));
        // For a 06 voucher with no SOHD, the trailing XK is stripped from SOCT1: "130626-30/06 -
        // 90XK" becomes "130626-30/06 - 90".
        if (invoice.Length == 0 && key.Mactu == InventoryIssueMactu
            && key.SoCt1.EndsWith("XK", StringComparison.OrdinalIgnoreCase))
        {
            invoice = key.SoCt1[..^2].Trim();
        }

        // The first non-blank value is taken from HOTEN1, then HOTEN2, then DONVI, line by line,
        // so a later line's HOTEN1 loses to an earlier line's DONVI.
        var customer = FirstNonEmpty(lines.SelectMany(r => new[]
        {
            r.GetString("HOTEN1"),
            r.GetString("HOTEN2"),
            r.GetString("DONVI")
        }));
        var description = FirstNonEmpty(lines.Select(r => r.GetString("DGIAIVN")));
        var itemsUnique = lines
            .Select(r => r.GetString("MATHANG").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With five distinct items, the first three are joined and " … (+2)" is appended.
        // Duplicates are compared without regard to case.
        var itemSummary = string.Join(", ", itemsUnique.Take(3))
                          + (itemsUnique.Count > 3 ? $" … (+{itemsUnique.Count - 3})" : string.Empty);

        // Blank fields are joined as well, so the text can hold runs of spaces. Callers searching
        // it should use substring matching.
        var search = string.Join(" ", lines
            .SelectMany<DbfRecord, string>(r =>
            [
                r.GetString("SOHD"), r.GetString("XERI"),
                r.GetString("MSTHUE"), r.GetString("HOTEN1"), r.GetString("HOTEN2"),
                r.GetString("DONVI"), r.GetString("DGIAIVN"), r.GetString("MATHANG")
            ])
            .Append(key.Ctgs)
            .Append(key.SoCt1)
            .Append(invoice));

        return new PsWarehouseVoucher(
            key.Date,
            key.Mactu,
            key.Ctgs,
            key.SoCt1,
            invoice,
            customer,
            description,
            itemSummary,
            lines.Sum(r => r.GetDecimal("SOTIEN")),
            lines.Count,
            search);
    }

    private static string FirstNonEmpty(IEnumerable<string> values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// The record struct gives value equality over the four fields, which lets the dictionary merge
    /// the lines of one voucher.
    /// </summary>
    private readonly record struct VoucherKey(
        DateOnly Date,
        string Mactu,
        string Ctgs,
        string SoCt1);
}
