/*
 * Builds a staging database through the GtgtData helpers and checks the GTGT appendix path.
 * GtgtAppendixSource or GtgtPostedAccountingSource reads a quarter's lines, and
 * GtgtAppendixAggregator groups them into purchase and sales rows and splits a group back into
 * per-invoice contributions. The company tables ps and c1 limit lines to invoices still posted and
 * name purchases by their C1 item. GtgtPostedVoucherLookup groups the ps rows of chosen invoices
 * into labelled vouchers. Direction 1 selects purchases and 2 selects sales; other directions, or
 * quarters out of range, throw.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using static DalraTec.Tests.Gtgt.GtgtData;

namespace DalraTec.Tests.Gtgt;

public class GtgtAppendixTests
{
    /// <summary>
    /// This date falls inside quarter 2 and is used for several postings.
    /// </summary>
    private static readonly DateOnly May2 = new(2025, 5, 2);

    /// <summary>Quarter 2 of 2025: one purchase, two sales of the same dish, and a sale of July.</summary>
    private static (long P1, long S1, long S2) Seed(string dbPath)
    {
        using var db = Staging(dbPath);
        // Lines carry 300 + 560 (0.08 read as 8%) + 100 = 960; the invoice says 965, so the
        // 7,000 line without a stored tax takes the 5.
        var p1 = AddInvoice(db, InvoiceDirection.Purchase, "0000001", new(2025, 4, 10), 965m, "0300000001",
            Line("Gạo  tẻ", 3750m, 8m, 300m), Line("Dầu ăn", 7000m, 0.08m), Line("Phí vận chuyển", 1000m, 10m, 100m));
        // Sale s1 has one 25 line at 8% and an invoice tax of 2.
        var s1 = AddInvoice(db, InvoiceDirection.Sales, "0000002", new(2025, 5, 5), 2m, "0400000001", Line("Phở bò", 25m, 8m));
        // 23:00 on 30 June is still inside quarter 2; the dish name has extra spaces, and the
        // second line has no rate.
        var s2 = AddInvoice(db, InvoiceDirection.Sales, "0000003", new(2025, 6, 30, 23, 0, 0), 2m, "",
            Line(" Phở   bò ", 25m, 8m), Line("Nước", 100m, null));
        // The July sale falls outside the quarter and is not read.
        AddInvoice(db, InvoiceDirection.Sales, "0000004", new(2025, 7, 1), 80m, "", Line("Phở bò", 1000m, 8m));
        return (p1, s1, s2);
    }

    [Fact]
    public void Appendix_from_staging_aggregates_the_quarter_and_splits_it_by_invoice()
    {
        using var t = new TempFolder();
        var (p1, s1, s2) = Seed(t.File("staging.db"));

        var lines = GtgtAppendixSource.ReadLines(t.File("staging.db"), 2, 2025);
        // Aggregate returns the purchase (muaVao) rows and the sales (banRa) rows.
        var (muaVao, banRa) = GtgtAppendixAggregator.Aggregate(lines);

        // Dầu ăn takes its 560 plus the 5 gap, giving 565, and "Gạo  tẻ" is grouped under its
        // single-spaced name.
        Assert.Equal([new GtgtMuaVaoRow("Dầu ăn", 7000m, 565m), new GtgtMuaVaoRow("Gạo tẻ", 3750m, 300m)], muaVao);
        // Both sales add into one Phở bò row with base 50 and rate 8, and the rateless Nước line
        // gives no row.
        Assert.Equal([new GtgtBanRaRow("Phở bò", 50m, 1m, 10, 8)], banRa);
        // Each invoice keeps its own lines; the running rounding gives the 1 to the first invoice.
        Assert.Equal([new(s1, 25m, 1m), new(s2, 25m, 0m)], GtgtAppendixAggregator.GetInvoiceContributions(lines, "phở bò", 2));
        // Direction 1 selects purchases.
        Assert.Equal([new(p1, 7000m, 565m)], GtgtAppendixAggregator.GetInvoiceContributions(lines, "Dầu ăn", 1));
    }

    [Fact]
    public void Appendix_with_company_folder_keeps_only_invoices_still_posted_in_ps()
    {
        using var t = new TempFolder();
        var (p1, _, _) = Seed(t.File("staging.db"));
        var ps = t.File("ps2025.DBF");
        var header = TestDbf.Create(ps, PsFields,
            Ps("02", May2, sohd: "0000001", xeri: "C25TAA", mst: "0300000001"),
            Ps("01", May2, sohd: "0000002", xeri: "C25TAA", mst: "0400000001"));
        // Soft-deleting the ps row of invoice 0000002 makes s1 count as no longer posted.
        DbfWriter.SoftDeleteRecords(ps, header, [1]);

        var lines = GtgtAppendixSource.ReadLines(t.File("staging.db"), t.Path, 2, 2025);

        // Only p1's three lines remain: s1's ps row is deleted, and s2 has no ps row at all.
        Assert.Equal(3, lines.Count);
        Assert.All(lines, l => Assert.Equal(p1, l.SourceInvoiceHeaderId));
        // No ps table: nothing counts as posted.
        Assert.Empty(GtgtAppendixSource.ReadLines(t.File("staging.db"), t.File("none"), 2, 2025));
    }

    [Fact]
    public void Appendix_from_posted_snapshot_allocates_tax_lines_and_names_purchases_by_c1()
    {
        using var t = new TempFolder();
        using (var db = Staging(t.File("staging.db")))
            AccountingSnapshotStore.ReplaceMany(db,
            [
                Voucher(11, VoucherType.PhieuChi, "0000011", "0300000002", May2,
                    VLine("Thịt bò", "1561", 1000m, 8m, "TB01"), VLine("Rau", "1561", 2000m, 8m),
                    VLine("Thuế GTGT 8%", "1331", 241m, 8m, tax: true), VLine("Bia", "1561", 1080m, 8m, included: 80m),
                    VLine("Khăn", "1561", 500m, 10m), VLine("Thuế GTGT 10%", "1331", 50m, 10m, tax: true)),
                // Its C1 code is found only on the posted ps rows (same accounts and amounts).
                Voucher(12, VoucherType.PhieuChi, "0000012", "0300000003", new(2025, 6, 1),
                    VLine("Cá", "1561", 500m, 8m), VLine("Thuế GTGT", "1331", 40m, 8m, tax: true)),
                Voucher(13, VoucherType.PhieuThu, "0000013", "0400000001", May2, VLine("Phở", "1111", 100m, 8m)),
                Voucher(14, VoucherType.PhieuChi, "0000014", "0300000002", new(2025, 7, 2), VLine("Rau", "1561", 9m, 8m)),
            ]);
        // The ps rows give voucher 12 its item code CA01 and place voucher 14 in July.
        TestDbf.Create(t.File("ps2025.DBF"), PsFields,
            Ps("02", May2, "1561", "331", 1000m, "TB01", sohd: "0000011", xeri: "C25TBB", mst: "0300000002"),
            Ps("02", new(2025, 6, 1), "1561", "331", 500m, "CA01", item: "Cá", sohd: "0000012", xeri: "C25TBB", mst: "0300000003"),
            Ps("02", new(2025, 6, 1), "1331", "331", 40m, sohd: "0000012", xeri: "C25TBB", mst: "0300000003"),
            Ps("02", new(2025, 7, 2), "1561", "331", 9m, sohd: "0000014", xeri: "C25TBB", mst: "0300000002"));
        // The C1 catalogue names CA01 under account 1561 as "Cá basa".
        CreateC1(t.File("c12025.DBF"), C1("1561", "CA01", "Cá basa"));

        var read = GtgtPostedAccountingSource.Read(t.File("staging.db"), 2, 2025, t.File("ps2025.DBF"), t.File("c12025.DBF"));

        // Only vouchers 11 and 12 are counted; these are the two purchases dated inside quarter 2
        // that have ps rows.
        Assert.Equal(2, read.VoucherCount);
        Assert.Equal([11L, 12L], read.InvoiceIds.Order());
        // 241 over bases 1,000 and 2,000: 80, then the remainder 161; the gross 1,080 line is
        // net of its own 80; the 10% tax goes to its own rate's base.
        Assert.Contains(read.Lines, l => l is { ItemName: "Khăn", Amount: 500m, TaxAmount: 50m, TaxRate: 10m });
        var (muaVao, banRa) = GtgtAppendixAggregator.Aggregate(read.Lines);
        // Purchases group by item name, except the C1-named one, whose GroupKey joins "C1", the
        // account and the code.
        Assert.Equal(
        [
            new GtgtMuaVaoRow("Bia", 1000m, 80m), new GtgtMuaVaoRow("Cá basa", 500m, 40m) { GroupKey = "C1|1561|CA01" },
            new GtgtMuaVaoRow("Rau", 2000m, 161m), new GtgtMuaVaoRow("Thịt bò", 1000m, 80m),
        ], muaVao);
        Assert.Empty(banRa);
        // With a group key given, the name argument is empty, and the key alone picks voucher 12's
        // Cá line.
        Assert.Equal([new(12, 500m, 40m)], GtgtAppendixAggregator.GetInvoiceContributions(read.Lines, "", 1, "C1|1561|CA01"));
    }

    [Fact]
    public void Posted_voucher_lookup_groups_ps_rows_of_the_asked_invoices_into_vouchers()
    {
        using var t = new TempFolder();
        var ps = t.File("ps2025.DBF");
        // This local helper fills ps rows for invoice 0000021 by default, and only the 1561 rows
        // carry the C1 code TB01.
        DbfRecord Row(string mactu, DateOnly day, string tkNo, decimal amount, string ctgs, string soCt1, string sohd = "0000021")
            => Ps(mactu, day, tkNo, "331", amount, tkNo == "1561" ? "TB01" : "", item: "Thịt bò", qty: 2m, ctgs: ctgs,
                soCt1: soCt1, sohd: sohd, xeri: "C25TAA", mst: "0300000009");
        var header = TestDbf.Create(ps, PsFields,
            Row("02", new(2025, 5, 3), "1561", 1000m, "5", "0000005"), Row("02", new(2025, 5, 3), "1331", 80m, "5", "0000005"),
            Row("05", May2, "1561", 1000m, "6", ""), Row("99", May2, "1561", 1m, "7", ""), Row("02", May2, "1561", 2m, "8", ""),
            Row("02", May2, "1561", 3m, "9", "", sohd: "0000022"));
        DbfWriter.SoftDeleteRecords(ps, header, [4]);

        // The key is the invoice number, series and tax code joined by "|", with the series given
        // here in lower case.
        var found = GtgtPostedVoucherLookup.Read(t.Path, 2025, ["0000021|c25taa|0300000009"]);

        var vouchers = Assert.Single(found.Values);
        // The 99 row, the deleted row and the other invoice's row are all left out. The 05 row is
        // labelled with its ctgs 6, and the 02 voucher with its soCt1 0000005.
        Assert.Equal(["NK 6", "PC 0000005"], vouchers.Select(v => v.Label));
        // The result is keyed by the upper-cased series, and the same list object is stored under
        // that key.
        Assert.Same(vouchers, found["0000021|C25TAA|0300000009"]);
        // Lines are numbered from 1 in row order, and the 1331 tax line has no C1 code.
        Assert.Equal([(1, "1561", "TB01", 1000m), (2, "1331", "", 80m)],
            vouchers[1].Lines.Select(l => (l.LineNumber, l.DebitAccount, l.DebitC1, l.Amount)));
        Assert.Equal(2m, vouchers[1].Lines[0].Quantity);
        // A folder without a ps table gives an empty result.
        Assert.Empty(GtgtPostedVoucherLookup.Read(t.File("none"), 2025, ["0000021|C25TAA|0300000009"]));
    }

    [Fact]
    public void Appendix_rejects_a_direction_or_quarter_out_of_range()
    {
        // Direction 3 is neither purchases nor sales.
        Assert.Throws<ArgumentOutOfRangeException>(() => GtgtAppendixAggregator.GetInvoiceContributions([], "Phở", 3));
        // Quarter 5 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => GtgtAppendixSource.ReadLines("staging.db", 5, 2025));
    }
}
