/*
 * Runs the staging unit of work against a real SQLite file in a temporary folder. It covers
 * repository add, find, count and delete with children, transactions, the pending-raw query, the
 * audit service and the amount repair that rewrites stored invoice amounts from raw JSON. Most
 * tests open fresh UnitOfWork instances over the same file, so later reads see what was saved
 * rather than entities still held in memory. AddRaw stores a raw record, and Header builds a
 * header that points back to it.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Data;
using DalraTec.Infrastructure.Logging;
using DalraTec.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraTec.Tests.Core;

public class StagingTests
{
    private static readonly DateTime Jan = new(2025, 1, 1);

    /// <summary>The staging database as the caller makes it: a SQLite file, EnsureCreated, UnitOfWork.</summary>
    private static StagingDbContext Context(TempFolder t, bool create = true)
    {
        // Every call opens the same staging.db under the temporary folder, so separate contexts
        // share the data.
        var ctx = new StagingDbContext(new DbContextOptionsBuilder<StagingDbContext>()
            .UseSqlite($"Data Source={t.File("staging.db")}").Options);
        // With create set to false the file has no tables, which makes writes fail.
        if (create) ctx.Database.EnsureCreated();
        return ctx;
    }

    private static UnitOfWork Open(TempFolder t, bool create = true) => new(Context(t, create));

    /// <summary>
    /// Saves through the repository. The returned entity carries its new Id, which Header and the
    /// tests then read.
    /// </summary>
    private static async Task<InvoiceRaw> AddRaw(UnitOfWork uow, long jobId, string uuid, DateTime date,
        bool parsed = false, InvoiceDirection direction = InvoiceDirection.Purchase, string? json = null)
        => await uow.InvoiceRaws.AddAsync(new InvoiceRaw
        {
            SyncJobId = jobId, InvoiceUuid = uuid, InvoiceDate = date, IsParsed = parsed, Direction = direction, RawJson = json,
        });

    /// <summary>
    /// InvoiceDate falls back to Jan when the raw date is null. The buyer and seller switches let a
    /// test store a header that lacks a party.
    /// </summary>
    private static InvoiceHeader Header(InvoiceRaw raw, bool buyer = true, bool seller = true) => new()
    {
        InvoiceRawId = raw.Id, SyncJobId = raw.SyncJobId, InvoiceUuid = raw.InvoiceUuid, InvoiceNumber = "N-" + raw.InvoiceUuid,
        Direction = raw.Direction, InvoiceDate = raw.InvoiceDate ?? Jan,
        Buyer = buyer ? new InvoiceBuyer { Name = "Người mua" } : null,
        Seller = seller ? new InvoiceSeller { Name = "Người bán" } : null,
    };

    [Fact]
    public async Task Staging_database_adds_finds_counts_and_deletes_with_children()
    {
        using var t = new TempFolder();
        long headerId;
        // The first unit of work writes, and the second reads through a new context, so the
        // children must come back from the database.
        using (var uow = Open(t))
        {
            var job = await uow.InvoiceSyncJobs.AddAsync(new InvoiceSyncJob { Direction = InvoiceDirection.Purchase });
            var raw = await AddRaw(uow, job.Id, "u1", Jan, parsed: true);
            var header = Header(raw);
            header.Lines = [new InvoiceLine { LineNumber = 1, ItemName = "Thịt" }, new InvoiceLine { LineNumber = 2, ItemName = "Mì" }];
            header.Taxes = [new InvoiceTax { TaxRate = 10 }];
            headerId = (await uow.InvoiceHeaders.AddAsync(header)).Id;
        }

        using (var uow = Open(t))
        {
            // GetByIdAsync returns the lines, taxes, buyer and seller with the header.
            var found = await uow.InvoiceHeaders.GetByIdAsync(headerId);
            Assert.NotNull(found);
            Assert.Equal(2, found.Lines!.Count);
            Assert.Single(found.Taxes!);
            Assert.Equal("Người mua", found.Buyer!.Name);
            Assert.Equal("Người bán", found.Seller!.Name);
            Assert.Equal(headerId, Assert.Single(await uow.InvoiceHeaders.FindAsync(h => h.InvoiceNumber == "N-u1")).Id);

            // Deleting the header removes its lines, taxes and buyer but not the raw record it
            // came from. An unknown id such as 999 does not throw.
            await uow.InvoiceHeaders.DeleteAsync(headerId);
            await uow.InvoiceHeaders.DeleteAsync(999);
            Assert.Equal(0, await uow.InvoiceHeaders.CountAsync());
            Assert.Equal(0, await uow.InvoiceLines.CountAsync());
            Assert.Equal(0, await uow.InvoiceTaxes.CountAsync());
            Assert.Equal(0, await uow.InvoiceBuyers.CountAsync());
            Assert.Equal(1, await uow.InvoiceRaws.CountAsync());
        }
    }

    [Fact]
    public async Task Transaction_commit_keeps_and_rollback_drops_the_writes()
    {
        using var t = new TempFolder();
        using (var uow = Open(t))
        {
            await uow.BeginTransactionAsync();
            await uow.SyncLogs.AddAsync(new SyncLog { Message = "kept" });
            await uow.CommitTransactionAsync();
            await uow.CommitTransactionAsync(); // none open: does nothing
            await uow.BeginTransactionAsync();
            await uow.SyncLogs.AddAsync(new SyncLog { Message = "rolled back" });
            // The rollback discards the second log. The write after it, with no transaction open,
            // is still saved.
            await uow.RollbackTransactionAsync();
            await uow.SyncLogs.AddAsync(new SyncLog { Message = "after" });
        }
        // A new unit of work over the file sees kept and after, in insert order.
        using (var uow = Open(t))
            Assert.Equal(["kept", "after"], (await uow.SyncLogs.GetAllAsync()).OrderBy(l => l.Id).Select(l => l.Message));
    }

    [Fact]
    public async Task Pending_raws_are_the_job_s_own_or_in_the_window_and_not_fully_parsed()
    {
        using var t = new TempFolder();
        using var uow = Open(t);
        // job is the job being run, and earlier owns the other raw records.
        var job = await uow.InvoiceSyncJobs.AddAsync(new InvoiceSyncJob());
        var earlier = await uow.InvoiceSyncJobs.AddAsync(new InvoiceSyncJob());
        var feb = Jan.AddMonths(1);

        // This raw record lies a year before the window, but it is pending because it belongs to
        // job and is not parsed.
        var own = await AddRaw(uow, job.Id, "own", Jan.AddYears(-1));
        // done is parsed and has a full header, so it drops out. noSeller is parsed, but its
        // header lacks a seller, so it stays pending.
        var done = await AddRaw(uow, earlier.Id, "done", Jan.AddDays(3), parsed: true);
        var noSeller = await AddRaw(uow, earlier.Id, "noSeller", Jan.AddDays(4), parsed: true);
        // The window includes its start and excludes its end, so atStart is pending and atEnd,
        // dated feb, is not.
        var atStart = await AddRaw(uow, earlier.Id, "atStart", Jan);
        await AddRaw(uow, earlier.Id, "atEnd", feb);
        // A sales raw record is left out of a purchase query.
        await AddRaw(uow, earlier.Id, "sales", Jan.AddDays(5), direction: InvoiceDirection.Sales);
        await uow.InvoiceHeaders.AddAsync(Header(done));
        await uow.InvoiceHeaders.AddAsync(Header(noSeller, seller: false));

        var pending = await uow.FindPendingInvoiceRawsAsync(job.Id, InvoiceDirection.Purchase, Jan, feb);
        Assert.Equal(new[] { own.Id, noSeller.Id, atStart.Id }.Order(), pending.Select(r => r.Id).Order());

        // own has no header, so only two headers come back for three ids.
        var headers = await uow.FindInvoiceHeadersByRawIdsAsync([done.Id, noSeller.Id, own.Id]);
        Assert.Equal(new[] { "done", "noSeller" }, headers.Select(h => h.InvoiceUuid).Order());
        // An empty id list gives an empty result.
        Assert.Empty(await uow.FindInvoiceHeadersByRawIdsAsync([]));
    }

    [Fact]
    public async Task Audit_service_writes_and_filters_sync_and_audit_logs()
    {
        using var t = new TempFolder();
        using var uow = Open(t);
        // NullLogger sends the service's own log output nowhere.
        var audit = new StagingAuditService(uow, NullLogger<StagingAuditService>.Instance);

        await audit.LogAsync(new SyncLog { Category = LogCategory.Sync, Message = "a" });
        await audit.LogAsync(new SyncLog { Category = LogCategory.Parse, Level = LogLevel.Error, Message = "b" });
        await audit.LogAsync(new SyncLog { Category = LogCategory.Sync, Message = "c", UserName = "kt" });
        await audit.AuditAsync(new AuditLog { Action = "Export", EntityType = "InvoiceHeader", EntityId = 1 });
        await audit.AuditAsync(new AuditLog { Action = "Export", EntityType = "InvoiceHeader", EntityId = 2 });
        await audit.AuditAsync(new AuditLog { Action = "Import", EntityType = "Voucher", EntityId = 1 });

        // Only the Sync category is kept, newest first, so c comes before a.
        var sync = await audit.GetLogsAsync(LogCategory.Sync);
        Assert.Equal(["c", "a"], sync.Select(l => l.Message));
        Assert.Equal("kt", sync[0].UserName);
        // No MachineName was set on the log, so the service fills it from the environment, while
        // the given UserName kt is kept.
        Assert.Equal(Environment.MachineName, sync[1].MachineName);
        // take limits the newest-first list, so take 1 leaves only c.
        Assert.Equal("c", Assert.Single(await audit.GetLogsAsync(take: 1)).Message);
        // A window starting a minute from now holds nothing, and one ending a minute from now
        // holds all three logs.
        Assert.Empty(await audit.GetLogsAsync(from: DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal(3, (await audit.GetLogsAsync(to: DateTime.UtcNow.AddMinutes(1))).Count);

        // An empty entity type applies no filter.
        Assert.Equal(3, (await audit.GetAuditLogsAsync("")).Count);
        // Filtering by entity type gives the two InvoiceHeader entries, newest first.
        Assert.Equal([2L, 1L], (await audit.GetAuditLogsAsync("InvoiceHeader")).Select(a => a.EntityId!.Value));
        // An entity type plus an id narrows the result to the single Import.
        Assert.Equal("Import", Assert.Single(await audit.GetAuditLogsAsync("Voucher", 1)).Action);
        // An unset UserName is filled from the environment.
        Assert.Equal(Environment.UserName, (await audit.GetAuditLogsAsync(take: 1))[0].UserName);
    }

    [Fact]
    public async Task Audit_service_swallows_a_failed_database_write()
    {
        using var t = new TempFolder();
        // With no tables, both writes fail inside the service. The test passes only if neither
        // call throws.
        using var uow = Open(t, create: false); // no tables
        var audit = new StagingAuditService(uow, NullLogger<StagingAuditService>.Instance);
        await audit.LogAsync(new SyncLog { Message = "x" });
        await audit.AuditAsync(new AuditLog { Action = "x" });
    }

    [Fact]
    public async Task Amount_repair_rewrites_amounts_from_the_raw_json()
    {
        using var t = new TempFolder();
        long goodId;
        using (var uow = Open(t))
        {
            var job = await uow.InvoiceSyncJobs.AddAsync(new InvoiceSyncJob());
            var good = Header(await AddRaw(uow, job.Id, "good", Jan, true, json: """
                {"data":{"tgtcthue":"1.000.000","tgtthue":100000,"tgtttbso":0,
                 "hdhhdvu":[{"sluong":3,"dgia":"25,000","thtien":0,"tsuat":10,"tthue":7500},
                            {"sluong":1,"dgia":925000,"thtien":"925 000","tthue":92500}],
                 "thueSuats":[{"tsuat":10,"thtien":1000000,"tthue":100000}]}}
                """));
            // Stored out of order: lines pair with raw entries by LineNumber.
            good.Lines = [new InvoiceLine { LineNumber = 2 }, new InvoiceLine { LineNumber = 1 }];
            // The blank tax row is filled from thueSuats: rate 10, taxable 1,000,000 and tax
            // 100,000.
            good.Taxes = [new InvoiceTax()];
            goodId = (await uow.InvoiceHeaders.AddAsync(good)).Id;

            // Two raw lines for one stored line: the header is fixed, the lines are left alone.
            var fewer = Header(await AddRaw(uow, job.Id, "fewer", Jan, true,
                json: """{"data":{"tgtcthue":500,"tgtthue":0,"tgtttbso":500,"hhdvu":[{},{}]}}"""));
            // The stored amount of 7 must survive the repair.
            fewer.Lines = [new InvoiceLine { LineNumber = 1, Amount = 7 }];
            await uow.InvoiceHeaders.AddAsync(fewer);
            // noData has no data object and broken is not valid JSON, so neither header changes.
            await uow.InvoiceHeaders.AddAsync(Header(await AddRaw(uow, job.Id, "noData", Jan, true, json: """{"error":1}""")));
            await uow.InvoiceHeaders.AddAsync(Header(await AddRaw(uow, job.Id, "broken", Jan, true, json: "{not json")));
        }

        using (var ctx = Context(t))
        {
            // The counts 2, 2 and 1 match the two headers fixed, the two lines of good and its one
            // tax row.
            Assert.Equal(new InvoiceAmountRepairResult(2, 2, 1), await InvoiceAmountRepair.RepairAsync(ctx));
            // A second pass over the repaired rows reports zeros.
            Assert.Equal(new InvoiceAmountRepairResult(0, 0, 0), await InvoiceAmountRepair.RepairAsync(ctx));
        }

        using (var uow = Open(t))
        {
            var h = (await uow.InvoiceHeaders.GetByIdAsync(goodId))!;
            // tgtttbso is 0, yet the total comes out as 1,100,000, the sum of the before-tax and
            // tax amounts.
            Assert.Equal((1_000_000m, 100_000m, 1_100_000m), (h.TotalAmountBeforeTax, h.TotalTaxAmount, h.TotalAmount));
            var lines = h.Lines!.OrderBy(l => l.LineNumber).ToList();
            Assert.Equal((3m, 25_000m, 75_000m, 10m, 82_500m), (lines[0].Quantity, lines[0].UnitPrice, lines[0].Amount, lines[0].TaxRate!.Value, lines[0].AmountAfterTax!.Value));
            Assert.Equal((925_000m, (decimal?)null, 1_017_500m), (lines[1].Amount, lines[1].TaxRate, lines[1].AmountAfterTax!.Value));
            var tax = Assert.Single(h.Taxes!);
            Assert.Equal((10m, 1_000_000m, 100_000m), (tax.TaxRate, tax.TaxableAmount, tax.TaxAmount));
            var fewer = Assert.Single(await uow.InvoiceHeaders.FindAsync(x => x.InvoiceUuid == "fewer"));
            // Here tgtttbso gives 500, and that is kept as the total.
            Assert.Equal(500m, fewer.TotalAmount);
            Assert.Equal(7m, Assert.Single(fewer.Lines!).Amount);
        }
    }
}
