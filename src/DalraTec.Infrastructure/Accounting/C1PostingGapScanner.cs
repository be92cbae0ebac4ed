/*
 * Scans a year's PS posting file and reports each debit or credit side whose account is C1-enabled
 * in the TK catalog but whose C1 code is blank or not listed for that account. It also reports
 * sides whose C1 is valid but fails C2 validation. All three files must exist, or a
 * FileNotFoundException is thrown. Results come back in file order, with the debit side before the
 * credit side within a record.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Finds C1-enabled posting rows whose account code is invalid or blank. Rows
/// whose C1 code is valid are further checked against the C2 catalog.
/// </summary>
public static class C1PostingGapScanner
{
    public static IReadOnlyList<C1PostingGap> Scan(string companyPath, int year)
    {
        var psPath = Path.Combine(companyPath, $"ps{year}.DBF");
        var tkPath = Path.Combine(companyPath, $"tk{year}.DBF");
        var c1Path = Path.Combine(companyPath, $"c1{year}.DBF");
        if (!File.Exists(psPath))
            throw new FileNotFoundException("Không tìm thấy file phát sinh.", psPath);
        if (!File.Exists(tkPath))
            throw new FileNotFoundException("Không tìm thấy danh mục tài khoản.", tkPath);
        if (!File.Exists(c1Path))
            throw new FileNotFoundException("Không tìm thấy danh mục C1.", c1Path);

        var tk = TkAccountLookup.Load(tkPath);
        var c1 = MasterDataSyncService.LoadC1ExistingSet(c1Path);
        var c2 = C2PostingCatalog.Load(companyPath, year);
        var gaps = new List<C1PostingGap>();
        // Starts at -1 and increments before the deleted check, so RecordIndex is the physical
        // record position, deleted records included, which is the position the repair writes to.
        var index = -1;
        foreach (var row in DbfReader.EnumerateRecords(psPath))
        {
            index++;
            if (row.IsDeleted) continue;
            var amount = row.GetDecimal("SOTIEN");
            // Zero-amount lines are never reported, even when their C1 is missing.
            if (amount == 0m) continue;
            Evaluate("Nợ", "TKNO", "C1NO", "C2NO");
            Evaluate("Có", "TKCO", "C1CO", "C2CO");

            void Evaluate(string side, string accountField, string c1Field, string c2Field)
            {
                var account = row.GetString(accountField).Trim();
                // Accounts missing from TK or not marked for C1 are not checked at all.
                if (!tk.TryGetValue(account, out var info) || !info.CoC1) return;
                var code = row.GetString(c1Field).Trim();
                string? reason = code.Length == 0
                    ? $"Thiếu C1 {side} TK {account}"
                    : !c1.Contains($"{account}|{code}")
                        ? $"C1 {side} {code} không có trong TK {account}"
                        : null;
                var c2Code = row.GetString(c2Field).Trim();
                // C2 is checked only when C1 passed, so each side yields at most one gap and the
                // C1 kind takes precedence.
                var gapReason = reason ?? c2.Validate(account, code, c2Code, side);
                if (gapReason is null) return;
                var invoiceNo = row.GetString("SOHD").Trim();
                var symbol = row.GetString("XERI").Trim();
                var partner = row.GetString("MSTHUE").Trim();
                // The gap date falls back from NGAYHD to NGAYGS to 1 January of the scanned year.
                gaps.Add(new C1PostingGap(
                    index,
                    PsInvoiceVoucherDeleter.KeyOf(invoiceNo, symbol, partner),
                    invoiceNo,
                    symbol,
                    partner,
                    row.GetDate("NGAYHD") ?? row.GetDate("NGAYGS") ?? new DateOnly(year, 1, 1),
                    row.GetString("MACTU").Trim(),
                    account,
                    side,
                    code,
                    row.GetString("MATHANG").Trim(),
                    amount,
                    gapReason) {
                        VoucherNumber = row.GetString("SOCT1").Trim(),
                        Kind = reason is null ? C1PostingGapKind.C2 : C1PostingGapKind.C1,
                        C2Code = c2Code });
            }
        }
        return gaps;
    }
}
