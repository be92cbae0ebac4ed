/*
 * Tests the C1 manager service that adds, edits, renames and soft-deletes codes in a c1 table,
 * including copying a new code to the other accounts of its DB group, and refusing blank, taken or
 * stale input while leaving the file byte for byte as it was.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class C1ManagerTests
{
    [Fact]
    public void Add_update_rename_and_delete_a_code()
    {
        using var dir = new TempFolder();
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1,
            Books.Item("156", "A1", "bút bi", ton: 5, gia: 10, tonc: 5),
            Books.Item("152", "HH01", "hàng cũ"));
        // 152 and 156 share a group in DB2024, so a code added to 156 is added to 152 too, unless 152 has it.
        Books.Table(dir, "DB2024.DBF", Books.Db, Books.Group("HH", "156"), Books.Group("HH", "152"), Books.Group("CP", "642"));

        // " hh01 " is stored as HH01; 152 already holds HH01, so its "hàng cũ" row is kept, while
        // "b2" is copied to 152 as B2. The added row gets TYGIA 1.
        C1ManagerService.Add(c1, "156", " hh01 ", "hàng mới", "cái", 2, 50, 2);
        C1ManagerService.Add(c1, "156", "b2", "bút chì", "cây", 0, 0, 0);

        // ListAccounts returns the accounts sorted; ListYears finds 2024 from the c12024 table.
        Assert.Equal(["152", "156"], C1ManagerService.ListAccounts(c1));
        Assert.Equal([2024], C1ManagerService.ListYears(dir.Path));
        var added = Books.Find(c1, "156", "HH01");
        Assert.Equal(("hàng mới", 2m, 50m, 1m), (added.GetString("TENC1"), added.GetDecimal("TON"), added.GetDecimal("DONGIA"), added.GetDecimal("TYGIA")));
        Assert.Equal("hàng cũ", Books.Find(c1, "152", "HH01").GetString("TENC1"));
        Assert.Equal("bút chì", Books.Find(c1, "152", "B2").GetString("TENC1"));

        var row = C1ManagerService.Load(c1, "156").Single(r => r.MaC1 == "A1");
        // Update writes name, unit, TON 7 and DONGIA 12; the closing value 99 is not stored for
        // 156.
        C1ManagerService.Update(c1, [new C1Edit(row.Index, "bút bi xanh", "hộp", 7, 12, 99)]);
        // UpdateNamesOnly changes just the name: the unit "x" and the zero amounts are not
        // written.
        C1ManagerService.UpdateNamesOnly(c1, "156", [new C1Edit(row.Index, "bút bi đỏ", "x", 0, 0, 0)]);
        var edited = C1ManagerService.Load(c1, "156").Single(r => r.MaC1 == "A1");
        // 156 is a stock account: its closing stock TONC stays as stored.
        Assert.Equal(("bút bi đỏ", "hộp", 7m, 12m, 5m), (edited.TenC1, edited.Dvt, edited.Ton, edited.DonGia, edited.Tonc));

        // Deletion needs the row index, account and code together, and the lower-case "a1" still
        // matches A1.
        C1ManagerService.Delete(c1, row.Index, "156", "a1");
        Assert.DoesNotContain(C1ManagerService.Load(c1, "156"), r => r.MaC1 == "A1");
        // Indexes stay physical after the soft delete.
        var b2 = C1ManagerService.Load(c1, "156").Single(r => r.MaC1 == "B2");
        C1ManagerService.UpdateNamesOnly(c1, "156", [new C1Edit(b2.Index, "bút chì 2B", "", 0, 0, 0)]);
        Assert.Equal("bút chì 2B", Books.Find(c1, "156", "B2").GetString("TENC1"));
    }

    [Fact]
    public void Update_writes_closing_stock_outside_stock_accounts()
    {
        using var dir = new TempFolder();
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("154", "TP1", "bánh", ton: 1, tonc: 1));
        // 154 is not a stock account, so the closing stock 9 passed in Update is written to TONC.
        C1ManagerService.Update(c1, [new C1Edit(0, "bánh mì", "cái", 3, 4, 9)]);
        Assert.Equal(9m, C1ManagerService.Load(c1, "154")[0].Tonc);
    }

    /// <summary>
    /// The three cases: " a1 " names the existing A1 once trimmed, an empty code, and a nine-letter
    /// code that exceeds the eight-character MAC1 field.
    /// </summary>
    [Theory]
    [InlineData(" a1 ")]
    [InlineData("")]
    [InlineData("ABCDEFGHI")]
    public void Add_refuses_a_blank_long_or_taken_code_and_leaves_the_file(string code)
    {
        using var dir = new TempFolder();
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "A1", "bút bi"));
        var before = File.ReadAllBytes(c1);
        Assert.Throws<ArgumentException>(() => C1ManagerService.Add(c1, "156", code, "x", "cái", 0, 0, 0));
        Assert.Equal(before, File.ReadAllBytes(c1));
    }

    [Fact]
    public void Stale_rows_are_refused()
    {
        using var dir = new TempFolder();
        var c1 = Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "A1", "bút bi"), Books.Item("152", "V1", "vải"));
        var before = File.ReadAllBytes(c1);

        // Index 0 holds A1, not B9, so the delete is refused.
        Assert.Throws<InvalidOperationException>(() => C1ManagerService.Delete(c1, 0, "156", "B9"));
        // Index 1 is a 152 row while the edit is for 156.
        Assert.Throws<ArgumentException>(() => C1ManagerService.UpdateNamesOnly(c1, "156", [new C1Edit(1, "x", "", 0, 0, 0)]));
        // The second edit points past the two records; the first, valid edit is not written
        // either, as the byte check shows.
        Assert.Throws<ArgumentOutOfRangeException>(() => C1ManagerService.Update(c1, [new C1Edit(0, "y", "", 0, 0, 0), new C1Edit(2, "x", "", 0, 0, 0)]));
        Assert.Equal(before, File.ReadAllBytes(c1));
    }
}
