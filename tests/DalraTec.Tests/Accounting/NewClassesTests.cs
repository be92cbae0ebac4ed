/*
 * Tests several accounting helpers against small files built in a temp folder: the Excel workbook
 * writer, read back both through ExcelGrid and from the raw sheet XML; the Gtgt01 indicator
 * calculator; the finished-goods voucher code lookup over the dmct catalog; and the
 * purchase-receipt history reader over a ps table. Each test builds its own inputs, calls one or
 * two entry points and checks the exact values they return.
 */
using System.IO.Compression;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Accounting;

public class NewClassesTests
{
    [Fact]
    public void Workbook_round_trips_through_ExcelGrid_with_text_codes_and_numbers()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("list.xlsx");
        // The first sheet has a title and a subtitle before its header, so the header lands on
        // grid row 2 (sheet row 3) and the two data rows on sheet rows 4 and 5. The set holding 1
        // goes with column index 1 (B, "Số tiền"), which the XML checks below expect to hold a
        // number.
        File.WriteAllBytes(path, ExcelWorkbookWriter.Build(
        [
            new ExcelWorksheet("Hóa đơn", ["Mã", "Số tiền", "Ghi chú"],
                [["007", "1500.50", "x"], ["010", "1,5", ""]],
                new HashSet<int> { 1 }, "DANH SÁCH", "Từ ngày 01/01/2024", [12, 20], true),
            new ExcelWorksheet("Sheet 2", ["A"], [["1"]]),
        ]));

        var grid = ExcelGrid.LoadFirstWorksheet(path);
        Assert.Equal(["DANH SÁCH"], grid[0]);
        Assert.Equal(["Từ ngày 01/01/2024"], grid[1]);
        Assert.Equal(["Mã", "Số tiền", "Ghi chú"], grid[2]);
        Assert.Equal(["007", "1500.50", "x"], grid[3]);
        // The empty third value of the second data row does not come back as a trailing empty
        // cell, so the loaded row ends after "1,5".
        Assert.Equal(["010", "1,5"], grid[4]);

        using var zip = ZipFile.OpenRead(path);
        var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        // B4 parses invariantly and is a number; "1,5" in the same column and the code stay text.
        Assert.Contains("<c r=\"B4\"><v>1500.50</v></c>", sheet);
        // Column B is not made numeric wholesale: "1,5" does not parse invariantly, so it is
        // written as an inline string next to the numeric B4.
        Assert.Contains("<c r=\"B5\" t=\"inlineStr\">", sheet);
        Assert.Contains("<c r=\"A4\" t=\"inlineStr\">", sheet);
        // A3 is a header cell because of the two title rows, and it carries style index 1.
        Assert.Contains("<c r=\"A3\" s=\"1\"", sheet);
        // The second worksheet gets its own sheet2.xml part even though LoadFirstWorksheet reads
        // only sheet1.
        Assert.NotNull(zip.GetEntry("xl/worksheets/sheet2.xml"));
    }

    [Fact]
    public void Workbook_three_argument_form_puts_header_in_row_one()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("bom.xlsx");
        // With no title lines the header is row one, and "001" comes back as text with its leading
        // zeros kept.
        File.WriteAllBytes(path, ExcelWorkbookWriter.Build("Dinh_muc", ["Tên", "Mã"], [["Phở", "001"]]));

        Assert.Equal([["Tên", "Mã"], ["Phở", "001"]], ExcelGrid.LoadFirstWorksheet(path));
    }

    /// <summary>
    /// Expected values, traced from the inputs: Ct27 3004 = Ct29 + Ct30 + Ct32 + Ct32a (1 + 1000 +
    /// 2000 + 3), Ct28 250 = Ct31 + Ct33 (50 + 200), Ct34 3011 = Ct26 + Ct27, Ct35 = Ct28, and Ct36
    /// = 250 - Ct25, where Ct25 follows Ct24. In the first row Ct40 = 125 - Ct40b 25 = 100; in the
    /// second Ct43 = Ct41 175 - Ct42 75 = 100.
    /// </summary>
    [Theory]
    // Positive balance: X = (250 - 100) - 30 + 10 - 5 = 125 is payable.
    [InlineData(100, 25, 0, 125, 100, 0, 0)]
    // Negative balance: X = (250 - 400) - 30 + 10 - 5 = -175 is carried forward.
    [InlineData(400, 0, 75, 0, 0, 175, 100)]
    public void Calculator_derives_final_indicators(int ct24, int ct40b, int ct42, int ct40a, int ct40, int ct41, int ct43)
    {
        var d = new Gtgt01Declaration
        {
            Ct22 = 30, Ct24 = ct24, Ct26 = 7, Ct29 = 1, Ct30 = 1000, Ct31 = 50, Ct32 = 2000, Ct33 = 200, Ct32a = 3,
            Ct37 = 10, Ct38 = 5, Ct40b = ct40b, Ct42 = ct42,
        };

        Gtgt01Calculator.RecomputeFinalIndicators(d);
        // The second call must leave every value as the first call set it, so derived indicators
        // are not added onto themselves.
        Gtgt01Calculator.RecomputeFinalIndicators(d);

        Assert.Equal(
            new decimal[] { ct24, 3004, 250, 3011, 250, 250 - ct24, ct40a, ct40, ct41, ct43 },
            new[] { d.Ct25, d.Ct27, d.Ct28, d.Ct34, d.Ct35, d.Ct36, d.Ct40a, d.Ct40, d.Ct41, d.Ct43 });
    }

    [Fact]
    public void Calculator_keeps_manual_ct25()
    {
        // Because Ct25IsManual is set, Ct25 stays 80 instead of following Ct24's 100; Ct28 is 50
        // (Ct31 alone), so Ct36 = 50 - 80 = -30, and with no other adjustments the 30 shortfall
        // goes to Ct41.
        var d = new Gtgt01Declaration { Ct24 = 100, Ct25 = 80, Ct25IsManual = true, Ct31 = 50 };

        Gtgt01Calculator.RecomputeFinalIndicators(d);

        Assert.Equal(80, d.Ct25);
        Assert.Equal(-30, d.Ct36);
        Assert.Equal(30, d.Ct41);
    }

    /// <summary>
    /// A code counts only when exactly one catalog row credits 5112. With 21 on 5112 and 22 on 1561
    /// the answer is "21"; with none, or with both rows on 5112, Resolve gives null and
    /// ResolveForPs falls back to PsWarehouseVoucherReader.FinishedGoodsIssueMactu.
    /// </summary>
    [Theory]
    [InlineData("5112", "1561", "21")]
    [InlineData("1561", "331", null)]
    [InlineData("5112", "5112", null)]
    public void FinishedGoods_code_is_the_single_5112_catalog_code(string tk21, string tk22, string? expected)
    {
        using var tmp = new TempFolder();
        TestDbf.Create(tmp.File("dmct2024.DBF"), "MACTU C2, TENCT C30, TKCO C10",
            TestDbf.Row(("MACTU", "21"), ("TENCT", "Xuất thành phẩm"), ("TKCO", tk21)),
            TestDbf.Row(("MACTU", "22"), ("TENCT", "Phiếu khác"), ("TKCO", tk22)));

        Assert.Equal(expected, FinishedGoodsVoucherMapping.Resolve(tmp.Path, 2024));
        Assert.Equal(expected ?? PsWarehouseVoucherReader.FinishedGoodsIssueMactu,
            FinishedGoodsVoucherMapping.ResolveForPs(tmp.File("ps2024.DBF")));
        // Catalog lists the codes in file order for the year that has a dmct file; 2023 has none,
        // so its list is empty.
        Assert.Equal(["21", "22"], FinishedGoodsVoucherMapping.Catalog(tmp.Path, 2024).Select(e => e.Code));
        Assert.Empty(FinishedGoodsVoucherMapping.Catalog(tmp.Path, 2023));
    }

    [Fact]
    public void History_reader_loads_live_purchase_receipts_once()
    {
        using var tmp = new TempFolder();
        var ps = tmp.File("ps2024.DBF");
        var header = TestDbf.Create(ps, "MACTU C2, SOHD C10, NGAYHD D, SOCT2 C10, NGAYCT2 D, HOTEN2 C30, DONVI2 C30",
            Line("02", "123", "PN01"), Line("02", "123", "PN01"),
            Line("05", "124", "PN02"),
            Line("01", "125", "PN03"),
            Line("02", "126", "PN04"),
            Line("02", "127", ""));
        // Record indexes count the duplicate PN01 line, so index 4 is the PN04 line (MACTU 02,
        // SOHD 126), which only the soft delete keeps out.
        DbfWriter.SoftDeleteRecords(ps, header, [4]);

        var entries = PurchaseReceiptHistoryReader.Load(tmp.Path, 2024);

        var date = new DateOnly(2024, 3, 5);
        // Expected: the two identical 123/PN01 lines give one entry, the MACTU 05 line is kept
        // beside 02, and the MACTU 01 line, the deleted PN04 line and the line with a blank SOCT2
        // are all left out.
        Assert.Equal(
            [
                new PurchaseReceiptHistoryReader.Entry("123", date, new PurchaseReceipt("PN01", date, "Công ty A", "Hà Nội")),
                new PurchaseReceiptHistoryReader.Entry("124", date, new PurchaseReceipt("PN02", date, "Công ty A", "Hà Nội")),
            ],
            entries);
    }

    /// <summary>
    /// Every line shares the same dates, supplier name and address, so only MACTU, SOHD and SOCT2
    /// tell them apart.
    /// </summary>
    private static DbfRecord Line(string mactu, string sohd, string soct2) => TestDbf.Row(
        ("MACTU", mactu), ("SOHD", sohd), ("NGAYHD", new DateOnly(2024, 3, 5)), ("SOCT2", soct2),
        ("NGAYCT2", new DateOnly(2024, 3, 5)), ("HOTEN2", "Công ty A"), ("DONVI2", "Hà Nội"));
}
