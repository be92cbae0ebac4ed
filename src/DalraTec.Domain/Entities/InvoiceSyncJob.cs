/*
 * Describes one sync run over a date range and invoice direction, including its status, found,
 * synced and failed counts, timing, error, retry count and paging position.
 */
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class InvoiceSyncJob : BaseEntity
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public string? TaxCode { get; set; }
    public InvoiceDirection Direction { get; set; }
    public SyncStatus Status { get; set; }
    public int TotalFound { get; set; }
    public int TotalSynced { get; set; }
    public int TotalFailed { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? SourceSystem { get; set; }
    public int RetryCount { get; set; }
    /// <summary>
    /// Defaults to 15, while CurrentPage starts at 0.
    /// </summary>
    public int PageSize { get; set; } = 15;
    public int CurrentPage { get; set; }
}
