/*
 * Keeps dish bill-of-materials records in memory, keyed case-insensitively by each dish's
 * normalized name, and reads or writes them as an indented JSON array in the company's config
 * folder. Loading goes through LoadFile, which fills a new store via Set, and saving serializes
 * the current map. Each record is deep-copied on the way in and on the way out, so editing a
 * returned DishBom, or one passed to Set, never changes the stored copy. The year-aware overloads
 * choose between a per-year file and the unversioned legacy file.
 */
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Bộ nguyên vật liệu (BOM) theo món ăn — JSON; lưu trong thư mục cấu hình của dữ liệu công ty.
/// </summary>
public sealed class DishBomStore
{
    private const string FileName = "dish_bom.json";
    private readonly Dictionary<string, DishBom> _map = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// For example, year 2024 gives "dish_bom_2024.json".
    /// </summary>
    public static string FileNameForYear(int year) => $"dish_bom_{year}.json";

    /// <summary>
    /// Picks the per-year file unless that file is missing while the legacy file exists and was
    /// last written in the requested year. For example, for 2024 with no dish_bom_2024.json and a
    /// dish_bom.json last written in 2024, it returns "dish_bom.json".
    /// </summary>
    public static string EffectiveFileName(string companyDataPath, int year)
    {
        var yearFile = FileNameForYear(year);
        var legacyFile = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        if (File.Exists(CompanyDataLayout.ConfigFile(companyDataPath, yearFile))
            || !File.Exists(legacyFile) || File.GetLastWriteTime(legacyFile).Year != year)
        {
            return yearFile;
        }

        return FileName;
    }

    public IReadOnlyList<DishBom> All => _map.Values.Select(Clone).ToList();

    public bool TryGet(string dishName, out DishBom bom)
    {
        bom = null!;
        // Lookups use the same normalization as Set, so a name that normalizes to empty can never
        // match and returns false.
        var k = C1ExistingLookup.NormalizeName(dishName);
        if (string.IsNullOrEmpty(k)) return false;
        if (_map.TryGetValue(k, out var b))
        {
            bom = Clone(b);
            return true;
        }

        return false;
    }

    public void Set(DishBom bom)
    {
        var k = C1ExistingLookup.NormalizeName(bom.Dish);
        if (string.IsNullOrEmpty(k)) return;
        // A dish whose normalized name equals an existing key replaces that entry, so when a file
        // holds duplicates the later one wins.
        _map[k] = Clone(bom);
    }

    public void Remove(string dishName)
    {
        var k = C1ExistingLookup.NormalizeName(dishName);
        if (string.IsNullOrEmpty(k)) return;
        _map.Remove(k);
    }

    public static DishBomStore Load(string companyDataPath)
    {
        return LoadFile(companyDataPath, FileName);
    }

    public static DishBomStore Load(string companyDataPath, int year)
    {
        // The year is checked before the path, so an out-of-range year throws even when
        // companyDataPath is empty.
        if (year is < 1900 or > 9999) throw new ArgumentOutOfRangeException(nameof(year));
        if (string.IsNullOrEmpty(companyDataPath)) return new DishBomStore();
        return LoadFile(companyDataPath, EffectiveFileName(companyDataPath, year));
    }

    private static DishBomStore LoadFile(string companyDataPath, string fileName)
    {
        var store = new DishBomStore();
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        var p = CompanyDataLayout.ConfigFile(companyDataPath, fileName);
        if (!File.Exists(p)) return store;
        try
        {
            var json = File.ReadAllText(p);
            var list = JsonSerializer.Deserialize<List<DishBom>>(json, JsonOpts);
            if (list is null) return store;
            foreach (var b in list)
            {
                // Entries that are null or have a blank Dish are dropped, and a missing component
                // list becomes an empty one, before the entry is stored.
                if (b is null || string.IsNullOrWhiteSpace(b.Dish)) continue;
                b.Components ??= new List<BomComponent>();
                store.Set(b);
            }
        }
        catch (Exception ex)
        {
            // Lỗi đọc được ném ra: một store rỗng sẽ bị Save sau đó ghi đè lên file, mất hết BOM.
            throw new InvalidDataException($"Không đọc được {p}.", ex);
        }

        return store;
    }

    public void Save(string companyDataPath)
    {
        SaveFile(companyDataPath, FileName);
    }

    /// <summary>
    /// Writes the per-year file even when Load(path, year) read the legacy file; the legacy file is
    /// left as it is.
    /// </summary>
    public void Save(string companyDataPath, int year)
    {
        if (year is < 1900 or > 9999) throw new ArgumentOutOfRangeException(nameof(year));
        SaveFile(companyDataPath, FileNameForYear(year));
    }

    private void SaveFile(string companyDataPath, string fileName)
    {
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var p = CompanyDataLayout.ConfigFile(companyDataPath, fileName);
        var list = _map.Values.Select(Clone).ToList();
        var json = JsonSerializer.Serialize(list, JsonOpts);
        // The JSON is written to a sibling .tmp file and then moved over the target with
        // overwrite, so the target is replaced only after the full text has been written.
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, p, true);
    }

    /// <summary>
    /// Deep copy: a null component list becomes empty, and each component is rebuilt with its
    /// material, unit, quantity, code and account.
    /// </summary>
    private static DishBom Clone(DishBom source) => new()
    {
        Dish = source.Dish,
        Components = (source.Components ?? new List<BomComponent>()).Select(c => new BomComponent(c.Material, c.Unit, c.QtyPerDish)
        {
            MaterialCode = c.MaterialCode,
            MaterialAccount = c.MaterialAccount
        }).ToList()
    };
}
