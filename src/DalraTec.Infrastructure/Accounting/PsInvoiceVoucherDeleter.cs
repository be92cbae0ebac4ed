using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Xoá chứng từ (mềm, DELETED=1) trong ps{year}.DBF khớp theo nhóm HĐ (SOHD+XERI+MSTHUE),
/// giữ nguyên ký tự (chỉ trim, không strip leading zero). Chỉ xét record đang hiển thị (DELETED=0).
/// </summary>
public static class PsInvoiceVoucherDeleter
{
    public static string KeyOf(string? sohd, string? xeri, string? msthue)
        => $"{(sohd ?? "").Trim()}|{(xeri ?? "").Trim()}|{(msthue ?? "").Trim()}".ToUpperInvariant();

    /// <summary>
    /// Xoá hàng loạt với tối đa 1 lần backup và 1 lần ghi (xem <see cref="DbfWriter.SoftDeleteRecords"/>).
    /// </summary>
    public static (int Deleted, DbfBackupHandle? Backup) DeleteByInvoiceKeys(
        string evbevoDataPath, int year, IReadOnlyCollection<string> invoiceKeys, bool createBackup = true)
    {
        if (invoiceKeys == null || invoiceKeys.Count == 0) return (0, null);
        var keySet = new HashSet<string>(invoiceKeys, StringComparer.OrdinalIgnoreCase);
        var file = Path.Combine(evbevoDataPath, $"ps{year}.DBF");
        if (!File.Exists(file)) return (0, null);

        // Quét trước để biết những record nào khớp — không khớp thì không backup/ghi file.
        var matches = new List<int>();
        var idx = 0;
        foreach (var rec in DbfReader.EnumerateRecords(file))
        {
            // idx counts deleted records as well, so the stored indexes are physical record
            // positions in the file.
            if (!rec.IsDeleted && keySet.Contains(KeyOf(rec.GetString("SOHD"), rec.GetString("XERI"), rec.GetString("MSTHUE"))))
                matches.Add(idx);
            idx++;
        }
        if (matches.Count == 0) return (0, null);
        // Writability is checked before any backup is taken.
        DbfFileLock.EnsureAllWritable(file);
        var backup = createBackup ? DbfBackup.Backup(file) : null;

        // Đọc header rồi đánh dấu xoá các record khớp theo index.
        var header = DbfReader.ReadHeader(file);
        DbfWriter.SoftDeleteRecords(file, header, matches);
        return (matches.Count, backup);
    }
}
