/*
 * Groups one repository per entity with shared save and explicit transaction calls, plus two
 * queries used for parsing. Because it is IDisposable, its owner disposes it.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Interfaces;

public interface IUnitOfWork : IDisposable
{
    IRepository<AuthSession> AuthSessions { get; }
    IRepository<CaptchaChallenge> CaptchaChallenges { get; }
    IRepository<InvoiceSyncJob> InvoiceSyncJobs { get; }
    IRepository<InvoiceRaw> InvoiceRaws { get; }
    IRepository<InvoiceHeader> InvoiceHeaders { get; }
    IRepository<InvoiceLine> InvoiceLines { get; }
    IRepository<InvoiceTax> InvoiceTaxes { get; }
    IRepository<InvoiceBuyer> InvoiceBuyers { get; }
    IRepository<InvoiceSeller> InvoiceSellers { get; }
    IRepository<SyncLog> SyncLogs { get; }
    IRepository<AuditLog> AuditLogs { get; }
    IRepository<CompanyProfile> CompanyProfiles { get; }

    Task<int> SaveChangesAsync(CancellationToken ct = default);
    /// <summary>
    /// Transactions are started and ended by explicit calls: begin first, then commit or roll back.
    /// </summary>
    Task BeginTransactionAsync(CancellationToken ct = default);
    Task CommitTransactionAsync(CancellationToken ct = default);
    Task RollbackTransactionAsync(CancellationToken ct = default);
    /// <summary>
    /// Narrows pending raw invoices by sync job, direction and date range in one call.
    /// </summary>
    Task<List<InvoiceRaw>> FindPendingInvoiceRawsAsync(long syncJobId, InvoiceDirection direction, DateTime rangeFrom, DateTime rangeToExclusive, CancellationToken ct = default);
    Task<List<InvoiceHeader>> FindInvoiceHeadersByRawIdsAsync(IReadOnlyCollection<long> rawIds, CancellationToken ct = default);
}
