/*
 * Holds one voucher type's default TKNo and TKCo accounts, tax account, cash-or-receivable account
 * and invoice type codes as init-only values that are set once when the rule is created.
 */
namespace DalraTec.Domain.Entities.Accounting;

public sealed class AccountingRule
{
    public required VoucherType VoucherType { get; init; }

    public required string DefaultTKNo { get; init; }
    public required string DefaultTKCo { get; init; }
    public required string TaxAccount { get; init; }
    public required string CashOrReceivableAccount { get; init; }

    public required string InvoiceTypeCode { get; init; }

    /// <summary>
    /// May be null, unlike the required InvoiceTypeCode.
    /// </summary>
    public string? InvoiceTypeCodeNoTax { get; init; }

    /// <summary>Nguồn cấu hình cho InvoiceTypeCode.</summary>
    public InvoiceTypeCodeSource InvoiceTypeSource { get; init; }

    /// <summary>Nguồn cấu hình cho InvoiceTypeCodeNoTax.</summary>
    public InvoiceTypeCodeSource InvoiceTypeNoTaxSource { get; init; }

    public string? GoodsRevenueAccount { get; init; }

    public IReadOnlyList<string>? GoodsUnits { get; init; }
}
