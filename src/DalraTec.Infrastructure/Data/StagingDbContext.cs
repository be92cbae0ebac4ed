/*
 * EF Core context for the staging store: it exposes a set per entity, configures indexes, foreign
 * keys and delete rules, and stamps audit timestamps on async saves. The model pass configures
 * each entity's indexes and relationships, then gives every decimal property in the model
 * precision 18 and scale 4. An optional disposable lease passed to the second constructor is owned
 * by the context and released when the context is disposed, whichever dispose path runs first.
 */
using DalraTec.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalraTec.Infrastructure.Data;

public class StagingDbContext : DbContext
{
    /// <summary>
    /// Lease taken over from the creator; null when the first constructor is used. It is cleared
    /// atomically on dispose so it is released at most once.
    /// </summary>
    private IDisposable? _ownedAccessLease;

    public StagingDbContext(DbContextOptions<StagingDbContext> options) : base(options)
    {
    }

    public StagingDbContext(DbContextOptions<StagingDbContext> options, IDisposable? ownedAccessLease)
        : base(options)
    {
        _ownedAccessLease = ownedAccessLease;
    }

    public DbSet<AuthSession> AuthSessions => Set<AuthSession>();
    public DbSet<CaptchaChallenge> CaptchaChallenges => Set<CaptchaChallenge>();
    public DbSet<InvoiceSyncJob> InvoiceSyncJobs => Set<InvoiceSyncJob>();
    public DbSet<InvoiceRaw> InvoiceRaws => Set<InvoiceRaw>();
    public DbSet<InvoiceHeader> InvoiceHeaders => Set<InvoiceHeader>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<InvoiceTax> InvoiceTaxes => Set<InvoiceTax>();
    public DbSet<InvoiceBuyer> InvoiceBuyers => Set<InvoiceBuyer>();
    public DbSet<InvoiceSeller> InvoiceSellers => Set<InvoiceSeller>();
    public DbSet<SyncLog> SyncLogs => Set<SyncLog>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();
    public DbSet<AccountingSnapshotLine> AccountingSnapshotLines => Set<AccountingSnapshotLine>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // AuthSession
        modelBuilder.Entity<AuthSession>(e =>
        {
            e.HasIndex(x => x.Username);
            e.HasIndex(x => x.Status);
        });

        // InvoiceSyncJob
        modelBuilder.Entity<InvoiceSyncJob>(e =>
        {
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.Direction);
            e.HasIndex(x => new { x.DateFrom, x.DateTo });
        });

        // InvoiceRaw
        modelBuilder.Entity<InvoiceRaw>(e =>
        {
            // Unique UUID means saving a second raw row with the same InvoiceUuid fails at the
            // database.
            e.HasIndex(x => x.InvoiceUuid).IsUnique();
            e.HasIndex(x => x.SyncJobId);
            e.HasIndex(x => x.IsParsed);
            e.HasIndex(x => x.Direction);
            // Restrict makes deleting a sync job fail while raw rows still point at it, unlike the
            // cascade used for the header's children below.
            e.HasOne(x => x.SyncJob).WithMany().HasForeignKey(x => x.SyncJobId).OnDelete(DeleteBehavior.Restrict);
        });

        // InvoiceHeader
        modelBuilder.Entity<InvoiceHeader>(e =>
        {
            e.HasIndex(x => x.InvoiceUuid).IsUnique();
            e.HasIndex(x => new { x.InvoiceNumber, x.InvoiceSymbol });
            e.HasIndex(x => x.InvoiceDate);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.Direction);
            e.HasOne(x => x.InvoiceRaw).WithMany().HasForeignKey(x => x.InvoiceRawId).OnDelete(DeleteBehavior.Restrict);
        });

        // InvoiceLine
        modelBuilder.Entity<InvoiceLine>(e =>
        {
            e.HasIndex(x => x.InvoiceHeaderId);
            // Deleting a header removes its lines; taxes, buyer and seller below cascade the same
            // way.
            e.HasOne(x => x.InvoiceHeader).WithMany(h => h.Lines).HasForeignKey(x => x.InvoiceHeaderId).OnDelete(DeleteBehavior.Cascade);
        });

        // InvoiceTax
        modelBuilder.Entity<InvoiceTax>(e =>
        {
            e.HasOne(x => x.InvoiceHeader).WithMany(h => h.Taxes).HasForeignKey(x => x.InvoiceHeaderId).OnDelete(DeleteBehavior.Cascade);
        });

        // InvoiceBuyer
        modelBuilder.Entity<InvoiceBuyer>(e =>
        {
            // The unique foreign key index enforces at most one buyer per header, backing the
            // one-to-one link; the seller mapping repeats this.
            e.HasIndex(x => x.InvoiceHeaderId).IsUnique();
            e.HasIndex(x => x.TaxCode);
            e.HasOne(x => x.InvoiceHeader).WithOne(h => h.Buyer).HasForeignKey<InvoiceBuyer>(x => x.InvoiceHeaderId).OnDelete(DeleteBehavior.Cascade);
        });

        // InvoiceSeller
        modelBuilder.Entity<InvoiceSeller>(e =>
        {
            e.HasIndex(x => x.InvoiceHeaderId).IsUnique();
            e.HasOne(x => x.InvoiceHeader).WithOne(h => h.Seller).HasForeignKey<InvoiceSeller>(x => x.InvoiceHeaderId).OnDelete(DeleteBehavior.Cascade);
        });

        // SyncLog
        modelBuilder.Entity<SyncLog>(e =>
        {
            e.HasIndex(x => x.Category);
            e.HasIndex(x => x.Level);
            e.HasIndex(x => x.CreatedAt);
            e.HasIndex(x => x.CorrelationId);
        });

        // AuditLog
        modelBuilder.Entity<AuditLog>(e =>
        {
            e.HasIndex(x => new { x.EntityType, x.EntityId });
            e.HasIndex(x => x.CreatedAt);
            e.HasIndex(x => x.Action);
        });

        // CompanyProfile
        modelBuilder.Entity<CompanyProfile>(e =>
        {
            e.HasIndex(x => x.TaxCode);
            e.HasIndex(x => x.EvbevoFolderName);
        });

        // AccountingSnapshotLine
        modelBuilder.Entity<AccountingSnapshotLine>(e =>
        {
            // Unique per source header, voucher type and line order, so writing the same snapshot
            // line twice fails instead of duplicating it.
            e.HasIndex(x => new { x.SourceInvoiceHeaderId, x.VoucherType, x.LineOrder }).IsUnique();
            e.HasIndex(x => new { x.Year, x.Quarter, x.Direction });
        });

        // Default decimal precision for SQLite compatibility
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                if (property.ClrType == typeof(decimal) || property.ClrType == typeof(decimal?))
                {
                    property.SetPrecision(18);
                    property.SetScale(4);
                }
            }
        }
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Only entities deriving from BaseEntity are stamped; Added sets both CreatedAt and
        // UpdatedAt to UTC now, read twice so they may differ by a tick, while Modified refreshes
        // only UpdatedAt and leaves CreatedAt as loaded.
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = DateTime.UtcNow;
                entry.Entity.UpdatedAt = DateTime.UtcNow;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.UpdatedAt = DateTime.UtcNow;
            }
        }

        // Stamping happens before the base save so the values go out in the same write.
        return base.SaveChangesAsync(cancellationToken);
    }

    public override void Dispose()
    {
        // The finally releases the lease even if base disposal throws; Exchange returns null on
        // any repeat call, so disposing twice, or through both Dispose and DisposeAsync, does not
        // release it again.
        try { base.Dispose(); }
        finally { Interlocked.Exchange(ref _ownedAccessLease, null)?.Dispose(); }
    }

    public override async ValueTask DisposeAsync()
    {
        // Same release rule as Dispose; the lease itself is disposed synchronously after the async
        // base disposal completes.
        try { await base.DisposeAsync(); }
        finally { Interlocked.Exchange(ref _ownedAccessLease, null)?.Dispose(); }
    }
}
