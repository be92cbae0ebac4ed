/*
 * Tests the declaration store's round trip through the company config folder. A saved quarter
 * reloads with recomputed indicators and seeds the next quarter's carry. Load recomputes the
 * stored figures, drops quarters out of range, fills a null purchase list and throws
 * InvalidDataException on unreadable JSON.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Gtgt;

public class GtgtDeclarationStoreTests
{
    [Fact]
    public void Saved_quarter_reloads_and_carries_its_43_into_the_next_quarters_22()
    {
        using var t = new TempFolder();
        // Input tax 900 over output tax 500: 400 not yet deducted, 100 of it asked back.
        var q4 = new GtgtSavedPeriod
        {
            Quy = 4, Nam = 2024, Mst = "0312345678",
            Declaration = new Gtgt01Declaration { Ct24 = 900m, Ct32 = 5000m, Ct33 = 500m, Ct42 = 100m },
            MuaVao = [new GtgtMuaVaoRow("Cá basa", 500m, 40m) { GroupKey = "C1|1561|CA01" }],
        };
        // The final indicators are computed before saving: from 24 = 900, 33 = 500 and 42 = 100,
        // the test expects 43 = 300.
        Gtgt01Calculator.RecomputeFinalIndicators(q4.Declaration);
        var store = new GtgtDeclarationStore();
        // Saving quarter 4/2024 also creates quarter 1/2025, not marked saved, with its 22 taken
        // from the 43 of 4/2024.
        store.SavePeriodAndPropagate(q4);
        store.Save(t.Path);

        var loaded = GtgtDeclarationStore.Load(t.Path);

        Assert.True(loaded.TryGet(4, 2024, out var saved));
        Assert.True(saved!.IsSaved);
        Assert.Equal(300m, saved.Declaration.Ct43);
        Assert.Equal("C1|1561|CA01", Assert.Single(saved.MuaVao).GroupKey);
        Assert.True(loaded.TryGet(1, 2025, out var next));
        Assert.False(next!.IsSaved);
        Assert.Equal(300m, next.Declaration.Ct22);
        // The carry is recomputed at once: nothing else entered, so all of it stays deductible.
        Assert.Equal(300m, next.Declaration.Ct41);
        // GetPreviousCarry reads the quarter before: 1/2025 looks at 4/2024 and gets 300, while
        // 4/2024 has no stored predecessor and gets 0.
        Assert.Equal(300m, loaded.GetPreviousCarry(1, 2025));
        Assert.Equal(0m, loaded.GetPreviousCarry(4, 2024));
    }

    [Fact]
    public void Load_recomputes_stored_indicators_drops_bad_quarters_and_refuses_a_broken_file()
    {
        using var t = new TempFolder();
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(t.Path));
        var file = CompanyDataLayout.ConfigFile(t.Path, "gtgt_declarations.json");
        // Quarter 5 is out of range and is dropped; for quarter 2, the stored Ct43 of 999 gives
        // way to 50, recomputed from Ct24.
        File.WriteAllText(file, """
            [ { "Quy": 5, "Nam": 2025 },
              { "Quy": 2, "Nam": 2025, "Declaration": { "Ct24": 50, "Ct43": 999 }, "MuaVao": null } ]
            """);

        var store = GtgtDeclarationStore.Load(t.Path);

        var period = Assert.Single(store.All);
        Assert.Equal(50m, period.Declaration.Ct43);
        Assert.NotNull(period.MuaVao);
        // A truncated array makes Load throw rather than return an empty store.
        File.WriteAllText(file, "[ { \"Quy\": 2, ");
        Assert.Throws<InvalidDataException>(() => GtgtDeclarationStore.Load(t.Path));
        // Set rejects quarter 0 and year 0 alike.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Set(new GtgtSavedPeriod { Quy = 0, Nam = 2025 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Set(new GtgtSavedPeriod { Quy = 1, Nam = 0 }));
    }
}
