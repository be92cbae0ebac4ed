/*
 * Collects, for a set of invoice keys, the posted ledger lines from one year's ps DBF table and
 * groups them into vouchers per invoice. Read finds the file and the voucher-code roles, then
 * passes the record stream to Build, which can also be called directly with records already
 * loaded. Build filters the records, groups the rows by invoice and then by voucher header,
 * numbers the lines, and sorts each invoice's vouchers. Voucher turns its header fields into
 * display text.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class GtgtPostedVoucherLookup
{
    public static IReadOnlyDictionary<string, IReadOnlyList<Voucher>> Read(
        string companyDataPath,
        int year,
        IReadOnlyCollection<string> invoiceKeys)
    {
        var dbfPath = Path.Combine(companyDataPath, $"ps{year}.DBF");
        // A missing table or an empty key set returns an empty case-insensitive dictionary without
        // loading the roles or opening the file.
        if (!File.Exists(dbfPath) || invoiceKeys.Count == 0)
        {
            return new Dictionary<string, IReadOnlyList<Voucher>>(StringComparer.OrdinalIgnoreCase);
        }

        var roles = VoucherCodeConfiguration.Roles(companyDataPath, year);
        return Build(DbfReader.EnumerateRecords(dbfPath), roles, year, invoiceKeys);
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<Voucher>> Build(
        IEnumerable<DbfRecord> records,
        IReadOnlyDictionary<string, VoucherType> roles,
        int year,
        IReadOnlyCollection<string> invoiceKeys)
    {
        // Requested keys are matched ignoring case, which agrees with the result dictionary's
        // comparer.
        var keys = invoiceKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = new List<(
            (string Invoice, string Mactu, string Ctgs, string SoCt1, DateOnly? PostingDate) Header,
            VoucherType Type,
            Line Line)>();

        foreach (var record in records)
        {
            if (record.IsDeleted)
            {
                continue;
            }

            var invoiceKey = PsInvoiceVoucherDeleter.KeyOf(
                record.GetString("SOHD"), record.GetString("XERI"), record.GetString("MSTHUE"));
            // A record is skipped when its computed key is exactly "||" or was not requested.
            if (invoiceKey == "||" || !keys.Contains(invoiceKey))
            {
                continue;
            }

            var mactu = record.GetString("MACTU").Trim();
            // Only MACTU codes that have a configured role produce vouchers; other codes are
            // dropped.
            if (!roles.TryGetValue(mactu, out var type))
            {
                continue;
            }

            var ctgs = record.GetString("CTGS").Trim();
            var soCt1 = record.GetString("SOCT1").Trim();
            var postingDate = record.GetDate("NGAYGS");
            var line = new Line(
                0,
                postingDate,
                record.GetString("TKNO").Trim(),
                record.GetString("TKCO").Trim(),
                record.GetString("C1NO").Trim(),
                record.GetString("C1CO").Trim(),
                record.GetString("MATHANG").Trim(),
                record.GetString("DGIAIVN").Trim(),
                record.GetDecimal("SOLUONG"),
                record.GetDecimal("DONGIA"),
                record.GetDecimal("SOTIEN"));
            // MACTU, CTGS and SOCT1 are upper-cased so the header tuple, which compares
            // case-sensitively, treats codes that differ only in case as one voucher.
            rows.Add(((invoiceKey, mactu.ToUpperInvariant(), ctgs.ToUpperInvariant(), soCt1.ToUpperInvariant(), postingDate), type, line));
        }

        // Lines keep the record order within each voucher and are numbered from 1, which replaces
        // the 0 set at construction. Vouchers without a posting date sort first, then ties are
        // broken by CTGS and SOCT1.
        return rows.GroupBy(match => match.Header.Invoice, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<Voucher>)group
                    .GroupBy(match => match.Header)
                    .Select(voucher => new Voucher(
                        year,
                        group.Key,
                        voucher.First().Type,
                        voucher.Key.PostingDate,
                        voucher.Key.Mactu,
                        voucher.Key.Ctgs,
                        voucher.Key.SoCt1,
                        voucher
                            .Select((match, index) => match.Line with { LineNumber = index + 1 })
                            .ToList()))
                    .OrderBy(voucher => voucher.PostingDate)
                    .ThenBy(voucher => voucher.Ctgs, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(voucher => voucher.SoCt1, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    public sealed record Line(
        int LineNumber,
        DateOnly? PostingDate,
        string DebitAccount,
        string CreditAccount,
        string DebitC1,
        string CreditC1,
        string ItemName,
        string Description,
        decimal Quantity,
        decimal UnitPrice,
        decimal Amount);

    public sealed record Voucher(
        int Year,
        string InvoiceKey,
        VoucherType Type,
        DateOnly? PostingDate,
        string Mactu,
        string Ctgs,
        string SoCt1,
        IReadOnlyList<Line> Lines)
    {
        /// <summary>
        /// SOCT1 is used when it is not blank, and CTGS otherwise. Only the CTGS form is trimmed,
        /// so an empty CTGS gives just the prefix.
        /// </summary>
        public string Label => !string.IsNullOrWhiteSpace(SoCt1)
            ? $"{Type.GetCtgsPrefix()} {SoCt1}"
            : $"{Type.GetCtgsPrefix()} {Ctgs}".Trim();

        public string Heading => $"Hạch toán {Label}";

        /// <summary>
        /// A null posting date is shown as "—". The line count comes from Lines.
        /// </summary>
        public string Note =>
            $"Ngày ghi sổ: {PostingDate?.ToString("dd/MM/yyyy") ?? "—"} · " +
            $"MACTU: {Mactu} · CTGS: {Ctgs} · {Lines.Count} dòng PS · Năm {Year}";
    }
}
