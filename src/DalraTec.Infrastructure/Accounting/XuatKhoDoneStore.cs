/*
 * Counts how many times each voucher key has been issued and keeps the last issue time in UTC.
 * Load reads the counts from a JSON file in the company config directory, and Save writes them
 * back. MarkIssued, Unmark and MigrateLegacyKeys change only the in-memory map, so their changes
 * are lost unless Save runs afterwards. MigrateLegacyKeys moves entries stored under older key
 * forms onto current voucher keys.
 */
using System.Text.Json;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>Lịch sử phiếu xuất kho đã ghi (hiển thị cột Xuất kho).</summary>
public sealed class XuatKhoDoneStore
{
    private const string FileName = "xuatkho_done.json";
    /// <summary>
    /// Keys are compared case-insensitively, so "ABC" and "abc" share one count.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset LastIssuedAtUtc)> _issued =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public sealed record Entry(string Key, int Count, DateTimeOffset LastIssuedAtUtc);

    /// <summary>
    /// Every field is nullable so files missing some of them still load. IssuedAtUtc is read only
    /// as a fallback when LastIssuedAtUtc is absent.
    /// </summary>
    private sealed class LoadDto
    {
        public string? Key { get; set; }
        public int? Count { get; set; }
        public DateTimeOffset? LastIssuedAtUtc { get; set; }
        public DateTimeOffset? IssuedAtUtc { get; set; }
    }

    public int GetCount(string voucherKey) =>
        string.IsNullOrEmpty(voucherKey) || !_issued.TryGetValue(voucherKey, out var info)
            ? 0
            : info.Count;

    /// <summary>
    /// Collects, for each old-style key, the set of current keys it could stand for. An entry moves
    /// only when that set holds exactly one key. An empty store returns false at once.
    /// </summary>
    public bool MigrateLegacyKeys(System.Collections.Generic.IEnumerable<PhieuThuVoucher> vouchers, string psPath = null)
    {
        if (_issued.Count == 0) return false;

        var voucherList = vouchers.ToList();
        var keyMap = voucherList
            .Where(voucher => voucher.InvoiceKey.Length > 0)
            .ToDictionary(voucher => voucher.InvoiceKey, voucher => voucher.Key, StringComparer.OrdinalIgnoreCase);
        var possible = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void AddCandidate(string oldKey, string currentKey)
        {
            if (!possible.TryGetValue(oldKey, out var set))
                possible[oldKey] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(currentKey);
        }
        foreach (var voucher in voucherList)
        {
            AddCandidate(voucher.LegacyKey, voucher.Key);
            AddCandidate(voucher.CodeKey, voucher.Key);
        }
        if (keyMap.Count > 0 && psPath != null && System.IO.File.Exists(psPath))
        {
            var fileName = System.IO.Path.GetFileNameWithoutExtension(psPath);
            // The PS file name must be "ps" followed by an integer, as in "ps3" giving index 3.
            // Otherwise the method returns false without applying even the candidates already
            // gathered.
            if (!fileName.StartsWith("ps", StringComparison.OrdinalIgnoreCase)) return false;
            if (!int.TryParse(fileName[2..], out int index)) return false;
            foreach (var record in Dbf.DbfReader.EnumerateRecords(psPath))
            {
                // Only rows whose invoice key matches a current voucher and that have an NGAYGS
                // date add candidates.
                var key = PsInvoiceVoucherDeleter.KeyOf(record.GetString("SOHD"), record.GetString("XERI"), record.GetString("MSTHUE"));
                if (!keyMap.TryGetValue(key, out var currentKey)) continue;
                if (record.GetDate("NGAYGS") is not { } date) continue;
                var mactu = record.GetString("MACTU").Trim();
                var ctgs = record.GetString("CTGS").Trim();
                var soCt1 = record.GetString("SOCT1").Trim();
                AddCandidate($"{index}|{date:yyyyMMdd}|{mactu}|{ctgs}|{soCt1}", currentKey);
                // When CTGS is not "0", a shorter form without MACTU is also added. When CTGS is
                // "0", this repeats the first key, which the set ignores.
                AddCandidate(ctgs == "0" ? $"{index}|{date:yyyyMMdd}|{mactu}|{ctgs}|{soCt1}" : $"{index}|{date:yyyyMMdd}|{ctgs}|{soCt1}", currentKey);
            }
        }
        var migrated = false;
        foreach (var (oldKey, ids) in possible)
        {
            if (ids.Count != 1 || !_issued.TryGetValue(oldKey, out var oldInfo)) continue;
            var id = ids.Single();
            if (string.Equals(oldKey, id, StringComparison.OrdinalIgnoreCase)) continue;
            // The larger count wins, with its time. For example, an old count of 2 replaces a
            // current count of 1, while equal counts keep the current entry. The old key is
            // removed either way.
            if (!_issued.TryGetValue(id, out var currentInfo) || oldInfo.Count > currentInfo.Count)
                _issued[id] = oldInfo;
            _issued.Remove(oldKey);
            migrated = true;
        }
        return migrated;
    }

    public bool IsIssued(string voucherKey) => GetCount(voucherKey) > 0;

    public void MarkIssued(string voucherKey)
    {
        if (string.IsNullOrEmpty(voucherKey)) return;
        // Each call adds one and resets the time to now.
        var previous = _issued.TryGetValue(voucherKey, out var info) ? info.Count : 0;
        _issued[voucherKey] = (previous + 1, DateTimeOffset.UtcNow);
    }

    /// <summary>Bỏ đánh dấu xuất khi phiếu đã bị xoá khỏi DBF.</summary>
    public void Unmark(string voucherKey)
    {
        if (!string.IsNullOrEmpty(voucherKey))
            _issued.Remove(voucherKey);
    }

    /// <summary>
    /// An empty path or a missing file gives an empty store.
    /// </summary>
    public static XuatKhoDoneStore Load(string companyDataPath)
    {
        var store = new XuatKhoDoneStore();
        if (string.IsNullOrEmpty(companyDataPath))
            return store;

        var path = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        if (!File.Exists(path))
            return store;

        // A read or parse failure throws, so the next Save cannot replace the file with only
        // what is recorded after that.
        try
        {
            var list = JsonSerializer.Deserialize<List<LoadDto>>(File.ReadAllText(path), JsonOpts);
            if (list is not null)
            {
                foreach (var e in list)
                {
                    // Rows without a key are skipped, and a missing or non-positive count becomes
                    // 1. When a key repeats, the later row wins.
                    if (e is not null && !string.IsNullOrEmpty(e.Key))
                        store._issued[e.Key] = (
                            e.Count is > 0 ? e.Count.Value : 1,
                            e.LastIssuedAtUtc ?? e.IssuedAtUtc ?? DateTimeOffset.UtcNow);
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"Không đọc được {path}.", ex);
        }

        return store;
    }

    /// <summary>
    /// An empty path saves nothing.
    /// </summary>
    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath))
            return;

        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var path = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        var entries = _issued.Select(
            kv => new Entry(kv.Key,
                kv.Value.Count,
                kv.Value.LastIssuedAtUtc)).ToList();
        var json = JsonSerializer.Serialize(entries, JsonOpts);
        // The JSON goes to a temporary file that is then moved over the real one. A failed write
        // therefore leaves the previous file in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }
}
