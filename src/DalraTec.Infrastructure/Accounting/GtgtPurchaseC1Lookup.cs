/*
 * Fills blank C1 codes on purchase snapshot lines by matching them against voucher records read
 * from a PS DBF table. It also loads a case-insensitive map of C1 names keyed by account and code.
 * The fill first collects the invoice keys of direction-1, non-tax lines that still lack a code.
 * It then buckets the matching purchase PS records into vouchers, remembering how late in the file
 * each bucket appears. Each snapshot invoice group is paired with the latest bucket that agrees on
 * account pairs and on either amounts or item names, and codes are copied in place by position.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Domain.Entities;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Loads C1 code names and fills legacy C1 codes on purchase snapshot lines from PS voucher records.
/// </summary>
public static class GtgtPurchaseC1Lookup
{
    /// <summary>
    /// Deleted rows and rows with any blank field are skipped. For a duplicate account/code pair
    /// the first name read is kept, and a missing file yields an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadNames(string c1Path)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(c1Path)) return map;
        foreach (var row in DbfReader.EnumerateRecords(c1Path))
        {
            if (row.IsDeleted) continue;
            var account = row.GetString("MATK").Trim();
            var code = row.GetString("MAC1").Trim();
            var name = row.GetString("TENC1").Trim();
            if (account.Length > 0 && code.Length > 0 && name.Length > 0)
                map.TryAdd(Key(account, code), name);
        }
        return map;
    }

    /// <summary>
    /// Both parts are trimmed, so Key(" 1331 ", "A1") gives "1331|A1", the same form LoadNames
    /// stores.
    /// </summary>
    public static string Key(string account, string code) => $"{account.Trim()}|{code.Trim()}";

    public static void FillLegacyCodes(IReadOnlyList<AccountingSnapshotLine> snapshots, string psPath,
        IReadOnlyDictionary<string, VoucherType> roles)
    {
        if (!File.Exists(psPath)) return;
        FillLegacyCodes(snapshots, DbfReader.EnumerateRecords(psPath), roles);
    }

    public static void FillLegacyCodes(IReadOnlyList<AccountingSnapshotLine> snapshots,
        IEnumerable<DbfRecord> psRecords, IReadOnlyDictionary<string, VoucherType> roles)
    {
        var invoiceRows = snapshots.Where(row => row.Direction == 1 && !row.IsTaxLine &&
                                                 string.IsNullOrWhiteSpace(row.C1No)).ToList();
        if (invoiceRows.Count == 0) return;

        var invoiceKeys = invoiceRows
            .Select(row => PsInvoiceVoucherDeleter.KeyOf(row.InvoiceNumber, row.InvoiceSymbol, row.PartnerTaxCode))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var byVoucher = new Dictionary<string, List<DbfRecord>>(StringComparer.OrdinalIgnoreCase);
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The index advances for every record, including deleted and filtered ones, so it is the
        // record's position in the file and later records rank higher.
        var index = 0;
        foreach (var record in psRecords)
        {
            if (record.IsDeleted) { index++; continue; }
            var invoiceKey = PsInvoiceVoucherDeleter.KeyOf(record.GetString("SOHD"),
                record.GetString("XERI"), record.GetString("MSTHUE"));
            var mactu = record.GetString("MACTU").Trim();
            if (!invoiceKeys.Contains(invoiceKey) || !roles.TryGetValue(mactu, out var role) ||
                !role.IsPurchase())
            {
                index++;
                continue;
            }

            // Split C1 lines often carry the same voucher number; date/amounts
            // keep those companion lines separate.
            var voucherKey = $"{invoiceKey}|{mactu}|{record.GetDate("NGAYGS"):yyyyMMdd}|" +
                             $"{record.GetString("CTGS").Trim()}|{record.GetString("SOCT1").Trim()}";
            if (!byVoucher.TryGetValue(voucherKey, out var records))
                byVoucher[voucherKey] = records = [];
            records.Add(record);
            // This is overwritten on each add, so a bucket's order is the position of its last
            // record.
            order[voucherKey] = index++;
        }

        foreach (var snapshotGroup in snapshots.Where(row => row.Direction == 1 && !row.IsTaxLine)
                     .GroupBy(row => (row.SourceInvoiceHeaderId, row.VoucherType)))
        {
            // Rows are re-read with tax lines and lines of any direction included, ordered by
            // LineOrder, so their positions line up with the record order inside a bucket when
            // Matches pairs them by index.
            var rows = snapshots.Where(row => row.SourceInvoiceHeaderId == snapshotGroup.Key.SourceInvoiceHeaderId &&
                                              row.VoucherType == snapshotGroup.Key.VoucherType)
                .OrderBy(row => row.LineOrder).ToList();
            if (rows.All(row => row.IsTaxLine || !string.IsNullOrWhiteSpace(row.C1No))) continue;

            var invoiceKey = PsInvoiceVoucherDeleter.KeyOf(rows[0].InvoiceNumber, rows[0].InvoiceSymbol,
                rows[0].PartnerTaxCode);
            // A bucket qualifies only if it belongs to this invoice, its first record's role
            // equals the group's voucher type, and it passes Matches. Among several qualifying
            // buckets, the one whose last record sits latest in the PS file wins.
            var records = byVoucher
                .Where(pair => pair.Key.StartsWith(invoiceKey + "|", StringComparison.OrdinalIgnoreCase) &&
                               roles.TryGetValue(pair.Value[0].GetString("MACTU").Trim(), out var role) &&
                               (int)role == snapshotGroup.Key.VoucherType && Matches(rows, pair.Value))
                .OrderByDescending(pair => order[pair.Key]).Select(pair => pair.Value).FirstOrDefault();
            if (records is null) continue;
            // Matches guarantees equal counts, so records[i] always exists. Tax lines and lines
            // that already have a code keep their value.
            for (var i = 0; i < rows.Count; i++)
                if (!rows[i].IsTaxLine && string.IsNullOrWhiteSpace(rows[i].C1No))
                    rows[i].C1No = records[i].GetString("C1NO").Trim();
        }
    }

    private static bool Matches(IReadOnlyList<AccountingSnapshotLine> rows, IReadOnlyList<DbfRecord> records)
    {
        // Rows and records are paired by index, so lengths must agree. Every position must then
        // agree on TKNO and TKCO, or the bucket is rejected outright.
        if (rows.Count != records.Count) return false;
        var amounts = true;
        var items = true;
        for (var i = 0; i < rows.Count; i++)
        {
            if (!string.Equals(rows[i].TKNo.Trim(), records[i].GetString("TKNO").Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(rows[i].TKCo.Trim(), records[i].GetString("TKCO").Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            amounts &= rows[i].Amount == records[i].GetDecimal("SOTIEN");
            var legacyName = records[i].GetString("MATHANG").Trim();
            var expected = NormalizeName(legacyName);
            var actual = NormalizeName(rows[i].ItemName);
            // A legacy name of 55 or more characters is also accepted as a prefix of the current
            // name, and an empty legacy name fails the item test. For example, amounts 100/200
            // against SOTIEN 100/250 still match when both names agree.
            items &= legacyName.Length > 0 && (actual.Equals(expected, StringComparison.OrdinalIgnoreCase) ||
                                               expected.Length >= 55 &&
                                               actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase));
        }
        // Matching amounts or matching item names each identify the legacy voucher.
        return amounts || items;
    }

    /// <summary>
    /// Composing to NFC first makes precomposed and decomposed spellings of the same accented text
    /// compare equal after the shared item-name normalizer.
    /// </summary>
    private static string NormalizeName(string name) =>
        GtgtAppendixAggregator.NormalizeItemName(name.Normalize(System.Text.NormalizationForm.FormC));
}
