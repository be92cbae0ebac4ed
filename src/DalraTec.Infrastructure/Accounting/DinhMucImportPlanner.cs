using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Kết quả lập kế hoạch ghi một file định mức.
/// </summary>
public sealed record DinhMucImportPlan(
    IReadOnlyList<DishBom> Dishes,
    IReadOnlyList<string> NewDishes,
    IReadOnlyList<string> OverwriteDishes,
    IReadOnlyList<string> UnknownDishes,
    IReadOnlyList<string> UnresolvedCodes,
    int DroppedRows);

/// <summary>
/// Gom các dòng đã parse thành định mức. Món là khóa (khớp tên chuẩn hóa).
/// </summary>
public static class DinhMucImportPlanner
{
    public static DinhMucImportPlan Plan(
        IReadOnlyList<BomCsvRow> rows,
        IReadOnlyDictionary<string, C1Product> materialByCode,
        ISet<string> knownDishKeys,
        ISet<string> existingBomKeys)
    {
        var order = new List<string>();
        var names = new Dictionary<string, string>();
        var groups = new Dictionary<string, List<BomComponent>>();
        var unknown = new List<string>();
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Dòng bị bỏ qua vì thiếu số lượng hoặc số lượng ≤ 0 — báo lên UI, không im lặng.
        int dropped = 0;

        foreach (var r in rows)
        {
            var dish = C1ExistingLookup.NormalizeName(r.DishName);
            if (string.IsNullOrEmpty(dish)) continue;
            if (!groups.TryGetValue(dish, out var comps))
            {
                comps = [];
                groups[dish] = comps;
                // The group is created before the quantity check. A dish whose rows are all
                // dropped is removed at the output step and appears in no list.
                order.Add(dish);
                // The first row's spelling of the dish name is the one kept.
                names[dish] = r.DishName.Trim();
            }

            // This matches both a null quantity and a quantity ≤ 0.
            if (r.SoLuong is not > 0) { dropped++; continue; }

            string mname;
            string mcode = string.Empty;
            string maccount = string.Empty;
            string munit;
            // The raw code is looked up untrimmed, with the comparer the caller gave the
            // dictionary.
            if (materialByCode.TryGetValue(r.MaNvl, out var nvl))
            {
                mname = (nvl.TenC1 ?? string.Empty).Trim();
                mcode = nvl.MaC1;
                maccount = nvl.Account;
                // Mã C1, tài khoản và ĐVT lấy từ danh mục NVL.
                munit = (nvl.Dvt ?? string.Empty).Trim();
            }
            else
            {
                // Mã không có trong danh mục NVL — vẫn import, giữ số lượng
                // và ĐVT của file nguồn.
                mname = r.MaNvl.Trim();
                munit = string.Empty;
                // Each unknown code is reported once, ignoring case, in first-seen order.
                if (missing.Add(r.MaNvl.Trim())) unknown.Add(r.MaNvl.Trim());
            }

            // The catalogue unit is used only when the product has a C1 code; otherwise the file's
            // unit is kept.
            var unit = mcode.Length > 0 ? munit : r.Dvt?.Trim() ?? string.Empty;

            comps.Add(new BomComponent(
                mname, unit, r.SoLuong.Value)
            { MaterialCode = mcode, MaterialAccount = maccount });
        }

        var dishes = new List<DishBom>();
        var overwrite = new List<string>();
        var created = new List<string>();
        var unknownDish = new List<string>();
        foreach (var key in order)
        {
            var comps = groups[key];
            if (comps.Count == 0) continue;
            var name = names[key];
            dishes.Add(new DishBom { Dish = name, Components = comps });
            // New versus overwrite depends only on existing BOMs. Being unknown is checked
            // separately, so a dish can be both new and unknown.
            if (existingBomKeys.Contains(key)) overwrite.Add(name);
            else created.Add(name);
            if (!knownDishKeys.Contains(key)) unknownDish.Add(name);
        }
        return new DinhMucImportPlan(dishes, created, overwrite, unknownDish, unknown, dropped);
    }
}
