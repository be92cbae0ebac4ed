/*
 * Tests that drive the voucher jobs end to end against a temporary company folder and staging
 * store. The constructor seeds both for every test: accounts, C1 codes, invoice types, the mapping
 * file, the settings, one purchase invoice and one sales invoice. Drafts turns the staged invoices
 * into drafts and writes the master data that the check finds missing. Commit writes the drafts to
 * the ps file and, when given a staging context, to the snapshot. The facts then cover posting,
 * restore, delete and repost, the override flag, failure of a single invoice, and refusals that
 * must come before any write.
 */
using DalraTec.Application.Mapping;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Data;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Vouchers;

/// <summary>
/// The voucher jobs joined as the desktop program joins them: staging invoices, rules from the
/// mapping file and the company settings, drafts, master data, ps{year}.DBF and the snapshot.
/// </summary>
public sealed class VoucherPathTests : IDisposable
{
    private const int Year = 2025;
    /// <summary>
    /// The first test expects these tax codes in Dmdv in this order, purchase supplier first, after
    /// the sync in Drafts has run.
    /// </summary>
    private const string Supplier = "0101234567", Customer = "0312345678";
    private readonly TestCompany _company = new(Year);
    private readonly TestStaging _staging = new();

    public VoucherPathTests()
    {
        // The C1 codes HGAO under 156 and GAO under 5111 are what the rice lines resolve to in the
        // posted rows. The two VT rows put 152 beside 156 in the same group, so a new item is
        // added under both accounts.
        _company.Accounts(("1111", 0, false), ("1331", 0, false), ("156", 3, false), ("152", 3, false), ("5111", 3, false), ("33311", 0, false))
            .C1Codes(("156", "HGAO", "Gạo tẻ"), ("5111", "GAO", "Gạo tẻ"))
            .InvoiceTypes("V01", "V02", "V03")
            .Add(_company.Db, TestDbf.Row(("MANHOM", "VT"), ("MATK", "156")), TestDbf.Row(("MANHOM", "VT"), ("MATK", "152")));
        // Receipts use V01, and purchases use V02 with V03 when there is no tax. Changing any code
        // here changes the MACTU and MAHD values that the tests expect.
        File.WriteAllText(_company.File("evbevo_mapping.json"), """
            { "defaultMappings": {
                "phieuThu": { "mactu": "08", "invoiceTypeCode": "V01", "defaultTKNo": "131", "defaultTKCo": "5111",
                              "outputTaxAccount": "33311", "receivableAccount": "131", "cashAccount": "1111" },
                "phieuChi": { "mactu": "02", "invoiceTypeCode": "V02", "invoiceTypeCodeNoTax": "V03", "defaultTKNo": "156",
                              "defaultTKCo": "1111", "inputTaxAccount": "1331", "cashAccount": "1111" },
                "c1Prefixes": { "156": "H" },
                "nameAbbreviations": { "Công ty TNHH": "Cty TNHH" } } }
            """);
        // Drafts reloads these settings from disk, so they must be saved before any test calls it.
        var settings = new CompanyAccountingSettings();
        settings.ApplyTemplate("Thương mại");
        settings.Save(_company.Path, Year);
        // The purchase lines come to 1,800,000 and 900,000, and 8% tax on 2,700,000 gives 216,000.
        // These are the three purchase amounts in the posted rows.
        _staging.AddInvoice(InvoiceDirection.Purchase, "1C25TAA", "0000101", new DateTime(Year, 1, 10), Supplier,
            "CÔNG TY TNHH LƯƠNG THỰC MINH AN", ("Gạo tẻ", "kg", 100, 18_000, 8), ("Dầu ăn", "chai", 20, 45_000, 8));
        // 40 × 25,000 gives 1,000,000, plus 80,000 tax, so the receipt totals 1,080,000.
        _staging.AddInvoice(InvoiceDirection.Sales, "1C25TDT", "0000012", new DateTime(Year, 3, 5), Customer,
            "CÔNG TY TNHH QUÁN CƠM HOA MAI", ("Gạo tẻ", "kg", 40, 25_000, 8));
    }

    public void Dispose()
    {
        _staging.Dispose();
        _company.Dispose();
    }

    /// <summary>Drafts of the purchase (cash, PhieuChi) and the sales invoice (cash receipt), master data applied.</summary>
    private List<AccountingVoucher> Drafts()
    {
        // The lookups are loaded once, before the loop, and both directions share them.
        var mapping = EvbevoMappingLoader.Load(_company.File("evbevo_mapping.json"));
        var settings = CompanyAccountingSettings.Load(_company.Path, Year)!;
        var tk = TkAccountLookup.Load(_company.Tk);
        var c1 = C1ExistingLookup.Load(_company.C1);
        var revenue = C1StockLookup.LoadByAccount(_company.C1);
        var sync = new MasterDataSyncService();
        var vouchers = new List<AccountingVoucher>();
        // Purchase comes first, so vouchers[0] is the purchase and vouchers[1] is the sale; the
        // tests index by this order. Each mapping rule passes through settings.Apply before it is
        // used.
        foreach (var (direction, rule) in new[]
        {
            (InvoiceDirection.Purchase, settings.Apply(mapping.PhieuChi.ToAccountingRule())),
            (InvoiceDirection.Sales, settings.Apply(mapping.PhieuThu.ToCashReceiptRule())),
        })
        {
            var invoices = _staging.Invoices(direction);
            var drafts = new VoucherGenerationService().Generate(invoices, rule, Year, tk, c1, mapping.C1Prefixes,
                mapping.NameAbbreviations, revenueLookups: revenue, companySettings: settings);
            // Check compares the drafts with the company master data, and Apply writes what it
            // reports. Each call of Drafts therefore also syncs master data again.
            sync.Apply(_company.Path, Year, sync.Check(_company.Path, Year, rule.VoucherType, invoices, drafts, tk, mapping.NameAbbreviations));
            vouchers.AddRange(drafts);
        }
        return vouchers;
    }

    /// <summary>
    /// The account lookup is reloaded on every call, so accounts changed by an earlier commit are
    /// seen. Without a context, no snapshot is written.
    /// </summary>
    private CommitResult Commit(IReadOnlyList<AccountingVoucher> vouchers, StagingDbContext? db = null) =>
        new VoucherCommitService().Commit(_company.Path, Year, vouchers, tkLookup: TkAccountLookup.Load(_company.Tk),
            onInvoiceGroupWritten: written => { if (db != null) AccountingSnapshotStore.ReplaceMany(db, written); });

    /// <summary>
    /// Each ps record becomes one pipe-joined string; MACTU and MAHD are left untrimmed. SOTIEN is
    /// formatted with no decimals, so 216000.00 reads "216000".
    /// </summary>
    private List<string> PsRows() => _company.Rows(_company.Ps).Select(r => string.Join("|", r.GetString("MACTU"), r.GetString("CTGS").Trim(),
        r.GetString("SOCT1").Trim(), r.GetString("SOHD").Trim(), r.GetString("MAHD"), r.GetString("TKNO").Trim(), r.GetString("C1NO").Trim(),
        r.GetString("TKCO").Trim(), r.GetString("C1CO").Trim(), r.GetDecimal("SOTIEN").ToString("0"))).ToList();

    [Fact]
    public void Invoices_are_posted_restored_deleted_and_posted_again_without_duplicates()
    {
        var vouchers = Drafts();
        // The oil item's C1 code is made during generation, so the test reads it back rather than
        // fixing it.
        var oil = vouchers[0].Lines[1].C1No;
        Assert.Equal([Supplier, Customer], _company.Rows(_company.Dmdv).Select(r => r.GetString("MSTHUE").Trim()));
        // The new item is added under 156 and under 152, its sibling in DB{year}.
        Assert.Equal(["156|" + oil + "|Dầu Ăn|Chai", "152|" + oil + "|Dầu Ăn|Chai"], _company.Rows(_company.C1).Skip(2)
            .Select(r => $"{r.GetString("MATK").Trim()}|{r.GetString("MAC1").Trim()}|{r.GetString("TENC1").Trim()}|{r.GetString("DVT").Trim()}"));

        using var db = _staging.Open();
        var result = Commit(vouchers, db);

        Assert.Equal(0, result.FailedCount);
        Assert.Equal(vouchers.Select(v => v.SourceInvoiceHeaderId), result.SucceededInvoiceIds);
        string[] posted =
        [
            "02|PC01|01|0000101|V02|156|HGAO|1111||1800000",
            $"02|PC01|01|0000101|V02|156|{oil}|1111||900000",
            "02|PC01|01|0000101|V02|1331||1111||216000",
            "01|PT03|01|0000012|V01|1111||5111|GAO|1000000",
            "01|PT03|01|0000012|V01|1111||33311||80000",
        ];
        Assert.Equal(posted, PsRows());
        // COC1 is switched on for the accounts posted with a C1 code.
        Assert.Equal(["156", "5111"], _company.Rows(_company.Tk).Where(r => r.GetBool("COC1") == true).Select(r => r.GetString("MATK").Trim()));
        // Check now flags the posted purchase, under its own code only.
        var purchases = _staging.Invoices(InvoiceDirection.Purchase);
        Assert.Equal([purchases[0].Id], new MasterDataSyncService().Check(_company.Path, Year, VoucherType.PhieuChi, purchases).AlreadyAccountedIds);
        Assert.Empty(new MasterDataSyncService().Check(_company.Path, Year, VoucherType.PhieuNhapKho, purchases).AlreadyAccountedIds);
        // Ordering by header id then line order puts the three purchase lines before the two
        // receipt lines.
        Assert.Equal(["156", "156", "1331", "1111", "1111"], db.AccountingSnapshotLines.OrderBy(x => x.SourceInvoiceHeaderId)
            .ThenBy(x => x.LineOrder).Select(x => x.TKNo).ToList());

        // An amount edited in EVBEVO; fresh drafts take back the posted numbers, lines and amounts.
        DbfWriter.OverwriteFieldValues(_company.Ps, DbfReader.ReadHeader(_company.Ps), [(1, "SOTIEN", 950_000m)]);
        posted[1] = posted[1].Replace("900000", "950000");
        // Restore matches fresh drafts to the posted rows. Totals follow the edit: 1,800,000 +
        // 950,000 + 216,000 gives 2,966,000.
        var restored = PsPostedVoucherReader.Restore(_company.Ps, Drafts());
        Assert.Equal(vouchers.Select(v => v.SourceInvoiceHeaderId), restored.RestoredInvoiceIds.Order());
        Assert.Equal([(VoucherStatus.Reviewed, "PC01", "01", 2966000m), (VoucherStatus.Reviewed, "PT03", "01", 1080000m)],
            restored.Vouchers.Select(v => (v.Status, v.Ctgs, v.SoCt1, v.Lines.Sum(l => l.Amount))));

        // The key is made from invoice number, series and customer tax code. It matches only the
        // sales invoice, so both of its rows go and the three purchase rows stay.
        var (deleted, backup) = PsInvoiceVoucherDeleter.DeleteByInvoiceKeys(_company.Path, Year,
            [PsInvoiceVoucherDeleter.KeyOf("0000012", "1C25TDT", Customer)]);
        Assert.Equal(2, deleted);
        Assert.True(File.Exists(backup!.BackupPath));
        Assert.Equal(posted[..3], PsRows());

        // Posting both again replaces the purchase rows and writes the sales rows anew, same numbers.
        Assert.Equal(2, Commit(restored.Vouchers, db).SucceededCount);
        Assert.Equal(posted, PsRows());
        // The file holds ten records while PsRows shows five.
        Assert.Equal(10, DbfReader.EnumerateRecords(_company.Ps).Count());
        // The snapshot is replaced per invoice, so it stays at five lines.
        Assert.Equal(5, db.AccountingSnapshotLines.Count());
    }

    [Fact]
    public void Generated_lines_count_as_edited_only_once_the_accountant_changes_an_account()
    {
        var lines = Drafts().SelectMany(v => v.Lines).ToList();
        Assert.DoesNotContain(lines, l => l.IsOverridden);

        var tax = lines.First(l => l.IsTaxLine);
        // Clearing an account by hand marks the line as overridden. The getter then returns an
        // empty string, and the debit C1 can no longer be picked.
        tax.TKNo = null;

        Assert.Equal(("", false, true), (tax.TKNo, tax.CanPickDebitC1, tax.IsOverridden));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_failing_invoice_fails_alone(bool snapshotFails)
    {
        var vouchers = Drafts();
        // Without snapshot failure, the sale fails for having no lines; with it, the callback
        // throws for the receipt group.
        if (!snapshotFails) vouchers[1].Lines.Clear();

        // A snapshot that cannot be kept undoes that invoice's ps rows.
        var result = new VoucherCommitService().Commit(_company.Path, Year, vouchers, onInvoiceGroupWritten: written =>
        {
            if (snapshotFails && written[0].VoucherType == VoucherType.PhieuThuTienMat) throw new IOException("Staging đang bị khóa");
        });

        Assert.Equal([vouchers[0].SourceInvoiceHeaderId], result.SucceededInvoiceIds);
        Assert.Equal((vouchers[1].SourceInvoiceHeaderId, snapshotFails ? "Staging đang bị khóa" : "Voucher không có dòng bút toán nào"),
            Assert.Single(result.Failures));
        Assert.Equal([VoucherStatus.Committed, VoucherStatus.Failed], vouchers.Select(v => v.Status));
        // In both cases only the three purchase rows remain, so the failed invoice leaves no rows.
        Assert.Equal(3, _company.Rows(_company.Ps).Count);
        Assert.All(_company.Rows(_company.Ps), r => Assert.Equal("0000101", r.GetString("SOHD").Trim()));
    }

    [Fact]
    public void Unknown_invoice_type_code_is_refused_before_writing()
    {
        var vouchers = Drafts();
        // V09 is not one of the seeded invoice types V01–V03.
        vouchers[1].InvoiceTypeCode = "V09";

        var error = Assert.Throws<InvalidOperationException>(() => Commit(vouchers));

        Assert.StartsWith("HĐ 0000012: Mã loại hóa đơn 'V09'", error.Message);
        // Even the valid purchase is not written, so the code is checked for all vouchers before
        // any row goes out.
        Assert.Empty(_company.Rows(_company.Ps));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Finished_goods_issue_needs_the_5112_code_of_the_year(bool mapped)
    {
        // The XK voucher code with credit 5112 is what the commit looks for before it posts a
        // finished-goods issue.
        if (mapped) _company.Add(_company.Dmct, TestDbf.Row(("MACTU", "XK"), ("TENCT", "Xuất kho thành phẩm"), ("TKCO", "5112")));
        var vouchers = Drafts();
        var date = new DateOnly(Year, 3, 31);
        vouchers.Add(new AccountingVoucher
        {
            SourceInvoiceHeaderId = 0, VoucherType = VoucherType.PhieuXuatKho, Year = Year, Month = "03", NgayGhiSo = date, NgayCt1 = date,
            CustomerName = "", CustomerAddress = "", CustomerTaxCode = "", InvoiceNumber = "", InvoiceDate = date,
            Lines = { new VoucherLine { TKNo = "632", TKCo = "155", ItemName = "Cơm phần", Quantity = 10, Amount = 300_000 } },
        });

        if (!mapped)
        {
            var error = Assert.Throws<InvalidOperationException>(() => Commit(vouchers));
            Assert.StartsWith("Chưa xác nhận mã chứng từ xuất kho thành phẩm", error.Message);
            Assert.Empty(_company.Rows(_company.Ps));
            // COC1 stays off on every account, which shows the refusal came before any account was
            // touched.
            Assert.DoesNotContain(_company.Rows(_company.Tk), r => r.GetBool("COC1") == true);
            return;
        }
        // Three vouchers succeed, the two invoices and the issue. The issue row has no SOCT1,
        // invoice number or MAHD.
        Assert.Equal(3, Commit(vouchers).SucceededCount);
        Assert.Equal("XK|XK01||||632||155||300000", PsRows().Last());
    }
}
