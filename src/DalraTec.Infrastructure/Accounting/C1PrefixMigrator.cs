/*
 * Renames product codes that start with one prefix to another prefix across the yearly C1 and PS
 * DBF files in a company folder, and separately reports which codes PS records reference. Plan
 * reads every non-deleted record to gather codes, passes them to BuildRenames to get renames and
 * conflicts, and counts affected rows per file without writing anything. Apply calls Plan again,
 * then for each file collects row-level edits, backs the file up and writes only the changed
 * fields. A failing file is logged to the error list and the remaining files are still processed.
 * C1ReferenceChecker only reads, and it matches codes by trimmed, case-insensitive comparison.
 */
using System.Text.RegularExpressions;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Migrates product codes (<c>C1.MAC1</c>) to a new prefix and rewrites every
/// reference so records stay linked:
/// <list type="bullet">
/// <item><c>C1*.DBF</c> — <c>MAC1</c></item>
/// <item><c>PS*.DBF</c> — <c>C1NO</c> (debit code) and <c>C1CO</c> (credit code)</item>
/// </list>
/// Each changed file is backed up first and restored if its rewrite fails.
/// </summary>
public static class C1PrefixMigrator
{
    /// <summary>
    /// Accepts only names made of "c1" or "ps" followed by one or more digits, ignoring case:
    /// "PS7.DBF" matches, but "PS.DBF" and "C1OLD.DBF" do not.
    /// </summary>
    private static readonly Regex YearDbf = new(
        @"^(c1|ps)\d+\.dbf$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Builds deterministic renames for a set of existing codes. Codes not carrying
    /// the old prefix are left out. A rename that would collide with an existing code is
    /// reported as a conflict.
    /// </summary>
    public static (List<(string OldCode, string NewCode)> Renames, List<string> Conflicts) BuildRenames(
        IEnumerable<string> existingCodes, string oldPrefix, string newPrefix)
    {
        // Blank entries are dropped, and entries that differ only in case or surrounding spaces
        // collapse to the first one seen, so each code is considered once.
        var codes = existingCodes
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The collision lookup holds every code, including codes that will themselves be renamed
        // and codes without the old prefix.
        var all = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        var renames = new List<(string, string)>();
        var conflicts = new List<string>();

        foreach (var code in codes)
        {
            // The prefix test ignores case, but the new prefix is written exactly as given: with
            // old "vt" and new "HH", "VT01" becomes "HH01".
            if (!code.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)) continue;

            var renamed = newPrefix + code[oldPrefix.Length..];
            // If "HH01" already exists, "VT01" goes to conflicts instead, and Apply leaves it
            // unchanged.
            if (all.Contains(renamed))
            {
                // Another code already owns the new name.
                conflicts.Add(code);
                continue;
            }

            renames.Add((code, renamed));
        }

        return (renames, conflicts);
    }

    public static PrefixMigrationPlan Plan(string companyDataPath, string oldPrefix, string newPrefix)
    {
        var (c1Files, psFiles) = YearFiles(companyDataPath);

        // Codes come from product rows (MAC1) and from transaction references (C1NO, C1CO), so a
        // code used only in transactions can still be renamed or cause a conflict.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in c1Files)
            foreach (var rec in ReadAll(path))
                if (!rec.IsDeleted)
                {
                    Add(existing, rec.GetString("MAC1"));
                }
        foreach (var path in psFiles)
            foreach (var rec in ReadAll(path))
                if (!rec.IsDeleted)
                {
                    Add(existing, rec.GetString("C1NO"));
                    Add(existing, rec.GetString("C1CO"));
                }

        var (renames, conflicts) = BuildRenames(existing, oldPrefix, newPrefix);
        // The set ignores case so that it matches the trimmed field values read below.
        var renameSet = new HashSet<string>(renames.Select(r => r.OldCode), StringComparer.OrdinalIgnoreCase);

        var impacts = new List<PrefixFileImpact>();
        foreach (var path in c1Files)
        {
            var rows = ReadAll(path).Count(rec =>
                !rec.IsDeleted && renameSet.Contains(rec.GetString("MAC1").Trim()));
            // Files with no affected rows are left out of the impact list.
            if (rows > 0) impacts.Add(new PrefixFileImpact(Path.GetFileName(path), "c1", rows));
        }
        foreach (var path in psFiles)
        {
            // This counts rows, not fields: a PS row whose debit and credit codes both change
            // counts once here, while Apply counts it as two edits.
            var rows = ReadAll(path).Count(rec =>
                !rec.IsDeleted && (renameSet.Contains(rec.GetString("C1NO").Trim())
                                || renameSet.Contains(rec.GetString("C1CO").Trim())));
            if (rows > 0) impacts.Add(new PrefixFileImpact(Path.GetFileName(path), "ps", rows));
        }

        return new PrefixMigrationPlan(oldPrefix, newPrefix, renames, conflicts, impacts);
    }

    public static PrefixMigrationResult Apply(string companyDataPath, string oldPrefix, string newPrefix)
    {
        // Renames are computed from the files as they stand at this call, and conflicting codes
        // never enter the map.
        var plan = Plan(companyDataPath, oldPrefix, newPrefix);
        var map = plan.Renames.ToDictionary(r => r.OldCode, r => r.NewCode, StringComparer.OrdinalIgnoreCase);
        // When there is nothing to rename, no file is read for edits and no backup is made.
        if (map.Count == 0)
            return new PrefixMigrationResult(0, 0, Array.Empty<string>(), Array.Empty<string>());

        var (c1Files, psFiles) = YearFiles(companyDataPath);
        var backups = new List<string>();
        var errors = new List<string>();
        var filesChanged = 0;
        var recordsChanged = 0;

        // C1 files are processed before PS files, and a failure in one file does not undo files
        // already changed.
        foreach (var path in c1Files)
            ApplyFile(path, header => CollectC1Edits(path, map),
                      backups, errors, ref filesChanged, ref recordsChanged);

        foreach (var path in psFiles)
            ApplyFile(path, header => CollectPsEdits(path, map),
                      backups, errors, ref filesChanged, ref recordsChanged);

        return new PrefixMigrationResult(filesChanged, recordsChanged, backups, errors);
    }

    private static void ApplyFile(
        string path,
        Func<DbfHeader, List<(int RowIndex, string FieldName, object? Value)>> collect,
        List<string> backups,
        List<string> errors,
        ref int filesChanged,
        ref int recordsChanged)
    {
        // Any exception from reading, the writability check, the backup or the write becomes a
        // "FILENAME: message" entry in errors, so one bad file does not stop the rest.
        try
        {
            var header = DbfReader.ReadHeader(path);
            var edits = collect(header);
            // Files with no matching rows are left untouched and get no backup.
            if (edits.Count == 0) return;

            // Check now so an excluded file can't silently skip its backup.
            DbfFileLock.EnsureAllWritable(new[] { path });

            // The backup path is recorded before writing, so it is reported even if the write then
            // fails.
            var backup = DbfBackup.Backup(path);
            backups.Add(backup.BackupPath);
            try
            {
                DbfWriter.OverwriteFieldValues(path, header, edits);
                // The counters rise only after a successful write, and recordsChanged counts field
                // edits rather than rows.
                filesChanged++;
                recordsChanged += edits.Count;
            }
            catch
            {
                // Roll back so a failed rewrite never leaves the file mixed.
                DbfBackup.Restore(backup);
                // The rethrow passes the failure to the outer catch, which logs it.
                throw;
            }
        }
        catch (Exception ex)
        {
            errors.Add($"{Path.GetFileName(path)}: {ex.Message}");
        }
    }

    private static List<(int RowIndex, string FieldName, object? Value)> CollectC1Edits(
        string path, IReadOnlyDictionary<string, string> map)
    {
        var edits = new List<(int, string, object?)>();
        // The row index counts every record, deleted ones included, so it matches each record's
        // position in the file as enumerated.
        var rowIndex = 0;
        foreach (var rec in ReadAll(path))
        {
            if (!rec.IsDeleted)
            {
                // Values are trimmed before lookup because DBF character fields are padded with
                // spaces.
                if (map.TryGetValue(rec.GetString("MAC1").Trim(), out var code))
                    edits.Add((rowIndex, "MAC1", code));
            }
            rowIndex++;
        }
        return edits;
    }

    private static List<(int RowIndex, string FieldName, object? Value)> CollectPsEdits(
        string path, IReadOnlyDictionary<string, string> map)
    {
        var edits = new List<(int, string, object?)>();
        var rowIndex = 0;
        foreach (var rec in ReadAll(path))
        {
            if (!rec.IsDeleted)
            {
                // Debit and credit codes are checked independently, so one row can produce zero,
                // one or two edits.
                if (map.TryGetValue(rec.GetString("C1NO").Trim(), out var no))
                    edits.Add((rowIndex, "C1NO", no));
                if (map.TryGetValue(rec.GetString("C1CO").Trim(), out var co))
                    edits.Add((rowIndex, "C1CO", co));
            }
            rowIndex++;
        }
        return edits;
    }

    private static (List<string> C1Files, List<string> PsFiles) YearFiles(string companyDataPath)
    {
        var c1 = new List<string>();
        var ps = new List<string>();
        // A missing folder gives empty lists, so Plan reports nothing and Apply changes nothing.
        if (!Directory.Exists(companyDataPath)) return (c1, ps);

        foreach (var path in Directory.EnumerateFiles(companyDataPath, "*.DBF"))
        {
            var name = Path.GetFileName(path);
            if (!YearDbf.IsMatch(name)) continue;
            // The regex guarantees that any name not starting with "c1" starts with "ps".
            if (name.StartsWith("c1", StringComparison.OrdinalIgnoreCase)) c1.Add(path);
            else ps.Add(path);
        }
        return (c1, ps);
    }

    /// <summary>
    /// A file that no longer exists yields no records instead of being opened.
    /// </summary>
    private static IEnumerable<DbfRecord> ReadAll(string path) =>
        File.Exists(path) ? DbfReader.EnumerateRecords(path) : Enumerable.Empty<DbfRecord>();

    private static void Add(HashSet<string> set, string code)
    {
        // Whitespace-only values are skipped, so blank references never enter the code set.
        var trimmed = code.Trim();
        if (trimmed.Length > 0) set.Add(trimmed);
    }
}

/// <summary>
/// Report-only detection of <c>C1.MAC1</c> codes that are referenced by transactions.
/// Never modifies data.
/// </summary>
public static class C1ReferenceChecker
{
    /// <summary>All <c>C1.MAC1</c> codes referenced by yearly transaction files.</summary>
    public static ISet<string> UsedCodes(string companyDataPath)
    {
        // The set ignores case, so a lookup for "vt01" finds "VT01".
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(companyDataPath) || !Directory.Exists(companyDataPath))
            return used;

        // This scans every file matching ps*.DBF, not only the digit-suffixed files the migrator
        // uses.
        foreach (var path in Directory.EnumerateFiles(companyDataPath, "ps*.DBF"))
        {
            foreach (var rec in DbfReader.EnumerateRecords(path))
            {
                if (rec.IsDeleted) continue;
                var no = rec.GetString("C1NO").Trim();
                if (no.Length > 0) used.Add(no);
                var co = rec.GetString("C1CO").Trim();
                if (co.Length > 0) used.Add(co);
            }
        }
        return used;
    }

    public static bool IsUsed(string companyDataPath, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        // The full set is rebuilt on each call, which reads every PS file every time.
        return UsedCodes(companyDataPath).Contains(code.Trim());
    }

    public static bool IsUsed(string companyDataPath, string account, string code)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(code) ||
            string.IsNullOrEmpty(companyDataPath) || !Directory.Exists(companyDataPath))
            return false;

        // The search stops at the first file that contains a matching record.
        return Directory.EnumerateFiles(companyDataPath, "ps*.DBF")
            .Any(path => IsUsed(DbfReader.EnumerateRecords(path), account, code));
    }

    public static bool IsUsed(IEnumerable<DbfRecord> records, string account, string code)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(code))
            return false;

        var targetAccount = account.Trim();
        var targetCode = code.Trim();
        // A code matches only on the same side as the account: TKNO pairs with C1NO and TKCO pairs
        // with C1CO, so a debit-side code with the account only on the credit side does not count.
        return records.Any(rec =>
            !rec.IsDeleted &&
            ((string.Equals(rec.GetString("TKNO").Trim(), targetAccount, StringComparison.OrdinalIgnoreCase) &&
              string.Equals(rec.GetString("C1NO").Trim(), targetCode, StringComparison.OrdinalIgnoreCase)) ||
             (string.Equals(rec.GetString("TKCO").Trim(), targetAccount, StringComparison.OrdinalIgnoreCase) &&
              string.Equals(rec.GetString("C1CO").Trim(), targetCode, StringComparison.OrdinalIgnoreCase))));
    }
}
