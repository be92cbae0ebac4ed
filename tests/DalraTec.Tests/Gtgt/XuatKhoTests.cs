/*
 * Tests the stock-issue support around a day's sales. It rebuilds a past day's bill of materials
 * from the receipts and the issue voucher, and lists issued and unissued days from the ps table.
 * It also covers the JSON stores for per-day dish overrides, per-day BOM snapshots and per-voucher
 * issue counts. Day5 supplies the shared ps and c1 rows, and each test changes or extends them.
 * Stores are saved to and reloaded from a temporary company folder; the override and done stores
 * throw InvalidDataException on a broken file.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using static DalraTec.Tests.Gtgt.GtgtData;

namespace DalraTec.Tests.Gtgt;

public class XuatKhoTests
{
    private static readonly DateOnly Day = new(2025, 5, 5);

    /// <summary>
    /// One BP01 component on account 1521 with the given quantity per dish; components compare
    /// equal by value.
    /// </summary>
    private static BomComponent Comp(decimal qty) => new("Bánh phở", "kg", qty) { MaterialCode = "BP01", MaterialAccount = "1521" };

    /// <summary>
    /// Each dish gets a single BP01 component, so tests read its quantity from Components[0].
    /// </summary>
    private static DishBomStore Bom(params (string Dish, decimal Qty)[] dishes)
    {
        var store = new DishBomStore();
        foreach (var (dish, qty) in dishes) store.Set(new DishBom { Dish = dish, Components = [Comp(qty)] });
        return store;
    }

    /// <summary>Receipts of the day sell 3 + 2 bowls of dish PB; the issue voucher takes 2.5 kg BP01 and 0.75 kg TB01.</summary>
    private static (List<DbfRecord> Ps, List<DbfRecord> C1) Day5()
    {
        // Two receipts, MACTU 01 and 08, credit 5112 for dish PB, the second written in lower
        // case. Three MACTU 10 lines of voucher 3 issue materials against PB, and a voucher 4 line
        // the next day issues TB01 for BUN.
        List<DbfRecord> ps =
        [
            Ps("01", Day, "1111", "5112", 150000m, c1Co: "PB", item: "Phở bò", qty: 3m, ctgs: "1", soCt1: "0000001"),
            Ps("08", Day, "1111", "5112", 100000m, c1Co: "pb", item: "Phở bò", qty: 2m, ctgs: "2", soCt1: "0000002"),
            Ps("10", Day, "154", "1521", c1No: "PB", c1Co: "BP01", qty: 1m, ctgs: "3"),
            Ps("10", Day, "154", "1521", c1No: "PB", c1Co: "BP01", qty: 1.5m, ctgs: "3"),
            Ps("10", Day, "154", "1561", c1No: "PB", c1Co: "TB01", qty: 0.75m, ctgs: "3"),
            Ps("10", Day.AddDays(1), "154", "1561", c1No: "BUN", c1Co: "TB01", qty: 9m, ctgs: "4"),
        ];
        // The c1 order matters: the refusal cases remove dish PB at index 0 and material TB01 at
        // index 2.
        return (ps, [C1("154", "PB", "Phở bò", "bát"), C1("1521", "BP01", "Bánh phở"), C1("1561", "TB01", "Thịt bò")]);
    }

    [Fact]
    public void Backfill_rebuilds_a_past_days_bom_from_its_receipts_and_issue_voucher()
    {
        using var t = new TempFolder();
        var (psRows, c1Rows) = Day5();
        TestDbf.Create(t.File("ps2025.DBF"), PsFields, psRows.ToArray());
        CreateC1(t.File("c12025.DBF"), c1Rows.ToArray());

        // The two receipts, with PB in either case, count as one dish: 3 + 2 = 5 bowls. BP01 1 +
        // 1.5 = 2.5 kg gives 0.5 per bowl, and TB01 0.75 kg gives 0.15.
        var ok = XuatKhoBomSnapshotBackfill.TryBuildForDate(DbfReader.EnumerateRecords(t.File("ps2025.DBF")).ToList(),
            DbfReader.EnumerateRecords(t.File("c12025.DBF")).ToList(), 2025, Day, out var bom, out var reason);

        Assert.True(ok, reason);
        Assert.True(bom.TryGet("Phở bò", out var pho));
        Assert.Equal([("BP01", "1521", "Bánh phở", 0.5m), ("TB01", "1561", "Thịt bò", 0.15m)],
            pho.Components.Select(c => (c.MaterialCode, c.MaterialAccount, c.Material, c.QtyPerDish)));
    }

    [Theory]
    [InlineData("other day", "không có dòng bán thành phẩm 5112")]
    [InlineData("dish not in c1", "món bán thiếu mã chi tiết")]
    [InlineData("other issue code", "phiếu xuất không có dòng")]
    [InlineData("issue for unsold dish", "phiếu xuất có mã món không khớp")]
    [InlineData("material not in c1", "không tìm thấy mã NVL TB01 thuộc TK 1561")]
    public void Backfill_refuses_a_day_it_cannot_rebuild_whole(string scenario, string reasonStart)
    {
        var (ps, c1) = Day5();
        // Two days later, 7 May, there are no 5112 sales; the only row after 5 May is the 6 May
        // issue line.
        var date = scenario == "other day" ? Day.AddDays(2) : Day;
        // Dropping index 0 leaves the sold dish PB without a c1 code.
        if (scenario == "dish not in c1") c1.RemoveAt(0);
        // An issue line for BUN, a dish with no receipts that day, puts an unmatched dish code in
        // the voucher.
        if (scenario == "issue for unsold dish") ps.Add(Ps("10", Day, "154", "1521", c1No: "BUN", c1Co: "BP01", qty: 1m));
        if (scenario == "material not in c1") c1.RemoveAt(2);

        // With issue code 11, none of the day's MACTU 10 lines are found.
        var ok = XuatKhoBomSnapshotBackfill.TryBuildForDate(ps, c1, 2025, date, out var bom, out var reason,
            issueMactu: scenario == "other issue code" ? "11" : "10");

        Assert.False(ok);
        Assert.StartsWith(reasonStart, reason);
        // On refusal the output BOM stays empty and is not partly filled.
        Assert.Empty(bom.All);
    }

    [Fact]
    public void History_lists_issued_days_newest_first_and_the_revenue_days_still_to_issue()
    {
        using var t = new TempFolder();
        var (ps, _) = Day5();
        var day3 = Day.AddDays(3);
        // 8 May has a 5112 sale and no issue, so it is listed as still to issue. 9 May's sale is
        // on 5113 and its issue line is soft-deleted, so that day appears in neither list.
        ps.Add(Ps("01", day3, "1111", "5112", 50000m, item: "Phở bò", qty: 1m));
        ps.Add(Ps("01", Day.AddDays(4), "1111", "5113", 50000m, item: "Phở bò", qty: 1m));
        ps.Add(Ps("10", Day.AddDays(4), "154", "1521", c1No: "PB", c1Co: "BP01", qty: 1m));
        var header = TestDbf.Create(t.File("ps2025.DBF"), PsFields, ps.ToArray());
        // This marks the last row, the 9 May issue line, as deleted in the file.
        DbfWriter.SoftDeleteRecords(t.File("ps2025.DBF"), header, [ps.Count - 1]);

        var history = XuatKhoHistoryReader.Load(t.File("ps2025.DBF"));

        // Issued days run newest first with their CTGS and line count: 6 May voucher 4 with one
        // line, then 5 May voucher 3 with three.
        Assert.Equal([(Day.AddDays(1), "4", 1), (Day, "3", 3)], history.IssuedDays.Select(d => (d.Date, d.Ctgs, d.LineCount)));
        Assert.Equal([day3], history.NotIssuedDates);
        // Of the day's two receipts only the second has no issue yet.
        var first = PhieuThuVoucherReader.Build(ps, 2025, Day)[0];
        // The callback reports one issue for the first receipt's key and none for others, so 5 May
        // still has one receipt pending; 8 May is not among the issued dates passed in and does
        // not appear.
        var pending = XuatKhoHistoryReader.CountPendingVouchers(ps, 2025, history.IssuedDates,
            key => key == first.Key ? 1 : 0);
        Assert.Equal(KeyValuePair.Create(Day, 1), Assert.Single(pending));
    }

    [Fact]
    public void Override_store_keeps_each_days_dish_override_across_save_and_load()
    {
        using var t = new TempFolder();
        var store = new XuatKhoBomOverrideStore();
        // Overrides are keyed by day and dish. The lookup ignores case, so PHỞ BÒ finds Phở bò and
        // bún removes Bún.
        store.Set(Day, "Phở bò", [Comp(0.25m)]);
        store.Set(Day.AddDays(1), "Bún", [Comp(0.1m)]);
        store.Save(t.Path);

        var loaded = XuatKhoBomOverrideStore.Load(t.Path);

        Assert.True(loaded.TryGet(Day, "PHỞ BÒ", out var comps));
        Assert.Equal(Comp(0.25m), Assert.Single(comps));
        // An override for one dish on a day gives none for another dish that day.
        Assert.False(loaded.HasOverride(Day.AddDays(1), "Phở bò"));
        loaded.Remove(Day.AddDays(1), "bún");
        loaded.Save(t.Path);
        Assert.Empty(XuatKhoBomOverrideStore.Load(t.Path).ForDate(Day.AddDays(1)));
        // A truncated file written by hand makes Load throw.
        File.WriteAllText(CompanyDataLayout.ConfigFile(t.Path, "xuatkho_dinhmuc_override.json"), "{ \"20250505\": [");
        Assert.Throws<InvalidDataException>(() => XuatKhoBomOverrideStore.Load(t.Path));
    }

    [Fact]
    public void Snapshot_store_keeps_the_bom_used_that_day_ahead_of_the_current_one()
    {
        using var t = new TempFolder();
        var snapshots = new XuatKhoBomSnapshotStore();
        snapshots.Set(Day, Bom(("Phở bò", 0.2m), ("Bún", 0.3m)), ["phở bò", "Không có", " "]);
        snapshots.Save(t.Path);

        var loaded = XuatKhoBomSnapshotStore.Load(t.Path);

        // Snapshots are kept per day, and 6 May has none.
        Assert.False(loaded.TryGet(Day.AddDays(1), out _));
        Assert.True(loaded.TryGet(Day, out var used));
        // The merge keeps the snapshot's 0.2 for Phở bò, named in the stored list without regard
        // to case. Bún takes 0.1 from the current BOM even though the snapshot held 0.3 for it.
        var merged = XuatKhoBomSnapshotStore.WithFallback(used, Bom(("Phở bò", 0.4m), ("Bún", 0.1m)));
        Assert.Equal([("Bún", 0.1m), ("Phở bò", 0.2m)],
            merged.All.Select(b => (b.Dish, b.Components[0].QtyPerDish)).OrderBy(b => b.Dish));
    }

    [Fact]
    public void Done_store_counts_issues_and_moves_counts_kept_under_old_keys()
    {
        using var t = new TempFolder();
        var (ps, _) = Day5();
        // The voucher is given an invoice key, and the older file counts it under LegacyKey.
        var voucher = PhieuThuVoucherReader.Build(ps, 2025, Day)[0] with { InvoiceKey = "0000001|C25TAA|" };
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(t.Path));
        // An older file: no count, the time under IssuedAtUtc, and the key of the earlier version.
        File.WriteAllText(CompanyDataLayout.ConfigFile(t.Path, "xuatkho_done.json"),
            $$"""[ { "Key": "{{voucher.LegacyKey}}", "IssuedAtUtc": "2025-05-05T00:00:00Z" }, { "Count": 3 } ]""");

        var store = XuatKhoDoneStore.Load(t.Path);
        // X and x count as two issues of one key, and Unmark leaves Y not issued.
        store.MarkIssued("2025|X");
        store.MarkIssued("2025|x");
        store.MarkIssued("2025|Y");
        store.Unmark("2025|Y");

        // The legacy entry, which has no count, moves to the voucher's Key as one issue and
        // returns true; LegacyKey then counts 0.
        Assert.True(store.MigrateLegacyKeys([voucher]));
        store.Save(t.Path);
        var loaded = XuatKhoDoneStore.Load(t.Path);
        Assert.Equal((1, 0, 2, false), (loaded.GetCount(voucher.Key), loaded.GetCount(voucher.LegacyKey),
            loaded.GetCount("2025|X"), loaded.IsIssued("2025|Y")));
        // A non-numeric Count makes Load throw.
        File.WriteAllText(CompanyDataLayout.ConfigFile(t.Path, "xuatkho_done.json"), """[ { "Key": "2025|X", "Count": "hai" } ]""");
        Assert.Throws<InvalidDataException>(() => XuatKhoDoneStore.Load(t.Path));
    }
}
