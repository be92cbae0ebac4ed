/*
 * Records one log message with its category, optional details, related entity, machine and user,
 * and Level defaults to Info.
 */
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class SyncLog : BaseEntity
{
    public LogLevel Level { get; set; } = LogLevel.Info;
    public LogCategory Category { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? EntityType { get; set; }
    public long? EntityId { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
}
