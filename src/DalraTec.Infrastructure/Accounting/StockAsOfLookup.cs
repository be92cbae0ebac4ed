using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Stock master as it WAS at a date: read the C1 master TON, then add the signed SOLUONG of
/// PS_<yyyy> rows (TKNO in, TKCO out) whose NGAYGS is on/before the date. Generic over
/// <c>account</c> so sales C1 resolution can use the same date-consistent pool for 152x/156x.
/// </summary>
public static class StockAsOfLookup
{
    /// <summary>Load the combined 152x/156x C1 pool used by a sales batch preview.</summary>
    public static C1StockLookup LoadMaterialFamilies(string c1Path, string psPath, DateOnly asOfDate, string? excludeMactuOnAsOfDate = null)
    {
        // A missing C1 file yields an empty pool rather than an error.
        var c1Records = File.Exists(c1Path) ? DbfReader.EnumerateRecords(c1Path) : Enumerable.Empty<DbfRecord>();
        var psRecords = File.Exists(psPath) && new FileInfo(psPath).Length > 0
            ? DbfReader.EnumerateRecords(psPath)
            : Enumerable.Empty<DbfRecord>();
        return BuildMaterialFamilies(c1Records, psRecords, asOfDate, excludeMactuOnAsOfDate);
    }

    /// <summary>Combined pool of every 152x/156x account found in the C1 master.</summary>
    public static C1StockLookup BuildMaterialFamilies(
        IEnumerable<DbfRecord> c1Records,
        IEnumerable<DbfRecord> psRecords,
        DateOnly asOfDate,
        string? excludeMactuOnAsOfDate = null)
    {
        // Both lists are materialized because each per-account Build below enumerates them again.
        var cList = c1Records.ToList();
        var psList = psRecords.ToList();
        // Accounts come from the master's MATK only, so PS movements on a 152x/156x account absent
        // from the master add nothing.
        return C1StockLookup.Create(
            cList
                .Where(r => !r.IsDeleted)
                .Select(r => r.GetString("MATK").Trim())
                .Where(IsMaterialAccount)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(account => Build(cList, psList, asOfDate, account, excludeMactuOnAsOfDate).Products)
                .ToList());
    }

    /// <summary>
    /// Prefix match, so sub-accounts such as 1521 or 1561 qualify.
    /// </summary>
    public static bool IsMaterialAccount(string account)
        => account.StartsWith("152", StringComparison.OrdinalIgnoreCase)
           || account.StartsWith("156", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the C1 master and the PS file and builds the as-of lookup for one account.
    /// </summary>
    public static C1StockLookup Load(
        string c1Path,
        string psPath,
        DateOnly asOfDate,
        string account = "152",
        string? excludeMactuOnAsOfDate = null,
        Func<DbfRecord, bool>? isCurrentVoucher = null)
    {
        var c1Records = File.Exists(c1Path) ? DbfReader.EnumerateRecords(c1Path) : Enumerable.Empty<DbfRecord>();

        // A fresh company backup can carry a 0-byte PS_<yyyy> (no movements yet) — fall back to the
        // master TON for that scenario rather than crashing the preview.
        var psRecords = File.Exists(psPath) && new FileInfo(psPath).Length > 0
            ? DbfReader.EnumerateRecords(psPath)
            : Enumerable.Empty<DbfRecord>();

        return Build(c1Records, psRecords, asOfDate, account, excludeMactuOnAsOfDate, isCurrentVoucher);
    }

    public static C1StockLookup Build(
        IEnumerable<DbfRecord> c1Records,
        IEnumerable<DbfRecord> psRecords,
        DateOnly asOfDate,
        string account = "152",
        string? excludeMactuOnAsOfDate = null,
        Func<DbfRecord, bool>? isCurrentVoucher = null)
    {
        var moves = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Rows of the voucher currently being re-posted are excluded, and once that voucher has
        // been seen on the as-of date, the later rows of that date (in file order) are excluded too.
        // excludeMactuOnAsOfDate excludes a voucher number's rows on the as-of date.
        var currentVoucherSeen = false;
        // File order matters: once a current-voucher row is seen on the as-of date, all later rows
        // of that date are skipped.
        foreach (var record in psRecords)
        {
            if (record.IsDeleted)
            {
                continue;
            }

            var ngay = record.GetDate("NGAYGS");
            // Undated rows never count. Rows dated after `asOfDate` are skipped, and rows on the
            // date itself are included.
            if (ngay is null || ngay.Value > asOfDate)
            {
                continue;
            }

            // Current-voucher rows are skipped on any date up to `asOfDate`, but only a hit on the
            // as-of date sets the flag.
            if (isCurrentVoucher is not null && isCurrentVoucher(record))
            {
                if (ngay.Value == asOfDate)
                {
                    currentVoucherSeen = true;
                }

                continue;
            }

            if (currentVoucherSeen && ngay.Value == asOfDate)
            {
                continue;
            }

            if (excludeMactuOnAsOfDate is not null
                && ngay.Value == asOfDate
                && string.Equals(record.GetString("MACTU").Trim(), excludeMactuOnAsOfDate, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // One row may hit both sides of the same account. With TKNO = TKCO = 152, C1NO A, C1CO
            // B and SOLUONG 5, A gets +5 and B gets −5.
            var soluong = record.GetDecimal("SOLUONG");
            if (string.Equals(record.GetString("TKNO").Trim(), account, StringComparison.OrdinalIgnoreCase))
            {
                var c1 = record.GetString("C1NO").Trim();
                // Movements with a blank C1 are dropped.
                if (c1.Length > 0)
                {
                    moves[c1] = moves.GetValueOrDefault(c1) + soluong;
                }
            }

            if (string.Equals(record.GetString("TKCO").Trim(), account, StringComparison.OrdinalIgnoreCase))
            {
                var c1 = record.GetString("C1CO").Trim();
                if (c1.Length > 0)
                {
                    moves[c1] = moves.GetValueOrDefault(c1) - soluong;
                }
            }
        }

        // Base TON from master (same-account rows with the same MAC1 are summed, the first non-empty
        // name/unit is kept), then as-of TON = base + the movements above.
        var baseTon = new Dictionary<string, (string Ten, string Dvt, decimal Ton)>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in c1Records)
        {
            if (record.IsDeleted || !string.Equals(record.GetString("MATK").Trim(), account, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var mac1 = record.GetString("MAC1").Trim();
            if (mac1.Length == 0)
            {
                continue;
            }

            var ten = record.GetString("TENC1").Trim();
            var dvt = record.GetString("DVT").Trim();
            var baseMaster = record.GetDecimal("TON");
            // Duplicate master rows for one MAC1 sum their TON, e.g. 4 + 6 gives a base of 10.
            if (baseTon.TryGetValue(mac1, out var prev))
            {
                baseTon[mac1] = (string.IsNullOrEmpty(prev.Ten) ? ten : prev.Ten,
                    string.IsNullOrEmpty(prev.Dvt) ? dvt : prev.Dvt,
                    prev.Ton + baseMaster);
            }
            else
            {
                baseTon[mac1] = (ten, dvt, baseMaster);
            }
        }

        // Only codes present in the master appear; movements for other codes are dropped. Example:
        // TON 10, +4 in, −3 out gives 11.
        var products = baseTon.Select(kv =>
            new C1Product(kv.Key, kv.Value.Ten, kv.Value.Dvt, kv.Value.Ton + moves.GetValueOrDefault(kv.Key), account));

        return C1StockLookup.Create(products);
    }
}
