using System.Text.RegularExpressions;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Thư viện tên hàng → TKNO lịch sử, dựng từ các record MUA của các ps{year}.DBF hiện có ≤ năm
/// khai báo. Bỏ qua TK 133 và TK tiền (111/112). Khi trùng tên hàng, record có NGAYGS mới hơn thắng.
/// </summary>
public sealed class PsHistoryAccountLookup
{
    private readonly Dictionary<string, (string Tk, DateOnly NgayGs)> _map =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>TKNO tương ứng tên hàng (normalize). False nếu chưa từng mua hàng đó trong lịch sử.</summary>
    public bool TryGetAccount(string? itemName, out string tkNo)
    {
        tkNo = string.Empty;
        var key = C1ExistingLookup.NormalizeName(itemName);
        if (string.IsNullOrEmpty(key)) return false;
        if (_map.TryGetValue(key, out var hit)) { tkNo = hit.Tk; return true; }
        return false;
    }

    /// <param name="records">record thô các file ps{year}.DBF.</param>
    /// <param name="purchaseCodes">MACTU được tính là mua hàng (mặc định {"02"}).</param>
    public void Accumulate(IEnumerable<DbfRecord> records, IReadOnlySet<string>? purchaseCodes = null)
    {
        purchaseCodes ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "02" };
        foreach (var rec in records)
        {
            if (rec.IsDeleted) continue;
            if (!purchaseCodes.Contains(rec.GetString("MACTU").Trim())) continue;
            var name = rec.GetString("MATHANG").Trim();
            if (string.IsNullOrEmpty(name)) continue;
            var tk = rec.GetString("TKNO").Trim();
            if (string.IsNullOrEmpty(tk)) continue;
            // Bỏ qua TK thuế GTGT (133) và TK tiền (111/112).
            if (tk.StartsWith("133") || tk.StartsWith("111") || tk.StartsWith("112")) continue;
            var key = C1ExistingLookup.NormalizeName(name);
            if (string.IsNullOrEmpty(key)) continue;
            var date = rec.GetDate("NGAYGS") ?? DateOnly.MinValue;
            // The >= lets a later record replace an earlier one on an equal date, so within a year
            // the last record read wins, and across years the later file wins. Undated records
            // count as MinValue: they fill an empty key but lose to any dated one.
            if (!_map.TryGetValue(key, out var cur) || date >= cur.NgayGs)
                _map[key] = (tk, date);
        }
    }

    /// <summary>
    /// Đọc các ps{year}.DBF ≤ <paramref name="upToYear"/> trong <paramref name="companyDataPath"/>,
    /// sweep theo thứ tự năm tăng dần; mã chứng từ mua lấy theo cấu hình từng năm.
    /// </summary>
    public static PsHistoryAccountLookup Load(string companyDataPath, int upToYear)
    {
        var lookup = new PsHistoryAccountLookup();
        // A missing or empty path gives an empty lookup, not an exception.
        if (string.IsNullOrEmpty(companyDataPath) || !Directory.Exists(companyDataPath))
            return lookup;

        var psFiles = new List<(int Year, string Path)>();
        foreach (var f in Directory.EnumerateFiles(companyDataPath, "ps*.DBF"))
        {
            var m = PsFileRegex.Match(Path.GetFileName(f));
            // The pattern needs exactly four digits, so a name like ps24.DBF is ignored. Years
            // after upToYear are skipped.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var pyr) && pyr <= upToYear)
                psFiles.Add((pyr, f));
        }
        // Ascending year order only matters for ties on NGAYGS, since the date comparison decides
        // every other case.
        foreach (var (yr, file) in psFiles.OrderBy(p => p.Year))
        {
            // An empty purchase set for a year means nothing from that file is taken; the "02"
            // default applies only when null is passed.
            lookup.Accumulate(DbfReader.EnumerateRecords(file),
                VoucherCodeConfiguration.Roles(companyDataPath, yr)
                    .Where(p => p.Value.IsPurchase())
                    .Select(p => p.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        return lookup;
    }

    private static readonly Regex PsFileRegex =
        new(@"^ps(\d{4})\.DBF$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
