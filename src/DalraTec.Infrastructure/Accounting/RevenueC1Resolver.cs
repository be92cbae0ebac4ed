using System;
using System.Collections.Generic;
using System.Linq;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Picks the revenue account for a sales line among the configured default and goods revenue
/// accounts, using the saved C1 map first and then exact and matched names in each account's C1
/// master. Falls back to the caller's account when no single candidate can be selected.
/// </summary>
public static class RevenueC1Resolver
{
    /// <summary>
    /// Only the default and goods revenue accounts are ever chosen between, and `lookups` is keyed
    /// by account code; every inconclusive path returns `fallbackAccount` unchanged.
    /// </summary>
    public static string ResolveAccount(
        string itemName,
        string fallbackAccount,
        string defaultRevenueAccount,
        string goodsRevenueAccount,
        IReadOnlyDictionary<string, C1StockLookup> lookups,
        RevenueC1MapStore? map)
    {
        // `fallbackAccount` is returned whenever no single revenue account can be selected.
        if (lookups is null || string.IsNullOrWhiteSpace(goodsRevenueAccount))
        {
            return fallbackAccount;
        }

        var candidates = new[] { defaultRevenueAccount, goodsRevenueAccount }
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When the two configured revenue accounts are the same (e.g. an empty/shared config),
        // there is no meaningful choice to make.
        if (candidates.Count < 2)
        {
            return fallbackAccount;
        }

        if (map is not null && map.TryGet(itemName, out var learned))
        {
            // A saved revenue account wins while its C1 master still holds the saved code.
            if (!string.IsNullOrWhiteSpace(learned.RevenueAccount)
                && candidates.Contains(learned.RevenueAccount!, StringComparer.OrdinalIgnoreCase)
                && TryGetLookup(lookups, learned.RevenueAccount!, out var explicitLookup)
                && explicitLookup.ContainsCode(learned.C1Code!))
            {
                return learned.RevenueAccount!;
            }

            // A saved C1 found in exactly one candidate's master selects that account. If it matches
            // both candidates, leave the choice to the name paths below.
            var matches = candidates
                .Where(a => TryGetLookup(lookups, a, out var lookup) && lookup.ContainsCode(learned.C1Code!))
                .ToList();
            if (matches.Count == 1)
            {
                return matches[0];
            }
        }

        // Name variants tried by the passes below; an empty or blank name gives no variants, so
        // only the saved map can select an account.
        var names = ItemNameAliases(itemName);

        // Exact name hit in exactly one candidate's C1 master.
        var exactMatches = candidates
            .Where(a => TryGetLookup(lookups, a, out var lk)
                        && names.Any(n => lk.TryExactByName(n, out _)))
            .ToList();
        if (exactMatches.Count == 1)
        {
            return exactMatches[0];
        }

        // Looser TryMatchByName pass, reached only when exact names hit no candidate or both; a
        // tie here also falls back.
        var looseMatches = candidates
            .Where(a => TryGetLookup(lookups, a, out var lk) && names.Any(n => lk.TryMatchByName(n, out _)))
            .ToList();

        return looseMatches.Count == 1 ? looseMatches[0] : fallbackAccount;
    }

    /// <summary>Full resolver result for UI/batch-preview callers.</summary>
    public static Result Resolve(
        string itemName,
        C1StockLookup lookup,
        RevenueC1MapStore? map)
    {
        // The ranked options are built first so every Result carries the full list, even when no
        // code is picked; a null lookup gives an empty list.
        IReadOnlyList<RevenueC1Option> options = lookup is null
            ? Array.Empty<RevenueC1Option>()
            : lookup.RankByName(itemName, int.MaxValue)
                .Select(p => new RevenueC1Option(p.MaC1, p.TenC1))
                .ToList();
        // A remembered code counts only while the lookup still holds it; a stale code falls
        // through to name matching.
        if (map is not null
            && map.TryGet(itemName, out var remembered)
            && !string.IsNullOrWhiteSpace(remembered.C1Code)
            && lookup is not null
            && lookup.ContainsCode(remembered.C1Code!))
        {
            return new Result(remembered.C1Code!, options);
        }

        if (lookup is not null)
        {
            // Variants that hit the same MaC1 count once, so "A/B" with both parts naming one
            // product still yields a single pick.
            var exact = ItemNameAliases(itemName)
                .Select(alias => lookup.TryExactByName(alias, out var product) ? product : null)
                .Where(product => product is not null)
                .DistinctBy(product => product!.MaC1, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (exact.Count == 1)
            {
                return new Result(exact[0]!.MaC1, options);
            }
        }

        // An empty Code means no pick; callers present `options` for a manual choice.
        return new Result(string.Empty, options);
    }

    private static bool TryGetLookup(
        IReadOnlyDictionary<string, C1StockLookup> lookups,
        string account,
        out C1StockLookup lookup)
    {
        if (lookups.TryGetValue(account, out var found))
        {
            lookup = found;
            return true;
        }

        // The out value is meaningful only when true is returned.
        lookup = null!;
        return false;
    }

    /// <summary>
    /// Example: "Bolt M8 (Steel)/Nut" gives "Bolt M8 (Steel)/Nut", "Bolt M8 (Steel)", "Nut", "Bolt
    /// M8", "Steel".
    /// </summary>
    private static IReadOnlyList<string> ItemNameAliases(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName))
        {
            return Array.Empty<string>();
        }

        var aliases = new List<string> { itemName };
        aliases.AddRange(itemName.Split(['/', '\\', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        var open = itemName.IndexOf('(');
        var close = itemName.LastIndexOf(')');
        // `open > 0` skips the prefix alias when the name starts with '('.
        if (open > 0)
        {
            aliases.Add(itemName[..open].Trim());
        }

        // At least one character is needed between the parentheses, and a ')' before the first '('
        // adds nothing.
        if (open >= 0 && close > open + 1)
        {
            aliases.Add(itemName[(open + 1)..close].Trim());
        }

        return aliases
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <param name="Code">Selected C1 code; empty when no candidate could be picked.</param>
    /// <param name="Candidates">C1 codes of the lookup ranked by name, for the per-batch dropdown combobox.</param>
    public sealed record Result(string Code, IReadOnlyList<RevenueC1Option> Candidates);
}
