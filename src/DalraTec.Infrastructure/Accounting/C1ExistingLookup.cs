/*
 * Indexes the existing rows of a C1.DBF by account so new items can be checked against them. Load
 * scans the file once, and Register adds a single item later without rereading it. All keys are
 * "TK|value" strings compared case-insensitively. The name and tax-code maps point to the first
 * MAC1 seen for each key. NormalizeName builds the name keys here and is also called by
 * C1DvtLookup.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Scans SOFT's C1.DBF for already-registered items so an import never duplicates a VTHH:
/// by (TK, MAC1) code, or — as a fallback — by normalised name / tax code within a TK.
/// </summary>
public sealed class C1ExistingLookup
{
    /// <summary>
    /// Each entry is "TK|MAC1", for example "152|A01".
    /// </summary>
    public HashSet<string> KeyedByCode { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ByItemName { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ByTaxCode { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cập nhật lookup tại chỗ, không đọc lại file.</summary>
    public void Register(string tk, string code, string name, string taxCode)
    {
        KeyedByCode.Add($"{tk}|{code}");
        if (!string.IsNullOrWhiteSpace(name))
        {
            var nk = $"{tk}|{NormalizeName(name)}";
            // Only the first code registered for a name is kept, and later items with the same
            // name never overwrite it.
            if (!ByItemName.ContainsKey(nk)) ByItemName[nk] = code;
        }
        if (!string.IsNullOrWhiteSpace(taxCode))
        {
            var taxKey = $"{tk}|{taxCode.Trim()}";
            if (!ByTaxCode.ContainsKey(taxKey)) ByTaxCode[taxKey] = code;
        }
    }

    /// <summary>Mọi MAC1 đã có trong một TK.</summary>
    public HashSet<string> CodesForTk(string tk)
    {
        // The separator is part of the prefix, so asking for "15" does not match "152|A01".
        var prefix = tk + "|";
        return KeyedByCode.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static C1ExistingLookup Load(string c1Path)
    {
        var lookup = new C1ExistingLookup();
        if (!File.Exists(c1Path)) return lookup;

        foreach (var record in DbfReader.EnumerateRecords(c1Path))
        {
            if (record.IsDeleted) continue;
            var tk = record.GetString("MATK").Trim();
            var code = record.GetString("MAC1").Trim();
            // A row missing either its account or its code is skipped entirely, so its name and
            // tax code are not indexed.
            if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(code)) continue;

            lookup.KeyedByCode.Add($"{tk}|{code}");

            var name = record.GetString("TENC1").Trim();
            if (!string.IsNullOrEmpty(name))
            {
                var nameKey = $"{tk}|{NormalizeName(name)}";
                if (!lookup.ByItemName.ContainsKey(nameKey))
                    lookup.ByItemName[nameKey] = code;
            }

            var taxCode = record.GetString("MSTHUE").Trim();
            if (!string.IsNullOrEmpty(taxCode))
            {
                var taxKey = $"{tk}|{taxCode}";
                if (!lookup.ByTaxCode.ContainsKey(taxKey))
                    lookup.ByTaxCode[taxKey] = code;
            }
        }

        return lookup;
    }

    public static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // "  bút   bi " becomes "BÚT BI". Only space characters separate words, so tabs stay
        // inside them.
        var parts = name.Trim().ToUpperInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }
}
