/*
 * Groups repository access, saving and an optional explicit transaction around one
 * StagingDbContext, so every repository shares the same change tracker and one SaveChangesAsync
 * persists everything staged through them. Repositories are created on first access and cached for
 * the lifetime of the unit. For atomic work, callers begin a transaction, save, then commit or
 * roll back. Two query helpers read invoice raws and headers straight from the context.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;
using DalraTec.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DalraTec.Infrastructure.Data;

public class UnitOfWork : IUnitOfWork
{
    private readonly StagingDbContext _context;
    /// <summary>
    /// Set by BeginTransactionAsync and cleared after commit or rollback. While it is null, commit
    /// and rollback do nothing.
    /// </summary>
    private IDbContextTransaction? _transaction;

    private IRepository<AuthSession>? _authSessions;
    private IRepository<CaptchaChallenge>? _captchaChallenges;
    private IRepository<InvoiceSyncJob>? _invoiceSyncJobs;
    private IRepository<InvoiceRaw>? _invoiceRaws;
    private IRepository<InvoiceHeader>? _invoiceHeaders;
    private IRepository<InvoiceLine>? _invoiceLines;
    private IRepository<InvoiceTax>? _invoiceTaxes;
    private IRepository<InvoiceBuyer>? _invoiceBuyers;
    private IRepository<InvoiceSeller>? _invoiceSellers;
    private IRepository<SyncLog>? _syncLogs;
    private IRepository<AuditLog>? _auditLogs;
    private IRepository<CompanyProfile>? _companyProfiles;

    public UnitOfWork(StagingDbContext context) => _context = context;

    /// <summary>
    /// The ??= builds the repository on first access, and later reads return that same instance
    /// bound to the shared context.
    /// </summary>
    public IRepository<AuthSession> AuthSessions => _authSessions ??= new EfRepository<AuthSession>(_context);
    public IRepository<CaptchaChallenge> CaptchaChallenges => _captchaChallenges ??= new EfRepository<CaptchaChallenge>(_context);
    public IRepository<InvoiceSyncJob> InvoiceSyncJobs => _invoiceSyncJobs ??= new EfRepository<InvoiceSyncJob>(_context);
    public IRepository<InvoiceRaw> InvoiceRaws => _invoiceRaws ??= new EfRepository<InvoiceRaw>(_context);
    public IRepository<InvoiceHeader> InvoiceHeaders => _invoiceHeaders ??= new EfRepository<InvoiceHeader>(_context);
    public IRepository<InvoiceLine> InvoiceLines => _invoiceLines ??= new EfRepository<InvoiceLine>(_context);
    public IRepository<InvoiceTax> InvoiceTaxes => _invoiceTaxes ??= new EfRepository<InvoiceTax>(_context);
    public IRepository<InvoiceBuyer> InvoiceBuyers => _invoiceBuyers ??= new EfRepository<InvoiceBuyer>(_context);
    public IRepository<InvoiceSeller> InvoiceSellers => _invoiceSellers ??= new EfRepository<InvoiceSeller>(_context);
    public IRepository<SyncLog> SyncLogs => _syncLogs ??= new EfRepository<SyncLog>(_context);
    public IRepository<AuditLog> AuditLogs => _auditLogs ??= new EfRepository<AuditLog>(_context);
    public IRepository<CompanyProfile> CompanyProfiles => _companyProfiles ??= new EfRepository<CompanyProfile>(_context);

    public async Task<int> SaveChangesAsync(CancellationToken ct = default) => await _context.SaveChangesAsync(ct);

    public async Task BeginTransactionAsync(CancellationToken ct = default)
        => _transaction = await _context.Database.BeginTransactionAsync(ct);

    public async Task CommitTransactionAsync(CancellationToken ct = default)
    {
        if (_transaction != null)
        {
            await _transaction.CommitAsync(ct);
            await _transaction.DisposeAsync();
            _transaction = null;
        }
    }

    public async Task RollbackTransactionAsync(CancellationToken ct = default)
    {
        if (_transaction != null)
        {
            await _transaction.RollbackAsync(ct);
            await _transaction.DisposeAsync();
            _transaction = null;
            // Clearing the tracker drops entities staged before the rollback, so a later
            // SaveChangesAsync does not resend changes whose database writes were undone.
            _context.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Returns raws that either belong to the job or match the direction and fall in the half-open
    /// range [rangeFrom, rangeToExclusive). Of those, it keeps raws that are unparsed or have no
    /// header with both Buyer and Seller set. For example, a parsed raw whose only header has a
    /// null Seller is still returned for reprocessing.
    /// </summary>
    public async Task<List<InvoiceRaw>> FindPendingInvoiceRawsAsync(
        long syncJobId, InvoiceDirection direction,
        DateTime rangeFrom, DateTime rangeToExclusive,
        CancellationToken ct = default)
        => await _context.InvoiceRaws
            .Where(r => r.SyncJobId == syncJobId ||
                        (r.Direction == direction
                         && r.InvoiceDate >= rangeFrom
                         && r.InvoiceDate < rangeToExclusive))
            .Where(r => !r.IsParsed ||
                        !_context.InvoiceHeaders.Any(h => h.InvoiceRawId == r.Id
                                                        && h.Buyer != null && h.Seller != null))
            .ToListAsync(ct);

    public async Task<List<InvoiceHeader>> FindInvoiceHeadersByRawIdsAsync(
        IReadOnlyCollection<long> rawIds, CancellationToken ct = default)
    {
        // An empty id list returns a new empty list without querying the database.
        if (rawIds.Count == 0)
            return new List<InvoiceHeader>();
        // EF Core translates Contains over the id collection into an IN filter on InvoiceRawId.
        return await _context.InvoiceHeaders
            .Where(h => rawIds.Contains(h.InvoiceRawId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Disposes any open transaction before the context. The unit disposes the context it was
    /// given, so it must not be shared beyond this instance.
    /// </summary>
    public void Dispose()
    {
        _transaction?.Dispose();
        _context.Dispose();
    }
}
