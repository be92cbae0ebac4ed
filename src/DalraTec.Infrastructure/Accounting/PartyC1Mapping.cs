/*
 * Immutable record linking an account, partner tax code and source name to a code.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record PartyC1Mapping(string Account, string TaxCode, string SourceName, string Code);
