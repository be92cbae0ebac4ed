using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Định mức dish (NVL cho 1 đơn vị thành phẩm) do người dùng tự chỉnh theo ngày ở tab
/// 10 Xuất kho — mỗi dish có thể có định mức riêng của ngày đó; khi một dish đã có định
/// mức riêng cho ngày thì định mức đó được ưu tiên, bỏ qua định mức mặc định trong
/// bom.dbf/c1.dbf. Tách riêng khỏi <see cref="DishBomStore"/> để tránh ghi đè trùng khi
/// sync chạy lại và để mỗi override chỉ gắn với đúng một sổ công ty.
///
/// File lưu trong ConfigDirectory của sổ công ty (cùng chỗ với confirmed_quarters.json).
/// Format: { "<yyyyMMdd>": { "<dish>": [BomComponent, ...] } }.
///
/// Mọi lời gọi <see cref="Load"/>/<see cref="Save"/> đều bắt buộc phải dùng đường dẫn sổ
/// công ty đang được giữ: nếu đọc/lưu nhầm sổ khác, dữ liệu do người dùng chỉnh sẽ bị mất.
/// </summary>
public sealed class XuatKhoBomOverrideStore
{
    /// <summary>
    /// Lives in the company ledger's config directory, so every ledger keeps its own overrides.
    /// </summary>
    private const string FileName = "xuatkho_dinhmuc_override.json";
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Day keys are compared exactly. Dish keys inside a day ignore case, so one dish has one
    /// override whatever its casing.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, List<BomComponent>>> _byDate =
        new(StringComparer.Ordinal);

    public static string DateKey(DateOnly date) => date.ToString("yyyyMMdd");

    public bool HasOverride(DateOnly date, string dishKey) =>
        TryGet(date, dishKey, out _);

    /// <summary>
    /// On a miss, components is an empty list, never null. On a hit it is a copy, so editing it
    /// leaves the stored override unchanged.
    /// </summary>
    public bool TryGet(DateOnly date, string dishKey, out List<BomComponent> components)
    {
        components = [];
        // A null or empty dish key never matches and is never stored.
        if (string.IsNullOrEmpty(dishKey)) return false;
        if (_byDate.TryGetValue(DateKey(date), out var d) && d.TryGetValue(dishKey, out var list))
        {
            components = Clone(list);
            return true;
        }

        return false;
    }

    /// <summary>Mọi định mức riêng hiện có trong ngày (đã clone) — dùng cho UI.</summary>
    public IReadOnlyList<(string Dish, List<BomComponent> Components)> ForDate(DateOnly date)
    {
        if (!_byDate.TryGetValue(DateKey(date), out var d))
            return Array.Empty<(string, List<BomComponent>)>();
        return d.Select(kv => (kv.Key, Clone(kv.Value))).ToList();
    }

    public void Set(DateOnly date, string dishKey, IReadOnlyList<BomComponent> components)
    {
        if (string.IsNullOrEmpty(dishKey)) return;
        var key = DateKey(date);
        if (!_byDate.TryGetValue(key, out var d))
        {
            d = new Dictionary<string, List<BomComponent>>(StringComparer.OrdinalIgnoreCase);
            _byDate[key] = d;
        }

        // Stores a copy, so later edits to the caller's list do not change the override. Setting
        // the same day and dish again replaces the earlier list.
        d[dishKey] = Clone(components);
    }

    public void Remove(DateOnly date, string dishKey)
    {
        var key = DateKey(date);
        if (_byDate.TryGetValue(key, out var d))
        {
            d.Remove(dishKey);
            // A day with no overrides left is dropped, so no empty day object is saved.
            if (d.Count == 0) _byDate.Remove(key);
        }
    }

    /// <summary>Đường dẫn phải là ACTIVE_DATA PATH của sổ công ty đang được giữ.</summary>
    public static XuatKhoBomOverrideStore Load(string companyDataPath)
    {
        var store = new XuatKhoBomOverrideStore();
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        var file = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        if (!File.Exists(file)) return store;
        try
        {
            var json = File.ReadAllText(file);
            var raw = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<BomComponent>>>>(json, JsonOpts);
            if (raw is not null)
            {
                foreach (var (dateKey, byDish) in raw)
                {
                    if (string.IsNullOrWhiteSpace(dateKey) || byDish is null) continue;
                    // Rebuilt with a case-insensitive comparer, because the deserialized
                    // dictionary compares keys exactly. If two keys differ only in case, the later
                    // one wins.
                    var byDishClone = new Dictionary<string, List<BomComponent>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (dishKey, comps) in byDish)
                    {
                        if (string.IsNullOrWhiteSpace(dishKey) || comps is null) continue;
                        byDishClone[dishKey] = Clone(comps);
                    }

                    store._byDate[dateKey] = byDishClone;
                }
            }
        }
        catch (Exception ex)
        {
            // File lỗi được báo ra: bắt đầu trống thì lần Save sau xoá mọi định mức đã sửa.
            throw new InvalidDataException($"Không đọc được {file}.", ex);
        }

        return store;
    }

    /// <summary>Đường dẫn phải là ACTIVE_DATA PATH của sổ công ty đang được giữ.</summary>
    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var file = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        var json = JsonSerializer.Serialize(_byDate, JsonOpts);
        // Writing to a temp file and then moving it over the target means a failed write leaves
        // the previous file whole.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, file, overwrite: true);
    }

    private static List<BomComponent> Clone(IEnumerable<BomComponent> components) =>
        components.Select(c => new BomComponent(c.Material, c.Unit, c.QtyPerDish)
        {
            MaterialCode = c.MaterialCode, MaterialAccount = c.MaterialAccount
        }).ToList();
}
