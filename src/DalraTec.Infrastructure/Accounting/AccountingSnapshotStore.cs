/*
 * Saves accounting voucher lines as snapshot rows in the staging database and later copies tax
 * details from those rows back onto vouchers. TryExpandLegacyTaxLines splits one tax line across
 * the voucher's nonzero tax breakdowns. ReplaceMany swaps out every snapshot row of each invoice
 * inside one transaction. ApplyTaxMetadata matches saved rows to vouchers by invoice id and
 * voucher type, then pairs lines by position.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace DalraTec.Infrastructure.Accounting;

public static class AccountingSnapshotStore
{
    /// <summary>
    /// Returns true with no change when there are no more nonzero breakdowns than tax lines.
    /// Returns false, leaving the voucher untouched, unless there is exactly one tax line and the
    /// absolute breakdown amounts sum to nonzero.
    /// </summary>
    public static bool TryExpandLegacyTaxLines(AccountingVoucher voucher)
    {
        var taxBreakdowns = voucher.TaxBreakdowns.Where(x => x.TaxAmount != 0).ToList();
        var taxLines = voucher.Lines.Where(x => x.IsTaxLine).ToList();
        if (taxBreakdowns.Count <= taxLines.Count) return true;
        if (taxLines.Count != 1 || taxBreakdowns.Count == 0) return false;

        var total = taxLines.Sum(x => x.Amount);
        var weightedTotal = taxBreakdowns.Sum(x => Math.Abs(x.TaxAmount));
        if (weightedTotal == 0) return false;

        voucher.Lines.RemoveAll(x => x.IsTaxLine);
        var assigned = 0m;
        for (var index = 0; index < taxBreakdowns.Count; index++)
        {
            var breakdown = taxBreakdowns[index];
            // Each part is proportional to its breakdown's share, and the last part takes the
            // remainder so the parts sum exactly to the original. Example: total 100 with
            // breakdowns 10 and 20 gives weightedTotal 30, so the first part is round(33.33) = 33
            // and the last is 100 - 33 = 67.
            var amount = index == taxBreakdowns.Count - 1
                ? total - assigned
                : Math.Round(total * Math.Abs(breakdown.TaxAmount) / weightedTotal, MidpointRounding.AwayFromZero);
            assigned += amount;
            // Every new line copies its description and accounts from the single original tax
            // line.
            var sample = taxLines[0];
            voucher.Lines.Add(new VoucherLine
            {
                Description = sample.Description, TKNo = sample.TKNo, TKCo = sample.TKCo, C1No = sample.C1No, C2No = sample.C2No, C1Co = sample.C1Co, C2Co = sample.C2Co,
                Amount = amount, ItemName = breakdown.TaxRate is decimal rate ? $"Thuế GTGT {rate:0.####}%" : "Thuế GTGT", TaxRate = breakdown.TaxRate, IsTaxLine = true
            });
        }
        return true;
    }

    public static void Replace(StagingDbContext db, AccountingVoucher voucher)
        => ReplaceMany(db, [voucher]);

    public static void ReplaceMany(StagingDbContext db, IEnumerable<AccountingVoucher> vouchers)
    {
        var voucherList = vouchers.ToList();
        if (voucherList.Count == 0) return;

        // The transaction makes the immediate ExecuteDelete and the later inserts commit or roll
        // back together. Every voucher type of the invoice is deleted, because the commit has just
        // replaced all of the invoice's ps rows with this batch.
        using var tx = db.Database.BeginTransaction();
        foreach (var invoiceId in voucherList.Select(x => x.SourceInvoiceHeaderId).Distinct())
            db.AccountingSnapshotLines.Where(x => x.SourceInvoiceHeaderId == invoiceId).ExecuteDelete();

        foreach (var voucher in voucherList)
        {
            // 1 = mua vào, 2 = bán ra
            var direction = (int)(voucher.VoucherType.IsPurchase() ? InvoiceDirection.Purchase : InvoiceDirection.Sales);
            // Maps the month to a calendar quarter: March gives (3-1)/3+1 = 1, and October gives
            // 9/3+1 = 4.
            var quarter = (voucher.InvoiceDate.Month - 1) / 3 + 1;
            // LineOrder stores the line's index, which ApplyTaxMetadata uses to pair saved rows
            // with voucher lines.
            db.AccountingSnapshotLines.AddRange(voucher.Lines.Select((line, index) => new AccountingSnapshotLine
            {
                SourceInvoiceHeaderId = voucher.SourceInvoiceHeaderId, VoucherType = (int)voucher.VoucherType, Direction = direction,
                Year = voucher.Year, Quarter = quarter, LineOrder = index, InvoiceNumber = voucher.InvoiceNumber,
                InvoiceSymbol = voucher.InvoiceSymbol, PartnerTaxCode = voucher.CustomerTaxCode, ItemName = line.ItemName,
                TKNo = line.TKNo, TKCo = line.TKCo, C1No = line.C1No, Amount = line.Amount,
                IncludedTaxAmount = line.IncludedTaxAmount, TaxRate = line.TaxRate, IsTaxLine = line.IsTaxLine
            }));
        }

        // The inserts must be saved before Commit. If anything throws first, the transaction is
        // disposed uncommitted and the earlier deletes roll back too.
        db.SaveChanges();
        tx.Commit();
    }

    public static void ApplyTaxMetadata(StagingDbContext db, IEnumerable<AccountingVoucher> vouchers)
    {
        // Regenerated previews are left out and never receive saved metadata.
        var voucherList = vouchers.Where(voucher => !voucher.IsRegeneratedPreview).ToList();
        if (voucherList.Count == 0) return;
        var invoiceIds = voucherList.Select(x => x.SourceInvoiceHeaderId).Distinct().ToList();
        // Sorting by LineOrder before grouping keeps each group in stored line order, so saved[i]
        // lines up with voucher line i.
        var snapshots = db.AccountingSnapshotLines.AsNoTracking()
            .Where(x => invoiceIds.Contains(x.SourceInvoiceHeaderId))
            .OrderBy(x => x.LineOrder).ToList()
            .GroupBy(x => (x.SourceInvoiceHeaderId, x.VoucherType))
            .ToDictionary(x => x.Key, x => x.ToList());

        foreach (var voucher in voucherList)
        {
            if (!snapshots.TryGetValue((voucher.SourceInvoiceHeaderId, (int)voucher.VoucherType), out var saved)) continue;
            var hasTaxLine = voucher.Lines.Any(line => line.IsTaxLine);
            // If the voucher has no tax line but any saved row carries an included tax amount, VAT
            // is treated as included in the goods.
            if (!hasTaxLine && saved.Any(line => line.IncludedTaxAmount != null))
                voucher.VatIncludedInGoods = true;
            // The loop stops at the shorter list, so lines beyond it keep their current values.
            for (var index = 0; index < voucher.Lines.Count && index < saved.Count; index++)
            {
                voucher.Lines[index].TaxRate = saved[index].TaxRate;
                if (!voucher.VatIncludedInGoods) continue;
                if (saved[index].IncludedTaxAmount != null)
                    voucher.Lines[index].IncludedTaxAmount = saved[index].IncludedTaxAmount;
            }
        }
    }
}
