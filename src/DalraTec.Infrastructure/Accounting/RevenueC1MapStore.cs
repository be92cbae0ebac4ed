/*
 * Keeps a map from normalized keywords to a C1 code, product name and revenue account, loaded from
 * and saved to a JSON file under the company data path. TryGet matches an item by the longest
 * stored keyword contained in its normalized name. Both Load overloads build a store carrying the
 * chosen file name and fill it through Set, so invalid entries are skipped and, for duplicate
 * keys, the last one wins. Save writes every mapping back under that file name in the config
 * directory.
 */
namespace DalraTec.Infrastructure.Accounting;

/// <summary>Persisted mapping of an invoice line to the C1 account code and product.</summary>
public sealed record RevenueC1Mapping(
    string Keyword,
    string C1Code,
    string ProductName,
    string RevenueAccount = "");

/// <summary>
/// Company-level learned memory mapping invoice line text to the chosen
/// C1 account code + product. Keyed by a
/// normalized (diacritic-stripped, lower-cased) keyword. Persisted alongside
/// the other company configuration.
/// </summary>
public sealed class RevenueC1MapStore
{
    public const string DefaultFileName = "revenue_c1_map.json";
    public const string PurchaseFileName = "purchase_c1_map.json";
    /// <summary>
    /// This is the name Save writes to; a blank name falls back to DefaultFileName.
    /// </summary>
    private readonly string _fileName;

    public RevenueC1MapStore(string? fileName = null)
    {
        _fileName = string.IsNullOrWhiteSpace(fileName) ? DefaultFileName : fileName;
    }

    /// <summary>
    /// Keys are the normalized keywords, and the dictionary also ignores case when matching keys.
    /// </summary>
    private readonly Dictionary<string, RevenueC1Mapping> _map = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true };

    /// <summary>
    /// A new list is built on each call, so callers can enumerate it while Set changes the map.
    /// </summary>
    public IReadOnlyList<RevenueC1Mapping> Mappings => _map.Values.ToList();

    /// <summary>
    /// A blank normalized name returns false with a null mapping. With "cafe" and "cafe sua"
    /// stored, "cafe sua da" matches "cafe sua". On equal lengths the first key found is kept, and
    /// the substring test is ordinal.
    /// </summary>
    public bool TryGet(string itemName, out RevenueC1Mapping mapping)
    {
        mapping = null!;
        var key = C1ExistingLookup.NormalizeName(itemName);
        if (string.IsNullOrEmpty(key)) return false;
        // Longest learned keyword contained in the item wins.
        RevenueC1Mapping? best = null;
        var bestLen = -1;
        foreach (var (k, v) in _map)
        {
            // An empty key would be contained in every item, so it is skipped.
            if (k.Length == 0) continue;
            if (k.Length > bestLen && key.Contains(k, StringComparison.Ordinal))
            {
                best = v;
                bestLen = k.Length;
            }
        }
        if (best is not null)
        {
            mapping = best;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The call does nothing when the normalized keyword or the code is blank; otherwise it
    /// replaces any entry under the same key. It stores the trimmed original keyword and turns a
    /// null product name or account into an empty string.
    /// </summary>
    public void Set(string keyword, string c1Code, string productName, string revenueAccount = "")
    {
        var key = C1ExistingLookup.NormalizeName(keyword);
        if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(c1Code)) return;
        _map[key] = new RevenueC1Mapping(keyword.Trim(), c1Code.Trim(),
            productName ?? string.Empty, revenueAccount?.Trim() ?? string.Empty);
    }

    /// <summary>Load one selected year's memory, preserving old root files as a one-time source.</summary>
    public static RevenueC1MapStore Load(string? companyDataPath, string fileName, int year)
    {
        // The file is read from the year-scoped read path, but the store keeps the year-scoped
        // file name, so Save writes to that name.
        var saveName = string.IsNullOrWhiteSpace(fileName) ? DefaultFileName : fileName;
        return LoadFile(
            companyDataPath,
            YearScopedConfig.ReadPath(companyDataPath, saveName, year),
            YearScopedConfig.FileName(saveName, year));
    }

    /// <summary>Legacy root-level load retained for older callers.</summary>
    public static RevenueC1MapStore Load(string? companyDataPath, string? fileName = null)
    {
        var saveName = string.IsNullOrWhiteSpace(fileName) ? DefaultFileName : fileName;
        return LoadFile(companyDataPath, CompanyDataLayout.ConfigFile(companyDataPath, saveName), saveName);
    }

    private static RevenueC1MapStore LoadFile(string? companyDataPath, string path, string saveFileName)
    {
        var store = new RevenueC1MapStore(saveFileName);
        // No data path or no file yields an empty store rather than an error.
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        if (!File.Exists(path)) return store;
        try
        {
            var list = System.Text.Json.JsonSerializer
                .Deserialize<List<RevenueC1Mapping>>(File.ReadAllText(path), JsonOpts);
            if (list is not null)
                foreach (var m in list)
                    if (m is not null && !string.IsNullOrWhiteSpace(m.Keyword)
                        && !string.IsNullOrWhiteSpace(m.C1Code))
                        store.Set(m.Keyword, m.C1Code, m.ProductName, m.RevenueAccount);
        }
        catch (Exception ex) { throw new InvalidDataException($"Không đọc được {path}.", ex); }
        return store;
    }

    public void Save(string? companyDataPath)
    {
        // Without a data path nothing is written, matching LoadFile returning an empty store.
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var path = CompanyDataLayout.ConfigFile(companyDataPath, _fileName);
        var json = System.Text.Json.JsonSerializer.Serialize(_map.Values.ToList(), JsonOpts);
        // The JSON goes to a temp file first, and the move replaces the target only after the
        // write has finished.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }
}
