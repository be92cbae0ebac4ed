/*
 * Builds a dish catalog from DBF records whose MATK account is "154" and maps each sale line to a
 * dish from it. A line is matched by its C1Co code; a match with a non-blank name yields that
 * dish, and a miss falls back to the line's own name. The resulting GroupKey puts matched lines
 * under the dish code and unmatched ones under their normalized name.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>Tên món đã map từ de_mau_ct1 (C1=XUATKHO).</summary>
public sealed record XuatKhoMappedDish(
    string Code,
    string Name,
    string NormalizedName,
    string GroupKey);

public static class XuatKhoDishMapping
{
    /// <summary>
    /// Deleted rows and rows with an empty MAC1 are dropped, and every product gets quantity 0.
    /// Codes that differ only in case collapse into one entry: the first with a non-empty TENC1 is
    /// kept, otherwise the first of the group.
    /// </summary>
    public static C1StockLookup BuildCatalog(IEnumerable<DbfRecord> records) =>
        C1StockLookup.Create(records
            .Where(static r => !r.IsDeleted && r.GetString("MATK").Trim() == "154")
            .Select(static r => new C1Product(
                r.GetString("MAC1").Trim(),
                r.GetString("TENC1").Trim(),
                r.GetString("DVT").Trim(),
                0m,
                "154"))
            .Where(static p => p.MaC1.Length > 0)
            .GroupBy(static p => p.MaC1, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.FirstOrDefault(static p => p.TenC1.Length > 0) ?? g.First()));

    public static XuatKhoMappedDish Resolve(PtDishLine line, C1StockLookup dishCatalog)
    {
        // A code found with a blank name counts as a miss, so the line keeps its own name.
        if (dishCatalog.TryGetByCode(line.C1Co, out var dish) && !string.IsNullOrWhiteSpace(dish.TenC1))
        {
            var name = dish.TenC1.Trim();
            // For code "pb01" named "Phở bò", GroupKey is "154|PB01", so differently cased codes
            // share a group.
            return new XuatKhoMappedDish(
                dish.MaC1,
                name,
                C1ExistingLookup.NormalizeName(name),
                $"154|{dish.MaC1.ToUpperInvariant()}");
        }

        // Code stays empty, and GroupKey is "UNMAPPED|" plus the line's normalized name.
        return new XuatKhoMappedDish(
            string.Empty,
            line.ItemName,
            line.NormalizedName,
            $"UNMAPPED|{line.NormalizedName}");
    }

}
