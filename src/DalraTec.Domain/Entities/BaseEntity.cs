/*
 * Gives derived entities an Id and audit fields, and both timestamps default to the UTC time at
 * construction.
 */
namespace DalraTec.Domain.Entities;

public abstract class BaseEntity
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public string? CorrelationId { get; set; }
}
