using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Mã chứng từ xuất kho thành phẩm lấy từ danh mục chứng từ của năm, dmct{year}.DBF (MACTU, TENCT,
/// TKCO) trong thư mục công ty: mã duy nhất có TKCO 5112.
/// </summary>
public static class FinishedGoodsVoucherMapping
{
    public sealed record Entry(string Code, string Name);

    private const string FinishedGoodsRevenueAccount = "5112";

    /// <summary>
    /// Live rows with a code, in file order. A missing table gives an empty catalog.
    /// </summary>
    public static IReadOnlyList<Entry> Catalog(string folder, int year) =>
        Rows(folder, year).Select(row => new Entry(row.GetString("MACTU").Trim(), row.GetString("TENCT").Trim())).ToList();

    /// <summary>
    /// The one code whose TKCO is 5112; null when no code or more than one has it.
    /// </summary>
    public static string? Resolve(string folder, int year)
    {
        var codes = Rows(folder, year)
            .Where(row => row.GetString("TKCO").Trim() == FinishedGoodsRevenueAccount)
            .Select(row => row.GetString("MACTU").Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return codes.Count == 1 ? codes[0] : null;
    }

    /// <summary>
    /// Folder and year come from the ps{year}.DBF path. Without a year in the name, or without a
    /// mapped code, the default "10" is used.
    /// </summary>
    public static string ResolveForPs(string psPath)
    {
        var stem = Path.GetFileNameWithoutExtension(psPath);
        var mapped = stem.StartsWith("ps", StringComparison.OrdinalIgnoreCase) && int.TryParse(stem[2..], out var year)
            ? Resolve(Path.GetDirectoryName(psPath) ?? ".", year)
            : null;
        return mapped ?? PsWarehouseVoucherReader.FinishedGoodsIssueMactu;
    }

    private static IEnumerable<DbfRecord> Rows(string folder, int year)
    {
        var path = Path.Combine(folder, $"dmct{year}.DBF");
        if (!File.Exists(path)) return [];
        return DbfReader.EnumerateRecords(path).Where(row => !row.IsDeleted && row.GetString("MACTU").Trim().Length > 0);
    }
}
