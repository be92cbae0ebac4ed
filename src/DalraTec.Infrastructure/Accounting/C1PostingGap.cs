/*
 * Describes one side of one PS posting line flagged by the scanner, with its invoice and voucher
 * identifiers, account, C1 code, amount and the reason text.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record C1PostingGap(
    int RecordIndex,
    string InvoiceKey,
    string InvoiceNumber,
    string InvoiceSymbol,
    string PartnerTaxCode,
    DateOnly InvoiceDate,
    string VoucherCode,
    string Account,
    string Side,
    string C1Code,
    string ItemName,
    decimal Amount,
    string Reason)
{
    public string VoucherNumber { get; init; } = string.Empty;
    public C1PostingGapKind Kind { get; init; }
    public string C2Code { get; init; } = string.Empty;
}
