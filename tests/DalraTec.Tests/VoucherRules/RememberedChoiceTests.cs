/*
 * Checks the small year-scoped JSON stores that remember user choices: revenue and purchase C1
 * maps, party C1 codes, unit conversion rules and per-invoice posting counts. Each test saves,
 * reloads for the same year and confirms that another year or file starts empty. For three of the
 * stores it also confirms that a malformed file throws InvalidDataException instead of loading
 * empty.
 */
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.VoucherRules;

public class RememberedChoiceTests
{
    [Fact]
    public void Revenue_map_is_kept_per_year_and_file_and_matches_the_longest_keyword()
    {
        using var tmp = new TempFolder();
        var store = RevenueC1MapStore.Load(tmp.Path, RevenueC1MapStore.DefaultFileName, 2024);
        store.Set("phở bò", "PHOBO", "Phở bò");
        // Set trims the keyword and the account and skips a blank keyword, so two mappings
        // survive.
        store.Set(" phở ", "PHO", "Phở", " 5112 ");
        store.Set("  ", "X", "bỏ qua");
        store.Save(tmp.Path);

        var again = RevenueC1MapStore.Load(tmp.Path, RevenueC1MapStore.DefaultFileName, 2024);

        // Matching ignores case and looks for the keyword inside the text. "Tô PHỞ BÒ tái"
        // contains both keywords, and the longer "phở bò" wins.
        Assert.True(again.TryGet("Tô PHỞ BÒ tái", out var beef));
        Assert.True(again.TryGet("phở gà", out var plain));
        Assert.Equal([("PHOBO", ""), ("PHO", "5112")], new[] { beef, plain }.Select(m => (m.C1Code, m.RevenueAccount)));
        Assert.Equal(2, again.Mappings.Count);
        Assert.Empty(RevenueC1MapStore.Load(tmp.Path, RevenueC1MapStore.PurchaseFileName, 2024).Mappings);
        Assert.Empty(RevenueC1MapStore.Load(tmp.Path, RevenueC1MapStore.DefaultFileName, 2025).Mappings);
        // ReadPath gives the file that Load reads for that year, and a truncated array there is
        // refused.
        File.WriteAllText(YearScopedConfig.ReadPath(tmp.Path, RevenueC1MapStore.DefaultFileName, 2024), "[{\"Keyword\":");
        Assert.Throws<InvalidDataException>(() => RevenueC1MapStore.Load(tmp.Path, RevenueC1MapStore.DefaultFileName, 2024));
    }

    [Fact]
    public void Party_codes_apply_only_while_the_code_is_still_on_the_book()
    {
        using var tmp = new TempFolder();
        var store = PartyC1MappingStore.Load(tmp.Path, 2024);
        // Set takes the account, tax code, name and C1 code, all trimmed. The first entry is keyed
        // by its tax code, the second by its name with spaces collapsed and upper-cased, and the
        // third has neither.
        store.Set(" 331 ", " 0101 ", "Công ty A", " NCC01 ");
        store.Set("331", "", "  bà   Lan ", "NCC02");
        store.Set("331", " ", " ", "NCC03");
        store.Save(tmp.Path, 2024);
        var lookup = new C1ExistingLookup();
        // ApplyTo copies a mapping only when "account|code" is already in KeyedByCode. At first
        // only NCC01 is applied, and the name-keyed NCC02 waits until its code is added.
        lookup.KeyedByCode.Add("331|NCC01");

        PartyC1MappingStore.Load(tmp.Path, 2024).ApplyTo(lookup);
        Assert.Equal(("NCC01", 0), (lookup.ByTaxCode["331|0101"], lookup.ByItemName.Count));

        lookup.KeyedByCode.Add("331|NCC02");
        PartyC1MappingStore.Load(tmp.Path, 2024).ApplyTo(lookup);
        Assert.Equal("NCC02", lookup.ByItemName["331|BÀ LAN"]);
        var otherYear = new C1ExistingLookup { KeyedByCode = { "331|NCC01" } };
        // Mappings saved for 2024 are not seen in 2025, even when their code is on the book.
        PartyC1MappingStore.Load(tmp.Path, 2025).ApplyTo(otherYear);
        Assert.Empty(otherYear.ByTaxCode);
        File.WriteAllText(YearScopedConfig.ReadPath(tmp.Path, "party_c1_map.json", 2024), "[{");
        Assert.Throws<InvalidDataException>(() => PartyC1MappingStore.Load(tmp.Path, 2024));
    }

    [Fact]
    public void Unit_rules_round_trip_and_the_longest_keyword_wins()
    {
        using var tmp = new TempFolder();
        var store = UnitRuleStore.Load(tmp.Path, 2024);
        // The blank keyword is dropped, leaving two rules. Lookups ignore case and the longest
        // keyword found in the text wins, so "Bia chai Hà Nội" takes the factor 20 rule and "BIA
        // lon" takes the factor 24 rule.
        store.ReplaceAll([new("bia chai", "Két", "Chai", 20), new("bia", "Thùng", "Lon", 24), new(" ", "x", "y", 2)]);
        store.Save(tmp.Path);

        var again = UnitRuleStore.Load(tmp.Path, 2024);

        Assert.True(again.TryGet("Bia chai Hà Nội", out var bottle));
        Assert.True(again.TryGet("BIA lon", out var can));
        Assert.Equal((20m, 24m, 2), (bottle.Factor, can.Factor, again.Rules.Count));
        Assert.Empty(UnitRuleStore.Load(tmp.Path, 2025).Rules);
    }

    [Theory]
    [InlineData(2024, true)]
    [InlineData(2023, false)]
    public void An_unsuffixed_file_serves_only_the_year_it_was_written(int year, bool read)
    {
        using var tmp = new TempFolder();
        var legacy = CompanyDataLayout.ConfigFile(tmp.Path, "unit_rules.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy,
            """{"bia thùng": {"FromUnit":"Thùng","ToUnit":"Lon","Factor":24}, "nước": {"FromUnit":"Két","ToUnit":"Chai","Factor":1.5}}""");
        // The unsuffixed file's write time, June 2024, ties it to 2024: Load reads it for 2024,
        // and 2023 gets nothing. Only "bia thùng" loads; the "nước" entry, with factor 1.5, does
        // not. In both cases Save writes the year-suffixed file, and a two-digit year is out of
        // range.
        File.SetLastWriteTime(legacy, new DateTime(2024, 6, 1));

        var store = UnitRuleStore.Load(tmp.Path, year);
        store.Save(tmp.Path);

        Assert.Equal(read ? new[] { "bia thùng" } : [], store.Rules.Select(r => r.Keyword));
        Assert.True(File.Exists(CompanyDataLayout.ConfigFile(tmp.Path, $"unit_rules_{year}.json")));
        Assert.Throws<ArgumentOutOfRangeException>(() => UnitRuleStore.Load(tmp.Path, 24));
    }

    [Fact]
    public void Posting_counts_add_up_per_invoice_and_save_per_year()
    {
        using var tmp = new TempFolder();
        // BuildKey trims the number, keeps the serial's case and treats the null third part as
        // empty, which gives "12|c24t|".
        var key = HachToanDoneStore.BuildKey(" 12 ", "c24t", null!);
        var store = HachToanDoneStore.Load(tmp.Path, 2024);
        store.MarkDone(key);
        // Each MarkDone adds one, so the count is 2. Unmark still clears "13|X|" even though it is
        // given a lower-case x.
        store.MarkDone(key);
        store.MarkDone("13|X|");
        store.Unmark("13|x|");
        store.Save(tmp.Path);

        var again = HachToanDoneStore.Load(tmp.Path, 2024);

        Assert.Equal((2, false), (again.GetCount("12|c24t|"), again.IsDone("13|X|")));
        Assert.False(HachToanDoneStore.Load(tmp.Path, 2025).IsDone(key));
        File.WriteAllText(YearScopedConfig.ReadPath(tmp.Path, "hachtoan_done.json", 2024), "[{");
        Assert.Throws<InvalidDataException>(() => HachToanDoneStore.Load(tmp.Path, 2024));
    }
}
