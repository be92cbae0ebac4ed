/*
 * Sync job state; PartiallyCompleted is separate from both Completed and Failed.
 */
namespace DalraTec.Domain.Enums;

public enum SyncStatus
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
    PartiallyCompleted = 5
}
