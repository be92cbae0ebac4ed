/*
 * Writes sync logs and audit entries to the staging database through the unit of work and mirrors
 * each one to the ILogger. It also reads them back with simple filters. Before writing, missing
 * machine and user names are filled from the current environment. A database failure is logged
 * rather than thrown, and the logger message is still written, so neither write method lets an
 * insert error reach the caller. The read methods load every row, then filter, sort newest first
 * and cap the result in memory.
 */
using Microsoft.Extensions.Logging;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;
using DalraTec.Domain.Interfaces;

namespace DalraTec.Infrastructure.Logging;

/// <summary>
/// Audit log service ghi vào staging_db thay vì ACC database.
/// Log + Audit cho export/import.
/// </summary>
public class StagingAuditService : IAuditService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<StagingAuditService> _logger;

    public StagingAuditService(IUnitOfWork unitOfWork, ILogger<StagingAuditService> logger)
    {
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task LogAsync(SyncLog log, CancellationToken ct = default)
    {
        // SyncLog → staging_db.SYNC_LOG
        log.MachineName ??= Environment.MachineName;
        // As with MachineName above, ??= keeps any name the caller already set.
        log.UserName ??= Environment.UserName;

        try
        {
            await _unitOfWork.SyncLogs.AddAsync(log, ct);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the level-based logger message below is still
            // emitted.
            _logger.LogError(ex, "Không thể ghi SyncLog vào DB: {message}", log.Message);
        }

        // Luôn ghi Serilog file
        switch (log.Level)
        {
            case Domain.Enums.LogLevel.Debug:
                _logger.LogDebug("[{Category}] {Message}", log.Category, log.Message);
                break;
            case Domain.Enums.LogLevel.Info:
                _logger.LogInformation("[{Category}] {Message}", log.Category, log.Message);
                break;
            case Domain.Enums.LogLevel.Warning:
                _logger.LogWarning("[{Category}] {Message}", log.Category, log.Message);
                break;
            // Error and Critical share one branch, and it is the only one that includes Details.
            case Domain.Enums.LogLevel.Error:
            case Domain.Enums.LogLevel.Critical:
                _logger.LogError("[{Category}] {Message} | {Details}", log.Category, log.Message, log.Details);
                break;
        }
    }

    public async Task AuditAsync(AuditLog audit, CancellationToken ct = default)
    {
        // AuditLog → staging_db.AUDIT_LOG
        audit.MachineName ??= Environment.MachineName;
        audit.UserName ??= Environment.UserName;

        try
        {
            await _unitOfWork.AuditLogs.AddAsync(audit, ct);
        }
        catch (Exception ex)
        {
            // As in LogAsync, a failed insert is only logged, and the audit line below is still
            // written.
            _logger.LogError(ex, "Không thể ghi AuditLog: {action} {entity}", audit.Action, audit.EntityType);
        }

        _logger.LogInformation(
            "[AUDIT] {Action} {EntityType}:{EntityId} - {Invoice} → {Table}:{Key}",
            audit.Action, audit.EntityType, audit.EntityId,
            audit.InvoiceNumber, audit.TargetTable, audit.TargetRecordKey);
    }

    public async Task<List<SyncLog>> GetLogsAsync(
        LogCategory? category = null,
        DateTime? from = null,
        DateTime? to = null,
        int take = 100,
        CancellationToken ct = default)
    {
        // GetAllAsync returns the whole table; every filter below runs on the loaded list.
        var logs = await _unitOfWork.SyncLogs.GetAllAsync(ct);
        var query = logs.AsEnumerable();

        if (category.HasValue) query = query.Where(l => l.Category == category.Value);
        // The from and to bounds are both inclusive on CreatedAt.
        if (from.HasValue) query = query.Where(l => l.CreatedAt >= from.Value);
        if (to.HasValue) query = query.Where(l => l.CreatedAt <= to.Value);

        // Take with zero or a negative count returns an empty list; by default the 100 newest
        // matches are returned.
        return query.OrderByDescending(l => l.CreatedAt).Take(take).ToList();
    }

    public async Task<List<AuditLog>> GetAuditLogsAsync(
        string? entityType = null,
        long? entityId = null,
        int take = 100,
        CancellationToken ct = default)
    {
        var all = await _unitOfWork.AuditLogs.GetAllAsync(ct);
        var query = all.AsEnumerable();

        // A null or empty entityType skips this filter; otherwise the string == comparison is
        // exact and case-sensitive.
        if (!string.IsNullOrEmpty(entityType))
            query = query.Where(a => a.EntityType == entityType);
        if (entityId.HasValue)
            query = query.Where(a => a.EntityId == entityId.Value);

        return query.OrderByDescending(a => a.CreatedAt).Take(take).ToList();
    }
}
