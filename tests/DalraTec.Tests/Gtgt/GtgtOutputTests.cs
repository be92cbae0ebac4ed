/*
 * Tests the GTGT exports built from one quarter's model: the four-sheet declaration workbook, the
 * single-sheet purchase and sale statements, the HTKK XML and the invoice list workbook. Model
 * fixes quarter 2/2025 and recomputes its indicators before any export reads them. Statement makes
 * numbered invoice rows dated in April of that year. Workbooks are checked either through
 * ExcelGrid on a written file or through GtgtData.Sheet on the raw bytes, which reads sheet parts
 * by number.
 */
using System.Globalization;
using System.Xml.Linq;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;
using static DalraTec.Tests.Gtgt.GtgtData;

namespace DalraTec.Tests.Gtgt;

public class GtgtOutputTests
{
    /// <summary>Quarter 2/2025: output tax 500.5 over input 100.4 and a carry of 300 leaves 100.1 to pay.</summary>
    private static GtgtAppendixModel Model(bool khongPhatSinh = false, DateOnly ngayKy = default)
    {
        // The tax to pay is 500.5 output minus 100.4 input minus the 300 carry, which gives 100.1
        // in [40]; Ct23 10750 matches the two purchase rows, 7000 + 3750.
        var d = new Gtgt01Declaration { KhongPhatSinh = khongPhatSinh, Ct22 = 300m, Ct23 = 10750m, Ct24 = 100.4m, Ct32 = 5000m, Ct33 = 500.5m };
        Gtgt01Calculator.RecomputeFinalIndicators(d);
        return new GtgtAppendixModel
        {
            Quy = 2, Nam = 2025, Mst = "0312345678", TenNNT = "Quán Phở", NgayKy = ngayKy, Declaration = d,
            MuaVao = [new("Dầu ăn", 7000m, 565m), new("Gạo tẻ", 3750m, 300m)],
            BanRa = [new("Phở bò", 50m, 1m)],
        };
    }

    /// <summary>
    /// index makes both the invoice number 000000{index} and the April day, so values 1 to 9 keep a
    /// seven-digit number and a valid date.
    /// </summary>
    private static GtgtStatementExcelRow Statement(int index, decimal amount, decimal tax)
        => new(index, "1", "C25TAA", $"000000{index}", new DateTime(2025, 4, index), "Cty A", "0300000001", amount, tax, "");

    [Fact]
    public void Workbook_holds_declaration_appendix_and_both_statements_in_order()
    {
        using var t = new TempFolder();
        // The purchase statement gets invoice 1 and the sale statement invoice 2, so their sheets
        // can be told apart; the last argument is the period label written on each sheet.
        var bytes = GtgtWorkbookExcelExporter.Build(Model(), [Statement(1, 1000m, 80m)], [Statement(2, 25m, 2m)], "Quý 2/2025");
        File.WriteAllBytes(t.File("gtgt.xlsx"), bytes);

        var declaration = ExcelGrid.LoadFirstWorksheet(t.File("gtgt.xlsx"));
        Assert.Equal(["Kỳ tính thuế", "Quý 2/2025"], declaration[1]);
        // Each declaration row reads code, label, an empty column and the amount.
        Assert.Equal(["[22]", "Thuế GTGT còn được khấu trừ kỳ trước chuyển sang", "", "300"], declaration.Single(r => r[0] == "[22]"));
        Assert.Equal("500.5", declaration.Single(r => r[0] == "[32]-[33]")[3]);
        Assert.Equal("100.1", declaration.Single(r => r[0] == "[40]")[3]);
        var (names, appendix) = Sheet(bytes, 2);
        Assert.Equal(["Tờ khai 01-GTGT", "PL 204-2025-QH15", "BK mua vào", "BK bán ra"], names);
        // The reduced sale row holds value 50 and tax cut 1 with rates 10 and 8: 50 × (10% − 8%) =
        // 1.
        Assert.Equal(["II", "Phở bò", "50", "1", "10", "8"], appendix.Single(r => r[1] == "Phở bò"));
        // The purchase total adds 7000 + 3750 = 10750 in value and 565 + 300 = 865 in tax.
        Assert.Equal(["I", "TỔNG CỘNG MUA VÀO", "10750", "865"], appendix.Single(r => r[1] == "TỔNG CỘNG MUA VÀO"));
        // Both statements carry the period row first, under their header.
        Assert.Equal(["Kỳ lọc bảng kê", "Quý 2/2025"], Sheet(bytes, 3).Rows[1]);
        Assert.Equal(["Kỳ lọc bảng kê", "Quý 2/2025"], Sheet(bytes, 4).Rows[1]);
        // Row 2 of the sale statement is its first invoice, numbered 0000002 in the fourth column.
        Assert.Equal("0000002", Sheet(bytes, 4).Rows[2][3]);
    }

    [Theory]
    [InlineData(true, "BK mua vào", "Tên người bán")]
    [InlineData(false, "BK bán ra", "Tên người mua")]
    public void Statement_lists_invoices_with_a_totals_row(bool isPurchase, string sheet, string partnerHeader)
    {
        // Header, two invoice rows, then totals: 1000 + 250.25 = 1250.25 and 80 + 20.02 = 100.02.
        var (names, rows) = Sheet(GtgtStatementExcelExporter.Build([Statement(1, 1000m, 80m), Statement(2, 250.25m, 20.02m)], isPurchase), 1);

        Assert.Equal([sheet], names);
        Assert.Equal(partnerHeader, rows[0][5]);
        // A sequence number comes first, then the Statement values in order, with the date as
        // dd/MM/yyyy; the trailing empty value leaves no cell.
        Assert.Equal(["1", "1", "C25TAA", "0000001", "01/04/2025", "Cty A", "0300000001", "1000", "80"], rows[1]);
        Assert.Equal(["", "", "", "", "", "TỔNG CỘNG", "", "1250.25", "100.02"], rows[3]);
    }

    [Theory]
    [InlineData(false, "", "0", "2025-06-30")]
    [InlineData(true, "2025-07-15", "X", "2025-07-15")]
    public void Htkk_xml_carries_period_indicators_and_appendix(bool khongPhatSinh, string signed, string ct21, string ngayKy)
    {
        // An empty signed text leaves NgayKy at default, and the XML then carries the last day of
        // the quarter, 2025-06-30; KhongPhatSinh turns ct21 from 0 to X.
        var model = Model(khongPhatSinh, signed.Length > 0 ? DateOnly.Parse(signed, CultureInfo.InvariantCulture) : default);

        var xml = HtkkGtgtXmlExporter.Build(model);

        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
        var doc = XDocument.Parse(xml);
        XNamespace ns = "http://kekhaithue.gdt.gov.vn/TKhaiThue";
        string V(string name) => doc.Descendants(ns + name).Single().Value;
        // Quarter 2 spans 01/04 to 30/06.
        Assert.Equal(("2/2025", "01/04/2025", "30/06/2025", ngayKy), (V("kyKKhai"), V("kyKKhaiTuNgay"), V("kyKKhaiDenNgay"), V("ngayKy")));
        Assert.Equal(("0312345678", "Quán Phở", ct21), (V("mst"), V("tenNNT"), V("ct21")));
        // Amounts are whole numbers, halves away from zero.
        Assert.Equal(("300", "100", "501", "100", "0"), (V("ct22"), V("ct24"), V("ct33"), V("ct40"), V("ct43")));
        var muaVao = doc.Descendants(ns + "HH_DV_MuaVaoTrongKy").Single();
        // Purchase appendix rows get ID_1, ID_2 and so on by position.
        Assert.Equal(["ID_1", "ID_2"], muaVao.Elements(ns + "BangKeTenHHDV").Select(e => e.Attribute("ID")!.Value));
        Assert.Equal(("Dầu ăn", "10750", "865"), (muaVao.Descendants(ns + "tenHHDVMuaVao").First().Value,
            V("tongCongGiaTriHHDVMuaVao"), V("tongCongThueGTGTHHDV")));
        Assert.Equal(("Phở bò", "10", "8", "1"), (V("tenHHDV"), V("thueSuatTheoQuyDinh"), V("thueSuatSauGiam"), V("thueGTGTDuocGiam")));
        Assert.Equal("-864", V("ct9"));
    }

    [Fact]
    public void Invoice_list_exports_one_row_per_invoice_with_raw_discount_fee_and_check_result()
    {
        using var t = new TempFolder();
        // vi-VN writes decimals with a comma, so this checks that 1234.5 still comes out with a
        // point; the finally block puts back the earlier culture for later tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
        try
        {
            // Only invoice 0000001 has a buyer, so the other invoice's three buyer columns come
            // out empty.
            InvoiceHeader Invoice(string number, decimal? discount, string json, decimal? rate) => new()
            {
                InvoiceSymbol = "C25TAA", InvoiceNumber = number, InvoiceDate = new(2025, 4, 10), TotalAmountBeforeTax = 1000m,
                TotalTaxAmount = 80m, TotalAmount = 1080m, DiscountAmount = discount, CurrencyCode = "VND", ExchangeRate = rate,
                GdtInvoiceStatusText = "Hóa đơn mới", InvoiceRaw = new InvoiceRaw { RawJson = json },
                Seller = new InvoiceSeller { TaxCode = "0300000001", Name = "Cty A" },
                Buyer = number == "0000001" ? new InvoiceBuyer { TaxCode = "0312345678", CompanyName = "Quán Phở", Address = "Q1" } : null,
            };
            // The first raw JSON gives discount 50, fee 1234.5 and a check result trimmed to "Hợp
            // lệ"; exchange rate 1 fills its cell, and null leaves it blank.
            var bytes = InvoiceListExcelExporter.Build(
            [
                Invoice("0000001", null, """{ "list": { "tgtckhau": 50, "tgtphi": 1234.5, "kqkt": " Hợp lệ " } }""", 1m),
                // The stored discount wins over the raw one; unreadable raw JSON leaves its cells blank.
                Invoice("0000002", 20m, "{ \"tgtckhau\": 99, ", null),
            ], new DateTime(2025, 4, 1), new DateTime(2025, 6, 30), isPurchase: true);
            File.WriteAllBytes(t.File("list.xlsx"), bytes);

            var grid = ExcelGrid.LoadFirstWorksheet(t.File("list.xlsx"));
            Assert.Equal(["Hóa đơn mua vào"], Sheet(bytes, 1).Names);
            Assert.Equal([["DANH SÁCH HÓA ĐƠN"], ["Từ ngày 01/04/2025 đến ngày 30/06/2025"]], grid.Take(2));
            // The header has 17 columns; the second invoice's row has 16 because its check-result
            // cell is empty.
            Assert.Equal(17, grid[2].Count);
            Assert.Equal(["C25TAA", "0000001", "10/04/2025", "0300000001", "Cty A", "0312345678", "Quán Phở", "Q1",
                "1000", "80", "50", "1234.5", "1080", "VND", "1", "Hóa đơn mới", "Hợp lệ"], grid[3]);
            Assert.Equal(["C25TAA", "0000002", "10/04/2025", "0300000001", "Cty A", "", "", "",
                "1000", "80", "20", "", "1080", "VND", "", "Hóa đơn mới"], grid[4]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
