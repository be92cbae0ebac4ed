using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Pure aggregation for PL 01/GTGT Mẫu số 02/GTGT Phần C (bán ra) and Mẫu số 01/GTGT
/// Phần C (mua vào). Input lines are raw (one row per extracted line item); output rows
/// are grouped per item with the period totals + tax summed.
/// </summary>
public static class GtgtAppendixAggregator
{
    /// <summary>Tên tạm khi line item thiếu TenHang.</summary>
    public const string MissingItemName = "Không có nội dung";

    public static IReadOnlyList<InvoiceContribution> GetInvoiceContributions(
        IEnumerable<RawLine> lines,
        string itemName,
        int direction,
        string? purchaseGroupKey = null)
    {
        if (direction is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(direction));

        var name = NormalizeItemName(itemName);
        var purchaseKey = PurchaseRowKey(itemName, purchaseGroupKey);
        // This filter must use the same keys as Aggregate, so that the contributions add up to
        // exactly one Aggregate row. The ascending invoice-id order decides which invoice takes
        // each rounding remainder.
        var grouped = lines
            .Where(l => l.Direction == direction
                        && NormalizePercent(l.TaxRate) == 8
                        && (direction == 1
                            ? string.Equals(PurchaseRowKey(l.ItemName, l.PurchaseGroupKey), purchaseKey, StringComparison.OrdinalIgnoreCase)
                            : string.Equals(NormalizeItemName(l.ItemName), name, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(l => l.SourceInvoiceHeaderId)
            .OrderBy(static g => g.Key);

        var result = new List<InvoiceContribution>();
        decimal cumulativeAmount = 0m;
        decimal cumulativeTax = 0m;
        foreach (var group in grouped)
        {
            var amount = group.Sum(l => l.Amount);
            cumulativeAmount += amount;
            // Sales tax per invoice is the change in the rounded running total, so the shares
            // always add up to the rounded total of the matching Aggregate row. With amounts 25
            // and 25: 0.5 rounds to 1 for the first invoice, then 1 − 1 = 0 for the second, giving
            // 1 in total; rounding each alone would give 2.
            var cumulativeTaxExpected = Math.Round(cumulativeAmount * 0.02m, MidpointRounding.AwayFromZero);
            // Purchase tax prefers the stored TaxAmount and falls back to 8% of the line, rounded
            // per line.
            var tax = direction == 1
                ? group.Sum(l => l.TaxAmount ?? Math.Round(l.Amount * 0.08m, MidpointRounding.AwayFromZero))
                : cumulativeTaxExpected - cumulativeTax;
            cumulativeTax = cumulativeTaxExpected;
            result.Add(new InvoiceContribution(group.Key, amount, tax));
        }

        return result;
    }

    public static (IReadOnlyList<GtgtMuaVaoRow> MuaVao, IReadOnlyList<GtgtBanRaRow> BanRa) Aggregate(
        IEnumerable<RawLine> lines)
    {
        var safeLines = lines
            .Where(l => NormalizePercent(l.TaxRate) == 8)
            .Select(l => string.IsNullOrWhiteSpace(l.ItemName) ? l with { ItemName = MissingItemName } : l)
            .ToList();

        var muaVao = safeLines
            .Where(l => l.Direction == 1)
            .GroupBy(l => PurchaseRowKey(l.ItemName, l.PurchaseGroupKey), StringComparer.OrdinalIgnoreCase)
            .Select(g => new GtgtMuaVaoRow(
                NormalizeItemName(g.First().ItemName),
                g.Sum(l => l.Amount),
                g.Sum(l => l.TaxAmount ?? Math.Round(l.Amount * 0.08m, MidpointRounding.AwayFromZero)))
                { GroupKey = g.First().PurchaseGroupKey })
            .OrderBy(r => r.Ten, StringComparer.CurrentCulture)
            .ToList();

        var banRa = safeLines
            .Where(l => l.Direction == 2)
            .GroupBy(l => NormalizeItemName(l.ItemName), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var sumAmount = g.Sum(l => l.Amount);
                return new GtgtBanRaRow(g.Key,
                                        sumAmount,
                                        Math.Round(sumAmount * 0.02m, MidpointRounding.AwayFromZero),
                                        10,
                                        8);
            })
            .OrderBy(r => r.Ten, StringComparer.CurrentCulture)
            .ToList();

        return (muaVao, banRa);
    }

    /// <summary>
    /// Whitespace runs collapse to one space, so "  Gạo   tẻ " and "Gạo tẻ" group together.
    /// </summary>
    public static string NormalizeItemName(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? MissingItemName
            : string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A non-blank group key wins over the name. The "NAME|" prefix keeps name-based keys from
    /// matching a product-code key.
    /// </summary>
    public static string PurchaseRowKey(string? name, string? groupKey) =>
        string.IsNullOrWhiteSpace(groupKey)
            ? "NAME|" + NormalizeItemName(name)
            : groupKey.Trim();

    /// <summary>
    /// Normalises a GTGT percent enum/ratio to a whole number because historic imports
    /// may store 0.08 instead of 8.
    /// </summary>
    internal static decimal NormalizePercent(decimal? rate) =>
        rate is null || rate <= 0m
            ? 0m
            : rate < 1m ? rate.Value * 100m : rate.Value;

    /// <summary>Quarter window [from, toExclusive) for quý 1..4 of the given year.</summary>
    public static (DateTime From, DateTime ToExclusive) QuarterRange(int quy, int nam)
    {
        if (quy is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(quy), quy, "Quý phải trong 1..4");
        // Quarter 3 gives month 7, so the range runs from 1 July up to, but not including, 1
        // October.
        var from = new DateTime(nam, (3 * quy) - 2, 1);
        return (from, from.AddMonths(3));
    }

    /// <summary>Raw taxable line item (one GTGT-taxed row of an invoice).</summary>
    /// <param name="PurchaseGroupKey">
    /// Excel groups purchase rows by Mã sản phẩm, falling back to Tên sản phẩm only
    /// when the product code is empty. Revenue rows keep the existing name-only rule.
    /// </param>
    public sealed record RawLine(
        int Direction,
        string ItemName,
        decimal Amount,
        decimal? TaxAmount,
        decimal? TaxRate,
        string? PurchaseGroupKey = null)
    {
        public long SourceInvoiceHeaderId { get; init; }
        public string InvoiceKey { get; init; } = string.Empty;
    }

    public sealed record InvoiceContribution(long InvoiceId, decimal Amount, decimal TaxAmount);
}
