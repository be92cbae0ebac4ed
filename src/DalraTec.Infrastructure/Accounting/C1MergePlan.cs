/*
 * Immutable summary of a proposed merge for one company path and year: row pair, affected-line
 * counts, new stock and price figures, samples, warnings, blocking issues, file hashes and
 * per-account sub-plans.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record C1MergePlan(
    string CompanyPath,
    int Year,
    string Account,
    C1Row Source,
    C1Row Target,
    int PostedLines,
    int PostedInvoices,
    int OtherYearLines,
    int BomLines,
    int OverrideLines,
    int SnapshotLines,
    int MappingLines,
    int UnitRules,
    decimal NewOpeningStock,
    decimal NewClosingStock,
    decimal NewUnitPrice,
    IReadOnlyList<string> InvoiceSamples,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> BlockingIssues,
    IReadOnlyDictionary<string, string> FileHashes,
    IReadOnlyList<C1MergeAccountPlan> AccountMerges)
{
    /// <summary>
    /// Only blocking issues prevent applying; warnings never affect this flag.
    /// </summary>
    public bool CanApply => BlockingIssues.Count == 0;
    public int PostedItemNames { get; init; }
    /// <summary>
    /// Holds three zeros when no initializer sets it.
    /// </summary>
    public IReadOnlyList<int> DishBomCounts { get; init; } = [0, 0, 0];
}
