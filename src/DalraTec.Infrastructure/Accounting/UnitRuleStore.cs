/*
 * Holds two unit helpers. UnitNormalizer gives a known unit name a single capitalization.
 * UnitRuleStore keeps unit-conversion rules keyed by a normalized item keyword and saves them as
 * JSON in a config file under the company data path. Load builds a store and records the file name
 * that Save later writes to; TryGet finds the rule for an item name, and SetByKeyword or
 * ReplaceAll change rules before saving.
 */
using System.Text.Json;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Đơn vị tính chuẩn hóa: cái → Cái, chiếc → Chiếc, hộp → Hộp...
///
/// extraKnown = các đơn vị biết thêm ngoài bộ chuẩn; nếu unit (đã Trim) khớp một
/// đơn vị biết trước theo OrdinalIgnoreCase thì trả về dạng viết hoa chữ đầu.
/// Nếu không khớp, trả về unit gốc (không Trim). null → "" (chuỗi rỗng).
/// </summary>
public static class UnitNormalizer
{
    /// <summary>Bộ đơn vị chuẩn mặc định.</summary>
    public static readonly IReadOnlyList<string> StandardUnits =
    [
        "Cái", "Chiếc", "Bộ", "Đôi", "Thùng", "Hộp", "Gói", "Bao", "Túi",
        "Chai", "Lon", "Lốc", "Kg", "Gram", "Tấn", "Lít", "Mét", "Cây",
        "Cuộn", "Tờ", "Quyển", "Viên", "Kết"
    ];

    public static string Normalize(string? unit, IEnumerable<string>? extraKnown = null)
    {
        var trimmed = (unit ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return trimmed;

        var known = new HashSet<string>(StandardUnits, StringComparer.OrdinalIgnoreCase);
        if (extraKnown is not null)
        {
            foreach (var u in extraKnown)
            {
                if (!string.IsNullOrWhiteSpace(u))
                    known.Add(u.Trim());
            }
        }

        // nếu là một đơn vị biết trước (case-insensitive) → trả về dạng viết hoa
        // chữ đầu: "cái"→"Cái", "CHIẾC"→"Chiếc", "hộp"→"Hộp".
        if (known.Contains(trimmed))
            return TitleCase(trimmed);

        // Không khớp: giữ nguyên giá trị gốc, không Trim.
        return unit;
    }

    /// <summary>
    /// Only the first character is upper-cased and the rest lowered, so the result follows the
    /// input rather than the listed spelling: "KG" becomes "Kg" and an extra unit "M2" stays "M2".
    /// Normalize never passes an empty string here.
    /// </summary>
    private static string TitleCase(string s) =>
        char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
}

public sealed record UnitRule(
    string Keyword,
    string FromUnit,
    string ToUnit,
    decimal Factor
);

public sealed class UnitRuleStore
{
    private const string FileName = "unit_rules.json";

    private readonly Dictionary<string, UnitRule> _rules = new(StringComparer.OrdinalIgnoreCase);
    private string _saveFileName = FileName;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private sealed record OldRule(string FromUnit, string ToUnit, decimal Factor);

    public IReadOnlyList<UnitRule> Rules => [.. _rules.Values];

    public bool TryGet(string itemName, out UnitRule rule)
    {
        rule = null!;
        var normalizedName = C1ExistingLookup.NormalizeName(itemName);
        if (string.IsNullOrEmpty(normalizedName)) return false;

        UnitRule? match = null;
        var matchedLength = -1;
        // Picks the longest keyword contained in the normalized name: if keywords of length 3 and
        // 7 both occur, the 7-character one wins. For equal lengths, the first one seen wins,
        // because later ones fail the <= check. Matching is ordinal and works because both sides
        // went through the same normalization.
        foreach (var (keyword, candidate) in _rules)
        {
            if (keyword.Length == 0 || keyword.Length <= matchedLength) continue;
            if (!normalizedName.Contains(keyword, StringComparison.Ordinal)) continue;
            match = candidate;
            matchedLength = keyword.Length;
        }
        if (match is not null)
        {
            rule = match;
            return true;
        }
        return false;
    }

    public void SetByKeyword(UnitRule rule)
    {
        var kw = C1ExistingLookup.NormalizeName(rule.Keyword);
        // A keyword that normalizes to empty is dropped without notice. A keyword that normalizes
        // to an existing key replaces that key's rule.
        if (string.IsNullOrEmpty(kw)) return;
        _rules[kw] = rule;
    }

    /// <summary>Thay toàn bộ danh sách quy tắc.</summary>
    public void ReplaceAll(IEnumerable<UnitRule> rules)
    {
        _rules.Clear();
        foreach (var r in rules) SetByKeyword(r);
    }

    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var path = CompanyDataLayout.ConfigFile(companyDataPath, _saveFileName);
        var json = JsonSerializer.Serialize(_rules.Values.ToList(), JsonOpts);
        // The JSON is written to a .tmp file first and then moved over the target, so a failed
        // write leaves the previous file in place rather than a half-written one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Reads from the path that YearScopedConfig.ReadPath chooses but saves under
    /// YearScopedConfig.FileName, so the two can name different files.
    /// </summary>
    public static UnitRuleStore Load(string companyDataPath, int year) =>
        LoadFile(companyDataPath,
            YearScopedConfig.ReadPath(companyDataPath, FileName, year),
            YearScopedConfig.FileName(FileName, year));

    public static UnitRuleStore Load(string companyDataPath) =>
        LoadFile(companyDataPath, CompanyDataLayout.ConfigFile(companyDataPath, FileName), FileName);

    private static UnitRuleStore LoadFile(string companyDataPath, string path, string saveFileName)
    {
        // The save name is set even when nothing is loaded, so a missing file still gives a store
        // that Save later writes under the right name.
        var store = new UnitRuleStore { _saveFileName = saveFileName };
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        if (!File.Exists(path)) return store;
        try
        {
            var json = File.ReadAllText(path).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // A leading '[' marks the list format; anything else is read as the older object that
            // maps each keyword to its units and factor. Both formats skip entries with a blank
            // keyword or an invalid factor, and read or parse errors become InvalidDataException
            // naming the path.
            if (json.StartsWith('['))
            {
                var list = JsonSerializer.Deserialize<List<UnitRule>>(json, JsonOpts);
                if (list is not null)
                {
                    foreach (var r in list)
                        if (r is not null && !string.IsNullOrWhiteSpace(r.Keyword)
                            && IsValidFactor(r.Factor)) store.SetByKeyword(r);
                }
            }
            else
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, OldRule>>(json, JsonOpts);
                if (dict is not null)
                {
                    foreach (var (kw, old) in dict)
                        if (old is not null && !string.IsNullOrWhiteSpace(kw)
                            && IsValidFactor(old.Factor))
                            store.SetByKeyword(new UnitRule(kw, old.FromUnit, old.ToUnit, old.Factor));
                }
            }
        }
        catch (Exception ex) { throw new InvalidDataException($"Không đọc được {path}.", ex); }
        return store;
    }

    /// <summary>Reject Factor ≤ 0 và non-integer.</summary>
    private static bool IsValidFactor(decimal factor) =>
        factor > 0 && factor == decimal.Truncate(factor);
}
