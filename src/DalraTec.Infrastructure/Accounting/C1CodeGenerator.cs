using System.Globalization;
using System.Text;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Generates C1 codes for a new customer/item: reuse an existing code when the name or tax code is
/// known, otherwise ASCII-sanitize the name, truncate to 8 chars and append a counter when the code
/// is taken.
/// </summary>
public static class C1CodeGenerator
{
    private const int MaxC1Length = C1ManagerService.MaxCodeLength;

    /// <summary>Resolves the C1 code for an item: the existing code by name, else a new name-based code.</summary>
    public static string ResolveForItem(
        string tk,
        string itemName,
        C1ExistingLookup lookup,
        string prefix = "",
        C1CodeNamingMode mode = C1CodeNamingMode.Default)
    {
        // Keys are per account, so the same name under another TK gets its own code.
        var nameKey = tk + "|" + C1ExistingLookup.NormalizeName(itemName);
        if (lookup.ByItemName.TryGetValue(nameKey, out var existing))
        {
            return existing;
        }

        var occupied = lookup.CodesForTk(tk);
        var chosen = FromItemName(itemName, occupied, mode == C1CodeNamingMode.NameWithoutPrefix ? string.Empty : prefix);
        // Registering makes later calls in the same run reuse this code for the name and treat it
        // as taken.
        lookup.Register(tk, chosen, itemName, null);
        return chosen;
    }

    /// <summary>
    /// Resolves the C1 code for a customer: the existing code by tax code, then by name, else a new
    /// code built according to the naming mode.
    /// </summary>
    public static string ResolveForParty(
        string tk,
        string customerName,
        string? taxCode,
        C1ExistingLookup lookup,
        string prefix = "",
        C1CodeNamingMode mode = C1CodeNamingMode.Default)
    {
        var nameKey = tk + "|" + C1ExistingLookup.NormalizeName(customerName);

        // The tax code is checked before the name, so a known tax code wins even when the name
        // maps elsewhere.
        if (!string.IsNullOrWhiteSpace(taxCode))
        {
            var taxKey = tk + "|" + taxCode.Trim();
            if (lookup.ByTaxCode.TryGetValue(taxKey, out var existingByTax))
            {
                return existingByTax;
            }
        }

        if (lookup.ByItemName.TryGetValue(nameKey, out var existing))
        {
            return existing;
        }

        var occupied = lookup.CodesForTk(tk);
        var chosen = mode switch
        {
            C1CodeNamingMode.TaxLast8 => FromTaxDigits(customerName, taxCode, occupied, prefix, fromEnd: true, tk: tk),
            C1CodeNamingMode.TaxFirst8 => FromTaxDigits(customerName, taxCode, occupied, prefix, fromEnd: false, tk: tk),
            C1CodeNamingMode.NameWithoutPrefix => FromItemName(customerName, occupied, prefix: string.Empty),
            C1CodeNamingMode.NameWithPrefix => FromItemName(customerName, occupied, prefix),
            _ => FromCustomerName(customerName, taxCode, occupied, prefix),
        };
        lookup.Register(tk, chosen, customerName, taxCode);
        return chosen;
    }

    private static string FromTaxDigits(
        string customerName,
        string? taxCode,
        IReadOnlySet<string> existing,
        string prefix,
        bool fromEnd,
        string tk)
    {
        // Only ASCII digits are kept. "0101-234-567-001" becomes "0101234567001" (13 digits), so
        // TaxLast8 gives "34567001" and TaxFirst8 gives "01012345".
        var digits = new string((taxCode ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0)
        {
            return FromCustomerName(customerName, taxCode, existing, prefix);
        }

        // The body is returned without `prefix`; `prefix` only reaches the FromCustomerName
        // fallback.
        var body = digits.Length > MaxC1Length
            ? fromEnd ? digits[^MaxC1Length..] : digits[..MaxC1Length]
            : digits;
        // A taken code throws instead of taking a counter, so the code always equals the tax
        // digits; the user must map the existing C1 first.
        if (existing.Contains(body))
        {
            throw new InvalidOperationException($"TK {tk}: mã C1 {body} lấy từ MST {taxCode} đã tồn tại cho đối tượng khác. Hãy chọn hoặc ghép mã C1 có sẵn trước khi hạch toán.");
        }

        return body;
    }

    /// <summary>Generate a C1 code from an item name.</summary>
    public static string FromItemName(string itemName, IReadOnlySet<string> existing, string prefix = "")
    {
        var ascii = SanitizeToAscii(itemName);
        if (ascii.Length == 0)
        {
            // "ITEM" stands in for names with no A–Z or 0–9 left after sanitizing.
            ascii = "ITEM";
        }

        // Reserve room for the prefix so the code still fits MaxC1Length; the counter below
        // keeps it unique against existing C1 rows.
        var budget = Math.Max(1, MaxC1Length - prefix.Length);
        var baseName = ascii.Length > budget ? ascii[..budget] : ascii;
        var candidate = prefix + baseName;
        if (!existing.Contains(candidate))
        {
            return candidate;
        }

        // Counters run from 1 to 99, and the name is shortened to make room. With no prefix and
        // "BANHMIOP" taken, counter 1 gives "BANHMIO1" and counter 10 gives "BANHMI10". When all
        // are taken it throws, rather than hand out a code that another entity holds.
        for (var counter = 1; counter < 100; counter++)
        {
            var suffix = counter.ToString();
            var keep = Math.Max(0, MaxC1Length - prefix.Length - suffix.Length);
            var head = ascii.Length > keep ? ascii[..keep] : ascii;
            candidate = prefix + head + suffix;
            // This trims when the prefix plus suffix alone exceed 8 characters (keep = 0).
            if (candidate.Length > MaxC1Length)
            {
                candidate = candidate[..MaxC1Length];
            }

            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException($"Mã C1 {prefix + baseName} và cả 99 mã đánh số tiếp theo đều đã tồn tại. Hãy chọn mã C1 có sẵn hoặc đổi tên trước khi hạch toán.");
    }

    /// <summary>Generate a KH code for a customer — prefers the tail of the tax code.</summary>
    public static string FromCustomerName(string customerName, string? taxCode, IReadOnlySet<string> existing, string prefix = "")
    {
        // The trimmed tax code is used as-is, non-digits included, keeping its tail. "0101234567"
        // with prefix "KH" keeps 6, giving "KH234567".
        if (!string.IsNullOrWhiteSpace(taxCode))
        {
            var trimmedTaxCode = taxCode.Trim();
            var keep = Math.Max(1, MaxC1Length - prefix.Length);
            var tail = trimmedTaxCode.Length <= keep ? trimmedTaxCode : trimmedTaxCode[^keep..];
            var candidate = prefix + tail;
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }

        return FromItemName(customerName, existing, prefix);
    }

    /// <summary>
    /// Vietnamese → closest ASCII (HÓA → HOA, Đ/đ → D) then keep A–Z/0–9 only, uppercased.
    /// NFD-decomposing the accented vowels and dropping the combining marks gets most of the way there;
    /// Đ doesn't decompose that way and is special-cased as D.
    /// </summary>
    public static string SanitizeToAscii(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var decomposed = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // After FormD, accents are separate combining marks, so dropping them turns "Ó" into
            // "O".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Đ/đ has no decomposition, so without this case it would be dropped.
            if (ch is 'Đ' or 'đ')
            {
                sb.Append('D');
                continue;
            }

            // Uppercasing is ASCII-only and culture-independent; spaces, punctuation and other
            // scripts are dropped. "Hóa đơn 2" becomes "HOADON2".
            if (ch is >= 'a' and <= 'z')
            {
                sb.Append((char)(ch - ('a' - 'A')));
                continue;
            }

            if (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
