/*
 * Enumerations for C1 import settings: entity kind, book type, code naming mode, VTHH action and
 * posting gap kind.
 */
namespace DalraTec.Infrastructure.Accounting;

public enum LegalEntityType
{
    Company,
    HouseholdBusiness,
}

public enum AccountingBookType
{
    /// <summary>
    /// Explicit values 1 and 2 mean the zero default matches neither book type.
    /// </summary>
    VoucherRegister = 1,
    GeneralJournal = 2,
}

public enum C1CodeNamingMode
{
    Default,
    TaxLast8,
    TaxFirst8,
    NameWithoutPrefix,
    NameWithPrefix
}

public enum VthhAction
{
    New,
    Update
}

public enum C1PostingGapKind
{
    C1,
    C2,
}
