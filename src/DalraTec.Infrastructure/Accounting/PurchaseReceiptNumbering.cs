/*
 * Assigns purchase receipt numbers to purchase vouchers, treating the vouchers that share a source
 * invoice header as one invoice and working one invoice month at a time. For each month, posted
 * receipts from history supply the set of numbers already taken and a list of dated anchors. An
 * invoice with no receipt number gets the base of the next anchor at or after it plus a letter
 * suffix; if there is no such anchor, it gets the next sequential PN number. Every voucher of the
 * invoice then receives the same receipt. Numbers are compared in canonical form, so "pn01" and
 * "PN1" collide.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Accounting;

namespace DalraTec.Infrastructure.Accounting;

public static class PurchaseReceiptNumbering
{
    public static void Apply(
        IEnumerable<AccountingVoucher> vouchers,
        IEnumerable<PurchaseReceiptHistoryReader.Entry> postedReceipts)
    {
        // Groups with no lines at all are dropped, and group[0] acts as the header, so its date
        // and number stand for the whole invoice.
        var groups = vouchers
            .Where(voucher => voucher.VoucherType.IsPurchase())
            .GroupBy(voucher => voucher.SourceInvoiceHeaderId)
            .Select(group => group.ToList())
            .Where(group => group.Any(voucher => voucher.Lines.Count > 0))
            .ToList();

        var history = postedReceipts.ToList();
        // History entries without an invoice date never match any month, so they neither anchor
        // nor reserve numbers.
        foreach (var month in groups.GroupBy(group => (group[0].InvoiceDate.Year, group[0].InvoiceDate.Month)))
        {
            // Only posted numbers with a valid PN base become anchors, sorted by date then invoice
            // number so that FirstOrDefault below finds the earliest posted invoice at or after a
            // given one.
            var anchors = history
                .Where(entry =>
                    entry.InvoiceDate is { } date &&
                    date.Year == month.Key.Year &&
                    date.Month == month.Key.Month)
                .Select(entry => new Anchor(entry.InvoiceDate!.Value, entry.InvoiceNumber, BaseText(entry.Receipt.Number)))
                .Where(anchor => anchor.Base != null)
                .OrderBy(anchor => anchor.Date)
                .ThenBy(anchor => anchor.InvoiceNumber, InvoiceNumberComparer.Instance)
                .ToList();
            // Non-PN numbers are reserved too, so neither the suffix loop nor the counter loop can
            // reissue them.
            var used = history
                .Where(entry =>
                    entry.InvoiceDate is { } date &&
                    date.Year == month.Key.Year &&
                    date.Month == month.Key.Month)
                .Select(entry => entry.Receipt.Number)
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .Select(CanonicalNumber)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var invoice in month)
            {
                // Numbers already on this month's lines are reserved before any new one is issued.
                foreach (var number in invoice
                    .SelectMany(voucher => voucher.Lines)
                    .Select(line => line.PurchaseReceipt.Number)
                    .Where(number => number.Length > 0))
                    used.Add(CanonicalNumber(number));
            }

            // Invalid or non-PN entries parse to 0, and an empty set also yields 0, so the counter
            // starts at 1; used {PN3, PN7B, X12} gives bases 3, 7, 0 and counter 8.
            var counter = Math.Max(0, used.Select(ParseBaseNumber).DefaultIfEmpty().Max()) + 1;
            // The header id breaks ties, so repeated runs hand out numbers in the same order.
            foreach (var invoice in month
                .OrderBy(group => group[0].InvoiceDate)
                .ThenBy(group => group[0].InvoiceNumber, InvoiceNumberComparer.Instance)
                .ThenBy(group => group[0].SourceInvoiceHeaderId))
            {
                var header = invoice[0];
                // The first non-empty receipt on any line keeps its number, date, name and address
                // when they are filled in.
                var existing = invoice
                    .SelectMany(voucher => voucher.Lines)
                    .Select(line => line.PurchaseReceipt)
                    .FirstOrDefault(receipt => !receipt.IsEmpty);
                var number = existing?.Number ?? string.Empty;
                if (string.IsNullOrWhiteSpace(number))
                {
                    // The invoice takes the first anchor on a later date, or on the same date with
                    // an invoice number at least equal to its own: an invoice of the 5th numbered
                    // 10 against anchors (5th, 9, PN4) and (5th, 12, PN6) takes PN6, and becomes
                    // PN6A, or PN6B if PN6A is taken.
                    var anchorBase = anchors
                        .FirstOrDefault(candidate =>
                            candidate.Date > header.InvoiceDate ||
                            (candidate.Date == header.InvoiceDate &&
                             InvoiceNumberComparer.Instance.Compare(candidate.InvoiceNumber, header.InvoiceNumber) >= 0))
                        ?.Base;
                    if (anchorBase is not null)
                    {
                        var suffixIndex = 1;
                        do
                        {
                            number = anchorBase + LetterSuffix(suffixIndex++);
                        } while (!used.Add(CanonicalNumber(number)));
                    }
                    else
                    {
                        do
                        {
                            // Counter 8 prints "PN08" (canonical "PN8"); values above 99 print in
                            // full, and the loop advances until used accepts one.
                            number = $"PN{counter++:00}";
                        } while (!used.Add(CanonicalNumber(number)));
                    }
                }

                var partnerName = string.IsNullOrWhiteSpace(header.InvoicePartnerName)
                    ? header.CustomerName
                    : header.InvoicePartnerName;
                var partnerAddress = string.IsNullOrWhiteSpace(header.InvoicePartnerAddress)
                    ? header.CustomerAddress
                    : header.InvoicePartnerAddress;
                var receipt = new PurchaseReceipt(
                    number,
                    existing?.Date ?? header.InvoiceDate,
                    string.IsNullOrWhiteSpace(existing?.Name) ? partnerName : existing!.Name,
                    string.IsNullOrWhiteSpace(existing?.Address) ? partnerAddress : existing!.Address);
                foreach (var voucher in invoice)
                    voucher.SetPurchaseReceipt(receipt);
            }
        }
    }

    /// <summary>
    /// Returns the canonical "PN" plus digits when the digits form a positive int and only A to Z
    /// letters follow, else null: "pn007b" gives "PN7".
    /// </summary>
    private static string? BaseText(string number)
    {
        number = CanonicalNumber(number);
        if (!number.StartsWith("PN", StringComparison.Ordinal))
            return null;

        var end = 2;
        while (end < number.Length && char.IsAsciiDigit(number[end]))
            end++;
        if (end == 2 || !int.TryParse(number[2..end], out var parsed) || parsed <= 0 ||
            number[end..].Any(character => character is < 'A' or > 'Z'))
            return null;
        return number[..end];
    }

    private sealed class InvoiceNumberComparer : IComparer<string>
    {
        public static readonly InvoiceNumberComparer Instance = new();

        /// <summary>
        /// Two numeric strings compare by value, so "9" sorts before "10"; otherwise, including
        /// mixed pairs, the comparison is ordinal and ignores case. Null counts as empty.
        /// </summary>
        public int Compare(string? left, string? right)
        {
            left = left?.Trim() ?? string.Empty;
            right = right?.Trim() ?? string.Empty;
            if (long.TryParse(left, out var leftValue) &&
                long.TryParse(right, out var rightValue))
                return leftValue.CompareTo(rightValue);
            return StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }
    }

    /// <summary>
    /// Trims and uppercases, then drops leading zeros from a valid PN number ("PN007A" becomes
    /// "PN7A"); anything else, including digits too large for int, comes back uppercased but
    /// otherwise unchanged.
    /// </summary>
    private static string CanonicalNumber(string number)
    {
        number = number.Trim().ToUpperInvariant();
        if (!number.StartsWith("PN", StringComparison.Ordinal))
            return number;

        var end = 2;
        while (end < number.Length && char.IsAsciiDigit(number[end]))
            end++;
        return end > 2 && int.TryParse(number[2..end], out var parsed) && parsed > 0 &&
               number[end..].All(character => character is >= 'A' and <= 'Z')
            ? $"PN{parsed}{number[end..]}"
            : number;
    }

    private static int ParseBaseNumber(string number)
    {
        var basePart = BaseText(number);
        return basePart != null && int.TryParse(basePart[2..], out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Bijective base 26: 1 gives A, 26 gives Z, 27 gives AA (26 gives 'A', then 1 gives 'A'), and
    /// 28 gives AB.
    /// </summary>
    private static string LetterSuffix(int index)
    {
        var suffix = string.Empty;
        while (index > 0)
        {
            index--;
            suffix = (char)('A' + index % 26) + suffix;
            index /= 26;
        }
        return suffix;
    }

    private sealed record Anchor(DateOnly Date, string InvoiceNumber, string? Base);
}
