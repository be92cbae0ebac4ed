/*
 * Stock state; an unset field reads as None, the zero value.
 */
namespace DalraTec.Domain.Entities.Accounting;

public enum StockStatus
{
    None = 0,
    InStock = 1,
    OutOfStock = 2,
}
