/*
 * Checks CompanyAccountingSettings end to end. It covers per-year and shared JSON files under the
 * company folder and templates that fill in default accounts. It also covers Apply, which turns a
 * baseline AccountingRule into the rule for a voucher type, and the validation on Save against the
 * dmhd catalog and the year's ps table. The book type comes from settings or from the SVAR table.
 * The last test covers CompanyAccountRuleStore, which keeps tax-code-to-account choices per file
 * and per year.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.VoucherRules;

public class CompanySettingsTests
{
    /// <summary>
    /// A baseline rule with blank accounts and the codes "R"/"RN" marked Posted. Any value in the
    /// result that is not blank, or not "R", was therefore set by Apply.
    /// </summary>
    private static AccountingRule Rule(VoucherType type) => new()
    {
        VoucherType = type, DefaultTKNo = "", DefaultTKCo = "", TaxAccount = "", CashOrReceivableAccount = "",
        InvoiceTypeCode = "R", InvoiceTypeCodeNoTax = "RN", InvoiceTypeSource = InvoiceTypeCodeSource.Posted,
    };

    /// <summary>
    /// Writes the invoice-type catalog with the codes "1" and "01GTKT". Save checks invoice-type
    /// codes against it, which is why "X9" is refused as absent.
    /// </summary>
    private static void Dmhd(string folder) => TestDbf.Create(Path.Combine(folder, "dmhd.DBF"), "MAHD C10, LOAIHD C40",
        TestDbf.Row(("MAHD", "1"), ("LOAIHD", "Hóa đơn GTGT")), TestDbf.Row(("MAHD", "01GTKT"), ("LOAIHD", "Mẫu cũ")));

    [Fact]
    public void Settings_saved_for_a_year_load_back_and_build_the_purchase_rule()
    {
        using var tmp = new TempFolder();
        Dmhd(tmp.Path);
        var settings = new CompanyAccountingSettings { PurchaseInvoiceTypeCode = " 1 " };
        settings.ApplyTemplate("Thương mại");
        // The template is applied before saving, so the purchase account that is saved, 156, comes
        // from "Thương mại" and not from the object initializer.
        settings.Save(tmp.Path, 2024);

        // Load returns null for a year with no file (checked for 2023 below), hence the
        // null-forgiving operator. Apply then yields debit 156 from the template, credit 1111 for
        // a PhieuChi, tax 1331, and the code "1" trimmed from " 1 " with source CompanySettings.
        var rule = CompanyAccountingSettings.Load(tmp.Path, 2024)!.Apply(Rule(VoucherType.PhieuChi));

        Assert.Null(CompanyAccountingSettings.Load(tmp.Path, 2023));
        Assert.Equal(("156", "1111", "1331", "1", InvoiceTypeCodeSource.CompanySettings),
            (rule.DefaultTKNo, rule.DefaultTKCo, rule.TaxAccount, rule.InvoiceTypeCode, rule.InvoiceTypeSource));
    }

    [Theory]
    [InlineData("Thương mại", "5111", "156")]
    [InlineData("Dịch vụ", "5113", "154")]
    [InlineData("Xây dựng – xây lắp", "5113", "152")]
    [InlineData("Nhà hàng", "5112", "152")]
    public void Template_sets_revenue_and_purchase_accounts(string type, string revenue, string purchase)
    {
        var settings = new CompanyAccountingSettings { RevenueAccount = "x", PurchaseAccount = "y", GoodsUnits = "kg" };

        settings.ApplyTemplate(type);

        // ApplyTemplate overwrites both accounts set in the initializer and resets GoodsUnits to
        // an empty string.
        Assert.Equal((type, revenue, purchase, ""), (settings.BusinessType, settings.RevenueAccount, settings.PurchaseAccount, settings.GoodsUnits));
    }

    [Theory]
    [InlineData(VoucherType.PhieuChi, null, "", "", "152", "1111")]
    [InlineData(VoucherType.PhieuNhapKho, null, "", "", "152", "331")]
    [InlineData(VoucherType.PhieuThuTienMat, null, "", "", "1111", "5112")]
    [InlineData(VoucherType.PhieuThu, null, "", "", "1121", "5112")]
    [InlineData(VoucherType.PhieuThu, 4_999_999, " 131 ", "1388", "131", "5112")]
    [InlineData(VoucherType.PhieuThu, 5_000_000, "131", " 1388 ", "1388", "5112")]
    [InlineData(VoucherType.PhieuThuTienMat, 9_000_000, "", "", "1111", "5112")]
    public void Apply_picks_the_cash_side_account(VoucherType type, int? total, string salesDebit, string aboveThreshold, string no, string co)
    {
        // The threshold, as read from the cases: a PhieuThu of 4,999,999 uses SalesDebitAccount,
        // trimmed to "131", and at 5,000,000 the above-threshold "1388" takes over. With blank
        // accounts a PhieuThu falls back to 1121, and a PhieuThuTienMat keeps 1111 even at
        // 9,000,000. With no template applied, sales credit 5112 and purchases debit 152.
        var settings = new CompanyAccountingSettings { SalesDebitAccount = salesDebit, SalesDebitAccountAboveThreshold = aboveThreshold };

        var rule = settings.Apply(Rule(type), total);

        // CashOrReceivableAccount is the credit side for purchase types and the debit side for
        // sales types, and the tax account is 1331 or 33311 to match.
        Assert.Equal((no, co, type.IsPurchase() ? co : no), (rule.DefaultTKNo, rule.DefaultTKCo, rule.CashOrReceivableAccount));
        Assert.Equal(type.IsPurchase() ? "1331" : "33311", rule.TaxAccount);
    }

    [Fact]
    public void Apply_keeps_the_rule_codes_where_settings_leave_them_blank()
    {
        // Among the purchase codes only the no-tax code is set. The purchase rule therefore keeps
        // "R" with source Posted and takes "3" with source CompanySettings. The one sales code " 2
        // " is trimmed and used for both the taxed and the untaxed sales code. GoodsUnits splits
        // on ';' and ',' and drops empty pieces.
        var settings = new CompanyAccountingSettings { SalesInvoiceTypeCode = " 2 ", PurchaseNoTaxInvoiceTypeCode = "3", GoodsUnits = "kg; lít,,hộp" };

        var purchase = settings.Apply(Rule(VoucherType.PhieuChi));
        var sales = settings.Apply(Rule(VoucherType.PhieuThu));

        Assert.Equal(("R", InvoiceTypeCodeSource.Posted, "3", InvoiceTypeCodeSource.CompanySettings),
            (purchase.InvoiceTypeCode, purchase.InvoiceTypeSource, purchase.InvoiceTypeCodeNoTax, purchase.InvoiceTypeNoTaxSource));
        Assert.Equal(("2", "2"), (sales.InvoiceTypeCode, sales.InvoiceTypeCodeNoTax));
        Assert.Equal(["kg", "lít", "hộp"], sales.GoodsUnits!);
    }

    [Theory]
    [InlineData("type", typeof(InvalidOperationException))]
    [InlineData("code", typeof(InvalidOperationException))]
    [InlineData("width", typeof(InvalidOperationException))]
    [InlineData("book", typeof(InvalidDataException))]
    public void Save_refuses_invalid_settings_and_keeps_the_old_file(string fault, Type error)
    {
        using var tmp = new TempFolder();
        Dmhd(tmp.Path);
        // This ps table gives MAHD only two characters, which is what makes "01gtkt" fail as too
        // wide even though the catalog holds 01GTKT.
        TestDbf.Create(tmp.File("ps2024.DBF"), "MACTU C2, MAHD C2");
        var settings = new CompanyAccountingSettings { BusinessType = "Nhà hàng", SalesInvoiceTypeCode = "1" };
        settings.Save(tmp.Path, 2024);
        var path = CompanyDataLayout.ConfigFile(tmp.Path, "accounting_settings_2024.json");
        var before = File.ReadAllText(path);

        switch (fault)
        {
            case "type": settings.BusinessType = " "; break;
            case "code": settings.PurchaseInvoiceTypeCode = "X9"; break;
            case "width": settings.PurchaseInvoiceTypeCode = "01gtkt"; break;
            // Seven is not a defined AccountingBookType value. This is the only fault reported as
            // InvalidDataException rather than InvalidOperationException.
            default: settings.BookType = (AccountingBookType)7; break;
        }
        // A valid change is made together with the fault. The unchanged file afterwards shows that
        // Save wrote nothing at all, not just that it skipped the faulty field.
        settings.RevenueAccount = "999";

        Assert.Throws(error, () => settings.Save(tmp.Path, 2024));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void Shared_load_takes_the_shared_file_else_the_newest_year_file()
    {
        using var tmp = new TempFolder();
        Assert.Null(CompanyAccountingSettings.Load(tmp.Path));
        new CompanyAccountingSettings { BusinessType = "Dịch vụ" }.Save(tmp.Path, 2023);
        new CompanyAccountingSettings { BusinessType = "Nhà hàng" }.Save(tmp.Path, 2024);
        // Backdating the 2024 file makes the 2023 file the newest by write time. The shared load
        // therefore picks a file by its time, not by its year number.
        File.SetLastWriteTimeUtc(CompanyDataLayout.ConfigFile(tmp.Path, "accounting_settings_2024.json"), DateTime.UtcNow.AddDays(-1));

        Assert.Equal("Dịch vụ", CompanyAccountingSettings.Load(tmp.Path)!.BusinessType);

        // Save without a year writes the shared file, and Load then prefers it over the year
        // files.
        new CompanyAccountingSettings { BusinessType = "Thương mại" }.Save(tmp.Path);
        Assert.Equal("Thương mại", CompanyAccountingSettings.Load(tmp.Path)!.BusinessType);

        // A file holding JSON null is refused with InvalidDataException instead of being read as
        // having no settings.
        File.WriteAllText(CompanyDataLayout.ConfigFile(tmp.Path, "accounting_settings.json"), "null");
        Assert.Throws<InvalidDataException>(() => CompanyAccountingSettings.Load(tmp.Path));
    }

    [Theory]
    [InlineData(null, null, AccountingBookType.VoucherRegister)]
    [InlineData(1, null, AccountingBookType.VoucherRegister)]
    [InlineData(2, null, AccountingBookType.GeneralJournal)]
    [InlineData(1, AccountingBookType.GeneralJournal, AccountingBookType.GeneralJournal)]
    public void Book_type_comes_from_settings_else_svar(int? svar, AccountingBookType? configured, AccountingBookType expected)
    {
        using var tmp = new TempFolder();
        // No SVAR and no setting gives VoucherRegister. GHTSOSACH 1 selects VoucherRegister and 2
        // selects GeneralJournal. A BookType set in the settings wins over SVAR.
        if (svar is { } value)
        {
            // The host's own spelling differs in case; the lookup ignores it.
            TestDbf.Create(tmp.File("SVAR.dbf"), "GHTSOSACH N1", TestDbf.Row(("GHTSOSACH", (decimal)value)));
        }
        new CompanyAccountingSettings { BusinessType = "Nhà hàng", BookType = configured }.Save(tmp.Path, 2024);

        Assert.Equal(expected, CompanyAccountingSettings.ResolveBookType(tmp.Path, 2024));
    }

    [Theory]
    [InlineData(3, false)]
    [InlineData(2, true)]
    public void Book_type_in_svar_must_be_one_or_two_on_a_live_row(int value, bool deleted)
    {
        using var tmp = new TempFolder();
        var header = TestDbf.Create(tmp.File("svar.DBF"), "GHTSOSACH N1", TestDbf.Row(("GHTSOSACH", (decimal)value)));
        // Index 0 is the only row, so soft-deleting it leaves no live row. A value outside 1 and 2
        // and the lack of a live row both raise InvalidDataException.
        if (deleted) DbfWriter.SoftDeleteRecords(tmp.File("svar.DBF"), header, [0]);

        Assert.Throws<InvalidDataException>(() => CompanyAccountingSettings.ResolveBookType(tmp.Path, 2024));
    }

    [Fact]
    public void Account_rules_save_per_file_and_year_and_match_trimmed_tax_codes()
    {
        using var tmp = new TempFolder();
        var store = CompanyAccountRuleStore.Load(tmp.Path, CompanyAccountRuleStore.CreditFileName, 2024);
        // Set trims the tax code and the account and skips a blank tax code, which is why only one
        // rule survives the reload.
        store.Set(" 0101234567 ", " 331 ", "Công ty A");
        store.Set("  ", "111", "bỏ qua");
        store.Save(tmp.Path);

        var again = CompanyAccountRuleStore.Load(tmp.Path, CompanyAccountRuleStore.CreditFileName, 2024);

        // The lookup key is trimmed too, so a trailing space still matches.
        Assert.True(again.TryGet("0101234567 ", out var tk));
        Assert.Equal(("331", 1), (tk, again.Rules.Count));
        // Rules are kept apart per year and per file: the same folder gives an empty store for
        // 2025 and for the debit file.
        Assert.Empty(CompanyAccountRuleStore.Load(tmp.Path, CompanyAccountRuleStore.CreditFileName, 2025).Rules);
        Assert.Empty(CompanyAccountRuleStore.Load(tmp.Path, CompanyAccountRuleStore.DebitFileName, 2024).Rules);
        // A broken file is refused, not loaded empty for the next save to overwrite.
        File.WriteAllText(CompanyDataLayout.ConfigFile(tmp.Path, CompanyAccountRuleStore.DebitFileName), "{broken");
        // The overload that takes only the folder reaches the broken debit file and throws.
        Assert.Throws<InvalidDataException>(() => CompanyAccountRuleStore.Load(tmp.Path));
        // The credit store loaded before the corruption still saves. Its replaced contents are
        // then found by the text "(khách lẻ)", which matches the entry stored under RetailKey.
        store.ReplaceAndSave(new() { [CompanyAccountRuleStore.RetailKey] = new("1111", "Khách lẻ") }, tmp.Path);
        Assert.True(CompanyAccountRuleStore.Load(tmp.Path, CompanyAccountRuleStore.CreditFileName, 2024).TryGet("(khách lẻ)", out tk));
        Assert.Equal("1111", tk);
    }
}
