/*
 * Checks how voucher codes get their roles and which codes feed sales, and checks the dmhd
 * invoice-type catalog. VoucherCodeConfiguration combines default codes, settings and per-year
 * registrations. Sales source codes start from defaults and, before a list is saved, are checked
 * against dmct and against the year's sales in ps. InvoiceTypeCatalog loads the live dmhd rows and
 * resolves one code at a time, and VoucherCommitService normalizes a code before checking it
 * against the catalog.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using static DalraTec.Tests.VoucherRules.Fixtures;

namespace DalraTec.Tests.VoucherRules;

public class VoucherCodeTests
{
    [Fact]
    public void Roles_join_defaults_settings_and_codes_registered_for_the_year()
    {
        using var tmp = new TempFolder();
        new CompanyAccountingSettings { BusinessType = "Nhà hàng", PhieuChiMactu = " 12 " }.Save(tmp.Path, 2024);
        // Codes are trimmed. 15 joins as a PhieuNhapKho code for 2024 only, while 30, registered
        // as PhieuXuatKho, does not appear among the roles.
        VoucherCodeConfiguration.Register(tmp.Path, 2024, " 15 ", VoucherType.PhieuNhapKho);
        VoucherCodeConfiguration.Register(tmp.Path, 2024, "30", VoucherType.PhieuXuatKho);

        var roles = VoucherCodeConfiguration.Roles(tmp.Path, 2024);

        // The defaults 01, 02, 05 and 08 stay alongside the settings code 12 and the registered
        // 15.
        Assert.Equal(
            [("01", VoucherType.PhieuThuTienMat), ("02", VoucherType.PhieuChi), ("05", VoucherType.PhieuNhapKho),
             ("08", VoucherType.PhieuThu), ("12", VoucherType.PhieuChi), ("15", VoucherType.PhieuNhapKho)],
            roles.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
        Assert.DoesNotContain("15", VoucherCodeConfiguration.Roles(tmp.Path, 2025).Keys);
        // A code that already has a role cannot be registered for another, and the message names
        // the role it has.
        var error = Assert.Throws<InvalidOperationException>(
            () => VoucherCodeConfiguration.Register(tmp.Path, 2024, "12", VoucherType.PhieuThu));
        Assert.Contains("Phiếu Chi", error.Message);
    }

    [Fact]
    public void Sales_source_codes_default_until_a_checked_list_is_saved()
    {
        using var tmp = new TempFolder();
        new CompanyAccountingSettings { BusinessType = "Nhà hàng", PhieuThuMactu = "18" }.Save(tmp.Path, 2024);
        Dmct(tmp.Path, 2024, ("01", "1111"), ("08", "131"), ("18", "131"), ("19", "131"));
        // Before any list is saved, the codes are 01, 08 and the settings code 18. 19 stays out
        // even though the catalog lists it with the same TKCO, 131.
        Assert.Equal(["01", "08", "18"], VoucherCodeConfiguration.SalesSourceCodes(tmp.Path, 2024).Order());

        // A saved list is trimmed, with blanks and duplicates removed.
        VoucherCodeConfiguration.SaveSalesSourceCodes(tmp.Path, 2024, [" 08", "01", "", "01"]);
        Assert.Equal(["01", "08"], VoucherCodeConfiguration.SalesSourceCodes(tmp.Path, 2024).Order());

        // Including a posted code adds it only when the catalog has it, so 77 is ignored and 19
        // joins.
        VoucherCodeConfiguration.IncludePostedSalesCode(tmp.Path, 2024, "77");
        VoucherCodeConfiguration.IncludePostedSalesCode(tmp.Path, 2024, "19");
        Assert.Equal(["01", "08", "19"], VoucherCodeConfiguration.SalesSourceCodes(tmp.Path, 2024).Order());
    }

    [Theory]
    [InlineData(" ", "ít nhất một mã")]
    [InlineData("01,99", "Mã 99 không tồn tại")]
    [InlineData("01,21", "thành phẩm")]
    [InlineData("01,02", "Mã 02 đang dùng cho chứng từ đầu vào")]
    [InlineData("08", "Không thể bỏ mã đã có phiếu bán trong năm: 01.")]
    public void Sales_source_codes_refuse_a_wrong_list_and_write_nothing(string codes, string message)
    {
        using var tmp = new TempFolder();
        // In the catalog, 21 has TKCO 5112 and 02 is the purchase default. The ps table holds one
        // 01 sale in March, so any list without 01 is refused.
        Dmct(tmp.Path, 2024, ("01", "1111"), ("08", "131"), ("02", "1111"), ("21", "5112"));
        TestDbf.Create(tmp.File("ps2024.DBF"), "MACTU C2, NGAYGS D, CTGS C10, SOCT1 C20, TKCO C10, MATHANG C30, SOLUONG N10.2",
            TestDbf.Row(("MACTU", "01"), ("NGAYGS", new DateOnly(2024, 3, 5)), ("CTGS", "DT03"), ("SOCT1", "01"),
                ("TKCO", "5111"), ("MATHANG", "Phở"), ("SOLUONG", 1m)));

        var error = Assert.Throws<InvalidOperationException>(
            () => VoucherCodeConfiguration.SaveSalesSourceCodes(tmp.Path, 2024, codes.Split(',')));

        Assert.Contains(message, error.Message);
        // Every refusal leaves no saved file behind.
        Assert.False(File.Exists(CompanyDataLayout.ConfigFile(tmp.Path, "warehouse_sales_source_codes_2024.json")));
    }

    [Fact]
    public void Invoice_type_catalog_loads_live_codes_and_requires_one_match()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("DMHD.dbf");
        var header = TestDbf.Create(path, "MAHD C10, LOAIHD C40",
            TestDbf.Row(("MAHD", "V02"), ("LOAIHD", "Bán hàng")), TestDbf.Row(("MAHD", "01GTKT"), ("LOAIHD", "Giá trị gia tăng")),
            TestDbf.Row(("MAHD", ""), ("LOAIHD", "trống")), TestDbf.Row(("MAHD", "XX"), ("LOAIHD", "xóa")),
            TestDbf.Row(("MAHD", "DUP"), ("LOAIHD", "a")), TestDbf.Row(("MAHD", "dup"), ("LOAIHD", "b")));
        // Row 3 (XX) is soft-deleted and the blank code is dropped. DUP and dup are both kept as
        // separate entries.
        DbfWriter.SoftDeleteRecords(path, header, [3]);

        var catalog = InvoiceTypeCatalog.Load(tmp.Path);

        Assert.Equal(["01GTKT", "DUP", "dup", "V02"], catalog.Entries.Select(e => e.Code));
        // Require trims the code and ignores case, and returns the stored code and name. 6 is the
        // width limit, exactly the length of 01GTKT.
        Assert.Equal("01GTKT — Giá trị gia tăng", catalog.Require(" 01gtkt ", 6).ToString());
        var voucher = Voucher(VoucherType.PhieuChi, 1, "5", new(2024, 3, 1));
        // The voucher receives the catalog's spelling V02, its name and the given source.
        catalog.SetVoucherCode(voucher, "v02", InvoiceTypeCodeSource.Manual);
        Assert.Equal(("V02", "Bán hàng", InvoiceTypeCodeSource.Manual), (voucher.InvoiceTypeCode, voucher.InvoiceTypeName, voucher.InvoiceTypeSource));
    }

    [Theory]
    [InlineData("dup", null, "không tồn tại duy nhất")]
    [InlineData("XX", null, "không tồn tại duy nhất")]
    [InlineData(" ", null, "không tồn tại duy nhất")]
    [InlineData("01GTKT", 5, "vượt quá 5 ký tự")]
    public void Invoice_type_codes_that_are_missing_duplicated_or_too_wide_are_refused(string code, int? width, string message)
    {
        using var tmp = new TempFolder();
        TestDbf.Create(tmp.File("dmhd.DBF"), "MAHD C10, LOAIHD C40",
            TestDbf.Row(("MAHD", "01GTKT")), TestDbf.Row(("MAHD", "DUP")), TestDbf.Row(("MAHD", "Dup")));
        var catalog = InvoiceTypeCatalog.Load(tmp.Path);
        var voucher = Voucher(VoucherType.PhieuChi, 1, "5", new(2024, 3, 1));
        voucher.InvoiceTypeCode = "OLD";

        // DUP and Dup make "dup" ambiguous, XX is absent and a blank code matches nothing. 01GTKT
        // exists, but its six characters exceed a width of 5. Every failure leaves the voucher's
        // old code in place.
        var error = Assert.Throws<InvalidOperationException>(
            () => catalog.SetVoucherCode(voucher, code, InvoiceTypeCodeSource.Manual, width));

        Assert.Contains(message, error.Message);
        Assert.Equal("OLD", voucher.InvoiceTypeCode);
    }

    [Theory]
    [InlineData(null, typeof(FileNotFoundException))]
    [InlineData("MAHD C10, TEN C40", typeof(InvalidDataException))]
    [InlineData("MAHD N10, LOAIHD C40", typeof(InvalidDataException))]
    public void Invoice_type_catalog_needs_dmhd_with_its_fields(string? fields, Type error)
    {
        using var tmp = new TempFolder();
        // With no table the result is FileNotFoundException. A table that lacks LOAIHD, or has a
        // numeric MAHD, gives InvalidDataException.
        if (fields is not null) TestDbf.Create(tmp.File("dmhd.DBF"), fields);

        Assert.Throws(error, () => InvoiceTypeCatalog.Load(tmp.Path));
    }

    [Theory]
    // A purchase invoice V02 without tax is written as V03; with tax, from settings, or on a sale it stays.
    [InlineData(VoucherType.PhieuChi, InvoiceTypeCodeSource.Mapping, 0, "V03")]
    [InlineData(VoucherType.PhieuChi, InvoiceTypeCodeSource.Mapping, -5, " v02")]
    [InlineData(VoucherType.PhieuChi, InvoiceTypeCodeSource.CompanySettings, 0, " v02")]
    [InlineData(VoucherType.PhieuThu, InvoiceTypeCodeSource.Mapping, 0, " v02")]
    public void Commit_normalizes_the_purchase_code_before_checking_the_catalog(VoucherType type, InvoiceTypeCodeSource source, int tax, string expected)
    {
        using var tmp = new TempFolder();
        // The catalog holds only Z, so every commit fails, and the message shows the code as it
        // stood after normalization.
        TestDbf.Create(tmp.File("dmhd.DBF"), "MAHD C10, LOAIHD C40", TestDbf.Row(("MAHD", "Z")));
        TestDbf.Create(tmp.File("ps2024.DBF"), "MACTU C2, MAHD C10");
        var voucher = Voucher(type, 1, "123", new(2024, 3, 1));
        voucher.InvoiceTypeCode = " v02";
        voucher.InvoiceTypeSource = source;
        // A tax of -5 is not treated as no tax. A code that is not rewritten keeps its leading
        // space and lower case in the message.
        voucher.TaxBreakdowns.Add(new VoucherTaxBreakdown(10, 100, tax));

        var error = Assert.Throws<InvalidOperationException>(() => new VoucherCommitService().Commit(tmp.Path, 2024, [voucher]));

        Assert.StartsWith($"HĐ 123: Mã loại hóa đơn '{expected}'", error.Message);
    }

    [Fact]
    public void Finished_goods_vouchers_alone_skip_the_catalog_check()
    {
        using var tmp = new TempFolder();

        // With neither dmhd nor ps present, a batch made only of PhieuXuatKho vouchers passes
        // without throwing.
        InvoiceTypeCatalog.ValidateVouchers(tmp.Path, tmp.File("ps2024.DBF"), [Voucher(VoucherType.PhieuXuatKho, 1, "1", new(2024, 3, 1))]);
    }
}
