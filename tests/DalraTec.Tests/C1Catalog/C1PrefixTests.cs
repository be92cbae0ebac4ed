/*
 * Builds dBASE books in a temporary folder and checks that changing the C1 code prefix HH to SP is
 * planned, then applied across every yearly c1 and ps table, and that a prefix too long for the
 * code field leaves the files untouched. Company writes the shared fixture, and Plan, Apply and
 * the reference checker all read the same folder path.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class C1PrefixTests
{
    private static readonly DateOnly Day = new(2024, 5, 2);

    /// <summary>
    /// Two c1 years and one ps year: HH02 collides with the existing SP02, HH09 exists only in the
    /// first posting, and the second posting carries HH02 on its credit side only, against debit
    /// account 632.
    /// </summary>
    private static (string C1, string Ps) Company(TempFolder dir)
    {
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1,
            Books.Item("156", "HH01", "a"), Books.Item("156", "HH02", "b"), Books.Item("156", "SP02", "c"));
        Books.Table(dir, "c12023.DBF", Books.C1, Books.Item("156", "HH01", "a"));
        var ps = Books.Table(dir, "ps2024.DBF", Books.Ps,
            Books.Post("02", "156", "HH01", "156", "HH09", 1, 10, Day),
            Books.Post("06", "632", "", "156", "HH02", 1, 10, Day));
        return (c1, ps);
    }

    [Fact]
    public void Plan_and_apply_rename_codes_in_every_c1_and_ps_year()
    {
        using var dir = new TempFolder();
        var (c1, ps) = Company(dir);

        var plan = C1PrefixMigrator.Plan(dir.Path, "HH", "SP");

        // HH02 would become SP02, which exists; HH09 is only posted, yet renamed with the rest.
        Assert.Equal(["HH01->SP01", "HH09->SP09"], plan.Renames.Select(r => r.OldCode + "->" + r.NewCode).Order());
        Assert.Equal(["HH02"], plan.SkippedCollisions);
        Assert.Equal(["c12023.DBF:1", "c12024.DBF:1", "ps2024.DBF:1"], plan.Files.Select(f => f.FileName + ":" + f.RecordsAffected).Order());

        var result = C1PrefixMigrator.Apply(dir.Path, "HH", "SP");

        Assert.True(result.Ok);
        // Three files are rewritten and each gets a backup, but RecordsChanged is 4 while the plan
        // lists three affected records.
        Assert.Equal((3, 4, 3), (result.FilesChanged, result.RecordsChanged, result.Backups.Count));
        Assert.Equal(["HH02", "SP01", "SP02"], Books.Live(c1).Select(r => r.GetString("MAC1")).Order());
        Assert.Equal("SP01", Books.Live(dir.File("c12023.DBF")).Single().GetString("MAC1"));
        var first = Books.Live(ps)[0];
        Assert.Equal(("SP01", "SP09"), (first.GetString("C1NO"), first.GetString("C1CO")));

        // HH02 is still in use because the collision was skipped and the second posting kept it.
        Assert.Equal(["HH02", "SP01", "SP09"], C1ReferenceChecker.UsedCodes(dir.Path).Order());
        // The code is trimmed and matched without regard to case.
        Assert.True(C1ReferenceChecker.IsUsed(dir.Path, " sp01 "));
        Assert.True(C1ReferenceChecker.IsUsed(dir.Path, "156", "HH02"));
        // The account and the code must sit on the same side of the posting.
        Assert.False(C1ReferenceChecker.IsUsed(dir.Path, "632", "HH02"));
    }

    [Fact]
    public void A_prefix_too_long_for_the_code_field_leaves_every_file_as_it_was()
    {
        using var dir = new TempFolder();
        var (c1, ps) = Company(dir);
        var (c1Before, psBefore) = (File.ReadAllBytes(c1), File.ReadAllBytes(ps));

        // There are three errors, one for each file the plan touches, and the byte comparisons
        // below show that no file was partly written.
        var result = C1PrefixMigrator.Apply(dir.Path, "HH", "PREFIX1");

        Assert.False(result.Ok);
        Assert.Equal(3, result.Errors.Count);
        Assert.Equal(0, result.FilesChanged);
        Assert.Equal(c1Before, File.ReadAllBytes(c1));
        Assert.Equal(psBefore, File.ReadAllBytes(ps));
    }
}
