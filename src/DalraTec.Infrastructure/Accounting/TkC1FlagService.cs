/*
 * Turns on the logical COC1 flag in a year's tk account file for accounts used with a C1 code.
 * AuditExisting collects such accounts from the c1 catalog and the optional ps file and sorts them
 * by their state in tk. Both public enable methods pass an account list to EnableForAccounts, the
 * only writer, which backs the file up, overwrites the fields, rereads to verify and restores the
 * backup on failure.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Accounts already flagged in tk appear only in AccountsWithC1; ToEnable has the accounts found in
/// tk with COC1 off, and MissingAccounts has those absent from tk.
/// </summary>
public sealed record TkC1FlagAudit(
    IReadOnlyList<string> AccountsWithC1,
    IReadOnlyList<string> ToEnable,
    IReadOnlyList<string> MissingAccounts);

public static class TkC1FlagService
{
    public static TkC1FlagAudit AuditExisting(string companyPath, int year)
    {
        var c1Path = Path.Combine(companyPath, $"c1{year}.DBF");
        var tkPath = Path.Combine(companyPath, $"tk{year}.DBF");
        if (!File.Exists(c1Path)) throw new FileNotFoundException("Không tìm thấy danh mục C1.", c1Path);
        if (!File.Exists(tkPath)) throw new FileNotFoundException("Không tìm thấy danh mục tài khoản.", tkPath);
        // The header is checked before any records are read, so auditing a tk file without a
        // Logical COC1 column fails even though the audit writes nothing.
        RequireCoc1Field(DbfReader.ReadHeader(tkPath));

        var usedAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string account, string c1)
        {
            if (!string.IsNullOrWhiteSpace(account) && !string.IsNullOrWhiteSpace(c1)) usedAccounts.Add(account.Trim());
        }

        foreach (var record in DbfReader.EnumerateRecords(c1Path))
            if (!record.IsDeleted && !string.IsNullOrWhiteSpace(record.GetString("MAC1"))) Add(record.GetString("MATK"), record.GetString("MAC1"));
        // The ps file is optional. Each posting line adds its debit account with C1NO and its
        // credit account with C1CO, each only when both values are non-blank.
        var psPath = Path.Combine(companyPath, $"ps{year}.DBF");
        if (File.Exists(psPath))
            foreach (var record in DbfReader.EnumerateRecords(psPath))
            {
                if (record.IsDeleted) continue;
                Add(record.GetString("TKNO"), record.GetString("C1NO"));
                Add(record.GetString("TKCO"), record.GetString("C1CO"));
            }

        var accounts = usedAccounts.OrderBy(account => account, StringComparer.OrdinalIgnoreCase).ToArray();
        var existing = TkAccountLookup.Load(tkPath);
        return new TkC1FlagAudit(
            accounts,
            accounts.Where(account => existing.TryGetValue(account, out var info) && !info.CoC1).ToArray(),
            accounts.Where(account => !existing.ContainsKey(account)).ToArray());
    }

    public static IReadOnlyList<string> EnableForExistingC1(string companyPath, int year)
        => EnableForAccounts(companyPath, year, AuditExisting(companyPath, year).ToEnable);

    public static IReadOnlyList<string> EnableForVouchers(
        string companyPath, int year, IReadOnlyList<AccountingVoucher> vouchers)
    {
        var accounts = vouchers.SelectMany(voucher => voucher.Lines)
            .SelectMany(line => new[] { (Account: line.TKNo, C1: line.C1No), (Account: line.TKCo, C1: line.C1Co) })
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Account) && !string.IsNullOrWhiteSpace(pair.C1))
            .Select(pair => pair.Account.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Unlike AuditExisting, a missing tk file is not an error here; it gives an empty result.
        if (accounts.Length == 0) return [];
        return File.Exists(Path.Combine(companyPath, $"tk{year}.DBF")) ? EnableForAccounts(companyPath, year, accounts) : [];
    }

    private static IReadOnlyList<string> EnableForAccounts(string companyPath, int year, IReadOnlyCollection<string> accounts)
    {
        if (accounts.Count == 0) return [];
        var tkPath = Path.Combine(companyPath, $"tk{year}.DBF");
        var header = DbfReader.ReadHeader(tkPath);
        RequireCoc1Field(header);
        var accountSet = accounts.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var updates = new List<(int Index, string FieldName, object? Value)>();
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // index counts every physical record, deleted ones too, because updates address records by
        // their position in the file; starting at -1 makes the first record 0.
        var index = -1;
        foreach (var record in DbfReader.EnumerateRecords(tkPath))
        {
            index++;
            if (record.IsDeleted) continue;
            var account = record.GetString("MATK").Trim();
            if (!accountSet.Contains(account) || record.GetBool("COC1") == true) continue;
            updates.Add((index, "COC1", true));
            enabled.Add(account);
        }
        // Nothing is locked, backed up or written when every requested account is already flagged
        // or absent from tk.
        if (updates.Count == 0) return [];

        DbfFileLock.EnsureAllWritable(tkPath);
        var backup = DbfBackup.Backup(tkPath);
        // A failed verification throws inside the try, so it restores the backup just as a write
        // error does before the exception is rethrown.
        try
        {
            DbfWriter.OverwriteFieldValues(tkPath, header, updates);
            var verified = TkAccountLookup.Load(tkPath);
            if (enabled.Any(account => !verified.TryGetValue(account, out var info) || !info.CoC1))
                throw new InvalidDataException("Không xác nhận được cờ COC1 sau khi ghi file TK.");
        }
        catch
        {
            DbfBackup.Restore(backup);
            throw;
        }
        return enabled.OrderBy(account => account, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void RequireCoc1Field(DbfHeader header)
    {
        if (!header.Fields.Any(field => field.Name.Equals("COC1", StringComparison.OrdinalIgnoreCase) && field.Type == DbfFieldType.Logical))
            throw new InvalidDataException("File TK thiếu cột COC1 kiểu Logical.");
    }
}
