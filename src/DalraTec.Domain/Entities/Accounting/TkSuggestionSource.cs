/*
 * Origin of an account suggestion; an unset field reads as None (zero).
 */
namespace DalraTec.Domain.Entities.Accounting;

public enum TkSuggestionSource
{
    None = 0,
    History = 1,
    DefaultNoHistory = 2,
    CompanyRule = 3,
}
