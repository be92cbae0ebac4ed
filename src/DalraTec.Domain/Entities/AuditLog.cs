/*
 * Records one audited action with optional old and new values, invoice number, target table and
 * record key, backup path, machine and user; only Action is non-nullable and defaults to an empty
 * string.
 */
namespace DalraTec.Domain.Entities;

public class AuditLog : BaseEntity
{
    public string Action { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public long? EntityId { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? TargetTable { get; set; }
    public string? TargetRecordKey { get; set; }
    public string? BackupPath { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
}
