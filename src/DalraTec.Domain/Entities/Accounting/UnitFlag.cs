/*
 * Marks a unit for attention; an unset field reads as None (zero).
 */
namespace DalraTec.Domain.Entities.Accounting;

public enum UnitFlag
{
    None = 0,
    NeedsReview = 1,
}
