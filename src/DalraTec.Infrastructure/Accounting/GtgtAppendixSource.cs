using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DalraTec.Infrastructure.Dbf;
using Microsoft.Data.Sqlite;

namespace DalraTec.Infrastructure.Accounting;

public static class GtgtAppendixSource
{
    /// <summary>
    /// Picks the tax code that most often appears as our own side: seller on Direction=2 sales,
    /// buyer on Direction=1 purchases. The name is the greatest among that code's names, using
    /// CompanyName and falling back to Name when it is empty.
    /// </summary>
    public static (string Mst, string TenNNT) ReadNnt(string stagingDbPath)
    {
        // ReadOnly mode will not create a missing file, so check first and return blanks instead.
        if (!System.IO.File.Exists(stagingDbPath)) return (string.Empty, string.Empty);
        using var con = new SqliteConnection("Data Source=" + stagingDbPath + ";Mode=ReadOnly");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText =
            @"SELECT TaxCode, MAX(Nm) FROM (
                  SELECT s.TaxCode AS TaxCode, COALESCE(NULLIF(s.CompanyName,''), s.Name) AS Nm
                  FROM InvoiceSellers s JOIN InvoiceHeaders h ON s.InvoiceHeaderId = h.Id WHERE h.Direction = 2
                  UNION ALL
                  SELECT b.TaxCode, COALESCE(NULLIF(b.CompanyName,''), b.Name)
                  FROM InvoiceBuyers b JOIN InvoiceHeaders h ON b.InvoiceHeaderId = h.Id WHERE h.Direction = 1 ) t
              WHERE IFNULL(TaxCode,'') <> '' GROUP BY TaxCode ORDER BY COUNT(*) DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? ((r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim()), (r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim()))
            : (string.Empty, string.Empty);
    }

    public static IReadOnlyList<GtgtAppendixAggregator.RawLine> ReadLines(string stagingDbPath, int quy, int nam)
    {
        // The query treats end as exclusive and compares these invariant-formatted strings with
        // InvoiceDate.
        var (start, end) = GtgtAppendixAggregator.QuarterRange(quy, nam);
        return ReadRange(
            stagingDbPath,
            start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            null);
    }

    /// <summary>Reads the quarter's invoice lines, keeping only invoices whose voucher is still
    /// posted (not marked deleted) in <c>PS&lt;nam&gt;.DBF</c>, matched on invoice number, symbol and
    /// partner tax code. Returns nothing when no voucher is posted.</summary>
    public static IReadOnlyList<GtgtAppendixAggregator.RawLine> ReadLines(string stagingDbPath, string companyDataPath, int quy, int nam)
    {
        var (start, end) = GtgtAppendixAggregator.QuarterRange(quy, nam);
        var postedKeys = LoadPostedInvoiceKeys(System.IO.Path.Combine(companyDataPath, $"ps{nam}.DBF"));
        // An empty key set returns no lines here. The other overload passes null instead and reads
        // every line.
        if (postedKeys.Count == 0) return System.Array.Empty<GtgtAppendixAggregator.RawLine>();
        return ReadRange(
            stagingDbPath,
            start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            postedKeys);
    }

    private static List<GtgtAppendixAggregator.RawLine> ReadRange(string stagingDbPath, string start, string end, IReadOnlySet<string>? postedInvoiceKeys = null)
    {
        // Keep each line's invoice id and the invoice's total tax alongside its RawLine —
        // see ReconcileInvoiceTaxTotals for how they're used.
        var loaded = new List<(long InvoiceId, decimal InvoiceTaxTotal, GtgtAppendixAggregator.RawLine Line)>();
        if (!System.IO.File.Exists(stagingDbPath)) return new List<GtgtAppendixAggregator.RawLine>();
        using var con = new SqliteConnection("Data Source=" + stagingDbPath + ";Mode=ReadOnly");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText =
            @"SELECT h.Direction, IFNULL(l.ItemName,''), IFNULL(l.Amount,0), l.TaxAmount, l.TaxRate,
                     h.InvoiceNumber, h.InvoiceSymbol, b.TaxCode, s.TaxCode, h.Id, h.TotalTaxAmount
              FROM InvoiceLines l JOIN InvoiceHeaders h ON l.InvoiceHeaderId = h.Id
                   LEFT JOIN InvoiceBuyers b ON b.InvoiceHeaderId = h.Id
                   LEFT JOIN InvoiceSellers s ON s.InvoiceHeaderId = h.Id
              WHERE h.InvoiceDate >= $start AND h.InvoiceDate < $end AND h.Direction IN (1,2)";
        cmd.Parameters.AddWithValue("$start", start);
        cmd.Parameters.AddWithValue("$end", end);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int dir = r.GetInt32(0);
            if (postedInvoiceKeys != null)
            {
                var soHd = r.IsDBNull(5) ? string.Empty : r.GetString(5);
                var khMsHd = r.IsDBNull(6) ? string.Empty : r.GetString(6);
                var buyerTax = r.IsDBNull(7) ? string.Empty : r.GetString(7);
                var sellerTax = r.IsDBNull(8) ? string.Empty : r.GetString(8);
                var partnerTax = dir == 1 ? sellerTax : buyerTax; // Direction=1 (purchase) counterparty is the seller, Direction=2 is the buyer
                // The key must be built the same way as in LoadPostedInvoiceKeys, and the set
                // compares it ignoring case.
                if (!postedInvoiceKeys.Contains(PsInvoiceVoucherDeleter.KeyOf(soHd, khMsHd, partnerTax)))
                    continue;
            }
            loaded.Add((
                r.GetInt64(9),
                r.IsDBNull(10) ? 0m : r.GetDecimal(10),
                new GtgtAppendixAggregator.RawLine(
                    dir,
                    r.GetString(1),
                    r.GetDecimal(2),
                    r.IsDBNull(3) ? null : r.GetDecimal(3),
                    r.IsDBNull(4) ? null : r.GetDecimal(4)) { SourceInvoiceHeaderId = r.GetInt64(9) }));
        }
        return ReconcileInvoiceTaxTotals(loaded);
    }

    // For each invoice with priced lines, top up one priced line so the lines' summed tax equals the
    // invoice's own TotalTaxAmount: the last priced line without a stored tax amount, or else the last
    // priced line. No adjustment if the totals already match or there is no priced line at all.
    private static List<GtgtAppendixAggregator.RawLine> ReconcileInvoiceTaxTotals(List<(long InvoiceId, decimal InvoiceTaxTotal, GtgtAppendixAggregator.RawLine Line)> loaded)
    {
        foreach (var group in loaded.GroupBy(x => x.InvoiceId))
        {
            // Lines without a rate are left out of the sum and are never adjusted.
            var priced = group.Where(x => x.Line.TaxRate != null).ToList();
            if (priced.Count == 0) continue;
            decimal invoiceTaxTotal = group.First().InvoiceTaxTotal;
            // Example: the total is 1,005, and the priced lines carry 300 stored plus 7,000 at 10%
            // computed to 700. The gap is 5, so the 7,000 line becomes 705.
            decimal linesTaxTotal = priced.Sum(x => LineTax(x.Line));
            decimal gap = invoiceTaxTotal - linesTaxTotal;
            if (gap == 0m) continue;
            var lastTaxless = priced.LastOrDefault(x => x.Line.TaxAmount == null);
            // With no taxless line, LastOrDefault returns the default tuple (0, 0, null). That is
            // detected here to fall back to the last priced line.
            var target = (lastTaxless.Line == null && lastTaxless.InvoiceId == 0 && lastTaxless.InvoiceTaxTotal == 0m) ? priced[^1] : lastTaxless;
            // The tuple and record compare by value, so the first equal entry is replaced. Equal
            // entries are interchangeable, so the result is the same.
            var idx = loaded.IndexOf(target);
            var l = target.Line;
            loaded[idx] = target with { Line = l with { TaxAmount = (LineTax(l) + gap) } };
        }
        return loaded.Select(x => x.Line).ToList();
    }

    // Keys (invoice number + symbol + partner tax code) of every voucher still posted, i.e. not marked
    // deleted, in PS<nam>.DBF; records whose three fields are all blank are skipped.
    private static HashSet<string> LoadPostedInvoiceKeys(string psPath)
    {
        var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // A missing PS file gives an empty set, which makes the filtered ReadLines return nothing.
        if (!System.IO.File.Exists(psPath)) return keys;
        foreach (var rec in DbfReader.EnumerateRecords(psPath))
        {
            if (rec.IsDeleted) continue;
            var key = PsInvoiceVoucherDeleter.KeyOf(rec.GetString("SOHD"), rec.GetString("XERI"), rec.GetString("MSTHUE"));
            // This literal must match what KeyOf returns for three blank fields.
            if (!string.Equals(key, "||", System.StringComparison.Ordinal)) keys.Add(key);
        }
        return keys;
    }

    // Prefer the line's stored tax amount; otherwise compute it from amount and rate.
    internal static decimal LineTax(GtgtAppendixAggregator.RawLine line) => line.TaxAmount ?? System.Math.Round(line.Amount * GtgtAppendixAggregator.NormalizePercent(line.TaxRate) / 100m, System.MidpointRounding.AwayFromZero);
}
