/*
 * Reads one quarter's posted accounting lines from a SQLite staging snapshot and turns them into
 * raw lines for the Tờ khai GTGT appendix. Read loads the rows and, when a PS path is given, drops
 * vouchers whose invoice key is not among the non-deleted PS rows and fills legacy C1 codes. It
 * also loads C1 names when a C1 path is given, then hands everything to Build. Build groups rows
 * into vouchers by header id and voucher type, splits each voucher by normalized tax rate, and
 * spreads each rate group's tax lines over its base lines.
 */
using System.Data;
using DalraTec.Domain.Entities;
using DalraTec.Infrastructure.Dbf;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Reads posted invoice accounting lines from the consolidated staging snapshot
/// and projects them into Tờ khai GTGT raw lines.
/// </summary>
public static class GtgtPostedAccountingSource
{
    /// <summary>
    /// VoucherCount counts distinct (SourceInvoiceHeaderId, VoucherType) pairs, and InvoiceIds
    /// holds every header id among the rows passed to Build, tax-only rows included.
    /// </summary>
    public sealed record ReadResult(
        IReadOnlyList<GtgtAppendixAggregator.RawLine> Lines,
        int VoucherCount,
        IReadOnlySet<long> InvoiceIds);

    /// <summary>
    /// Reads AccountingSnapshotLines for the quarter and converts them into
    /// Tờ khai raw lines, grouped per voucher by
    /// (SourceInvoiceHeaderId, VoucherType).
    /// </summary>
    public static ReadResult Read(string stagingDbPath, int quarter, int year, string? psPath = null, string? c1Path = null)
    {
        // A missing staging database yields an empty result instead of an exception.
        if (!File.Exists(stagingDbPath))
            return new ReadResult(Array.Empty<GtgtAppendixAggregator.RawLine>(), 0, new HashSet<long>());

        // The snapshot is opened read-only and without connection pooling.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = stagingDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };

        using var db = new SqliteConnection(csb.ToString());
        db.Open();

        using var pragma = db.CreateCommand();
        // Column 1 of table_info is the column name, so hasC1No becomes true when any column is
        // named C1No, ignoring case.
        pragma.CommandText = "PRAGMA table_info(AccountingSnapshotLines);";
        var hasC1No = false;
        using (var pragmaReader = pragma.ExecuteReader())
            while (pragmaReader.Read())
                hasC1No |= string.Equals(pragmaReader.GetString(1), "C1No", StringComparison.OrdinalIgnoreCase);

        using var cmd = db.CreateCommand();
        // A snapshot without C1No selects an empty string in its place, so ordinal 14 always
        // exists for the reader below.
        cmd.CommandText = @"SELECT SourceInvoiceHeaderId, VoucherType, Direction, LineOrder,
       InvoiceNumber, InvoiceSymbol, PartnerTaxCode,
       ItemName, TKNo, TKCo, Amount, TaxRate, IsTaxLine, IncludedTaxAmount,"
            + (hasC1No ? " C1No " : " '' AS C1No ")
            + @"FROM AccountingSnapshotLines
WHERE Year = $year AND Quarter = $quarter
ORDER BY SourceInvoiceHeaderId, VoucherType, LineOrder;";
        cmd.Parameters.AddWithValue("$year", year);
        cmd.Parameters.AddWithValue("$quarter", quarter);

        using var reader = cmd.ExecuteReader();
        var snapshotLines = new List<AccountingSnapshotLine>();

        while (reader.Read())
        {
            // Ordinals follow the SELECT order exactly. Numeric columns go through ToDecimal
            // because SQLite may hand back integer, real or text values, and null TaxRate or
            // IncludedTaxAmount stays null.
            snapshotLines.Add(new AccountingSnapshotLine
            {
                SourceInvoiceHeaderId = reader.GetInt64(0),
                VoucherType = reader.GetInt32(1),
                Direction = reader.GetInt32(2),
                LineOrder = reader.GetInt32(3),
                InvoiceNumber = reader.GetString(4),
                InvoiceSymbol = reader.GetString(5),
                PartnerTaxCode = reader.GetString(6),
                ItemName = reader.GetString(7),
                TKNo = reader.GetString(8),
                TKCo = reader.GetString(9),
                Amount = ToDecimal(reader.GetValue(10)),
                TaxRate = reader.IsDBNull(11) ? null : ToDecimal(reader.GetValue(11)),
                IsTaxLine = reader.GetBoolean(12),
                IncludedTaxAmount = reader.IsDBNull(13) ? null : ToDecimal(reader.GetValue(13)),
                C1No = reader.GetString(14),
            });
        }

        // Keep only the vouchers whose invoice is present among the
        // non-deleted PS Kế toán invoice rows.
        if (!string.IsNullOrEmpty(psPath))
        {
            // If psPath is set but the file does not exist, the key set is empty and RemoveAll
            // below discards every row. Keys equal to "||" are never added, and matching ignores
            // case.
            var postedKeys = File.Exists(psPath)
                ? DbfReader.EnumerateRecords(psPath)
                    .Where(rec => !rec.IsDeleted)
                    .Select(rec => PsInvoiceVoucherDeleter.KeyOf(rec.GetString("SOHD"), rec.GetString("XERI"), rec.GetString("MSTHUE")))
                    .Where(key => key != "||")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            snapshotLines.RemoveAll(row => !postedKeys.Contains(PsInvoiceVoucherDeleter.KeyOf(
                row.InvoiceNumber,
                row.InvoiceSymbol,
                row.PartnerTaxCode)));

            // A failure here is only logged, so rows keep whatever C1No the snapshot gave them.
            try
            {
                GtgtPurchaseC1Lookup.FillLegacyCodes(
                    snapshotLines,
                    psPath,
                    VoucherCodeConfiguration.Roles(Path.GetDirectoryName(psPath), year));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cannot resolve legacy purchase C1 codes from {PsPath}", psPath);
            }
        }

        // c1Names stays null when no path is given or loading fails, and Build then labels every
        // line by its item name.
        IReadOnlyDictionary<string, string>? c1Names = null;
        if (!string.IsNullOrEmpty(c1Path))
        {
            try { c1Names = GtgtPurchaseC1Lookup.LoadNames(c1Path); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cannot read purchase C1 names from {C1Path}", c1Path);
            }
        }
        return Build(snapshotLines, c1Names);
    }

    /// <summary>
    /// Testable projection: accounting lines (already filtered to the requested
    /// quarter/year) → Tờ khai raw lines + voucher count + invoice ids.
    /// </summary>
    public static ReadResult Build(
        IEnumerable<AccountingSnapshotLine> records,
        IReadOnlyDictionary<string, string>? c1Names = null)
    {
        // Materialized once because the rows are enumerated again for grouping and for the invoice
        // id set.
        var all = records.ToList();
        var vouchers = all
            .GroupBy(x => (x.SourceInvoiceHeaderId, x.VoucherType))
            .ToList();

        // A row is labelled with its C1 name and grouped under the key "C1|" plus the C1 key only
        // when Direction is 1, C1No is not blank and the name dictionary has that key. Otherwise
        // it keeps ItemName with a null group key.
        GtgtAppendixAggregator.RawLine PurchaseLine(
            AccountingSnapshotLine row, decimal amount, decimal? tax, decimal? rate)
        {
            var c1Key = GtgtPurchaseC1Lookup.Key(row.TKNo, row.C1No);
            var invoiceKey = PsInvoiceVoucherDeleter.KeyOf(
                row.InvoiceNumber,
                row.InvoiceSymbol,
                row.PartnerTaxCode);
            return row.Direction == 1
                   && !string.IsNullOrWhiteSpace(row.C1No)
                   && c1Names is not null
                   && c1Names.TryGetValue(c1Key, out var c1Name)
                ? new GtgtAppendixAggregator.RawLine(
                    row.Direction, c1Name, amount, tax, rate,
                    "C1|" + c1Key)
                {
                    SourceInvoiceHeaderId = row.SourceInvoiceHeaderId,
                    InvoiceKey = invoiceKey
                }
                : new GtgtAppendixAggregator.RawLine(
                    row.Direction, row.ItemName, amount, tax, rate, null)
                {
                    SourceInvoiceHeaderId = row.SourceInvoiceHeaderId,
                    InvoiceKey = invoiceKey
                };
        }

        var result = new List<GtgtAppendixAggregator.RawLine>();
        foreach (var voucher in vouchers)
        {
            // A lump invoice can be a voucher-level aggregate with mixed VAT
            // rates. Split it by tax rate for the Tờ khai legs.
            foreach (var rateGroup in voucher.GroupBy(x => NormalizeRate(x.TaxRate)))
            {
                // Tax lines are left out of baseLines. They only supply the amount that is spread
                // over the bases with no IncludedTaxAmount.
                var baseLines = rateGroup
                    .Where(x => !x.IsTaxLine)
                    .OrderBy(x => x.LineOrder)
                    .ToList();
                var unknownAllocationBases = baseLines.Where(x => !x.IncludedTaxAmount.HasValue).ToList();
                var taxAmount = rateGroup.Where(x => x.IsTaxLine).Sum(x => x.Amount);
                var baseAmount = unknownAllocationBases.Sum(x => x.Amount);
                decimal allocated = 0;

                foreach (var row in baseLines)
                {
                    // With an included tax the row amount is treated as gross, so amount 110 with
                    // tax 10 emits base 100 and tax 10. Tax is emitted only when the row has a
                    // TaxRate.
                    if (row.IncludedTaxAmount.HasValue)
                    {
                        var tax = row.IncludedTaxAmount.Value;
                        result.Add(PurchaseLine(row, row.Amount - tax, row.TaxRate.HasValue ? tax : null, NormalizeRate(row.TaxRate)));
                        continue;
                    }

                    // Non-last rows get a share rounded to whole units, and the last unknown base
                    // takes the remainder so the shares add up to taxAmount exactly. For example,
                    // tax 10 over bases 1, 1, 1 gives 3, 3, then 10 − 6 = 4. When baseAmount is 0,
                    // earlier rows get 0 and the last gets everything.
                    var allocation = ReferenceEquals(row, unknownAllocationBases.LastOrDefault())
                        ? taxAmount - allocated
                        : baseAmount == 0
                            ? 0
                            : Math.Round(taxAmount * row.Amount / baseAmount, MidpointRounding.AwayFromZero);
                    allocated += allocation;
                    // In a null-rate group the allocation is computed but the emitted tax is null.
                    result.Add(PurchaseLine(row, row.Amount, row.TaxRate.HasValue ? allocation : null, NormalizeRate(row.TaxRate)));
                }
            }
        }

        var invoiceIds = all.Select(x => x.SourceInvoiceHeaderId).ToHashSet();
        return new ReadResult(result, vouchers.Count, invoiceIds);
    }

    /// <summary>
    /// Nonzero fractions with an absolute value up to 1 are scaled to percent, so 0.1 becomes 10. A
    /// rate of 10 stays 10, and 0 and null pass through unchanged.
    /// </summary>
    private static decimal? NormalizeRate(decimal? rate) =>
        rate is { } value && Math.Abs(value) <= 1 && value != 0 ? value * 100m : rate;

    /// <summary>
    /// Decimal, double and long values are converted directly. Anything else, such as text, is
    /// formatted and parsed with the invariant culture, and NumberStyles.Number lets "1,234.50"
    /// parse.
    /// </summary>
    private static decimal ToDecimal(object value) => value switch
    {
        decimal d => d,
        double d => Convert.ToDecimal(d),
        long l => l,
        _ => decimal.Parse(
            Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "0",
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture),
    };
}
