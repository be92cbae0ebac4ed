/*
 * Writes sync log entries and audit records through separate methods, and reads each back with
 * optional filters, all nullable, and a take count defaulting to 100.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Interfaces;

public interface IAuditService
{
    Task LogAsync(SyncLog log, CancellationToken ct = default);
    Task AuditAsync(AuditLog audit, CancellationToken ct = default);
    Task<List<SyncLog>> GetLogsAsync(LogCategory? category = null, DateTime? from = null, DateTime? to = null, int take = 100, CancellationToken ct = default);
    Task<List<AuditLog>> GetAuditLogsAsync(string? entityType = null, long? entityId = null, int take = 100, CancellationToken ct = default);
}
