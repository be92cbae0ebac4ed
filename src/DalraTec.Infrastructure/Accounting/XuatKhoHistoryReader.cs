/*
 * Scans ps DBF ledger records to find which posting dates carry issue vouchers and which have
 * sales lines credited to account 5112, and counts dates where only some sales vouchers already
 * have a matching issue. Load takes the year and voucher codes from the file path and passes the
 * records to Build. CountPendingVouchers regroups records by date, builds vouchers through
 * PhieuThuVoucherReader and leaves the test for "already issued" to the caller's issueCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class XuatKhoHistoryReader
{
    public static XuatKhoHistorySummary Load(string psPath)
    {
        var stem = Path.GetFileNameWithoutExtension(psPath);
        int periodYear;
        // A stem such as ps2024 gives year 2024; any other stem, including ps followed by
        // non-digits, falls back to the current year.
        if (stem.StartsWith("ps", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(stem[2..], out var yearFromFile))
            periodYear = yearFromFile;
        else
            periodYear = DateTime.Today.Year;

        // A missing file gives an empty summary rather than an exception, but the issue code and
        // sales codes are still resolved.
        var records = File.Exists(psPath)
            ? DbfReader.EnumerateRecords(psPath)
            : Enumerable.Empty<DbfRecord>();
        var issueMactu = FinishedGoodsVoucherMapping.ResolveForPs(psPath);
        var salesCodes = VoucherCodeConfiguration.SalesSourceCodes(Path.GetDirectoryName(psPath) ?? ".", periodYear);
        return Build(records, issueMactu, salesCodes);
    }

    public static XuatKhoHistorySummary Build(
        IEnumerable<DbfRecord> psRecords,
        string issueMactu = IssueMactu,
        IReadOnlySet<string>? salesCodes = null)
    {
        salesCodes ??= SalesMactu;
        var issued = new Dictionary<DateOnly, (string Ctgs, string SoCt1, int Count)>();
        var issueDateOrder = new List<DateOnly>();
        var revenueDates = new HashSet<DateOnly>();

        foreach (var rec in psRecords)
        {
            if (rec.IsDeleted) continue;
            if (rec.GetDate("NGAYGS") is not { } date) continue;

            var mactu = rec.GetString("MACTU").Trim();
            if (mactu == issueMactu)
            {
                // Only a day's first issue record supplies CTGS and SOCT1; later ones just raise
                // the count, so three records on one day give Count 3.
                if (!issued.TryGetValue(date, out var info))
                {
                    issued[date] = (rec.GetString("CTGS").Trim(), rec.GetString("SOCT1").Trim(), 1);
                    issueDateOrder.Add(date);
                }
                else
                    issued[date] = (info.Ctgs, info.SoCt1, info.Count + 1);
                continue;
            }

            // A revenue day needs a sales code, a non-blank item, a positive quantity and a credit
            // to 5112; issue records never get here because of the continue above.
            if (!salesCodes.Contains(mactu))
                continue;
            if (rec.GetString("MATHANG").Trim().Length == 0 || rec.GetDecimal("SOLUONG") <= 0)
                continue;
            if (rec.GetString("TKCO").Trim() != ThanhPhamRevenueAccount)
                continue;

            revenueDates.Add(date);
        }

        // issueDateOrder holds each date once, and the list is returned newest first.
        var issuedDays = issueDateOrder
            .Select(d => new IssuedDayInfo(d, issued[d].Ctgs, issued[d].SoCt1, issued[d].Count))
            .OrderByDescending(x => x.Date)
            .ToList();

        return new XuatKhoHistorySummary(issuedDays, issued.Keys.ToHashSet(), revenueDates);
    }

    public static IReadOnlyDictionary<DateOnly, int> CountPendingVouchers(
        IEnumerable<DbfRecord> psRecords,
        int year,
        IEnumerable<DateOnly> issuedDates,
        Func<string, int> issueCount,
        IReadOnlySet<string>? salesCodes = null)
    {
        var issuedSet = issuedDates.ToHashSet();
        var result = new Dictionary<DateOnly, int>();
        if (issuedSet.Count == 0)
            return result;

        var byDate = new Dictionary<DateOnly, List<DbfRecord>>();
        foreach (var rec in psRecords)
        {
            if (rec.GetDate("NGAYGS") is not { } date || !issuedSet.Contains(date))
                continue;

            if (!byDate.TryGetValue(date, out var list))
                byDate[date] = list = [];
            list.Add(rec);
        }

        foreach (var (date, dayRecords) in byDate)
        {
            var vouchers = PhieuThuVoucherReader
                .Build(dayRecords, year, date, salesCodes)
                .Where(v => v.DishLines.Any(l => l.TkCo == ThanhPhamRevenueAccount))
                .ToList();
            if (vouchers.Count == 0) continue;

            // A voucher is pending when issueCount gives zero for its Key, CodeKey and LegacyKey
            // alike, as the largest of the three is zero.
            var pending = vouchers.Count(v =>
                Math.Max(
                    issueCount(v.Key),
                    Math.Max(issueCount(v.CodeKey), issueCount(v.LegacyKey))) == 0);
            // Dates where all or none of the vouchers are pending are left out: 5 vouchers with 2
            // pending give result[date] = 2, while 0 or 5 pending add nothing.
            if (pending > 0 && pending < vouchers.Count)
                result[date] = pending;
        }

        return result;
    }

    public const string IssueMactu = "10";
    public const string ThanhPhamRevenueAccount = "5112";

    public static readonly IReadOnlySet<string> SalesMactu = PhieuThuVoucherReader.SalesMactu;
}
