/*
 * Rewrites wrong C1 codes on PS posting lines, and any failed check aborts the whole batch.
 * Requested replacements are keyed by account, side and old code. Each new code must exist in the
 * C1 catalog for that account, and a fresh scan must reproduce every submitted gap exactly. The PS
 * file is backed up before its fields are overwritten and rescanned afterwards. The backup is
 * restored if writing or the rescan check throws.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed record C1PostingGapReplacement(
    string Account,
    string Side,
    string OldCode,
    string NewCode);

public sealed record C1PostingGapRepairResult(
    int UpdatedLines,
    int RemainingGaps,
    string BackupPath);

/// <summary>
/// Repairs missing/wrong C1 only on stock-issue vouchers. Every line is
/// checked against the latest PS+C1 read immediately before writing.
/// </summary>
public static class C1PostingGapRepairService
{
    /// <summary>
    /// Gaps with a blank C1 code are excluded, since replacements are looked up by the old code.
    /// </summary>
    public static bool CanRepair(C1PostingGap gap) =>
        gap.Kind == C1PostingGapKind.C1 &&
        gap.VoucherCode == PsWarehouseVoucherReader.InventoryIssueMactu &&
        gap.InvoiceNumber.Length == 0 &&
        gap.C1Code.Length > 0 &&
        gap.Side is "Nợ" or "Có";

    public static C1PostingGapRepairResult Repair(
        string companyPath,
        int year,
        IReadOnlyList<C1PostingGap> gaps,
        IReadOnlyList<C1PostingGapReplacement> replacements)
    {
        if (gaps.Count == 0 || gaps.Any(gap => !CanRepair(gap)))
            throw new InvalidOperationException(
                "Chỉ sửa được dòng phiếu xuất kho 06 có mã C1 sai và không gắn hóa đơn.");
        var replacementByGap = new Dictionary<(string Account, string Side, string OldCode), string>();
        foreach (var replacement in replacements)
        {
            var key = (
                replacement.Account.Trim().ToUpperInvariant(),
                replacement.Side,
                replacement.OldCode.Trim().ToUpperInvariant());
            // Keys are trimmed and uppercased, so "ab " and "AB" for the same account and side
            // collide and throw instead of one silently winning.
            if (!replacementByGap.TryAdd(key, replacement.NewCode.Trim().ToUpperInvariant()))
                throw new InvalidOperationException(
                    $"Mã C1 {replacement.OldCode} của TK {replacement.Account} bị khai báo hai lần.");
        }

        var c1Path = Path.Combine(companyPath, $"c1{year}.DBF");
        var existingC1 = MasterDataSyncService.LoadC1ExistingSet(c1Path);
        var updates = new List<(int RecordIndex, string FieldName, object? NewValue)>();
        var changedKeys = new HashSet<(int RecordIndex, string Side)>();
        foreach (var gap in gaps)
        {
            // Throws when the same record side is listed twice, which would otherwise queue two
            // writes to one field.
            if (!changedKeys.Add((gap.RecordIndex, gap.Side)))
                throw new InvalidOperationException("Danh sách dòng PS bị trùng; hãy kiểm tra lại C1.");
            var key = (gap.Account.ToUpperInvariant(), gap.Side, gap.C1Code.ToUpperInvariant());
            if (!replacementByGap.TryGetValue(key, out var replacement) ||
                !existingC1.Contains(gap.Account + "|" + replacement))
                throw new InvalidOperationException(
                    $"Chưa chọn mã C1 hợp lệ cho TK {gap.Account}, mã cũ {gap.C1Code}.");
            updates.Add((gap.RecordIndex, gap.Side == "Nợ" ? "C1NO" : "C1CO", replacement));
        }

        var psPath = Path.Combine(companyPath, $"ps{year}.DBF");
        var current = C1PostingGapScanner.Scan(companyPath, year)
            .ToDictionary(gap => (gap.RecordIndex, gap.Side));
        // Record equality compares every field, so a changed amount, reason or kind counts as
        // changed data, not just a vanished gap.
        if (gaps.Any(gap => !current.TryGetValue((gap.RecordIndex, gap.Side), out var actual) || actual != gap))
            throw new InvalidOperationException("Dữ liệu PS đã thay đổi. Hãy đóng cửa sổ và kiểm tra C1 lại.");

        DbfFileLock.EnsureAllWritable([psPath]);
        var header = DbfReader.ReadHeader(psPath);
        var backup = DbfBackup.Backup(psPath);
        try
        {
            DbfWriter.OverwriteFieldValues(psPath, header, updates);
            var after = C1PostingGapScanner.Scan(companyPath, year);
            // A row whose new C1 is valid can still reappear as a C2 gap, and that also fails here
            // and rolls back.
            if (after.Any(gap => changedKeys.Contains((gap.RecordIndex, gap.Side))))
                throw new InvalidOperationException("Kiểm tra sau khi sửa vẫn thấy dòng C1 lỗi.");
            // RemainingGaps counts every gap left in the file, including ones that were never
            // submitted.
            return new C1PostingGapRepairResult(updates.Count, after.Count, backup.BackupPath);
        }
        catch
        {
            DbfBackup.Restore(backup);
            throw;
        }
    }
}
