/*
 * Values rise with severity, so numeric comparison orders Debug below Critical.
 */
namespace DalraTec.Domain.Enums;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Critical = 4
}
