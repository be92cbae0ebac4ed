/*
 * Rebuilds a per-dish bill of materials for one past date from that day's vouchers. Sales lines
 * crediting the finished-goods revenue account give the quantity sold per dish. Issue lines
 * debiting 154 and crediting a material account give the materials used. Each material total is
 * divided by its dish's sold quantity. Any check that fails returns false with a reason and an
 * empty store; on success the store holds one entry per sold dish.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Dựng định mức dối chiếu cho các ngày đã qua từ chứng từ gốc: phiếu thu xác thực món
/// bán thực tế, phiếu xuất thực tế xác thực NVL kèm khối lượng/đơn vị tồn kho.
/// </summary>
public static class XuatKhoBomSnapshotBackfill
{
    private const string DishAccount = "154";

    public static bool TryBuildForDate(
        IReadOnlyList<DbfRecord> psRecords,
        IReadOnlyList<DbfRecord> c1Records,
        int year,
        DateOnly date,
        out DishBomStore bom,
        out string reason,
        string issueMactu = XuatKhoHistoryReader.IssueMactu,
        IReadOnlySet<string>? salesCodes = null)
    {
        // Both out values are set first, so every early return below leaves an empty store.
        bom = new DishBomStore();
        reason = string.Empty;

        var dishCatalog = XuatKhoDishMapping.BuildCatalog(c1Records);
        // Receipt lines that map to the same group key are summed; the name and code come from the
        // first line in each group.
        var sales = PhieuThuVoucherReader.Build(psRecords, year, date, salesCodes)
            .SelectMany(v => v.DishLines)
            .Where(x => x.TkCo == XuatKhoHistoryReader.ThanhPhamRevenueAccount)
            .Select(x => new { Line = x, Mapped = XuatKhoDishMapping.Resolve(x, dishCatalog) })
            .GroupBy(x => x.Mapped.GroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Dish = g.First().Mapped.Name,
                Code = g.First().Mapped.Code,
                Quantity = g.Sum(x => x.Line.Quantity)
            })
            .ToList();

        if (sales.Count == 0)
        {
            reason = "không có dòng bán thành phẩm 5112";
            return false;
        }

        // A zero quantity would make the later division throw, and an empty code could never match
        // an issue line.
        if (sales.Any(x => x.Quantity <= 0 || x.Code.Length == 0))
        {
            reason = "món bán thiếu mã chi tiết hợp lệ trong c1 154";
            return false;
        }

        // The result is keyed by dish name, so two 154 codes that normalize to the same name would
        // overwrite each other.
        if (sales.GroupBy(x => C1ExistingLookup.NormalizeName(x.Dish), StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Count() > 1))
        {
            reason = "nhiều mã 154 có cùng tên món, không thể lưu định mức theo tên";
            return false;
        }

        // Material rows are keyed by upper-cased account and code; if a pair repeats, the first
        // row is kept.
        var c1Lookup = c1Records
            .Where(r => !r.IsDeleted && StockAsOfLookup.IsMaterialAccount(r.GetString("MATK").Trim()))
            .Select(r => new
            {
                Account = r.GetString("MATK").Trim(),
                Code = r.GetString("MAC1").Trim(),
                Name = r.GetString("TENC1").Trim(),
                Unit = r.GetString("DVT").Trim()
            })
            .Where(x => x.Code.Length > 0 && x.Name.Length > 0)
            .GroupBy(x => (Account: x.Account.ToUpperInvariant(), Code: x.Code.ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.First());

        // Only issue lines posted on the date, with the given voucher type, debit 154 and a
        // material credit are used; lines without codes or with non-positive quantity are dropped.
        var issues = psRecords
            .Where(r => !r.IsDeleted &&
                        r.GetDate("NGAYGS") is { } postedDate &&
                        postedDate == date &&
                        r.GetString("MACTU").Trim() == issueMactu &&
                        r.GetString("TKNO").Trim() == DishAccount &&
                        StockAsOfLookup.IsMaterialAccount(r.GetString("TKCO").Trim()))
            .Select(r => new
            {
                DishCode = r.GetString("C1NO").Trim(),
                MaterialAccount = r.GetString("TKCO").Trim(),
                MaterialCode = r.GetString("C1CO").Trim(),
                Quantity = r.GetDecimal("SOLUONG")
            })
            .Where(x => x.DishCode.Length > 0 && x.MaterialCode.Length > 0 && x.Quantity > 0)
            .ToList();

        if (issues.Count == 0)
        {
            reason = "phiếu xuất không có dòng Nợ 154/Có 152*/156* hợp lệ";
            return false;
        }

        var knownDishCodes = sales
            .Select(x => x.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every issue line must belong to a dish sold that day, otherwise its material would be
        // dropped without notice.
        if (issues.Any(x => !knownDishCodes.Contains(x.DishCode)))
        {
            reason = "phiếu xuất có mã món không khớp doanh số cùng ngày";
            return false;
        }

        foreach (var dish in sales)
        {
            var components = new List<BomComponent>();
            foreach (var material in issues
                         .Where(x => x.DishCode.Equals(dish.Code, StringComparison.OrdinalIgnoreCase))
                         .GroupBy(x => (
                             MaterialAccount: x.MaterialAccount.ToUpperInvariant(),
                             MaterialCode: x.MaterialCode.ToUpperInvariant())))
            {
                // One unknown material aborts the whole date and discards dishes already added.
                if (!c1Lookup.TryGetValue((material.Key.MaterialAccount, material.Key.MaterialCode), out var c1))
                {
                    reason = $"không tìm thấy mã NVL {material.Key.MaterialCode} thuộc TK {material.Key.MaterialAccount} trong c1{year}";
                    bom = new DishBomStore();
                    return false;
                }

                // Example: 12 portions sold, two issue lines of 3 kg for the same material, giving
                // 6 / 12 = 0.5 kg per portion.
                components.Add(new BomComponent(c1.Name, c1.Unit, material.Sum(x => x.Quantity) / dish.Quantity)
                {
                    MaterialCode = c1.Code,
                    MaterialAccount = c1.Account
                });
            }

            // A sold dish with no issued materials fails the date instead of storing an empty BOM.
            if (components.Count == 0)
            {
                reason = $"món {dish.Dish} không có dòng NVL trên phiếu xuất";
                bom = new DishBomStore();
                return false;
            }

            bom.Set(new DishBom
            {
                Dish = dish.Dish,
                Components = components
            });
        }

        return true;
    }
}
