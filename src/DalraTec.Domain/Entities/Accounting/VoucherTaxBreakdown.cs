namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Tax amount grouped by the VAT rate printed on the source invoice lines. Carried from the
/// sales-invoice handoff to Hóa đơn BK1 so accrual line emission does not misread 0% lines as
/// otherwise-taxable value. Business tax codes (KCT/KKKNT) stay in the PS voucher CSV, not here.
/// </summary>
public sealed record VoucherTaxBreakdown(decimal? TaxRate, decimal TaxableAmount, decimal TaxAmount);
