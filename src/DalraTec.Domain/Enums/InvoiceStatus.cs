/*
 * Invoice progress state; an unset field reads as New, the zero value.
 */
namespace DalraTec.Domain.Enums;

public enum InvoiceStatus
{
    New = 0,
    Downloaded = 1,
    Accounted = 2,
    Error = 3
}
