/*
 * Tests merging one C1 code into another within an account. Analyze reads the c1 and ps tables and
 * the dish BOM and revenue map JSON files in the config folder, and returns a plan with counts,
 * new balances, warnings and blocking issues; Apply then backs up the tables and rewrites
 * postings, the catalog row and the JSON references. Company gives codes A and B under 156 and one
 * purchase posting on A.
 */
using System.Text.Json.Nodes;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class C1MergeTests
{
    private static readonly DateOnly March = new(2024, 3, 1);

    private static (string C1, string Ps, string Config) Company(TempFolder dir, params DbfRecord[] extra)
    {
        // A is 10 at 100 (value 1000) and B is 30 at 140 (value 4200); the differing prices raise
        // the price warning.
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1, [
            Books.Item("156", "A", "bút đỏ", ton: 10, gia: 100, tonc: 10, duno: 1000),
            Books.Item("156", "B", "bút xanh", ton: 30, gia: 140, tonc: 30, duno: 4200),
            .. extra]);
        // One purchase of 5 units of A for 500, with an invoice number and item name, gives the
        // one posted line, invoice and item name the plan counts.
        var ps = Books.Table(dir, "ps2024.DBF", Books.Ps,
            Books.Post("02", "156", "A", "331", "", 5, 500, March, "bút đỏ", "0000123"));
        var config = Directory.CreateDirectory(Path.Combine(dir.Path, "config")).FullName;
        return (c1, ps, config);
    }

    [Fact]
    public void Analyze_then_apply_moves_postings_balances_and_references()
    {
        using var dir = new TempFolder();
        var (c1, ps, config) = Company(dir);
        File.WriteAllText(Path.Combine(config, "dish_bom_2024.json"),
            """[{"Dish":"phở","Components":[{"Material":"bút đỏ","MaterialCode":"A","MaterialAccount":"156","Unit":"cái","QtyPerDish":1}]}]""");
        File.WriteAllText(Path.Combine(config, "revenue_c1_map_2024.json"),
            """[{"Keyword":"but","C1Code":"A","ProductName":"bút đỏ","RevenueAccount":"5111"}]""");

        // The source "a" matches code A.
        var plan = C1MergeService.Analyze(dir.Path, 2024, "156", "a", "B");

        Assert.True(plan.CanApply, string.Join("; ", plan.BlockingIssues));
        Assert.Equal((1, 1, 1, 1, 1), (plan.PostedLines, plan.PostedInvoices, plan.PostedItemNames, plan.BomLines, plan.MappingLines));
        // Opening 10 + 30; closing from postings to 31/12 (10 + 5 + 30); price by value (1000 + 4200) / 40.
        Assert.Equal((40m, 45m, 130m), (plan.NewOpeningStock, plan.NewClosingStock, plan.NewUnitPrice));
        Assert.Contains(plan.Warnings, w => w.Contains("đơn giá khác nhau"));

        // Apply returns the backup folder, which holds copies of both c1 and ps.
        var backup = C1MergeService.Apply(plan);

        Assert.True(File.Exists(Path.Combine(backup, "c12024.DBF")) && File.Exists(Path.Combine(backup, "ps2024.DBF")));
        var posting = Books.Live(ps).Single();
        Assert.Equal(("B", "bút xanh"), (posting.GetString("C1NO"), posting.GetString("MATHANG")));
        var target = Assert.Single(Books.Live(c1));
        // A's row is gone and B holds the merge: TON 40, DONGIA 130 and DUNO 1000 + 4200 = 5200,
        // while the row's TONC is expected to stay 30.
        Assert.Equal(("B", 40m, 130m, 5200m, 30m), (target.GetString("MAC1"), target.GetDecimal("TON"),
            target.GetDecimal("DONGIA"), target.GetDecimal("DUNO"), target.GetDecimal("TONC")));
        var component = JsonNode.Parse(File.ReadAllText(Path.Combine(config, "dish_bom_2024.json")))![0]!["Components"]![0]!;
        Assert.Equal(("B", "bút xanh"), (component["MaterialCode"]!.ToString(), component["Material"]!.ToString()));
        var map = JsonNode.Parse(File.ReadAllText(Path.Combine(config, "revenue_c1_map_2024.json")))![0]!;
        Assert.Equal(("B", "bút xanh"), (map["C1Code"]!.ToString(), map["ProductName"]!.ToString()));
    }

    [Fact]
    public void A_merge_in_a_material_sub_account_rewrites_its_recipe_lines()
    {
        using var dir = new TempFolder();
        // 1521 holds M1 and M2, and the BOM line names 1521 as its MaterialAccount.
        var (_, _, config) = Company(dir, Books.Item("1521", "M1", "muối"), Books.Item("1521", "M2", "muối hạt"));
        var bom = Path.Combine(config, "dish_bom_2024.json");
        File.WriteAllText(bom, """[{"Dish":"phở","Components":[{"Material":"muối","MaterialCode":"M1","MaterialAccount":"1521","Unit":"cái","QtyPerDish":1}]}]""");

        var plan = C1MergeService.Analyze(dir.Path, 2024, "1521", "M1", "M2");
        Assert.Equal(1, plan.BomLines);
        C1MergeService.Apply(plan);

        Assert.Equal("M2", JsonNode.Parse(File.ReadAllText(bom))![0]!["Components"]![0]!["MaterialCode"]!.ToString());
    }

    [Fact]
    public void A_merge_into_a_missing_code_or_a_changed_file_is_refused()
    {
        using var dir = new TempFolder();
        // An extra A row under 152 is used below to block the merge.
        var (c1, ps, _) = Company(dir, Books.Item("152", "A", "bút đỏ"));

        // Merging into a code that does not exist, or into the padded lower-case " a ", is refused
        // at Analyze.
        Assert.Throws<InvalidOperationException>(() => C1MergeService.Analyze(dir.Path, 2024, "156", "A", "Z"));
        Assert.Throws<InvalidOperationException>(() => C1MergeService.Analyze(dir.Path, 2024, "156", "A", " a "));

        // 152 holds only the source code, so the merge would leave it behind.
        var blocked = C1MergeService.Analyze(dir.Path, 2024, "156", "A", "B");
        Assert.Contains(blocked.BlockingIssues, b => b.Contains("TK 152"));
        // A plan with blocking issues cannot be applied.
        Assert.Throws<InvalidOperationException>(() => C1MergeService.Apply(blocked));

        var header = DbfReader.ReadHeader(c1);
        // Record 2 is the 152 A row; once it is soft-deleted the plan has no blocking issue.
        DbfWriter.SoftDeleteRecords(c1, header, [2]);
        var plan = C1MergeService.Analyze(dir.Path, 2024, "156", "A", "B");
        Assert.True(plan.CanApply);
        // A posting on 156/A added after Analyze makes the plan stale, so Apply refuses and c1
        // keeps its bytes.
        DbfWriter.AppendRecords(ps, DbfReader.ReadHeader(ps), [Books.Post("06", "632", "", "156", "A", 1, 100, March)]);
        var before = File.ReadAllBytes(c1);
        Assert.Throws<InvalidOperationException>(() => C1MergeService.Apply(plan));
        Assert.Equal(before, File.ReadAllBytes(c1));
    }
}
