namespace DalraTec.Infrastructure.Accounting;

using DalraTec.Infrastructure.Dbf;

/// <summary>Một dòng món trong phiếu thu (MATHANG, SOLUONG, SOTIEN, TKCO, C1CO).</summary>
public sealed record PtDishLine(
    string ItemName,
    string NormalizedName,
    decimal Quantity,
    decimal Amount,
    string TkCo,
    string C1Co
);

/// <summary>Phiếu thu = 1 chứng từ BÁN trong ps{year}.dbf (nhóm theo MACTU + CTGS + SOCT1).</summary>
public sealed record PhieuThuVoucher(
    int Year,
    DateOnly NgayGhiSo,
    string Ctgs,
    string SoCt1,
    string CustomerName,
    decimal RevenueTotal,
    IReadOnlyList<PtDishLine> DishLines
)
{
    public string Mactu { get; init; } = string.Empty;

    /// <summary>Định danh hóa đơn gốc (SOHD|XERI|MSTHUE); rỗng → dùng khóa theo chứng từ.</summary>
    public string InvoiceKey { get; init; } = string.Empty;

    /// <summary>Khóa chống trùng. Phiếu có hóa đơn gốc dùng số HĐ + ký hiệu + MST.</summary>
    public string Key => InvoiceKey.Length > 0 ? $"H|{Year}|{InvoiceKey}" : CodeKey;

    /// <summary>Khóa theo dữ liệu phiếu sẽ ghi. Đây là khóa mới, tách khỏi số hiển thị EVBEVO.</summary>
    public string CodeKey => $"{Year}|{NgayGhiSo:yyyyMMdd}|{Mactu}|{Ctgs}|{SoCt1}";

    /// <summary>Khóa của phiên bản ứng dụng đã chạy trước khi tách số hiển thị và số ghi nhận.</summary>
    public string LegacyKey => Ctgs == "0" ? CodeKey : $"{Year}|{NgayGhiSo:yyyyMMdd}|{Ctgs}|{SoCt1}";
}

/// <summary>
/// Đọc & gom phiếu thu BÁN: gom `ps{year}.dbf` theo (MACTU + CTGS + SOCT1) cho một ngày ghi sổ,
/// lọc MACTU theo danh sách mã bán hàng.
/// </summary>
public static class PhieuThuVoucherReader
{
    /// <summary>MACTU mặc định cho phiếu thu BÁN lẻ: 01 và 08.</summary>
    public static readonly IReadOnlySet<string> SalesMactu = new HashSet<string>(
        ["01", "08"], StringComparer.Ordinal);

    /// <summary>Gom phiếu thu BÁN cho một ngày từ <c>ps{year}.dbf</c>.</summary>
    public static IReadOnlyList<PhieuThuVoucher> LoadForDate(string psPath, int year, DateOnly date) =>
        Build(File.Exists(psPath) ? DbfReader.EnumerateRecords(psPath) : [],
              year, date,
              VoucherCodeConfiguration.SalesSourceCodes(Path.GetDirectoryName(psPath) ?? ".", year));

    /// <summary>Lõi gom phiếu thu BÁN lẻ — tách riêng để kiểm thử được.</summary>
    public static IReadOnlyList<PhieuThuVoucher> Build(
        IEnumerable<DbfRecord> psRecords, int year, DateOnly date,
        IReadOnlySet<string>? salesCodes = null)
    {
        salesCodes ??= SalesMactu;
        // The order list keeps vouchers in the order each group first appears in the file.
        var groups = new Dictionary<(string Mactu, string Ctgs, string SoCt1), List<DbfRecord>>();
        var order  = new List<(string Mactu, string Ctgs, string SoCt1)>();

        foreach (var r in psRecords)
        {
            // Records are skipped if deleted, if MACTU is not a sales code, or if NGAYGS is
            // missing or on another day.
            if (r.IsDeleted) continue;
            string mactu = r.GetString("MACTU").Trim();
            if (!salesCodes.Contains(mactu)) continue;
            if (r.GetDate("NGAYGS") is not { } d || d != date) continue;

            string ctgs  = r.GetString("CTGS").Trim();
            string soct1 = r.GetString("SOCT1").Trim();
            var key = (mactu, ctgs, soct1);
            if (!groups.TryGetValue(key, out var list)) { list = []; groups[key] = list; order.Add(key); }
            list.Add(r);
        }

        var result = new List<PhieuThuVoucher>();
        foreach (var key in order)
        {
            var lines = new List<PtDishLine>();
            decimal total = 0m;
            string customerName = string.Empty;

            foreach (var r in groups[key])
            {
                // The customer name comes from the first record with a non-empty HOTEN1, falling
                // back to DONVI1. This check runs before the dish filter, so rows that are not
                // dish lines can still supply the name.
                if (customerName.Length == 0)
                {
                    string hoTen = r.GetString("HOTEN1").Trim();
                    customerName = hoTen.Length > 0 ? hoTen : r.GetString("DONVI1").Trim();
                }
                string mathang = r.GetString("MATHANG").Trim();
                decimal sl = r.GetDecimal("SOLUONG");
                // Rows with an empty MATHANG or a quantity of zero or less are ignored, and their
                // SOTIEN is left out of the total.
                if (mathang.Length == 0 || sl <= 0m) continue;

                decimal tien = r.GetDecimal("SOTIEN");
                string tkco = r.GetString("TKCO").Trim();
                string c1co = r.GetString("C1CO").Trim();
                // The total covers kept lines only. Lines of 50,000 and 30,000 give a RevenueTotal
                // of 80,000.
                total += tien;
                lines.Add(new PtDishLine(mathang, C1ExistingLookup.NormalizeName(mathang), sl, tien, tkco, c1co));
            }
            // A group with no dish lines produces no voucher.
            if (lines.Count == 0) continue;
            // Invoice fields are read from the group's first record even if that row was skipped
            // as a dish line. An empty SOHD means no invoice key, even when XERI or MSTHUE are
            // set.
            var first = groups[key][0];
            string rawInvoice = first.GetString("SOHD").Trim();
            string invoiceKey = PsInvoiceVoucherDeleter.KeyOf(first.GetString("SOHD"),
                first.GetString("XERI"), first.GetString("MSTHUE"));
            result.Add(new PhieuThuVoucher(year, date, key.Ctgs, key.SoCt1, customerName, total, lines)
            {
                Mactu = key.Mactu,
                InvoiceKey = rawInvoice.Length > 0 ? invoiceKey : string.Empty,
            });
        }

        // Hóa đơn gốc bị lặp hoặc tách trong ps{year}.dbf gây trùng giao dịch.
        // Các phiếu trùng số hóa đơn bỏ khóa hóa đơn và quay về khóa theo chứng từ.
        var duplicateInvoices = result.Where(voucher => voucher.InvoiceKey.Length > 0)
            .GroupBy(voucher => voucher.InvoiceKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every voucher sharing an invoice key (ignoring case) loses it, not only the later ones.
        // Each then uses its own CodeKey, so the keys stay distinct.
        return duplicateInvoices.Count == 0
            ? result
            : result.Select(voucher => duplicateInvoices.Contains(voucher.InvoiceKey)
                ? voucher with { InvoiceKey = string.Empty }
                : voucher).ToList();
    }
}
