/*
 * Builds a case-insensitive map between account codes (TK) and their groups, either from tuples or
 * from the non-deleted records of a DBF table, and answers lookups from it. GetGroup resolves a
 * code to its group by exact match, else by the longest configured prefix. CrossBranchSiblings
 * uses that group to list other codes of the same group that sit on a different prefix branch.
 * Both lookups read the two dictionaries filled by Add, which only the static factories call, so a
 * table does not change once built.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed class AccountGroupLookup
{
    /// <summary>
    /// Group to its TKs in insertion order, with no case-insensitive duplicates; this is what
    /// CrossBranchSiblings walks.
    /// </summary>
    private readonly Dictionary<string, List<string>> _groupToTks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// TK to its group; a later row for the same TK replaces the earlier group here.
    /// </summary>
    private readonly Dictionary<string, string> _tkToGroup = new(StringComparer.OrdinalIgnoreCase);

    public string? GetGroup(string matk)
    {
        var key = (matk ?? string.Empty).Trim();
        // Null or whitespace input returns null without scanning.
        if (key.Length == 0) return null;
        if (_tkToGroup.TryGetValue(key, out var exact)) return exact;

        // Fall back to the longest configured TK that the value starts with so
        // suffixed or longer variants resolve to their group.
        string? best = null;
        var bestLength = -1;
        foreach (var (tk, group) in _tkToGroup)
        {
            // With TKs 13 and 131 configured, key 1311 matches both and 131 wins as the longer
            // prefix; key 14 matches neither and the method returns null.
            if (tk.Length > bestLength && key.StartsWith(tk, StringComparison.OrdinalIgnoreCase))
            {
                best = group;
                bestLength = tk.Length;
            }
        }
        return best;
    }

    // Other TKs sharing this TK's group, excluding the TK itself and any TK that
    // is a prefix of it or has it as a prefix.
    public IReadOnlyList<string> CrossBranchSiblings(string matk)
    {
        var normalized = (matk ?? string.Empty).Trim();
        var group = GetGroup(normalized);
        // Codes that resolve to no group give an empty list.
        if (group is null || !_groupToTks.TryGetValue(group, out var tks)) return Array.Empty<string>();

        var crossBranch = new List<string>();
        foreach (var tk in tks)
        {
            // With TKs 131, 1311 and 133 in one group and input 131, 131 is skipped as itself and
            // 1311 because it extends 131, leaving 133; input 1312 resolves to 131's group by
            // prefix and skips 131 as its prefix.
            if (string.Equals(tk, normalized, StringComparison.OrdinalIgnoreCase)) continue;
            if (normalized.StartsWith(tk, StringComparison.OrdinalIgnoreCase)) continue;
            if (tk.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) continue;
            crossBranch.Add(tk);
        }
        return crossBranch;
    }

    private void Add(string group, string tk)
    {
        // Rows lacking either value are dropped silently.
        if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(tk)) return;
        _tkToGroup[tk] = group;
        if (!_groupToTks.TryGetValue(group, out var tks))
        {
            tks = new List<string>();
            _groupToTks[group] = tks;
        }
        if (!tks.Any(x => string.Equals(x, tk, StringComparison.OrdinalIgnoreCase))) tks.Add(tk);
    }

    public static AccountGroupLookup Load(string dbPath)
        => Create(ReadDbRows(dbPath).Select(row => (row.Group, row.Account)));

    public static List<AccountGroupSetting> ReadDbRows(string dbPath)
    {
        var rows = new List<AccountGroupSetting>();
        // A missing file gives an empty list, so Load yields an empty lookup where every GetGroup
        // returns null.
        if (!File.Exists(dbPath)) return rows;
        foreach (var record in DbfReader.EnumerateRecords(dbPath))
        {
            // Deleted records and ones with a blank MANHOM or MATK are skipped; TENTK is kept only
            // in the returned settings and Load does not use it.
            if (record.IsDeleted) continue;
            var group = record.GetString("MANHOM").Trim();
            var account = record.GetString("MATK").Trim();
            if (group.Length == 0 || account.Length == 0) continue;
            rows.Add(new AccountGroupSetting { Group = group, Account = account, Name = record.GetString("TENTK").Trim() });
        }
        return rows;
    }

    public static AccountGroupLookup Create(IEnumerable<(string Group, string Account)> rows)
    {
        var table = new AccountGroupLookup();
        foreach (var (groupValue, accountValue) in rows)
        {
            // Null values become empty strings and are then dropped by Add.
            var group = groupValue?.Trim() ?? string.Empty;
            var account = accountValue?.Trim() ?? string.Empty;
            table.Add(group, account);
        }
        return table;
    }
}
