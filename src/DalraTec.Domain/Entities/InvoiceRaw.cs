/*
 * Keeps the raw JSON or XML of one invoice belonging to a sync job, together with its identifiers,
 * direction and checksum, while IsParsed and ParseError record the outcome of parsing it.
 */
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class InvoiceRaw : BaseEntity
{
    public long SyncJobId { get; set; }
    public string? RawJson { get; set; }
    public string? RawXml { get; set; }
    public string? InvoiceUuid { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? InvoiceSymbol { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public InvoiceDirection Direction { get; set; }
    public bool IsParsed { get; set; }
    public string? ParseError { get; set; }
    public string? SourceSystem { get; set; }
    public string? Checksum { get; set; }
    public InvoiceSyncJob SyncJob { get; set; } = null!;
}
