/*
 * Exercises the C1 catalogue readers over one dBASE company: stock as of a date and at year end,
 * name matching and pick lists, the C2 detail catalogue and the building of new C1 codes. Company
 * writes a c1 master with repeated and near-repeated names, plus three 156 postings in March and
 * April. Most readers take the file path that the fixture returns. C2PostingCatalog instead takes
 * the folder and the year and finds the c1 and c2 tables itself.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class StockCatalogTests
{
    /// <summary>
    /// Item A opens at 10 with TONC 1, and B has two master rows opening at 4 and 6. TP1 and TP2
    /// have names that differ only in case and spacing. The 5111 and 5112 items feed the revenue
    /// resolver.
    /// </summary>
    private static (string C1, string Ps) Company(TempFolder dir)
    {
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1,
            Books.Item("156", "A", "bút bi", ton: 10, tonc: 1), Books.Item("156", "B", "", ton: 4), Books.Item("156", "B", "thước", "cây", ton: 6),
            Books.Item("154", "TP1", "bánh mì", "", tonc: 7), Books.Item("154", "TP2", "Bánh  mì", "ổ"),
            Books.Item("5111", "P1", "phở"), Books.Item("5112", "C1", "cơm"), Books.Item("5112", "C2", "cơm gà"));
        var ps = Books.Table(dir, "ps2024.DBF", Books.Ps,
            Books.Post("02", "156", "A", "331", "", 4, 40, new DateOnly(2024, 3, 1)),
            Books.Post("06", "632", "", "156", "A", 3, 30, new DateOnly(2024, 3, 15)),
            Books.Post("02", "156", "A", "331", "", 100, 900, new DateOnly(2024, 4, 1)));
        return (c1, ps);
    }

    [Theory]
    [InlineData(null, 11)]
    [InlineData("06", 14)]
    public void Stock_as_of_a_date_is_the_opening_plus_earlier_movements(string? excludeMactu, int expectedA)
    {
        using var dir = new TempFolder();
        var (c1, ps) = Company(dir);

        // Trace for A at 15/3: the opening 10, plus 4 received on 1/3, minus 3 issued on 15/3,
        // gives 11, so a posting dated on the day itself counts. Leaving out mactu 06 drops the
        // issue and gives 14. The April receipt of 100 falls after the date and is not counted.
        var stock = StockAsOfLookup.Load(c1, ps, new DateOnly(2024, 3, 15), "156", excludeMactu);

        // The non-short-circuit & makes both lookups run, so both out values are assigned. The
        // lowercase "a" still finds A.
        Assert.True(stock.TryGetTonc("a", out var a) & stock.TryGetTonc("B", out var b));
        // Two master rows of B add their opening stock; the first non-blank name is kept.
        Assert.Equal(((decimal)expectedA, 10m, "thước"), (a, b, stock.Products.Single(p => p.MaC1 == "B").TenC1));
    }

    [Fact]
    public void Stock_lookups_and_pick_lists_read_the_C1_catalogue()
    {
        using var dir = new TempFolder();
        var (c1, _) = Company(dir);

        // 156 takes the stock at 31/12 from the postings; other accounts keep TONC.
        Assert.True(C1StockLookup.Load(c1).TryGetTonc("A", out var a));
        // 10 + 4 − 3 + 100 = 111: every 2024 posting counts, and A's TONC of 1 plays no part.
        Assert.Equal(111m, a);
        var products = C1StockLookup.Load(c1, "154");
        // For 154, TP1's 7 comes straight from its master row.
        Assert.Equal(7m, products.Products.Single(p => p.MaC1 == "TP1").Tonc);
        // Both 154 names contain mì, yet a single match comes back, and it is TP1.
        Assert.True(products.TryMatchByName("mì", out var match));
        Assert.Equal("TP1", match!.MaC1);
        // Two 154 items of one name that no unit tells apart: no guess.
        Assert.False(products.TryResolveMaterial(null, null, "bánh mì", "kg", out _));

        var catalog = C1CatalogSource.Load(c1, "154");
        // Names keep their own spelling, so the two spellings stay separate, and they are not
        // listed in row order.
        Assert.Equal(["Bánh  mì", "bánh mì"], catalog.Names);
        // The unit map is keyed by the name uppercased with runs of spaces collapsed, and TP2's ổ
        // is kept over TP1's blank unit.
        Assert.Equal("ổ", catalog.UnitByNormalizedName["BÁNH MÌ"]);

        var options = C1SelectionCatalog.Load(c1);
        // Within 154, TP2 comes before TP1, and the 154 options come before the 156 ones.
        Assert.Equal(["154:TP2", "154:TP1", "156:A", "156:B"], options.Take(4).Select(o => o.Account + ":" + o.Code));
        // The account filter trims its argument.
        Assert.Equal(["C1", "C2"], C1SelectionCatalog.ForAccount(options, " 5112 ").Select(o => o.Code));

        var lookups = C1StockLookup.LoadByAccount(c1);
        var map = new RevenueC1MapStore();
        map.Set("phở", "P1", "phở", "5111");
        // The map entry for phở sends the text phở gà to 5111.
        Assert.Equal("5111", RevenueC1Resolver.ResolveAccount("phở gà", "511", "5111", "5112", lookups, map));
        // Cơm (suất) finds its account through the 5112 catalogue, while trà matches nothing and
        // falls back to 511.
        Assert.Equal("5112", RevenueC1Resolver.ResolveAccount("Cơm (suất)", "511", "5111", "5112", lookups, null));
        Assert.Equal("511", RevenueC1Resolver.ResolveAccount("trà", "511", "5111", "5112", lookups, null));
        // The slash-split text gives two 5112 candidates, and C2 is chosen.
        var pick = RevenueC1Resolver.Resolve("Cơm gà/ Trà", lookups["5112"], null);
        Assert.Equal(("C2", 2), (pick.Code, pick.Candidates.Count));
    }

    [Fact]
    public void C2_rows_count_only_under_a_C1_code_of_their_account()
    {
        using var dir = new TempFolder();
        Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "A", "bút"),
            TestDbf.Row(("MATK", "156"), ("MAC1", "B"), ("COC2", true)), Books.Item("152", "V", "vải"));
        var c2 = Books.Table(dir, "c22024.DBF", Books.C2,
            TestDbf.Row(("MATK", "156"), ("MAC1", "A"), ("MAC2", "A1"), ("TENC2", "xanh")),
            TestDbf.Row(("MATK", "156"), ("MAC1", "A"), ("MAC2", "a1"), ("TENC2", "lặp")),
            TestDbf.Row(("MATK", "331"), ("MAC1", "A"), ("MAC2", "X1")));

        // Accounts come from the c2 table itself, so 331 is listed even though c1 has no 331 row.
        Assert.Equal(["156", "331"], C2ManagerService.ListAccounts(c2));
        // Load keeps A1 and a1 as separate rows, but SingleOption below still returns one code,
        // A1, for C1 given as "a".
        Assert.Equal(["A1", "a1"], C2ManagerService.Load(c2, "156").Select(r => r.MaC2));

        var catalog = C2PostingCatalog.Load(dir.Path, 2024);
        Assert.Equal("A1", catalog.SingleOption("156", "a"));
        // The C2 code is trimmed and compared without regard to case.
        Assert.Null(catalog.Validate("156", "A", " a1 ", "Nợ"));
        // A has C2 rows, so a blank C2 is refused. B has COC2 set but no rows, and is refused in
        // the same way.
        Assert.Equal("Thiếu C2 Nợ cho TK 156, C1 A", catalog.Validate("156", "A", "", "Nợ"));
        Assert.Equal("Thiếu C2 Có cho TK 156, C1 B", catalog.Validate("156", "B", null, "Có"));
        // X1 sits under 331/A, but A is a 156 code in c1, so the row does not count for 331.
        Assert.Equal("C2 Có 'X1' không thuộc TK 331, C1 A", catalog.Validate("331", "A", "X1", "Có"));
        // V has no C2 rows and no COC2 flag, so a blank C2 is accepted.
        Assert.Null(catalog.Validate("152", "V", "", "Có"));
    }

    [Fact]
    public void New_codes_reuse_known_names_and_tax_codes_or_are_built_to_eight_characters()
    {
        using var dir = new TempFolder();
        var lookup = C1ExistingLookup.Load(Books.Table(dir, "c12024.DBF", Books.C1,
            Books.Item("156", "BANHMIOP", "bánh mì ốp"), TestDbf.Row(("MATK", "131"), ("MAC1", "34567001"), ("MSTHUE", "0999"))));

        // The name is trimmed, its spacing collapsed and its case and diacritics ignored, so the
        // existing code is reused.
        Assert.Equal("BANHMIOP", C1CodeGenerator.ResolveForItem("156", " BÁNH  MÌ ỐP ", lookup));
        // The eight-character code built from this name collides with BANHMIOP, so it ends in 1
        // instead. The next call shows that the same name in another case gets that same code.
        Assert.Equal("BANHMIO1", C1CodeGenerator.ResolveForItem("156", "bánh mì ốp la", lookup));
        Assert.Equal("BANHMIO1", C1CodeGenerator.ResolveForItem("156", "Bánh mì ốp la", lookup));
        // Đ becomes D, and the HH prefix is placed in front.
        Assert.Equal("HHDAUAN", C1CodeGenerator.ResolveForItem("156", "Đậu ăn", lookup, "HH"));
        // TaxLast8 reuses the code of the party whose tax code is 0999.
        Assert.Equal("34567001", C1CodeGenerator.ResolveForParty("131", "khác", "0999", lookup, mode: C1CodeNamingMode.TaxLast8));
        // The default mode gives KH plus the last six digits of the tax code, eight characters in
        // all.
        Assert.Equal("KH234567", C1CodeGenerator.ResolveForParty("131", "công ty", "0101234567", lookup, "KH"));
        // The digits of 0101-234-567-001 end in 34567001, which is already used by another party,
        // so the call throws.
        Assert.Throws<InvalidOperationException>(() =>
            C1CodeGenerator.ResolveForParty("131", "công ty mới", "0101-234-567-001", lookup, mode: C1CodeNamingMode.TaxLast8));
        // The base code and all 99 numbered ones taken: no code is handed out twice.
        Assert.Throws<InvalidOperationException>(() => C1CodeGenerator.FromItemName("??", new HashSet<string>(["ITEM", .. Enumerable.Range(1, 99).Select(i => $"ITEM{i}")])));
    }
}
