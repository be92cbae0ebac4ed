/*
 * Tests the service that finds accounts used with C1 codes and turns on their COC1 flag in the tk
 * table, then the loaders for account groups, supplier names from DMDV and working years. Company
 * writes the 2024 c1, ps and tk tables that the first two tests share and returns the tk path.
 */
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

public sealed class AccountFlagTests
{
    private static string Company(TempFolder dir)
    {
        // " 131" is padded and 331 has a blank code; the audit below expects 131 after trimming
        // and leaves 331 out.
        Books.Table(dir, "c12024.DBF", Books.C1, Books.Item("156", "A", "bút"), Books.Item(" 131", "KH1", "khách"), Books.Item("331", "", "trống"));
        // The posting debits 642 with code CP1, so 642 counts as used with C1, although tk has no
        // row for it.
        Books.Table(dir, "ps2024.DBF", Books.Ps, Books.Post("02", "642", "CP1", "331", "", 1, 10, new DateOnly(2024, 1, 2)));
        // 156 already has COC1 set; 131 is the only account seeded with TINHCHAT 2.
        return Books.Table(dir, "tk2024.DBF", Books.Tk, Books.Account("156", true), Books.Account("131", false, 2), Books.Account("331", false));
    }

    [Fact]
    public void Audit_and_enable_COC1_for_accounts_used_with_C1_codes()
    {
        using var dir = new TempFolder();
        var tk = Company(dir);

        var audit = TkC1FlagService.AuditExisting(dir.Path, 2024);

        // AccountsWithC1 is sorted; only 131 needs enabling, because 156 is already set and 642
        // has no tk row to flag.
        Assert.Equal(["131", "156", "642"], audit.AccountsWithC1);
        Assert.Equal(["131"], audit.ToEnable);
        Assert.Equal(["642"], audit.MissingAccounts);
        Assert.Equal(["131"], TkC1FlagService.EnableForExistingC1(dir.Path, 2024));

        var accounts = TkAccountLookup.Load(tk);
        // After enabling, 131 also reports C1IsParty, while 331, never used with a code, stays
        // without COC1 and without RequiresC1.
        Assert.True(accounts["131"].CoC1 && accounts["131"].C1IsParty);
        Assert.Equal((false, false), (accounts["331"].CoC1, accounts["331"].RequiresC1));
        // A second run finds nothing left to enable, so it returns an empty list.
        Assert.Empty(TkC1FlagService.EnableForExistingC1(dir.Path, 2024));
    }

    [Fact]
    public void Enable_refuses_a_locked_tk_file_or_one_without_a_logical_COC1()
    {
        using var dir = new TempFolder();
        var tk = Company(dir);
        var before = File.ReadAllBytes(tk);
        // Holding the tk file open with read-only sharing makes the write throw
        // DbfFileLockedException, and the bytes afterwards show nothing was written.
        using (File.Open(tk, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Throws<DbfFileLockedException>(() => TkC1FlagService.EnableForExistingC1(dir.Path, 2024));
        Assert.Equal(before, File.ReadAllBytes(tk));

        using var other = new TempFolder();
        Books.Table(other, "c12024.DBF", Books.C1);
        // COC1 is declared as a one-character field rather than a logical one, and even the
        // read-only audit refuses the table.
        Books.Table(other, "tk2024.DBF", "MATK C10, COC1 C1");
        Assert.Throws<InvalidDataException>(() => TkC1FlagService.AuditExisting(other.Path, 2024));
    }

    [Fact]
    public void Account_groups_supplier_names_and_working_years_load_from_their_tables()
    {
        using var dir = new TempFolder();
        var db = Books.Table(dir, "DB2024.DBF", Books.Db,
            Books.Group("NCC", "331"), Books.Group("NCC", "3311"), Books.Group("NCC", "332"), Books.Group("KH", "131"));
        var dmdv = Books.Table(dir, "DMDV.DBF", "MSTHUE C14, DONVI C80",
            TestDbf.Row(("MSTHUE", " 0101 "), ("DONVI", "công ty một")), TestDbf.Row(("MSTHUE", "0101"), ("DONVI", "công ty hai")),
            TestDbf.Row(("MSTHUE", "0202"), ("DONVI", "")));

        var groups = AccountGroupLookup.Load(db);
        // The longest configured account that prefixes the value decides its group.
        Assert.Equal(("NCC", "KH", (string?)null), (groups.GetGroup("33115"), groups.GetGroup("1311"), groups.GetGroup("642")));
        // Asked for 3311, only 332 comes back from the NCC group: 3311 itself and 331, which is a
        // prefix of it, are not listed.
        Assert.Equal(["332"], groups.CrossBranchSiblings("3311"));

        var suppliers = DmdvSupplierLookup.Load(dmdv);
        // The stored " 0101 " and the lookup key "0101 " match after trimming, and of the two 0101
        // rows the first name wins.
        Assert.True(suppliers.TryGetName("0101 ", out var name));
        Assert.Equal("công ty một", name);
        // 0202 has a blank DONVI, so it yields no name.
        Assert.False(suppliers.TryGetName("0202", out _));

        foreach (var table in new[] { "c12024", "tk2024", "ps2024", "c12023", "tk2023", "PS2023", "c12022", "tk2022", "ps2022" })
            File.WriteAllBytes(dir.File(table + ".DBF"), []);
        File.WriteAllBytes(dir.File("DB2022.DBF"), []);
        // 2023 has its three tables but no DB2023.DBF, and it is the year left out; 2024 and 2022,
        // which also have a DB file, are listed newest first.
        Assert.Equal([2024, 2022], EvbevoWorkingYears.ListAvailable(dir.Path));
    }
}
