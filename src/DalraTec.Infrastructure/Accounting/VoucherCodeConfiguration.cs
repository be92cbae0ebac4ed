/*
 * Keeps two per-company, per-year settings as JSON config files: which voucher codes play each of
 * four invoice roles, and which codes count as sales source codes. Roles layers built-in codes,
 * settings defaults and saved entries. Register and SaveSalesSourceCodes check new values against
 * those roles, the voucher catalog and posted rows in the year's ps DBF. Only after those checks
 * do they write through SaveJson.
 */
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class VoucherCodeConfiguration
{
    /// <summary>
    /// Only these four types may appear in the role file; Register ignores other types and Roles
    /// drops them when loading.
    /// </summary>
    private static readonly VoucherType[] InvoiceTypes =
    [
        VoucherType.PhieuChi, VoucherType.PhieuNhapKho, VoucherType.PhieuThuTienMat, VoucherType.PhieuThu,
    ];

    private const string RoleFile = "voucher_code_roles.json";
    private const string SalesFile = "warehouse_sales_source_codes.json";

    /// <summary>
    /// A non-blank setting is used trimmed, so "  12 " gives "12". A blank value or null settings
    /// falls back to the fixed code, and other types use ToMactu.
    /// </summary>
    public static string DefaultCode(CompanyAccountingSettings settings, VoucherType type) => type switch
    {
        VoucherType.PhieuChi => NonEmpty(settings?.PhieuChiMactu, "02"),
        VoucherType.PhieuNhapKho => NonEmpty(settings?.PhieuNhapKhoMactu, "05"),
        VoucherType.PhieuThuTienMat => NonEmpty(settings?.PhieuThuTienMatMactu, "01"),
        VoucherType.PhieuThu => NonEmpty(settings?.PhieuThuMactu, "08"),
        _ => type.ToMactu()
    };

    /// <summary>
    /// Later layers win on the same code, compared ignoring case: first ToMactu codes, then
    /// DefaultCode values from settings, then saved entries.
    /// </summary>
    public static IReadOnlyDictionary<string, VoucherType> Roles(string folder, int year)
    {
        var roles = InvoiceTypes.ToDictionary(type => type.ToMactu(), type => type, StringComparer.OrdinalIgnoreCase);
        var settings = CompanyAccountingSettings.Load(folder, year);
        foreach (VoucherType type in InvoiceTypes)
        {
            roles[DefaultCode(settings, type)] = type;
        }

        string path = CompanyDataLayout.ConfigFile(folder, YearScopedConfig.FileName(RoleFile, year));
        if (File.Exists(path))
        {
            // A file containing JSON null yields an empty map instead of failing.
            Dictionary<string, VoucherType> saved = JsonSerializer.Deserialize<Dictionary<string, VoucherType>>(File.ReadAllText(path)) ?? [];
            foreach ((string code, VoucherType type) in saved)
            {
                if (InvoiceTypes.Contains(type)) roles[code] = type;
            }
        }

        return roles;
    }

    /// <summary>
    /// Throws if the trimmed code already maps to a different type in the merged roles. Only the
    /// saved file's own entries are rewritten; defaults are never copied into it.
    /// </summary>
    public static void Register(string folder, int year, string code, VoucherType type)
    {
        if (!InvoiceTypes.Contains(type)) return;
        if (Roles(folder, year).TryGetValue(code.Trim(), out VoucherType existing) && existing != type)
            throw new InvalidOperationException($"Mã {code} đã thuộc {existing.DisplayName()}; không thể dùng cho {type.DisplayName()}.");

        string path = CompanyDataLayout.ConfigFile(folder, YearScopedConfig.FileName(RoleFile, year));
        var saved = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, VoucherType>>(File.ReadAllText(path)) ?? []
            : [];
        saved[code.Trim()] = type;
        SaveJson(path, saved);
    }

    /// <summary>
    /// When the file exists its list is used alone, even if empty. Otherwise the defaults are "01",
    /// "08" and the two settings-based codes, and duplicates collapse in the set.
    /// </summary>
    public static IReadOnlySet<string> SalesSourceCodes(string folder, int year)
    {
        string path = CompanyDataLayout.ConfigFile(folder, YearScopedConfig.FileName(SalesFile, year));
        if (File.Exists(path))
        {
            List<string> saved = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [];
            return saved.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var settings = CompanyAccountingSettings.Load(folder, year);
        return new HashSet<string>(new[]
        {
            "01","08",
            DefaultCode(settings, VoucherType.PhieuThuTienMat),
            DefaultCode(settings, VoucherType.PhieuThu),
        }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Codes are trimmed, blanks dropped, deduplicated ignoring case and sorted. The list must be
    /// non-empty, every code must be in the catalog, none may be the finished-goods code or a
    /// purchase role, and no posted code may be removed. Any failure throws before anything is
    /// written.
    /// </summary>
    public static void SaveSalesSourceCodes(string folder, int year, IEnumerable<string> codes)
    {
        List<string> selected = codes
            .Select(code => code.Trim())
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Cần chọn ít nhất một mã Phiếu thu nguồn.");

        var catalog = FinishedGoodsVoucherMapping.Catalog(folder, year).Select(entry => entry.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.FirstOrDefault(code => !catalog.Contains(code)) is { } missing)
            throw new InvalidOperationException($"Mã {missing} không tồn tại trong danh mục chứng từ năm {year}.");

        string? finishedGoods = FinishedGoodsVoucherMapping.Resolve(folder, year);
        if (finishedGoods != null && selected.Contains(finishedGoods, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Mã phiếu xuất kho thành phẩm không thể là nguồn Phiếu thu.");

        IReadOnlyDictionary<string, VoucherType> roles = Roles(folder, year);
        if (selected.FirstOrDefault(code => roles.TryGetValue(code, out VoucherType type) && type.IsPurchase()) is { } purchase)
            throw new InvalidOperationException($"Mã {purchase} đang dùng cho chứng từ đầu vào, không thể làm nguồn Phiếu thu.");

        IReadOnlyDictionary<string, int> posted = PostedSalesCounts(folder, year);
        // Compares against the currently effective set, defaults included when no file exists. A
        // code can be dropped only if its posted count is zero.
        List<string> unremovable = SalesSourceCodes(folder, year)
            .Where(code => !selected.Contains(code, StringComparer.OrdinalIgnoreCase) && posted.GetValueOrDefault(code) > 0)
            .ToList();
        if (unremovable.Count > 0)
            throw new InvalidOperationException(
                $"Không thể bỏ mã đã có phiếu bán trong năm: {string.Join(", ", unremovable)}. Giữ mã này để lịch sử xuất kho vẫn nhận diện được.");

        SaveJson(CompanyDataLayout.ConfigFile(folder, YearScopedConfig.FileName(SalesFile, year)), selected);
    }

    /// <summary>
    /// Adds the code only if it is absent and in the year's catalog. It then goes through full
    /// validation, so it can still throw, for example for the finished-goods code.
    /// </summary>
    public static void IncludePostedSalesCode(string folder, int year, string code)
    {
        IReadOnlySet<string> current = SalesSourceCodes(folder, year);
        if (current.Contains(code)) return;
        bool isExisting = FinishedGoodsVoucherMapping.Catalog(folder, year)
            .Any(entry => entry.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (!isExisting) return;

        SaveSalesSourceCodes(folder, year, current.Append(code));
    }

    /// <summary>
    /// Reads ps{year}.DBF directly in the folder, e.g. ps2024.DBF, and returns empty if it is
    /// missing. Rows count when not deleted, TKCO starts with "511", MATHANG is non-blank and
    /// SOLUONG is positive. They are grouped by MACTU and each distinct (NGAYGS, CTGS, SOCT1)
    /// counts once, so three lines sharing those values count as 1.
    /// </summary>
    public static IReadOnlyDictionary<string, int> PostedSalesCounts(string folder, int year)
    {
        string path = Path.Combine(folder, $"ps{year}.DBF");
        if (!File.Exists(path)) return new Dictionary<string, int>();

        return DbfReader.EnumerateRecords(path)
            .Where(row => !row.IsDeleted
                          && row.GetString("TKCO").Trim().StartsWith("511", StringComparison.Ordinal)
                          && row.GetString("MATHANG").Trim().Length > 0
                          && row.GetDecimal("SOLUONG") > 0)
            .GroupBy(row => row.GetString("MACTU").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => group.Select(row => (row.GetDate("NGAYGS"), CT: row.GetString("CTGS").Trim(), row.GetString("SOCT1").Trim()))
                    .Distinct()
                    .Count(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static string NonEmpty(string? code, string fallback) => string.IsNullOrWhiteSpace(code) ? fallback : code.Trim();

    /// <summary>
    /// Writes a sibling ".tmp" file and moves it over the target, so a failed write leaves the
    /// previous file as it was.
    /// </summary>
    private static void SaveJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }
}
