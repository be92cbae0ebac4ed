/*
 * Decides which accounts must carry C1 codes for one company and year. Load reads the company's
 * accounting settings; when they list C1 requirements, only rows marked Required count and the
 * policy is explicit. Otherwise it reads that year's tk DBF and uses legacy rules: accounts
 * flagged as needing C1 plus the two revenue accounts, minus optional ones. IsRequired then checks
 * single accounts against the resulting set.
 */
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>Per-company set of accounts that must carry C1 codes.</summary>
public sealed class C1PostingRequirementPolicy
{
    private readonly HashSet<string> _required;

    public bool IsExplicit { get; }

    private C1PostingRequirementPolicy(IEnumerable<string> accounts, bool isExplicit)
    {
        IsExplicit = isExplicit;
        // Entries are trimmed and blanks are dropped, and matching ignores case, so " 511 " is
        // stored as "511".
        _required = new HashSet<string>(accounts.Select(account => account?.Trim() ?? string.Empty)
            .Where(account => account.Length > 0), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The query is trimmed the same way, so "511 " matches a stored "511"; a null or blank account
    /// is never required.
    /// </summary>
    public bool IsRequired(string account)
        => !string.IsNullOrWhiteSpace(account) && _required.Contains(account.Trim());

    public static C1PostingRequirementPolicy Load(string companyPath, int year)
    {
        CompanyAccountingSettings? settings = CompanyAccountingSettings.Load(companyPath, year);
        // When settings list requirements, the tk table is never read and an empty lookup is
        // passed instead.
        if (settings?.C1Requirements is not null)
            return FromSettings(settings, new Dictionary<string, TkAccountInfo>());

        IReadOnlyDictionary<string, TkAccountInfo> tk = TkAccountLookup.Load(Path.Combine(companyPath, $"tk{year}.DBF"));
        return FromSettings(settings, tk);
    }

    public static C1PostingRequirementPolicy FromSettings(
        CompanyAccountingSettings? settings,
        IReadOnlyDictionary<string, TkAccountInfo> tk)
    {
        if (settings?.C1Requirements is not null)
        {
            IEnumerable<string> explicitAccounts = settings.C1Requirements
                .Where(row => row.Required)
                .Select(row => row.Account);
            return new C1PostingRequirementPolicy(explicitAccounts, isExplicit: true);
        }

        // With no settings at all the legacy set is empty, even if tk flags accounts.
        IEnumerable<string> legacyAccounts = settings is null
            ? []
            : LegacyRequirements(tk, settings).Select(row => row.Account);
        return new C1PostingRequirementPolicy(legacyAccounts, isExplicit: false);
    }

    /// <summary>
    /// Duplicates that differ only by case collapse to one row, and the rows come back sorted.
    /// </summary>
    public static List<C1AccountRequirement> LegacyRequirements(
        IReadOnlyDictionary<string, TkAccountInfo> tk,
        CompanyAccountingSettings settings)
        => tk.Values.Where(info => info.RequiresC1).Select(info => info.MaTk)
            .Concat([settings.RevenueAccount, settings.GoodsRevenueAccount])
            .Where(account => !string.IsNullOrWhiteSpace(account) && !C1PostingPolicy.IsOptional(account))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(account => account, StringComparer.OrdinalIgnoreCase)
            .Select(account => new C1AccountRequirement { Account = account, Required = true })
            .ToList();
}
