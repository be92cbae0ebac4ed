/*
 * Checks the readers that rebuild information from the ps tables. PsHistoryAccountLookup finds the
 * debit account last used for a purchased item, and PsWarehouseVoucherReader groups issue lines
 * into vouchers. The two deleters soft-delete whole vouchers after making a backup, and
 * PhieuThuVoucherReader groups one day's sales lines. Fixtures write the dmct catalogs, and the
 * settings saved first add company-specific voucher codes.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using static DalraTec.Tests.VoucherRules.Fixtures;

namespace DalraTec.Tests.VoucherRules;

public class PsReaderTests
{
    private const string PsFields = "MACTU C2, NGAYGS D, CTGS C10, SOCT1 C25, SOHD C10, XERI C10, MSTHUE C14, HOTEN1 C30, "
        + "HOTEN2 C30, DONVI C30, DONVI1 C30, DGIAIVN C40, MATHANG C30, SOLUONG N10.2, SOTIEN N15.2, TKNO C10, TKCO C10, C1CO C10";

    private static readonly DateOnly Day = new(2024, 3, 5);

    /// <summary>
    /// The extra pairs are assigned after the defaults, so a SOLUONG given in more is written last.
    /// The 2m and 0m quantities below depend on this.
    /// </summary>
    private static DbfRecord Line(string mactu, DateOnly? date, string ctgs, string soct1, string item, decimal amount,
        params (string Field, object? Value)[] more) =>
        TestDbf.Row([("MACTU", mactu), ("NGAYGS", date), ("CTGS", ctgs), ("SOCT1", soct1), ("MATHANG", item),
            ("SOLUONG", 1m), ("SOTIEN", amount), .. more]);

    /// <summary>
    /// Writes ps{year}.DBF with one row per tuple, dated Day days after 1 January. A negative Day
    /// reaches into earlier years, so -400 places a row of ps2024 on 27 November 2022.
    /// </summary>
    private static string Bought(TempFolder tmp, int year, params (string Mactu, string Item, string TkNo, int Day)[] rows)
    {
        var path = tmp.File($"ps{year}.DBF");
        TestDbf.Create(path, "MACTU C2, MATHANG C30, TKNO C10, NGAYGS D", rows.Select(r => TestDbf.Row(("MACTU", r.Mactu),
            ("MATHANG", r.Item), ("TKNO", r.TkNo), ("NGAYGS", new DateOnly(year, 1, 1).AddDays(r.Day)))).ToArray());
        return path;
    }

    [Fact]
    public void History_account_is_the_latest_purchase_debit_up_to_the_year()
    {
        using var tmp = new TempFolder();
        new CompanyAccountingSettings { BusinessType = "Nhà hàng", PhieuChiMactu = "12" }.Save(tmp.Path, 2024);
        Bought(tmp, 2023, ("02", "Thịt bò", "152", 0), ("02", "Gạo", "1331", 0), ("02", "Gạo", "1111", 0));
        var ps = Bought(tmp, 2024, ("02", "thịt  bò", "1561", 0), ("02", "Thịt bò", "6422", -400), ("01", "Rau", "152", 0),
            ("12", "Dầu", "6422", 0), ("02", "Gạo", "152", 0), ("05", "Mì sợi", "1522", 0));
        DbfWriter.SoftDeleteRecords(ps, DbfReader.ReadHeader(ps), [4]);
        Bought(tmp, 2025, ("02", "Gạo", "156", 0));

        // " THỊT bò " matches "thịt  bò" regardless of case and extra spaces, and that 2024 row
        // (1561) is newer than the 6422 row dated in 2022. "dầu" is found under the configured
        // PhieuChiMactu 12 and "mì sợi" under code 05. Gạo gets no account: its 2024 row is
        // soft-deleted, its 2023 rows carry 1331 and 1111, and ps2025 lies past the year. Rau is
        // under the sales code 01.
        var lookup = PsHistoryAccountLookup.Load(tmp.Path, 2024);

        string Account(string name) => lookup.TryGetAccount(name, out var tk) ? tk : "-";
        Assert.Equal(["1561", "6422", "1522", "-", "-", "-"], new[] { " THỊT bò ", "dầu", "mì sợi", "Gạo", "Rau", "" }.Select(Account));
        // A folder with no ps files gives an empty lookup rather than an error.
        Assert.False(PsHistoryAccountLookup.Load(tmp.File("none"), 2024).TryGetAccount("Dầu", out _));
    }

    // A 06 issue of four lines on 5/3, a finished-goods issue under the mapped code 21 on 6/3, rows not listed.
    private static string WarehousePs(TempFolder tmp)
    {
        // In this catalog, 21 is the only code whose TKCO is 5112, which makes it the
        // finished-goods issue code.
        Dmct(tmp.Path, 2024, ("06", "152"), ("21", "5112"));
        var ps = tmp.File("ps2024.DBF");
        var header = TestDbf.Create(ps, PsFields,
            Line("06", Day, "XK03", "050324-05/03 - 9XK", "Gạo", 100, ("HOTEN2", "Bếp"), ("DGIAIVN", "Xuất bếp")),
            Line("06", Day, "XK03", "050324-05/03 - 9XK", "Muối", 50),
            Line("06", Day, "XK03", "050324-05/03 - 9XK", "Dầu", 20),
            Line("06", Day, "XK03", "050324-05/03 - 9XK", "Mắm", 5),
            Line("21", Day.AddDays(1), "XK04", "01", "Phở", 300, ("SOHD", "77")),
            Line("10", Day.AddDays(1), "XK04", "02", "Phở", 300),
            Line("06", null, "XK05", "03", "Gạo", 1),
            Line("06", Day.AddDays(2), "XK05", "04", "Gạo", 1),
            Line("01", Day, "DT03", "01", "Phở", 40));
        // Row 7 is the only dated XK05 row. Deleting it leaves XK05 with just the undated row, and
        // no voucher includes that row.
        DbfWriter.SoftDeleteRecords(ps, header, [7]);
        return ps;
    }

    [Fact]
    public void Warehouse_vouchers_group_issue_lines_newest_first()
    {
        using var tmp = new TempFolder();

        var vouchers = PsWarehouseVoucherReader.Load(WarehousePs(tmp));

        // Newest first. The 6 March finished-goods issue comes first, numbered by its SOHD 77. The
        // 5 March issue follows: its four lines total 100 + 50 + 20 + 5 = 175, and its number is
        // SOCT1 without the trailing "XK". The code 10 row, the undated row and the sale do not
        // appear.
        Assert.Equal([("21", "77", 300m, 1, "Xuất kho thành phẩm"), ("06", "050324-05/03 - 9", 175m, 4, "Phiếu xuất kho")],
            vouchers.Select(v => (v.Mactu, v.InvoiceNumber, v.Amount, v.LineCount, v.TypeName)));
        // The customer comes from HOTEN2 on the first line. The detail shows DGIAIVN, the first
        // three item names and the count of the rest.
        Assert.Equal(("Bếp", "Xuất bếp — Gạo, Muối, Dầu … (+1)"), (vouchers[1].CustomerName, vouchers[1].DetailDisplay));
        Assert.Empty(PsWarehouseVoucherReader.Load(tmp.File("ps2023.DBF")));
    }

    [Fact]
    public void Deleting_a_warehouse_voucher_removes_all_its_lines_after_a_backup()
    {
        using var tmp = new TempFolder();
        var ps = WarehousePs(tmp);
        var vouchers = PsWarehouseVoucherReader.Load(ps);
        var sale = vouchers[1] with { Mactu = "01", Ctgs = "DT03", SoCt1 = "01" };
        // A batch that holds a non-warehouse voucher throws ArgumentException without deleting
        // anything, since the single Delete that follows still finds all four lines.
        Assert.Throws<ArgumentException>(() => PsWarehouseVoucherDeleter.DeleteMany(ps, [vouchers[1], sale]));

        var (deleted, backup) = PsWarehouseVoucherDeleter.Delete(ps, vouchers[1]);

        Assert.Equal(4, deleted);
        Assert.Equal(["21"], PsWarehouseVoucherReader.Load(ps).Select(v => v.Mactu));
        // Restore puts the backed-up file back, so both vouchers return and DeleteMany removes 4 +
        // 1 = 5 rows. A second run finds nothing left to remove.
        DbfBackup.Restore(backup);
        Assert.Equal(2, PsWarehouseVoucherReader.Load(ps).Count);
        Assert.Equal(5, PsWarehouseVoucherDeleter.DeleteMany(ps, vouchers).DeletedRows);
        Assert.Equal(0, PsWarehouseVoucherDeleter.DeleteMany(ps, vouchers).DeletedRows);
    }

    [Fact]
    public void Finished_goods_issue_of_a_day_is_found_and_deleted_only_under_the_mapped_code()
    {
        using var tmp = new TempFolder();
        var ps = WarehousePs(tmp);

        // The pair is the SOCT1 and CTGS of the code 21 row on 6 March. 5 March has no code 21
        // row, so it gives null.
        Assert.Equal(("01", "XK04"), PhieuXuatKhoDeleter.FindExisting(tmp.Path, 2024, Day.AddDays(1)));
        Assert.Null(PhieuXuatKhoDeleter.FindExisting(tmp.Path, 2024, Day));
        var (deleted, backup) = PhieuXuatKhoDeleter.DeleteForDate(tmp.Path, 2024, Day.AddDays(1));
        Assert.Equal(1, deleted);
        Assert.True(File.Exists(backup!.BackupPath));
        // Without a 5112 code in the catalog the default 10 is not taken: nothing is found or deleted.
        Dmct(tmp.Path, 2024, ("06", "152"), ("10", "632"));

        Assert.Null(PhieuXuatKhoDeleter.FindExisting(tmp.Path, 2024, Day.AddDays(1)));
        Assert.Equal(0, PhieuXuatKhoDeleter.DeleteForDate(tmp.Path, 2024, Day.AddDays(1)).Deleted);
        // Build works on the records alone. With the 21 row deleted, it returns the 6 March code
        // 10 voucher before the 5 March 06 voucher.
        Assert.Equal(["10", "06"], PsWarehouseVoucherReader.Build(DbfReader.EnumerateRecords(ps)).Select(v => v.Mactu));
    }

    [Fact]
    public void Sales_receipts_of_a_day_group_dish_lines_by_voucher()
    {
        using var tmp = new TempFolder();
        new CompanyAccountingSettings { BusinessType = "Nhà hàng", PhieuThuMactu = "18" }.Save(tmp.Path, 2024);
        var ps = tmp.File("ps2024.DBF");
        var header = TestDbf.Create(ps, PsFields,
            Line("01", Day, "DT03", "01", "", 999, ("DONVI1", "Khách lẻ")),
            Line("01", Day, "DT03", "01", "Phở bò", 50000, ("TKCO", "5112"), ("C1CO", "PHO"), ("SOLUONG", 2m)),
            Line("01", Day, "DT03", "01", "Trà đá", 5000, ("SOLUONG", 0m)),
            Line("01", Day, "DT03", "01", "Bún", 30000),
            Line("18", Day, "DT03", "02", "Cơm", 40000, ("SOHD", "12"), ("XERI", "C24T"), ("HOTEN1", "Công ty A")),
            Line("08", Day, "DT03", "03", "Cơm", 40000, ("SOHD", "12"), ("XERI", "c24t")),
            Line("08", Day, "DT03", "04", "Canh", 10000, ("SOHD", "13"), ("MSTHUE", "0101")),
            Line("02", Day, "PC03", "01", "Gạo", 100),
            Line("01", Day.AddDays(1), "DT03", "05", "Phở", 100),
            Line("01", Day, "DT03", "06", "Phở", 100));
        DbfWriter.SoftDeleteRecords(ps, header, [9]);

        var receipts = PhieuThuVoucherReader.LoadForDate(ps, 2024, Day);

        // Voucher 01/01 sums only its dish lines, 50000 + 30000 = 80000. The blank-item row
        // supplies the customer through DONVI1, and the zero-quantity Trà đá is dropped. Code 18
        // counts through PhieuThuMactu. Keys are year|yyyyMMdd|MACTU|CTGS|SOCT1, except for
        // invoice 13, which appears once and is keyed H|year|SOHD|XERI|MSTHUE. Invoice 12 appears
        // on two receipts whose serials differ only in case, and both keep voucher keys. The PC03
        // row, the 6 March row and the soft-deleted row are left out.
        Assert.Equal([("01", "Khách lẻ", 80000m, "2024|20240305|01|DT03|01"), ("18", "Công ty A", 40000m, "2024|20240305|18|DT03|02"),
                      ("08", "", 40000m, "2024|20240305|08|DT03|03"), ("08", "", 10000m, "H|2024|13||0101")],
            receipts.Select(r => (r.Mactu, r.CustomerName, r.RevenueTotal, r.Key)));
        // Dish names are also kept upper-cased. TKCO and C1CO come from each line and are blank
        // where the row has none.
        Assert.Equal([("Phở bò", "PHỞ BÒ", 2m, "5112", "PHO"), ("Bún", "BÚN", 1m, "", "")],
            receipts[0].DishLines.Select(l => (l.ItemName, l.NormalizedName, l.Quantity, l.TkCo, l.C1Co)));
    }
}
