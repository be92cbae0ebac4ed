using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Maps a VTHH item name (TENC1) to its unit (DVT) from a store's SOFT C1.DBF.
/// </summary>
public sealed class C1DvtLookup
{
    /// <summary>
    /// Keyed by the normalised TENC1, so names that differ only in case or spacing share one entry;
    /// the first unit seen wins.
    /// </summary>
    private readonly Dictionary<string, string> _unitsByName = new(StringComparer.OrdinalIgnoreCase);

    // Keyed by (TK, MAC1), trimmed and upper-cased; the first unit seen for a key wins.
    private readonly Dictionary<(string Tk, string Code), string> _unitsByCode = new();

    private readonly HashSet<string> _units = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<string> DistinctUnits => _units;

    public bool TryGetUnit(string itemName, out string dvt)
    {
        dvt = string.Empty;
        var key = C1ExistingLookup.NormalizeName(itemName);
        // A blank name never matches and leaves dvt empty.
        if (string.IsNullOrEmpty(key)) return false;
        if (!_unitsByName.TryGetValue(key, out var found)) return false;
        dvt = found;
        return true;
    }

    private static (string, string) CodeKey(string account, string code) =>
        (account.Trim().ToUpperInvariant(), code.Trim().ToUpperInvariant());

    /// <summary>Unit recorded for <paramref name="code"/> in ledger <paramref name="account"/>, or null.</summary>
    public string GetUnitByCode(string account, string code) =>
        _unitsByCode.GetValueOrDefault(CodeKey(account, code));

    /// <summary>
    /// Adds the units of every non-deleted row into this lookup.
    /// </summary>
    public void Accumulate(IEnumerable<DbfRecord> records)
    {
        // Can be called for several files in turn; entries already present are never overwritten.
        foreach (var record in records)
        {
            if (record.IsDeleted) continue;
            var dvt = record.GetString("DVT").Trim();
            if (string.IsNullOrEmpty(dvt)) continue;
            var tk = record.GetString("MATK").Trim();
            var code = record.GetString("MAC1").Trim();
            // The code index is filled before the name check. A row without a name still counts
            // here, but stays out of DistinctUnits and the name lookup.
            if (tk.Length > 0 && code.Length > 0)
                _unitsByCode.TryAdd(CodeKey(tk, code), dvt);
            var name = record.GetString("TENC1").Trim();
            if (string.IsNullOrEmpty(name)) continue;
            _units.Add(dvt);
            var key = C1ExistingLookup.NormalizeName(name);
            if (!string.IsNullOrEmpty(key) && !_unitsByName.ContainsKey(key))
                _unitsByName[key] = dvt;
        }
    }

    public static C1DvtLookup Load(string c1Path)
    {
        var lookup = new C1DvtLookup();
        // A missing file gives an empty lookup.
        if (!File.Exists(c1Path)) return lookup;

        lookup.Accumulate(DbfReader.EnumerateRecords(c1Path));
        return lookup;
    }
}
