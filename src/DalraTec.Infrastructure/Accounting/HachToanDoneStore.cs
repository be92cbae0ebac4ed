/*
 * Keeps an in-memory count of how many times each invoice has been posted, keyed by BuildKey's
 * normalized key, and persists it as a JSON list. Load reads a company's year-scoped or plain
 * config file and remembers the file name Save writes back to. MarkDone and Unmark change only
 * memory until Save is called.
 */
using System.Text.Json;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Cờ "đã hạch toán" per-CompanyData (đếm số lần hạch toán), mặc định chưa hạch toán. Lưu ở
/// `&lt;dataRoot&gt;/config/hachtoan_done.json` (danh sách Key / Count / LastAtUtc).
/// Key = (Sohd, Xeri, MstNgiBan) đã trim và viết hoa invariant.
/// </summary>
public sealed class HachToanDoneStore
{
    private const string FileName = "hachtoan_done.json";
    private string _saveFileName = FileName;
    /// <summary>
    /// Lookups ignore case, so keys loaded from a file in any case still match the upper-case keys
    /// BuildKey produces.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset LastAtUtc)> _done = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Nulls become empty parts and each part is trimmed before joining with '|' and upper-casing:
    /// BuildKey(" 12 ", "ab", null) gives "12|AB|".
    /// </summary>
    public static string BuildKey(string sohd, string xeri, string msthue) =>
        $"{(sohd ?? "").Trim()}|{(xeri ?? "").Trim()}|{(msthue ?? "").Trim()}".ToUpperInvariant();

    public int GetCount(string invoiceKey) =>
        !string.IsNullOrEmpty(invoiceKey) && _done.TryGetValue(invoiceKey, out var v) ? v.Count : 0;

    public bool IsDone(string invoiceKey) => GetCount(invoiceKey) > 0;

    public void MarkDone(string invoiceKey)
    {
        if (string.IsNullOrEmpty(invoiceKey))
        {
            return;
        }

        var current = _done.TryGetValue(invoiceKey, out var v) ? v.Count : 0;
        // Each call adds one and overwrites the timestamp with the current UTC time, so only the
        // latest posting time is kept.
        _done[invoiceKey] = (current + 1, DateTimeOffset.UtcNow);
    }

    public void Unmark(string invoiceKey)
    {
        if (!string.IsNullOrEmpty(invoiceKey))
        {
            // Removal drops the whole count rather than decrementing it, so IsDone turns false at
            // once.
            _done.Remove(invoiceKey);
        }
    }

    public static HachToanDoneStore Load(string companyDataPath, int year)
    {
        return LoadFile(companyDataPath, YearScopedConfig.ReadPath(companyDataPath, FileName, year), YearScopedConfig.FileName(FileName, year));
    }

    public static HachToanDoneStore Load(string companyDataPath) =>
        LoadFile(companyDataPath, CompanyDataLayout.ConfigFile(companyDataPath, FileName), FileName);

    private static HachToanDoneStore LoadFile(string companyDataPath, string path, string saveFileName)
    {
        // The save name is set before the early returns, so a store loaded from a missing file
        // still saves under the right name.
        var store = new HachToanDoneStore { _saveFileName = saveFileName };
        if (string.IsNullOrEmpty(companyDataPath))
        {
            return store;
        }

        if (!File.Exists(path))
        {
            return store;
        }

        try
        {
            var json = File.ReadAllText(path);
            var list = JsonSerializer.Deserialize<List<LoadDto>>(json, JsonOpts);
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (item != null && !string.IsNullOrEmpty(item.Key))
                    {
                        // A listed key counts as posted at least once, so a missing, zero or
                        // negative Count loads as 1 and a missing LastAtUtc takes the load time; a
                        // later duplicate key replaces an earlier one.
                        var count = item.Count is > 0 ? item.Count.Value : 1;
                        store._done[item.Key] = (count, item.LastAtUtc ?? DateTimeOffset.UtcNow);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // File không đọc được thì báo lỗi, để lần Save sau không ghi đè lịch sử đã hạch toán.
            throw new InvalidDataException($"Không đọc được {path}.", ex);
        }

        return store;
    }

    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath))
        {
            return;
        }

        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var path = CompanyDataLayout.ConfigFile(companyDataPath, _saveFileName);
        var list = _done
            .Select(kv => new Entry(kv.Key, kv.Value.Count, kv.Value.LastAtUtc))
            .ToList();
        var json = JsonSerializer.Serialize(list, JsonOpts);
        // Writing to a .tmp file and then moving it over the target means a failure during the
        // write leaves the previous file unchanged.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    public sealed record Entry(string Key, int Count, DateTimeOffset LastAtUtc);

    private sealed class LoadDto
    {
        public string? Key { get; set; }
        public int? Count { get; set; }
        public DateTimeOffset? LastAtUtc { get; set; }
    }
}
