/*
 * Checks the numbering helpers that read the year's ps table. CtgsNumberGenerator gives the next
 * CTGS and SOCT1 numbers for a voucher code and month. PurchaseReceiptNumbering gives draft
 * purchase vouchers PN numbers based on posted history. In each case here, soft-deleted rows are
 * left out.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using static DalraTec.Tests.VoucherRules.Fixtures;

namespace DalraTec.Tests.VoucherRules;

public class NumberingTests
{
    private const string PsFields = "MACTU C2, THANG C2, CTGS C10, SOCT1 C20";

    private static DbfRecord Ps(string mactu, string thang, string ctgs, string soct1 = "") =>
        TestDbf.Row(("MACTU", mactu), ("THANG", thang), ("CTGS", ctgs), ("SOCT1", soct1));

    [Fact]
    public void Next_ctgs_follows_the_greatest_live_number_of_the_code_and_month()
    {
        using var tmp = new TempFolder();
        var ps = tmp.File("ps2024.DBF");
        // With no ps file at all, the first number is XK01.
        Assert.Equal("XK01", CtgsNumberGenerator.GetNextCtgs(ps, "10", "03", "XK"));
        var header = TestDbf.Create(ps, PsFields,
            Ps("10", "03", "xk05"), Ps("10", "03", "7"), Ps("10", "03", "XK20"), Ps("10", "04", "XK30"),
            Ps("06", "03", "XK40"), Ps("10", "03", "PC09"));
        // Row 2 (XK20) is soft-deleted. Of the remaining code 10 rows for March, "xk05" and the
        // bare "7" count and PC09 does not, since counting it would give XK10. The greatest is 7,
        // so the next is XK08 and a batch of two is XK08, XK09. An offset of 93 gives 7 + 93 =
        // 100, which grows past two digits to XK100.
        DbfWriter.SoftDeleteRecords(ps, header, [2]);

        Assert.Equal("XK08", CtgsNumberGenerator.GetNextCtgs(ps, "10", "03", "XK"));
        Assert.Equal(["XK08", "XK09"], CtgsNumberGenerator.GetNextCtgsBatch(ps, "10", "03", "XK", 2));
        Assert.Equal("XK100", CtgsNumberGenerator.GetNextCtgs(ps, "10", "03", "XK", 93));
    }

    [Fact]
    public void SoCt1_numbers_continue_past_posted_and_kept_ones()
    {
        using var tmp = new TempFolder();
        var ps = tmp.File("ps2024.DBF");
        var header = TestDbf.Create(ps, PsFields,
            Ps("02", "03", "PC03", "05"), Ps("02", "03", "PC03", "abc"), Ps("02", "03", "PC03", "12"),
            Ps("02", "04", "PC04", "40"), Ps("01", "03", "PT03", "50"));
        // Row 2 (SOCT1 12) is soft-deleted and "abc" is not a number. The only existing SOCT1 for
        // code 02 in March is therefore 5, and the next one is 06.
        DbfWriter.SoftDeleteRecords(ps, header, [2]);

        Assert.Equal("06", CtgsNumberGenerator.GetNextSoCt1(ps, "02", "03"));
        var existing = CtgsNumberGenerator.ExistingSoCt1Numbers(ps, "02", "03");
        Assert.Equal([5], existing);
        // Numbering continues past both the existing 5 and the kept " 07", which is trimmed to
        // "07". The blanks get 08 and 09 in order, "x" stays as given, and after 99 the next is
        // "100".
        Assert.Equal(["08", "07", "09", "x"], CtgsNumberGenerator.AssignSoCt1Sequence(["", " 07", " ", "x"], existing));
        Assert.Equal("100", CtgsNumberGenerator.AssignSoCt1Sequence([""], [99])[0]);
    }

    [Fact]
    public void Receipt_numbers_skip_posted_ones_and_reuse_a_later_posted_base()
    {
        using var tmp = new TempFolder();
        TestDbf.Create(tmp.File("ps2024.DBF"), "MACTU C2, SOHD C10, NGAYHD D, SOCT2 C10, NGAYCT2 D, HOTEN2 C30, DONVI2 C30",
            Posted("02", "100", new(2024, 3, 10), "PN07"), Posted("05", "200", new(2024, 3, 20), "PN9B"),
            Posted("02", "300", new(2024, 2, 5), "PN30"));
        var late = Voucher(VoucherType.PhieuChi, 1, "50", new(2024, 3, 25), "Công ty B");
        var early = Voucher(VoucherType.PhieuNhapKho, 2, "60", new(2024, 3, 5));
        var early2 = Voucher(VoucherType.PhieuChi, 3, "65", new(2024, 3, 5));
        var kept = Voucher(VoucherType.PhieuChi, 4, "70", new(2024, 3, 5));
        kept.Lines[0].PurchaseReceipt = new("pn12", new(2024, 3, 1), "", "Kho 2");
        var april = Voucher(VoucherType.PhieuChi, 5, "80", new(2024, 4, 2));
        var sale = Voucher(VoucherType.PhieuThu, 6, "90", new(2024, 3, 25));

        PurchaseReceiptNumbering.Apply([late, early, early2, kept, april, sale],
            PurchaseReceiptHistoryReader.Load(tmp.Path, 2024));

        // March history holds PN07 (10 March) and PN9B, and the kept pn12 raises the base, so the
        // late voucher gets PN13. The two 5 March vouchers come before the posted PN07 and take
        // its base with letters, PN7A and PN7B. April starts again at PN01, February's PN30 has no
        // effect, and the sale gets no receipt.
        Assert.Equal(["PN13", "PN7A", "PN7B", "pn12", "PN01", ""],
            new[] { late, early, early2, kept, april, sale }.Select(v => v.Lines[0].PurchaseReceipt.Number));
        // The voucher-level receipt copies the line's receipt. A new one has the number, the
        // voucher date and the customer name; a kept receipt is unchanged.
        Assert.Equal(new PurchaseReceipt("PN13", new(2024, 3, 25), "Công ty B", ""), late.PurchaseReceipt);
        Assert.Equal(new PurchaseReceipt("pn12", new(2024, 3, 1), "", "Kho 2"), kept.PurchaseReceipt);
    }

    private static DbfRecord Posted(string mactu, string sohd, DateOnly date, string soct2) => TestDbf.Row(
        ("MACTU", mactu), ("SOHD", sohd), ("NGAYHD", date), ("SOCT2", soct2), ("NGAYCT2", date), ("HOTEN2", "NCC"), ("DONVI2", ""));
}
