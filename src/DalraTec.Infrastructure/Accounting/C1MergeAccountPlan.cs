/*
 * Immutable per-account merge figures: the source and target rows, recomputed stock and unit
 * price, and optional posted-line count and party flag.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record C1MergeAccountPlan(
    string Account,
    C1Row Source,
    C1Row Target,
    decimal NewOpeningStock,
    decimal NewClosingStock,
    decimal NewUnitPrice,
    int PostedLines = 0,
    bool IsParty = false)
{
    /// <summary>
    /// Defaults to an empty dictionary, so it is non-null unless an initializer replaces it.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> BalanceTotals { get; init; } = new Dictionary<string, decimal>();
    public decimal OpeningUnitPrice { get; init; }
}
