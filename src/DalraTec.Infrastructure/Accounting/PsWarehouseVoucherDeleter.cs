/*
 * Soft-deletes the DBF rows that make up the given warehouse issue vouchers in a PS file and hands
 * back the row count and a backup of the file. Each row is matched on the same trimmed date,
 * MACTU, CTGS and SOCT1 key the reader groups by. The file is written only after a writability
 * check and a backup, and a failed write restores that backup. The backup is only created when at
 * least one live row matches.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class PsWarehouseVoucherDeleter
{
    public static (int DeletedRows, DbfBackupHandle Backup) Delete(
        string psPath,
        PsWarehouseVoucher voucher)
        => DeleteMany(psPath, [voucher]);

    public static (int DeletedRows, DbfBackupHandle Backup) DeleteMany(
        string psPath,
        IReadOnlyCollection<PsWarehouseVoucher> vouchers)
    {
        // A missing file or empty list gives zero rows and a null backup, so callers must check
        // the count before touching the backup.
        if (!File.Exists(psPath) || vouchers.Count == 0)
            return (0, null!);

        var finishedGoodsMactu = FinishedGoodsVoucherMapping.ResolveForPs(psPath);
        // One voucher of any other type rejects the whole batch before the file is read.
        if (vouchers.Any(voucher => voucher.Mactu != PsWarehouseVoucherReader.InventoryIssueMactu
            && voucher.Mactu != finishedGoodsMactu))
        {
            throw new ArgumentException(
                "Chỉ được xóa phiếu xuất kho 06 hoặc mã xuất kho thành phẩm đã ánh xạ.",
                nameof(vouchers));
        }

        var keys = vouchers
            .Select(voucher => (voucher.Date, voucher.Mactu, voucher.Ctgs, voucher.SoCt1))
            .ToHashSet();
        var recordIndexes = new List<int>();
        var row = 0;

        foreach (var record in DbfReader.EnumerateRecords(psPath))
        {
            // A row without NGAYGS gets the default date, which no voucher from the reader
            // carries, because the reader skips undated rows.
            var key = (
                record.GetDate("NGAYGS") ?? default,
                record.GetString("MACTU").Trim(),
                record.GetString("CTGS").Trim(),
                record.GetString("SOCT1").Trim());

            if (!record.IsDeleted && keys.Contains(key))
                recordIndexes.Add(row);

            // The counter advances for deleted rows too, so indexes stay physical record positions
            // in the file.
            row++;
        }

        if (recordIndexes.Count == 0)
            return (0, null!);

        DbfFileLock.EnsureAllWritable(psPath);

        var backup = DbfBackup.Backup(psPath);
        try
        {
            DbfWriter.SoftDeleteRecords(
                psPath,
                DbfReader.ReadHeader(psPath),
                recordIndexes);

            return (recordIndexes.Count, backup);
        }
        catch
        {
            DbfBackup.Restore(backup);
            throw;
        }
    }
}
