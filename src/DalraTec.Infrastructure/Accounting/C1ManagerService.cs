/*
 * Reads and changes the rows of yearly c1<year>.DBF tables. It lists the years found in file
 * names, lists the distinct MATK account codes, and loads the rows of one account. It also adds,
 * edits or soft-deletes rows. Load numbers every physical record, including deleted ones, and
 * Update, UpdateNamesOnly and Delete take those same indexes. Each write reads the header, takes a
 * DbfBackup, makes one DbfWriter call, and restores the backup and rethrows on any exception. Add
 * also writes the new code under sibling accounts found in the matching DB<year>.DBF file.
 */
using System.Text.RegularExpressions;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class C1ManagerService
{
    /// <summary>
    /// Group 1 captures exactly four digits, so "C12024.dbf" yields "2024" while "c1abc.DBF" passes
    /// the wildcard below but is skipped.
    /// </summary>
    private static readonly Regex C1FileRegex = new(@"^c1(\d{4})\.DBF$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public const int MaxCodeLength = 8;

    public static IReadOnlyList<int> ListYears(string companyDataPath)
    {
        // A null, empty or missing directory yields an empty list rather than an exception.
        if (string.IsNullOrEmpty(companyDataPath) || !Directory.Exists(companyDataPath)) return Array.Empty<int>();
        var years = new List<int>();
        foreach (var f in Directory.EnumerateFiles(companyDataPath, "c1*.DBF"))
        {
            var m = C1FileRegex.Match(Path.GetFileName(f));
            if (m.Success && int.TryParse(m.Groups[1].Value, out var y)) years.Add(y);
        }
        years.Sort((a, b) => b.CompareTo(a)); // giảm dần
        return years;
    }

    public static IReadOnlyList<string> ListAccounts(string c1Path)
    {
        if (!File.Exists(c1Path)) return Array.Empty<string>();
        // The ordinal set both removes duplicates and sorts, so codes that differ only in case
        // stay separate entries.
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var rec in DbfReader.EnumerateRecords(c1Path))
        {
            if (rec.IsDeleted) continue;
            var tk = rec.GetString("MATK").Trim();
            if (tk.Length > 0) set.Add(tk);
        }
        return set.ToList();
    }

    public static IReadOnlyList<C1Row> Load(string c1Path, string account)
    {
        var rows = new List<C1Row>();
        if (!File.Exists(c1Path)) return rows;

        // Starts at -1 and increments before the deleted check, so the first record gets 0 and
        // indexes keep matching physical positions after deleted records.
        int sequentialIndex = -1;
        foreach (var rec in DbfReader.EnumerateRecords(c1Path))
        {
            sequentialIndex++;
            if (rec.IsDeleted) continue;

            var matk = rec.GetString("MATK").Trim();
            if (!string.Equals(matk, account, StringComparison.OrdinalIgnoreCase)) continue;

            var mac1 = rec.GetString("MAC1").Trim();
            // Rows with a blank MAC1 are dropped, but their positions were already counted.
            if (mac1.Length == 0) continue;

            rows.Add(
                new C1Row(
                    sequentialIndex,
                    mac1,
                    rec.GetString("TENC1").Trim(),
                    rec.GetString("DVT").Trim(),
                    rec.GetDecimal("TON"),
                    rec.GetDecimal("DONGIA"),
                    rec.GetDecimal("TONC")
                )
            );
        }
        return rows;
    }

    /// <summary>
    /// Returns null when the code is acceptable, otherwise a message; existing codes are trimmed
    /// and compared ignoring case, so an existing "ab01 " rejects "AB01".
    /// </summary>
    public static string? ValidateNewCode(IEnumerable<string> existingCodes, string code)
    {
        var trimmed = (code ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "Mã không được rỗng.";
        if (trimmed.Length > MaxCodeLength) return $"Mã tối đa {MaxCodeLength} ký tự.";
        foreach (var existing in existingCodes)
        {
            if (string.Equals(existing?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                return $"Mã '{trimmed.ToUpperInvariant()}' đã tồn tại trong tài khoản này.";
        }
        return null;
    }

    public static void Add(string c1Path, string account, string maC1, string tenC1, string dvt, decimal ton, decimal donGia, decimal tonc)
    {
        // The duplicate check covers only the target account.
        var existing = Load(c1Path, account).Select(r => r.MaC1);
        var err = ValidateNewCode(existing, maC1);
        if (err is not null) throw new System.ArgumentException(err, nameof(maC1));

        var normalizedCode = maC1.Trim().ToUpperInvariant();
        var header = DbfReader.ReadHeader(c1Path);
        // Keys are "MATK|MAC1" over all live rows; a failed HashSet.Add below skips accounts that
        // already hold the code and prevents two records for one key.
        var existingKeys = DbfReader.EnumerateRecords(c1Path)
            .Where(record => !record.IsDeleted)
            .Select(record => record.GetString("MATK").Trim() + "|" + record.GetString("MAC1").Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The target account comes first, and a sibling equal to it, ignoring case, is not
        // repeated.
        var companyAccounts = new[] { account }.Concat(GetSynchronizedAccounts(c1Path, account)).Distinct(StringComparer.OrdinalIgnoreCase);
        var records = new List<DbfRecord>();
        foreach (var companyAccount in companyAccounts)
        {
            var key = companyAccount + "|" + normalizedCode;
            if (!existingKeys.Add(key)) continue;
            var record = new DbfRecord();
            record["MATK"] = companyAccount;
            record["MAC1"] = normalizedCode;
            record["TENC1"] = (tenC1 ?? string.Empty).Trim();
            record["DVT"] = (dvt ?? string.Empty).Trim();
            record["TON"] = ton;
            record["TONC"] = tonc;
            record["DONGIA"] = donGia;
            // TYGIA is set to 1 only when the table defines that field.
            if (header.Fields.Any(field => field.Name.Equals("TYGIA", StringComparison.OrdinalIgnoreCase)))
                record["TYGIA"] = 1m;
            records.Add(record);
        }
        // The backup is taken only after all reads, so a validation failure leaves the file
        // untouched.
        var backup = DbfBackup.Backup(c1Path);
        try { DbfWriter.AppendRecords(c1Path, header, records); }
        catch
        {
            DbfBackup.Restore(backup);
            throw;
        }
    }

    public static IReadOnlyList<string> GetSynchronizedAccounts(string c1Path, string account)
    {
        var match = C1FileRegex.Match(Path.GetFileName(c1Path));
        if (!match.Success) return Array.Empty<string>();
        // For example, ".../c12024.DBF" maps to ".../DB2024.DBF" in the same folder; a name that
        // does not match the regex yields no siblings.
        var path = Path.Combine(Path.GetDirectoryName(c1Path) ?? string.Empty, $"DB{match.Groups[1].Value}.DBF");
        return AccountGroupLookup.Load(path).CrossBranchSiblings(account);
    }

    public static void Update(string c1Path, IReadOnlyList<C1Edit> edits)
    {
        // Returns before reading or backing up the file.
        if (edits.Count == 0) return;
        var header = DbfReader.ReadHeader(c1Path);
        var records = DbfReader.EnumerateRecords(c1Path).ToList();
        var rebuiltRecords = new List<(int RecordIndex, DbfRecord Record)>(edits.Count);

        foreach (var e in edits)
        {
            // Every edit is range-checked before any write, so one bad index aborts the whole
            // batch.
            if (e.Index < 0 || e.Index >= records.Count)
                throw new System.ArgumentOutOfRangeException(nameof(edits), $"Index {e.Index} ngoài phạm vi.");

            var r = records[e.Index];
            r["TENC1"] = (e.TenC1 ?? string.Empty).Trim();
            r["DVT"] = (e.Dvt ?? string.Empty).Trim();
            r["TON"] = e.Ton;
            var matk = r.GetString("MATK").Trim();
            // For MATK values starting with 152 or 156, the stored TONC is kept and e.Tonc is
            // ignored.
            if (!matk.StartsWith("152", StringComparison.OrdinalIgnoreCase)
                && !matk.StartsWith("156", StringComparison.OrdinalIgnoreCase))
                r["TONC"] = e.Tonc;
            r["DONGIA"] = e.DonGia;

            rebuiltRecords.Add((e.Index, r));
        }

        var backup = DbfBackup.Backup(c1Path);
        try
        {
            DbfWriter.OverwriteRecords(c1Path, header, rebuiltRecords);
        }
        catch
        {
            DbfBackup.Restore(backup);
            throw;
        }
    }

    /// <summary>
    /// Changes only TENC1; every edit must point to a live record of the given account before
    /// anything is written.
    /// </summary>
    public static void UpdateNamesOnly(string c1Path, string account, IReadOnlyList<C1Edit> edits)
    {
        if (edits.Count == 0) return;
        var h = DbfReader.ReadHeader(c1Path);
        var records = DbfReader.EnumerateRecords(c1Path).ToList();
        foreach (var e in edits)
        {
            if (e.Index < 0 || e.Index >= records.Count || records[e.Index].IsDeleted
                || !string.Equals(records[e.Index].GetString("MATK").Trim(), account, StringComparison.OrdinalIgnoreCase))
                throw new System.ArgumentException($"Mã C1 tại dòng {e.Index} không thuộc TK {account}.", nameof(edits));
        }
        // Each update is a (record index, field name, value) tuple.
        var updates = edits.Select(edit => (
            edit.Index,
            "TENC1",
            (object)(edit.TenC1 ?? string.Empty).Trim())).ToList();
        var backup = DbfBackup.Backup(c1Path);
        try { DbfWriter.OverwriteFieldValues(c1Path, h, updates); }
        catch { DbfBackup.Restore(backup); throw; }
    }

    public static void Delete(string c1Path, int index, string? account = null, string? code = null)
    {
        // Passing only one of account or code fails this check, because the other side is compared
        // with null.
        if (account is not null || code is not null)
        {
            // ElementAtOrDefault returns null past the last record, which is reported as a changed
            // row.
            var current = DbfReader.EnumerateRecords(c1Path).ElementAtOrDefault(index);
            if (current is null || current.IsDeleted
                || !string.Equals(current.GetString("MATK").Trim(), account?.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(current.GetString("MAC1").Trim(), code?.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Dòng C1 đã thay đổi; hãy làm mới danh mục trước khi xóa.");
        }
        var header = DbfReader.ReadHeader(c1Path);
        var backup = DbfBackup.Backup(c1Path);
        try { DbfWriter.SoftDeleteRecords(c1Path, header, new[] { index }); }
        catch { DbfBackup.Restore(backup); throw; }
    }
}
