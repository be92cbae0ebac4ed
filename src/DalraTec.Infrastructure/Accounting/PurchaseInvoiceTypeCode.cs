/*
 * Rewrites the purchase invoice type code V02 to V03 when the purchase carries no tax, and returns
 * every other code unchanged. The voucher overload applies this rule only when the code came from
 * a mapping. It judges tax from the invoice total, the tax breakdowns and the tax lines.
 */
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

internal static class PurchaseInvoiceTypeCode
{
    public static string Normalize(
        VoucherType voucherType,
        string code,
        decimal taxAmount)
    {
        if (!voucherType.IsPurchase()
            || taxAmount != 0
            || !string.Equals(code.Trim(), "V02", StringComparison.OrdinalIgnoreCase))
        {
            // The code is returned exactly as passed, untrimmed, whenever the rule does not apply.
            return code;
        }

        // A V02 purchase invoice without tax is treated as a normal zero/exempt invoice: V03.
        return "V03";
    }

    public static string Normalize(AccountingVoucher voucher, string? code = null)
    {
        // An explicit classification overrides the tax-based heuristic.
        if (voucher.InvoiceTypeSource != InvoiceTypeCodeSource.Mapping)
            return code ?? voucher.InvoiceTypeCode;

        // Tax presence collapses to 1 or 0 because the core overload tests only for zero.
        var hasTax = voucher.InvoiceTaxAmount != 0
                     || voucher.TaxBreakdowns.Any(tax => tax.TaxAmount != 0)
                     || voucher.Lines.Any(line => line.IsTaxLine && line.Amount != 0);

        return Normalize(voucher.VoucherType, code ?? voucher.InvoiceTypeCode, hasTax ? 1m : 0m);
    }
}
