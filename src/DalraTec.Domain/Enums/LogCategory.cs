/*
 * Area a log entry belongs to; IAuditService.GetLogsAsync can filter by it.
 */
namespace DalraTec.Domain.Enums;

public enum LogCategory
{
    Login = 0,
    Captcha = 1,
    Sync = 2,
    Parse = 3,
    System = 4,
    Error = 5
}
