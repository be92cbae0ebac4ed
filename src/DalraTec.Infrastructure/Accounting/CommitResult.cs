/*
 * Holds the outcome data for a voucher commit run. CommitProgress is a snapshot of a run in
 * progress: completed and total counts, the current invoice id, its status and a message.
 * CommitResult holds the final success and failure counts, the ids, the failure reasons and the
 * PsBackup handle.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed class CommitProgress
{
    public int Completed { get; init; }
    public int Total { get; init; }
    public long CurrentInvoiceId { get; init; }
    public VoucherStatus Status { get; init; }
    public string Message { get; init; }
}

public sealed class CommitResult
{
    public required int SucceededCount { get; init; }
    public required int FailedCount { get; init; }
    public required IReadOnlyList<long> SucceededInvoiceIds { get; init; }
    public required IReadOnlyList<(long InvoiceId, string Reason)> Failures { get; init; }
    public required DbfBackupHandle PsBackup { get; init; }
}
