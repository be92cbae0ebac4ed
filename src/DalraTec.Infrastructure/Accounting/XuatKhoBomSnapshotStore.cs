using System.IO;
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Lưu riêng chỉ các BOM đã dùng thật cho doanh số của từng ngày. Định mức hiện tại mang
/// số lượng NVL của một đơn vị thành phẩm theo thời điểm sync; nếu chỉ lưu theo ngày thì
/// BOM mới được ghi đè lên doanh số cũ. Snapshot này giải quyết chính xác điểm đó và vẫn
/// cho đồng bộ nâng cấp BOM khi chạy lại đúng ngày.
/// </summary>
public sealed class XuatKhoBomSnapshotStore
{
    private const string FileName = "xuatkho_bom_snapshot.json";
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly Dictionary<string, Entry> _byDate = new(StringComparer.Ordinal);

    public static string ToDateKey(DateOnly date) => date.ToString("yyyyMMdd");

    public bool TryGet(DateOnly date, out DishBomStore bom)
    {
        bom = new DishBomStore();
        // Returns true even when the saved day holds no dishes; bom is then empty.
        if (!_byDate.TryGetValue(ToDateKey(date), out var entry)) return false;
        foreach (var dish in entry.Dishes.Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Dish)))
            bom.Set(Clone(dish));
        return true;
    }

    /// <summary>
    /// Replaces the whole entry for the day. Keys missing from effectiveBom, or blank, are left out
    /// without error.
    /// </summary>
    public void Set(DateOnly date, DishBomStore effectiveBom, IEnumerable<string> dishKeys)
    {
        var dishes = new List<DishBom>();
        foreach (var dishKey in dishKeys
                     .Where(k => !string.IsNullOrWhiteSpace(k))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (effectiveBom.TryGet(dishKey, out var dish))
                dishes.Add(Clone(dish));
        }

        var dateKey = ToDateKey(date);
        _byDate[dateKey] = new Entry
        {
            DateKey = dateKey,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            Dishes = dishes
        };
    }

    /// <summary>Dùng snapshot trước, bổ sung các món ngoài snapshot bằng BOM hiện tại.</summary>
    public static DishBomStore WithFallback(DishBomStore snapshot, DishBomStore current)
    {
        var merged = new DishBomStore();
        foreach (var dish in current.All) merged.Set(dish);
        // Snapshot dishes are set after the current ones, so for a dish present in both, the
        // snapshot version is the one kept.
        foreach (var dish in snapshot.All) merged.Set(dish);
        return merged;
    }

    public static XuatKhoBomSnapshotStore Load(string companyDataPath)
    {
        var store = new XuatKhoBomSnapshotStore();
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        var file = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        if (!File.Exists(file)) return store;
        try
        {
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file), JsonOpts);
            foreach (var entry in entries ?? [])
            {
                if (entry is null || string.IsNullOrWhiteSpace(entry.DateKey)) continue;
                // A null dish list in the file becomes empty, so TryGet can iterate it. A repeated
                // DateKey keeps the last entry.
                entry.Dishes ??= [];
                store._byDate[entry.DateKey] = entry;
            }
        }
        catch
        {
            // Snapshot là dữ liệu dẫn xuất; file lỗi không được làm hỏng sync.
        }

        return store;
    }

    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var file = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        // With yyyyMMdd keys, ordering by key puts days in calendar order in the file.
        var json = JsonSerializer.Serialize(_byDate.Values.OrderBy(x => x.DateKey).ToList(), JsonOpts);
        // Temp file then move, so a failed write leaves the previous snapshot whole.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, file, overwrite: true);
    }

    private static DishBom Clone(DishBom source) => new()
    {
        Dish = source.Dish,
        Components = source.Components.Select(c => new BomComponent(c.Material, c.Unit, c.QtyPerDish)
        {
            MaterialCode = c.MaterialCode,
            MaterialAccount = c.MaterialAccount
        }).ToList()
    };

    /// <summary>Dữ liệu cục bộ cho một ngày.</summary>
    public sealed class Entry
    {
        public string DateKey { get; set; } = string.Empty;
        public DateTimeOffset CapturedAtUtc { get; set; }
        public List<DishBom> Dishes { get; set; } = [];
    }
}
