using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Phiếu nhập đã ghi sổ trong ps{year}.DBF: các dòng mua còn hiệu lực có SOCT2, kèm số và ngày hóa
/// đơn (SOHD, NGAYHD), để <see cref="PurchaseReceiptNumbering"/> không cấp lại số đã dùng.
/// </summary>
public static class PurchaseReceiptHistoryReader
{
    public sealed record Entry(string InvoiceNumber, DateOnly? InvoiceDate, PurchaseReceipt Receipt);

    /// <summary>
    /// Purchase codes are the year's configured roles. A missing file gives an empty list.
    /// </summary>
    public static IReadOnlyList<Entry> Load(string companyDataPath, int year)
    {
        var psPath = Path.Combine(companyDataPath, $"ps{year}.DBF");
        if (!File.Exists(psPath)) return [];
        var purchaseCodes = VoucherCodeConfiguration.Roles(companyDataPath, year)
            .Where(p => p.Value.IsPurchase())
            .Select(p => p.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every line of a voucher repeats the receipt fields, so equal entries are kept once.
        return DbfReader.EnumerateRecords(psPath)
            .Where(row => !row.IsDeleted
                          && purchaseCodes.Contains(row.GetString("MACTU").Trim())
                          && row.GetString("SOCT2").Trim().Length > 0)
            .Select(row => new Entry(
                row.GetString("SOHD").Trim(),
                row.GetDate("NGAYHD"),
                new PurchaseReceipt(
                    row.GetString("SOCT2").Trim(),
                    row.GetDate("NGAYCT2"),
                    row.GetString("HOTEN2").Trim(),
                    row.GetString("DONVI2").Trim())))
            .Distinct()
            .ToList();
    }
}
