/*
 * Covers the dish bill-of-materials flow. DishBomStore keeps BOMs per company folder and year, and
 * DinhMucBomExcelExporter writes them and a blank template to xlsx. DinhMucBomCsvReader reads xlsx
 * or csv back into rows, and DinhMucImportPlanner turns those rows into dishes checked against a
 * material catalogue and two sets of upper-cased dish names. Further tests pin the year-file
 * fallback, column discovery by header, number parsing per delimiter, refusal of unreadable
 * inputs, and how the planner resolves codes, units and quantities.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Gtgt;

public class DishBomTests
{
    /// <summary>
    /// This is the catalogue several tests use; the second name has two spaces, which the name
    /// lookups must tolerate.
    /// </summary>
    private static readonly C1Product[] Materials =
        [new("BP01", "Bánh phở", "kg", 10m, "1521"), new("TB01", "Thịt  bò", "kg", 5m, "1521")];

    /// <summary>
    /// Only the first component carries a code and an account; the second is known just by a name
    /// that differs from the catalogue in case and spacing.
    /// </summary>
    private static DishBom Pho(decimal qty = 0.2m) => new()
    {
        Dish = "Phở bò",
        Components = [new("Bánh phở", "kg", qty) { MaterialCode = "BP01", MaterialAccount = "1521" }, new("thịt bò", "kg", 0.15m)],
    };

    [Fact]
    public void Dish_bom_saved_for_the_year_exports_and_imports_back_through_the_planner()
    {
        using var t = new TempFolder();
        var store = new DishBomStore();
        store.Set(Pho());
        store.Save(t.Path, 2025);
        var loaded = DishBomStore.Load(t.Path, 2025);
        // Dish lookup ignores case and surplus spaces, so "  PHỞ   BÒ " finds "Phở bò".
        Assert.True(loaded.TryGet("  PHỞ   BÒ ", out _));

        // "Cơm rang" is passed as a dish that has no BOM yet.
        var (bytes, count) = DinhMucBomExcelExporter.Export(loaded.All, Materials, ["Cơm rang"]);
        File.WriteAllBytes(t.File("dinhmuc.xlsx"), bytes);
        File.WriteAllBytes(t.File("mau.xlsx"), DinhMucBomExcelExporter.BuildTemplate());

        // Two component rows and the dish still without a BOM, which has no code and reads back as nothing.
        Assert.Equal(3, count);
        var rows = DinhMucBomCsvReader.Load(t.File("dinhmuc.xlsx"));
        // The name-only "thịt bò" component comes back with code TB01, found by matching the
        // catalogue name despite the case and spacing.
        Assert.Equal([new("Phở bò", "BP01", "kg", 0.2m), new("Phở bò", "TB01", "kg", 0.15m)], rows);
        // The template has headers but no data rows.
        Assert.Empty(DinhMucBomCsvReader.Load(t.File("mau.xlsx")));
        // "Phở bò" is in both upper-cased name sets, so the plan marks it for overwrite.
        var plan = DinhMucImportPlanner.Plan(rows, Materials.ToDictionary(m => m.MaC1),
            new HashSet<string> { "PHỞ BÒ" }, new HashSet<string> { "PHỞ BÒ" });
        Assert.Equal(["Phở bò"], plan.OverwriteDishes);
        // The planned component takes its name and account from the catalogue entry for TB01, not
        // from the file.
        Assert.Equal(("Thịt  bò", "TB01", "1521", 0.15m),
            plan.Dishes.Single().Components.Select(c => (c.Material, c.MaterialCode, c.MaterialAccount, c.QtyPerDish)).Last());
    }

    [Fact]
    public void Dish_bom_year_load_falls_back_to_this_years_legacy_file_only()
    {
        using var t = new TempFolder();
        var year = DateTime.Now.Year;
        var legacy = new DishBomStore();
        legacy.Set(Pho());
        // Saving without a year writes the legacy file dish_bom.json.
        legacy.Save(t.Path);

        // Until a year file exists, the current year resolves to the legacy file.
        Assert.Equal("dish_bom.json", DishBomStore.EffectiveFileName(t.Path, year));
        var loaded = DishBomStore.Load(t.Path, year);
        Assert.True(loaded.TryGet("Phở bò", out _));
        // The previous year does not fall back to the legacy file, so it loads empty.
        Assert.Empty(DishBomStore.Load(t.Path, year - 1).All);
        loaded.Set(Pho(0.3m));
        loaded.Save(t.Path, year);
        // Once a year file has been saved, it takes over from the legacy file.
        Assert.Equal($"dish_bom_{year}.json", DishBomStore.EffectiveFileName(t.Path, year));
        Assert.True(DishBomStore.Load(t.Path, year).TryGet("Phở bò", out var bom));
        Assert.Equal(0.3m, bom.Components[0].QtyPerDish);
        // A truncated JSON year file raises InvalidDataException instead of loading empty.
        File.WriteAllText(CompanyDataLayout.ConfigFile(t.Path, $"dish_bom_{year}.json"), "[{\"Dish\":");
        Assert.Throws<InvalidDataException>(() => DishBomStore.Load(t.Path, year));
        // Year 99 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => DishBomStore.Load(t.Path, 99));
    }

    [Theory]
    // Semicolons: Excel VN, decimal comma.
    [InlineData("Tên VTHH;Mã NVL;Đơn vị tính;Số lượng\nPhở bò;BP01;kg;1.234,5\n;;;\nTổng;;;9\n", "1234.5")]
    // Commas, BOM, quoted cells and a leading blank line; a thousands comma.
    [InlineData("\uFEFF\n\"Tên VTHH\",\"Mã NVL\",Số lượng\n\"Phở bò\",BP01,\"1,234.5\"\n", "1234.5")]
    [InlineData("Mã NVL,Tên VTHH,Đơn vị tính\nBP01,Phở bò,kg\n", null)]
    public void Dinh_muc_csv_finds_columns_by_header_and_reads_numbers_by_delimiter(string content, string? qty)
    {
        using var t = new TempFolder();
        File.WriteAllText(t.File("dinhmuc.csv"), content);

        // Neither the blank row nor the "Tổng" total row, which has no code, yields a row, so
        // exactly one comes back.
        var row = Assert.Single(DinhMucBomCsvReader.Load(t.File("dinhmuc.csv")));

        Assert.Equal(("Phở bò", "BP01"), (row.DishName, row.MaNvl));
        // Without a quantity column, SoLuong is null.
        Assert.Equal(qty is null ? null : decimal.Parse(qty, System.Globalization.CultureInfo.InvariantCulture), row.SoLuong);
    }

    [Theory]
    [InlineData("dinhmuc.xls", "Tên VTHH,Mã NVL\n")]
    [InlineData("dinhmuc.csv", "Tên VTHH,Số lượng\nPhở bò,1\n")]
    [InlineData("dinhmuc.csv", "Mã NVL,Số lượng\nBP01,1\n")]
    public void Dinh_muc_reader_refuses_old_excel_and_files_without_code_or_dish_column(string name, string content)
    {
        using var t = new TempFolder();
        File.WriteAllText(t.File(name), content);

        // An .xls file is refused whatever its content, and so is a csv that lacks either the code
        // column or the dish column.
        Assert.Throws<InvalidDataException>(() => DinhMucBomCsvReader.Load(t.File(name)));
    }

    [Fact]
    public void Import_plan_takes_catalogue_units_keeps_unknown_codes_and_drops_rows_without_quantity()
    {
        // The quantities 0 and null belong to Bún chả; "X9 " has a trailing space, and "x9"
        // differs from it only in case.
        var rows = new BomCsvRow[]
        {
            new("Phở bò", "BP01", "g", 0.2m), new("phở  bò", "X9 ", "bó", 1m), new("Phở bò", "x9", "bó", 2m),
            new("Bún chả", "BP01", "kg", 0m), new("Bún chả", "BP01", "kg", null), new("Cơm gà", "BP01", "kg", 0.1m),
        };

        // Here the catalogue dictionary ignores case.
        var plan = DinhMucImportPlanner.Plan(rows, Materials.ToDictionary(m => m.MaC1, StringComparer.OrdinalIgnoreCase),
            new HashSet<string> { "PHỞ BÒ" }, new HashSet<string> { "PHỞ BÒ" });

        // Rows group by dish, ignoring case and spacing and keeping the first spelling; Bún chả is
        // absent because both of its rows are dropped.
        Assert.Equal(["Phở bò", "Cơm gà"], plan.Dishes.Select(d => d.Dish));
        // A known code takes the catalogue name and unit ("g" becomes "kg"); unknown codes stay as
        // components named by the trimmed code, one per spelling.
        Assert.Equal([("Bánh phở", "kg", 0.2m), ("X9", "bó", 1m), ("x9", "bó", 2m)],
            plan.Dishes[0].Components.Select(c => (c.Material, c.Unit, c.QtyPerDish)));
        // "Cơm gà" is in neither name set, so it is reported both as new and as unknown.
        Assert.Equal(("Cơm gà", "Phở bò", "Cơm gà"), (plan.NewDishes.Single(), plan.OverwriteDishes.Single(), plan.UnknownDishes.Single()));
        // The unresolved code is listed once, in its first trimmed spelling.
        Assert.Equal(["X9"], plan.UnresolvedCodes);
        // The 0-quantity row and the null-quantity row are the two dropped.
        Assert.Equal(2, plan.DroppedRows);
    }
}
