/*
 * Tests scanning ps postings for C1 and C2 codes that are missing or not listed for their account,
 * and repairing a wrong C1 code, with refusals that leave the file as it was. Company marks 156 as
 * using C1 in tk, so the postings crediting 156 are checked.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class C1PostingGapTests
{
    private static readonly DateOnly Day = new(2024, 6, 3);

    private static string Company(TempFolder dir)
    {
        Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "A", "bút"), Books.Item("156", "B", "bút xanh"));
        // B has a C2 row, so a posting on 156/B needs a listed C2 code.
        Books.Table(dir, "c22024.DBF", Books.C2, TestDbf.Row(("MATK", "156"), ("MAC1", "B"), ("MAC2", "B1")));
        Books.Table(dir, "tk2024.DBF", Books.Tk, Books.Account("156", true), Books.Account("632", false));
        // Records: 0 credits 156 with unknown XX, 1 with no code, 2 with B and an unlisted C2 ZZ,
        // 3 with XX but amount 0, and 4 debits 156 with a valid A.
        return Books.Table(dir, "ps2024.DBF", Books.Ps,
            Books.Post("06", "632", "", "156", "XX", 1, 100, Day),
            Books.Post("06", "632", "", "156", "", 1, 50, Day),
            Books.Post("06", "632", "", "156", "B", 1, 70, Day, c2Co: "ZZ"),
            Books.Post("06", "632", "", "156", "XX", 1, 0, Day),
            Books.Post("02", "156", "A", "331", "", 1, 10, Day));
    }

    [Fact]
    public void Scan_finds_the_gaps_and_repair_rewrites_a_wrong_code()
    {
        using var dir = new TempFolder();
        var ps = Company(dir);

        var gaps = C1PostingGapScanner.Scan(dir.Path, 2024);

        // Record 3 repeats the bad XX code yet is not reported; its amount is 0.
        Assert.Equal([(0, C1PostingGapKind.C1, "C1 Có XX không có trong TK 156"), (1, C1PostingGapKind.C1, "Thiếu C1 Có TK 156"),
            (2, C1PostingGapKind.C2, "C2 Có 'ZZ' không thuộc TK 156, C1 B")], gaps.Select(g => (g.RecordIndex, g.Kind, g.Reason)));
        // Only the wrong-code gap can be repaired; the missing code and the C2 gap cannot.
        Assert.Equal([true, false, false], gaps.Select(C1PostingGapRepairService.CanRepair));

        // The choice "xx" → "a" matches XX and writes A; one line changes and two gaps remain.
        var result = C1PostingGapRepairService.Repair(dir.Path, 2024, [gaps[0]], [new("156", "Có", "xx", "a")]);

        Assert.Equal((1, 2), (result.UpdatedLines, result.RemainingGaps));
        Assert.Equal("A", Books.Live(ps)[0].GetString("C1CO"));
    }

    [Fact]
    public void Repair_refuses_bad_choices_and_stale_gaps_without_writing()
    {
        using var dir = new TempFolder();
        var ps = Company(dir);
        var gaps = C1PostingGapScanner.Scan(dir.Path, 2024);
        var before = File.ReadAllBytes(ps);

        // The missing-code gap is refused, as is replacing XX with Q, which is not in the catalog.
        Assert.Throws<InvalidOperationException>(() => C1PostingGapRepairService.Repair(dir.Path, 2024, [gaps[1]], []));
        Assert.Throws<InvalidOperationException>(() => C1PostingGapRepairService.Repair(dir.Path, 2024, [gaps[0]], [new("156", "Có", "XX", "Q")]));
        // B needs a C2 code the line lacks: the check after writing fails and the file is restored.
        Assert.Throws<InvalidOperationException>(() => C1PostingGapRepairService.Repair(dir.Path, 2024, [gaps[0]], [new("156", "Có", "XX", "B")]));
        Assert.Equal(before, File.ReadAllBytes(ps));

        // Changing record 0's amount after the scan makes the gap stale, and the repair reports
        // the change.
        DbfWriter.OverwriteFieldValues(ps, DbfReader.ReadHeader(ps), [(0, "SOTIEN", (object?)120m)]);
        var ex = Assert.Throws<InvalidOperationException>(() => C1PostingGapRepairService.Repair(dir.Path, 2024, [gaps[0]], [new("156", "Có", "XX", "A")]));
        Assert.Contains("đã thay đổi", ex.Message);

        File.Delete(dir.File("tk2024.DBF"));
        // Scanning needs the tk table; without it the scan throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => C1PostingGapScanner.Scan(dir.Path, 2024));
    }
}
