/*
 * Converts free text to title case word by word while keeping acronyms upper case, then can apply
 * whole-word abbreviation replacements. ToProperCase splits on whitespace and a fixed set of
 * punctuation and keeps each separator where it was. Each word is either fully upper-cased when
 * IsAcronym accepts it or title-cased on its first letter. ToProperCaseAndAbbreviate runs the
 * casing first, so abbreviation keys are matched against already-cased text, ignoring case.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DalraTec.Infrastructure.Accounting;

public static class VietnameseCasing
{
    /// <summary>
    /// After FormD decomposition a tone-marked letter such as ế becomes a base letter plus
    /// combining marks, so the plain base letters in this set are what ContainsVowel matches.
    /// </summary>
    private static readonly HashSet<char> Vowels = new("aăâeêioôơuưAĂÂEÊIOÔƠUƯ".ToCharArray());
    /// <summary>
    /// Matched ignoring case and accepted regardless of letter count or vowels, so a word like
    /// "tnhh" is output as "TNHH".
    /// </summary>
    private static readonly HashSet<string> KnownAcronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "TNHH","MTV","CP","CTCP","DNTN","HTX","NCC","BHXH","BHYT","VN","VNĐ","USD","EUR","JPY","CNY","KRW",
        "JSC","INC","LLC","LTD","CORP","CO","GTGT","TSCĐ","VPGD","KCN","KCX","KDC","KĐT","CCN",
        "HCM","HN","ĐN","TM","DV","SX","XNK","CN","CTY","TP","TX","TT","KP","MM","MWG","FPT","VNG",
        "GHN","GHTK","VAS","BPO"
    };

    public static string ToProperCaseAndAbbreviate(string input,
        IReadOnlyDictionary<string, string> abbreviations)
    {
        string cased = ToProperCase(input);
        if (abbreviations == null || abbreviations.Count == 0) return cased;

        // Longest keys go first so a longer phrase is replaced before a shorter key contained in
        // it, e.g. "Công Ty" before "Công".
        foreach (var (from, to) in abbreviations.OrderByDescending(x => x.Key.Length))
        {
            if (string.IsNullOrWhiteSpace(from)) continue;
            // The lookarounds reject matches that touch a letter or digit, so a key "Tp" does not
            // hit inside "Tphcm".
            string pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(from) + @"(?![\p{L}\p{N}])";
            cased = Regex.Replace(cased, pattern, to, RegexOptions.IgnoreCase);
        }

        return cased;
    }

    public static string ToProperCase(string input)
    {
        // Null becomes an empty string, while whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(input)) return input ?? string.Empty;

        var sb = new StringBuilder(input.Length);
        var word = new StringBuilder();

        // Shares sb and word with the loop, so every completed word is appended before the
        // separator that ended it.
        void FlushWord()
        {
            if (word.Length == 0) return;
            string current = word.ToString();
            sb.Append(IsAcronym(current) ? current.ToUpperInvariant() : TitleCaseWord(current));
            word.Clear();
        }

        foreach (char ch in input)
        {
            // Hyphens and dots are not separators, so "ĐÀ-NẴNG" stays one word and becomes
            // "Đà-nẵng".
            if (char.IsWhiteSpace(ch) || IsHardSeparator(ch))
            {
                FlushWord();
                sb.Append(ch);
            }
            else
            {
                word.Append(ch);
            }
        }
        // The last word has no separator after it and would otherwise be dropped.
        FlushWord();
        return sb.ToString();
    }

    private static bool IsHardSeparator(char ch) => ch is '(' or ')' or ',' or '/' or ';' or '[' or ']' or '\\';

    /// <summary>
    /// Lower-cases the whole word, then upper-cases only the first letter and skips leading
    /// non-letters, e.g. "3MÁY" gives "3Máy".
    /// </summary>
    private static string TitleCaseWord(string w)
    {
        if (w.Length == 0) return w;
        string lower = w.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            if (char.IsLetter(lower[i]))
                return lower[..i] + char.ToUpperInvariant(lower[i]) + lower[(i + 1)..];
        }
        return lower;
    }

    /// <summary>
    /// Punctuation at the ends is ignored, then the core must be in KnownAcronyms or be all upper
    /// case with 3 to 6 letters and no vowel. "BDS" passes, "ABC" fails on A and becomes "Abc", and
    /// "NV" fails with only 2 letters.
    /// </summary>
    private static bool IsAcronym(string word)
    {
        int start = 0, end = word.Length;
        while (start < end && !char.IsLetterOrDigit(word[start])) start++;
        while (end > start && !char.IsLetterOrDigit(word[end - 1])) end--;
        if (start >= end) return false;
        var core = word[start..end];
        if (KnownAcronyms.Contains(core)) return true;
        if (!IsAllUppercase(core)) return false;
        int letterCnt = core.Count(char.IsLetter);
        if (letterCnt < 3) return false;
        if (letterCnt > 6) return false;
        return !ContainsVowel(core);
    }

    /// <summary>
    /// Requires at least one letter, so a digits-only core is never an acronym.
    /// </summary>
    private static bool IsAllUppercase(string s)
    {
        bool anyLetter = false;
        foreach (char ch in s)
        {
            if (char.IsLetter(ch))
            {
                anyLetter = true;
                if (char.IsLower(ch)) return false;
            }
        }
        return anyLetter;
    }

    private static bool ContainsVowel(string s)
    {
        string decomposed = s.Normalize(NormalizationForm.FormD);
        foreach (char ch in decomposed)
        {
            // Combining marks are skipped so only base letters are tested against Vowels.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (Vowels.Contains(ch)) return true;
        }
        return false;
    }
}
