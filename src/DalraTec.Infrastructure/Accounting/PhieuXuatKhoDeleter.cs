namespace DalraTec.Infrastructure.Accounting;

using System.IO;
using DalraTec.Infrastructure.Dbf;

/// <summary>Xóa phiếu xuất kho thành phẩm của một ngày (mã chứng từ theo cấu hình) khỏi ps{year}.dbf để ghi lại sau khi sửa — sao lưu trước.</summary>
public static class PhieuXuatKhoDeleter
{
    public const string Mactu = "10";

    /// <summary>
    /// Returns (0, null) when no finished-goods code is configured, the file is missing, or nothing
    /// matches. A backup is taken only when records will be deleted.
    /// </summary>
    public static (int Deleted, DbfBackupHandle? Backup) DeleteForDate(string evbevoDataPath, int year, DateOnly date)
    {
        string psPath = Path.Combine(evbevoDataPath, $"ps{year}.DBF");
        string? finishedGoodsCode = FinishedGoodsVoucherMapping.Resolve(evbevoDataPath, year);
        if (finishedGoodsCode is null || !File.Exists(psPath))
            return (0, null);

        var indices = new List<int>();
        // The counter advances for every record, deleted ones included, so indices are positions
        // in file order.
        int index = 0;
        foreach (var r in DbfReader.EnumerateRecords(psPath))
        {
            if (!r.IsDeleted && r.GetString("MACTU").Trim() == finishedGoodsCode
                && r.GetDate("NGAYGS") is { } d && d == date)
                indices.Add(index);
            index++;
        }
        if (indices.Count == 0)
            return (0, null);

        DbfFileLock.EnsureAllWritable(psPath);
        // The backup is taken before the soft delete, so it still contains the records being
        // removed.
        var backup = DbfBackup.Backup(psPath);
        var header = DbfReader.ReadHeader(psPath);
        DbfWriter.SoftDeleteRecords(psPath, header, indices);
        return (indices.Count, backup);
    }

    /// <summary>Có phiếu xuất kho thành phẩm nào trong ps{year}.dbf ngày <paramref name="date"/>? Trả số phiếu + loại.</summary>
    public static (string SoCt1, string Ctgs)? FindExisting(string evbevoDataPath, int year, DateOnly date)
    {
        string psPath = Path.Combine(evbevoDataPath, $"ps{year}.DBF");
        string? finishedGoodsCode = FinishedGoodsVoucherMapping.Resolve(evbevoDataPath, year);
        if (finishedGoodsCode is null || !File.Exists(psPath)) return null;
        // Only the first matching record's SOCT1 and CTGS are returned.
        foreach (var r in DbfReader.EnumerateRecords(psPath))
        {
            if (!r.IsDeleted && r.GetString("MACTU").Trim() == finishedGoodsCode
                && r.GetDate("NGAYGS") is { } d && d == date)
                return (r.GetString("SOCT1").Trim(), r.GetString("CTGS").Trim());
        }
        return null;
    }
}
