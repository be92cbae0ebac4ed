/*
 * Seeds a fresh copy of a sample company folder and a new SQLite staging database with three
 * invoices dated in the first quarter, then walks them through voucher drafting, master-data gap
 * checks, posting into ps{year}.DBF and the GTGT appendix for that quarter. The steps depend on
 * their order: each batch's gaps are applied before any voucher is committed, and the commit
 * callback stores snapshots in the staging database that step 4 reads back through stagingPath.
 * The local Invoice helper builds every header at an 8% tax rate, and all raw records share one
 * sync job.
 */
using DalraTec.Application.Mapping;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Accounting;
using DalraTec.Infrastructure.Data;
using DalraTec.Infrastructure.Dbf;
using Microsoft.EntityFrameworkCore;

// From invoices in the staging database to rows in ps2025.DBF and the quarter's GTGT appendix,
// on a copy of the sample company folder:
//   dotnet run --project examples/DalraTec.Example -- <work folder>
if (args.Length != 1)
{
    Console.Error.WriteLine("Cách dùng: dotnet run --project examples/DalraTec.Example -- <thư mục làm việc>");
    // Exit code 1 means wrong usage; 2 at the end means at least one invoice failed to post.
    return 1;
}
// Without UTF-8 output the Vietnamese text would print garbled on many consoles.
Console.OutputEncoding = System.Text.Encoding.UTF8;
// Year fixes the file names (ps2025.DBF, c12025.DBF, tk2025.DBF) and, with the quarter, the 1
// January to 31 March job range.
const int year = 2025, quarter = 1;
var work = Path.GetFullPath(args[0]);
var company = Path.Combine(work, "company");
var stagingPath = Path.Combine(work, "staging.db");
var psPath = Path.Combine(company, $"ps{year}.DBF");
var c1Path = Path.Combine(company, $"c1{year}.DBF");

// The sample folder is copied next to the program at build time; each run starts from a fresh copy.
var sample = Path.Combine(AppContext.BaseDirectory, "sample-company");
// Sample files overwrite their copies at the same relative path; extra files already in the
// company folder are left in place.
foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories))
{
    var target = Path.Combine(company, Path.GetRelativePath(sample, file));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Copy(file, target, overwrite: true);
}
// Deleting the database makes EnsureCreated build a new schema, so invoices from an earlier run do
// not accumulate.
File.Delete(stagingPath);
Console.WriteLine($"Công ty: {company}\nStaging: {stagingPath}\n");

// 1. Two purchase invoices and one sales invoice in a new staging database.
var db = new StagingDbContext(new DbContextOptionsBuilder<StagingDbContext>().UseSqlite($"Data Source={stagingPath}").Options);
db.Database.EnsureCreated();
using var uow = new UnitOfWork(db);
// This one job is attached to every InvoiceRaw built by the Invoice helper.
var job = new InvoiceSyncJob { DateFrom = new DateTime(year, 1, 1), DateTo = new DateTime(year, 3, 31), Status = SyncStatus.Completed };
await uow.InvoiceHeaders.AddRangeAsync(
[
    Invoice(InvoiceDirection.Purchase, "1C25TAA", "0000101", new DateTime(year, 1, 10), "0101234567", "CÔNG TY TNHH LƯƠNG THỰC MINH AN",
        ("Gạo tẻ", "kg", 100, 18_000), ("Dầu ăn", "chai", 20, 45_000)),
    Invoice(InvoiceDirection.Purchase, "1C25TBB", "0000245", new DateTime(year, 2, 14), "0309876543", "CÔNG TY TNHH ĐƯỜNG VIỆT",
        ("Đường cát", "kg", 50, 22_000)),
    Invoice(InvoiceDirection.Sales, "1C25TDT", "0000012", new DateTime(year, 3, 5), "0312345678", "CÔNG TY TNHH QUÁN CƠM HOA MAI",
        ("Gạo tẻ", "kg", 40, 25_000)),
]);
// The three invoices added above are read back here, so the count printed is 3 on a fresh run.
var invoices = await uow.InvoiceHeaders.GetAllAsync();
Console.WriteLine($"1. Staging: {invoices.Count} hóa đơn");

// 2. Mapping and company settings give the rules; draft vouchers; master-data check and apply.
var mapping = EvbevoMappingLoader.Load(Path.Combine(company, "evbevo_mapping.json"));
var settings = CompanyAccountingSettings.Load(company, year) ?? throw new InvalidOperationException("Chưa có cấu hình hạch toán.");
var tk = TkAccountLookup.Load(Path.Combine(company, $"tk{year}.DBF"));
var c1 = C1ExistingLookup.Load(c1Path);
var generator = new VoucherGenerationService();
var sync = new MasterDataSyncService();
var vouchers = new List<AccountingVoucher>();
// Purchase invoices are drafted with the PhieuChi rule and sales invoices with the PhieuThu rule,
// each passed through the company settings first.
foreach (var (direction, rule) in new[]
{
    (InvoiceDirection.Purchase, settings.Apply(mapping.PhieuChi.ToAccountingRule())),
    (InvoiceDirection.Sales, settings.Apply(mapping.PhieuThu.ToCashReceiptRule())),
})
{
    var batch = invoices.Where(i => i.Direction == direction).ToList();
    var drafts = generator.Generate(batch, rule, year, tk, c1, mapping.C1Prefixes, mapping.NameAbbreviations, companySettings: settings);
    // The check compares the batch and its drafts against DMDV and the c1 catalog; Apply then adds
    // what it reported missing.
    var report = sync.Check(company, year, rule.VoucherType, batch, drafts, tk, mapping.NameAbbreviations);
    foreach (var gap in report.DmdvGaps.Concat(report.C1Gaps))
        Console.WriteLine($"   thiếu {gap.Kind}: {gap.Key} {gap.DonVi}{gap.TenC1}");
    sync.Apply(company, year, report);
    vouchers.AddRange(drafts);
}
Console.WriteLine($"2. {vouchers.Count} phiếu nháp, {vouchers.Sum(v => v.Lines.Count)} dòng; danh mục DMDV và c1{year} đã bổ sung");

// 3. Commit into ps{year}.DBF; each written invoice group is kept as the accounting snapshot.
var result = new VoucherCommitService().Commit(company, year, vouchers, tkLookup: tk,
    onInvoiceGroupWritten: written => AccountingSnapshotStore.ReplaceMany(db, written));
// Each written invoice group is passed to ReplaceMany, which saves it through the same staging
// context.
Console.WriteLine($"3. Ghi sổ: {result.SucceededCount} thành công, {result.FailedCount} lỗi");
foreach (var (invoiceId, reason) in result.Failures) Console.WriteLine($"   HĐ #{invoiceId}: {reason}");
// Deleted rows are skipped; rows already in the sample ps file are listed alongside the new ones.
foreach (var row in DbfReader.EnumerateRecords(psPath).Where(r => !r.IsDeleted))
    Console.WriteLine($"   {row.GetString("MACTU"),-3}{row.GetString("CTGS"),-6}{row.GetString("SOCT1"),-4}HĐ {row.GetString("SOHD"),-8}"
        + $"Nợ {row.GetString("TKNO"),-5}{row.GetString("C1NO"),-9}Có {row.GetString("TKCO"),-6}{row.GetString("C1CO"),-9}{row.GetDecimal("SOTIEN"),12:N0}");

// 4. The quarter's GTGT appendix rows from the snapshot of what was posted.
var posted = GtgtPostedAccountingSource.Read(stagingPath, quarter, year, psPath, c1Path);
// Appendix rows are aggregated from the posted snapshot lines, purchases into muaVao and sales
// into banRa.
var (muaVao, banRa) = GtgtAppendixAggregator.Aggregate(posted.Lines);
Console.WriteLine($"4. Phụ lục GTGT quý {quarter}/{year} ({posted.VoucherCount} phiếu)");
foreach (var row in muaVao) Console.WriteLine($"   mua vào {row.Ten,-12}{row.GiaTri,12:N0}{row.Thue,10:N0}");
foreach (var row in banRa) Console.WriteLine($"   bán ra  {row.Ten,-12}{row.GiaTri,12:N0}{row.ThueDuocGiam,10:N0} ({row.ThueSuatQuyDinh}% → {row.ThueSuatSauGiam}%)");
return result.FailedCount == 0 ? 0 : 2;

// An invoice as the sync would store it: raw record, partner, lines at 8% and the tax summary.
InvoiceHeader Invoice(InvoiceDirection direction, string symbol, string number, DateTime date, string taxCode, string partner,
    params (string Name, string Unit, decimal Quantity, decimal Price)[] items)
{
    // Worked example for the first invoice: rice 100 × 18,000 = 1,800,000 with tax 144,000, oil 20
    // × 45,000 = 900,000 with tax 72,000.
    var lines = items.Select((item, i) => new InvoiceLine
    {
        LineNumber = i + 1, ItemName = item.Name, Unit = item.Unit, Quantity = item.Quantity, UnitPrice = item.Price,
        Amount = item.Quantity * item.Price, TaxRate = 8, TaxAmount = item.Quantity * item.Price * 0.08m,
    }).ToList();
    var net = lines.Sum(l => l.Amount);
    // TaxAmount is always set above, so Value is read directly; the first invoice gives net
    // 2,700,000 and tax 216,000.
    var tax = lines.Sum(l => l.TaxAmount!.Value);
    // Only the partner side matching the direction is filled: Seller for purchases, Buyer for
    // sales; the UUID is symbol and number joined by a hyphen.
    return new InvoiceHeader
    {
        Direction = direction, InvoiceUuid = $"{symbol}-{number}", InvoiceSymbol = symbol, InvoiceNumber = number, InvoiceDate = date,
        TotalAmountBeforeTax = net, TotalTaxAmount = tax, TotalAmount = net + tax, Status = InvoiceStatus.Downloaded,
        InvoiceRaw = new InvoiceRaw { SyncJob = job, Direction = direction, InvoiceUuid = $"{symbol}-{number}", InvoiceNumber = number, InvoiceSymbol = symbol, InvoiceDate = date, IsParsed = true },
        Seller = direction == InvoiceDirection.Purchase ? new InvoiceSeller { TaxCode = taxCode, CompanyName = partner } : null,
        Buyer = direction == InvoiceDirection.Sales ? new InvoiceBuyer { TaxCode = taxCode, CompanyName = partner } : null,
        Lines = lines,
        Taxes = [new InvoiceTax { TaxRate = 8, TaxableAmount = net, TaxAmount = tax }],
    };
}
