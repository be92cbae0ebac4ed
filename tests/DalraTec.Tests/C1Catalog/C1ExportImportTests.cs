/*
 * Tests exporting one account's C1 catalog to CSV and Excel, then the import path: reading a VTHH
 * sheet, planning updates and new codes against the existing catalog, and writing them into the
 * account and the other accounts of its DB group.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class C1ExportImportTests
{
    /// <summary>
    /// Under 156, "a2" and "A2" differ only in case; the export expects them merged into one line
    /// with stock 1 + 2 = 3 and value 0 + 100 = 100, keeping the "a2" code, the "bình" name and the
    /// unit from the rows that have them. The 152 row is not exported.
    /// </summary>
    private static string Catalog(TempFolder dir) => Books.Table(dir, "c12024.DBF", Books.C1,
        TestDbf.Row(("MATK", "156"), ("MAC1", "001"), ("TENC1", "cốc, lớn"), ("DVT", "cái"), ("MAKHO", "K1"), ("TON", 2.5m), ("DUNO", 25000m)),
        Books.Item("156", "a2", "bình", dvt: "", ton: 1),
        Books.Item("156", "A2", "", ton: 2, duno: 100),
        Books.Item("152", "X", "vải", ton: 9));

    [Fact]
    public void Csv_and_excel_exports_list_the_account_merged_by_code_and_sorted_by_name()
    {
        using var dir = new TempFolder();
        var c1 = Catalog(dir);

        var csv = C1CsvExporter.Export(c1, "156");
        var xlsx = dir.File("c1.xlsx");
        File.WriteAllBytes(xlsx, C1ExcelExporter.Export(c1, "156"));

        // Lines are ordered by name ("bình" before "cốc, lớn"), the name holding a comma is
        // quoted, and 2.5 keeps a decimal point.
        Assert.Equal("Mã VTHH (*),Tên VTHH (*),Tính chất (*),ĐVT chính,Kho,Tồn đầu năm,Thành tiền\r\n"
            + "a2,bình,Hàng hóa,cái,,3,100\r\n"
            + "001,\"cốc, lớn\",Hàng hóa,cái,K1,2.5,25000\r\n", csv);
        List<List<string>> sheet = [[.. C1CsvExporter.Headers], ["a2", "bình", "Hàng hóa", "cái", "", "3", "100"],
            ["001", "cốc, lớn", "Hàng hóa", "cái", "K1", "2.5", "25000"]];
        Assert.Equal(sheet, ExcelGrid.LoadFirstWorksheet(xlsx));
        // A year with no c1 file exports just the header line.
        Assert.Equal(C1CsvExporter.Header + "\r\n", C1CsvExporter.Export(dir.File("c11999.DBF"), "156"));
    }

    /// <summary>
    /// The CSV case uses a BOM, semicolons, a comma decimal and a dot thousands separator; the xlsx
    /// case uses invariant text. Both must read as 1.5 and 3000.
    /// </summary>
    [Theory]
    [InlineData(".csv", "1,5", "3.000")]
    [InlineData(".xlsx", "1.5", "3000")]
    public void Load_plan_and_write_an_import_into_the_account_and_its_siblings(string ext, string qty, string amount)
    {
        using var dir = new TempFolder();
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "BINH", "bình", ton: 7));
        Books.Table(dir, "DB2024.DBF", Books.Db, Books.Group("HH", "156"), Books.Group("HH", "155"));
        string[] headers = ["Mã", "Tên hàng", "Tính chất", "ĐVT", "Kho", "Tồn đầu năm", "Thành tiền"];
        string[][] rows =
        [
            ["B1", "bình", "Hàng hóa", "cái", "K1", qty, amount],
            ["", "", "", "", "", "", ""],
            ["X9", " ", "", "", "", "5", ""],
            ["", "cốc lớn", "", "hộp", "", "2", "10"],
            ["", "Cốc  lớn", "", "", "K2", "3", "15"],
        ];
        var path = dir.File("vthh" + ext);
        if (ext == ".csv")
            File.WriteAllText(path, "\uFEFF" + string.Join("\n", rows.Prepend(headers).Select(r => string.Join(';', r))));
        else
            File.WriteAllBytes(path, ExcelWorkbookWriter.Build("VTHH", headers, rows));

        var read = VthhCsvReader.Load(path);
        // The all-blank row and the X9 row with a blank name are dropped; both "cốc lớn" spellings
        // are still separate rows here.
        Assert.Equal(3, read.Count);
        Assert.Equal(new VthhRow("B1", "bình", "Hàng hóa", "cái", "K1", 1.5m, 3000m), read[0]);

        // Planning merges the two "cốc lớn" rows (qty 2 + 3 = 5, value 10 + 15 = 25, price 25 / 5
        // = 5). B1 is named "bình", already stored as BINH, so it becomes an update with price
        // 3000 / 1.5 = 2000; names and units come back title-cased.
        var items = VthhImportPlanner.Plan(read, "156", "HH", C1ExistingLookup.Load(c1));

        // A known name keeps its catalog code; a new one gets a code from its name and the prefix.
        Assert.Equal(new VthhImportItem(VthhAction.Update, "BINH", "Bình", "Cái", "K1", true, 1.5m, 2000m, 3000m, "bình"), items[0]);
        Assert.Equal(new VthhImportItem(VthhAction.New, "HHCOCLON", "Cốc Lớn", "Hộp", "K2", true, 5m, 5m, 25m, "cốc lớn"), items[1]);

        var result = C1ImportWriter.Apply(c1, "156", items);

        // Three inserts: HHCOCLON into 156 and 155, and BINH into 155; the one update is BINH in
        // 156.
        Assert.Equal((3, 1), (result.Inserted, result.Updated));
        Assert.True(File.Exists(result.BackupPath));
        var binh = Books.Find(c1, "156", "BINH");
        // The update replaces the stored stock of 7: both TON and TONC become 1.5.
        Assert.Equal(("Bình", 1.5m, 1.5m, 2000m, 3000m, "K1"), (binh.GetString("TENC1"), binh.GetDecimal("TON"),
            binh.GetDecimal("TONC"), binh.GetDecimal("DONGIAC"), binh.GetDecimal("DUNO"), binh.GetString("MAKHO")));
        // The sibling account 155 receives the new code with its planned value of 25.
        Assert.Equal(25m, Books.Find(c1, "155", "HHCOCLON").GetDecimal("DUNO"));
    }

    [Fact]
    public void Legacy_xls_is_refused()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("old.xls"), "x");
        // A file named .xls is refused with InvalidDataException, whatever it holds.
        Assert.Throws<InvalidDataException>(() => VthhCsvReader.Load(dir.File("old.xls")));
    }
}
