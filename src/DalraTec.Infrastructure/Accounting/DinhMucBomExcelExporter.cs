using System.Globalization;
using System.Linq;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Export định mức hiện có VÀ phát file mẫu trống — CÙNG một bố cục 4 cột
/// (Tên VTHH / Mã NVL / Đơn vị tính / Số lượng), nên gửi lại y nguyên là
/// import thẳng được.
/// </summary>
public static class DinhMucBomExcelExporter
{
    public static IReadOnlyList<string> Headers { get; } =
        ["Tên VTHH", "Mã NVL", "Đơn vị tính", "Số lượng"];

    /// <summary>File trống, chỉ có dòng tiêu đề — dùng làm mẫu đổ dữ liệu.</summary>
    public static byte[] BuildTemplate() =>
        ExcelWorkbookWriter.Build("Dinh_muc", Headers, []);

    /// <summary>
    /// Xuất toàn bộ định mức đang có dưới chính bố cục import.
    ///
    /// <para><paramref name="dishNames"/> cho thêm món đã tạo trong danh mục
    /// nhưng chưa có định mức: món đó phải xuất hiện (một dòng, cột định mức
    /// trống) thì người dùng mới nhập được.</para>
    /// </summary>
    public static (byte[] Bytes, int MenuCount) Export(
        IEnumerable<DishBom> boms, IEnumerable<C1Product> materials,
        IEnumerable<string>? dishNames = null)
    {
        // Tên chuẩn hóa → mã C1 hiện có. Tên trùng nhiều mã → lấy mã đầu.
        var materialByName = materials
            .Where(p => !string.IsNullOrWhiteSpace(p.TenC1))
            .GroupBy(p => C1ExistingLookup.NormalizeName(p.TenC1), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Materialised once because the list is read both to group and to build the dish list.
        var bomList = boms.ToList();
        // When several BOMs normalise to the same dish name, only the first is exported.
        var bomByDish = bomList
            .Where(b => !string.IsNullOrWhiteSpace(b.Dish))
            .GroupBy(b => C1ExistingLookup.NormalizeName(b.Dish), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Món đã tạo trong danh mục ∪ món có định mức.
        var orderedDishes = (dishNames ?? [])
            .Concat(bomList.Select(b => b.Dish))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .GroupBy(n => C1ExistingLookup.NormalizeName(n), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First().Trim())
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var rows = new List<IReadOnlyList<string>>();
        foreach (var dish in orderedDishes)
        {
            // Món chưa có định mức vẫn xuất một dòng (cột Mã NVL/ĐVT/Số lượng
            // trống) — để file mời người điền tiếp.
            if (!bomByDish.TryGetValue(C1ExistingLookup.NormalizeName(dish), out var bom)
                || bom.Components.Count == 0)
            {
                // Dishes with no BOM, or a BOM with no components, still get one row so the sheet
                // invites filling them in.
                rows.Add([dish, string.Empty, string.Empty, string.Empty]);
                continue;
            }
            foreach (var c in bom.Components)
            {
                // Mã NVL: ưu tiên mã đã lưu; thiếu thì tra theo tên sang mã C1,
                // không có nữa thì dùng tên NVL.
                var key = C1ExistingLookup.NormalizeName(c.Material);
                var code = !string.IsNullOrWhiteSpace(c.MaterialCode)
                    ? c.MaterialCode
                    : materialByName.TryGetValue(key, out var m) ? m.MaC1 : c.Material;
                // The invariant culture and optional digits drop trailing zeros and always use a
                // dot, so 1.500 becomes "1.5". The Excel reader parses this back.
                rows.Add([dish, code, c.Unit,
                    c.QtyPerDish.ToString("0.############################", CultureInfo.InvariantCulture)]);
            }
        }
        // MenuCount is the number of data rows, not dishes: a dish with three components counts 3,
        // and an empty dish counts 1.
        return (ExcelWorkbookWriter.Build("Dinh_muc", Headers, rows), rows.Count);
    }
}
