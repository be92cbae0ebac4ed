using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed record C1ImportResult(int Inserted, int Updated, string BackupPath);

/// <summary>
/// Applies a validated vthh import to SOFT's C1.DBF. Every item is written to every account that
/// shares its item list (the import's account plus <see cref="C1ManagerService.GetSynchronizedAccounts"/>):
/// existing (TK, MAC1) rows are rewritten in place, missing ones appended. A backup is taken first
/// and restored if writing fails.
/// </summary>
public static class C1ImportWriter
{
    public static C1ImportResult Apply(string c1Path, string account, IReadOnlyList<VthhImportItem> items)
    {
        // An empty import writes nothing, takes no backup and reports an empty BackupPath.
        if (items.Count == 0) return new C1ImportResult(0, 0, string.Empty);

        var header = DbfReader.ReadHeader(c1Path);
        var records = DbfReader.EnumerateRecords(c1Path).ToList();

        var indexByKey = new Dictionary<string, (int Index, DbfRecord Record)>(StringComparer.OrdinalIgnoreCase);
        // i also counts deleted rows, so it stays the record's position in the file.
        for (var i = 0; i < records.Count; i++)
        {
            var rec = records[i];
            if (rec.IsDeleted) continue;
            var tk = rec.GetString("MATK").Trim();
            var code = rec.GetString("MAC1").Trim();
            if (tk.Length == 0 || code.Length == 0) continue;
            var key = $"{tk}|{code}";
            // If a live (TK, MAC1) appears twice, only the first row is rewritten.
            if (!indexByKey.ContainsKey(key))
                indexByKey[key] = (i, rec);
        }

        var updates = new List<(int, DbfRecord)>();
        var appends = new List<DbfRecord>();

        // The import's own account comes first. Linked accounts that repeat it in another case are
        // dropped.
        var accounts = new[] { account }.Concat(C1ManagerService.GetSynchronizedAccounts(c1Path, account)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var item in items)
            foreach (var targetAccount in accounts)
            {
                // MaC1 is not trimmed, so it must arrive trimmed to match existing rows.
                var key = $"{targetAccount}|{item.MaC1}";
                if (indexByKey.TryGetValue(key, out var existing))
                {
                    ApplyFields(existing.Record, targetAccount, item);
                    // Index -1 marks a record appended earlier in this run. A repeated code
                    // rewrites that pending record instead of appending a second one.
                    if (existing.Index >= 0)
                        updates.Add((existing.Index, existing.Record));
                }
                else
                {
                    var rec = new DbfRecord();
                    ApplyFields(rec, targetAccount, item);
                    appends.Add(rec);
                    indexByKey[key] = (-1, rec);
                }
            }

        // The backup is taken only after all changes are planned, just before the first write. A
        // failure while reading leaves no backup.
        var backup = DbfBackup.Backup(c1Path);
        try
        {
            if (updates.Count > 0) DbfWriter.OverwriteRecords(c1Path, header, updates);
            if (appends.Count > 0) DbfWriter.AppendRecords(c1Path, header, appends);
        }
        catch
        {
            // Restore before rethrowing so the file is never left half-written and the caller sees
            // the original error.
            DbfBackup.Restore(backup);
            throw;
        }

        // Counts include every linked account. For example, 3 new items across 2 accounts report 6
        // inserted.
        return new C1ImportResult(appends.Count, updates.Count, backup.BackupPath);
    }

    private static void ApplyFields(DbfRecord rec, string account, VthhImportItem item)
    {
        rec["MATK"] = account;
        rec["MAC1"] = item.MaC1;
        rec["TENC1"] = item.TenC1;
        rec["DVT"] = item.Dvt;
        // A blank warehouse leaves the existing MAKHO in place on rewritten rows.
        if (!string.IsNullOrEmpty(item.MaKho))
            rec["MAKHO"] = item.MaKho;
        // Without an opening balance, the quantity, price and amount columns keep their current
        // values, or stay unset on new rows.
        if (item.HasOpening)
        {
            // quantity, unit price and amount are each written to both the plain and the "C" column.
            rec["TON"] = item.Ton;
            rec["TONC"] = item.Ton;
            rec["DONGIA"] = item.DonGia;
            rec["DONGIAC"] = item.DonGia;
            rec["DUNO"] = item.GiaTri;
            rec["DUNOC"] = item.GiaTri;
        }
    }
}
