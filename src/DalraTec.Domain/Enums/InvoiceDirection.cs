/*
 * Numbering starts at one, so an unset value (zero) matches neither direction.
 */
namespace DalraTec.Domain.Enums;

public enum InvoiceDirection
{
    Purchase = 1,
    Sales = 2
}
