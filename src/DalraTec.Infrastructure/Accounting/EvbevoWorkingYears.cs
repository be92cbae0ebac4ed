/*
 * Scans one company folder, top level only, for DBF files named as a prefix plus a four-digit
 * year. It groups the prefixes found under each year and returns only the years that have all four
 * required prefixes, newest first. File names and prefixes are matched without regard to case.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Liệt kê các năm làm việc có đủ bộ tệp DBF (c1, tk, ps, DB) trong thư mục công ty.
/// </summary>
public static class EvbevoWorkingYears
{
    private static readonly string[] RequiredPrefixes = ["c1", "tk", "ps", "DB"];

    private static readonly Regex YearFile = new(
        @"^(c1|tk|ps|DB)(\d{4})\.DBF$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IReadOnlyList<int> ListAvailable(string companyPath)
    {
        // A blank or missing path gives an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(companyPath) || !Directory.Exists(companyPath))
        {
            return Array.Empty<int>();
        }

        var byYear = new Dictionary<int, HashSet<string>>();
        foreach (var file in Directory.EnumerateFiles(companyPath, "*", SearchOption.TopDirectoryOnly))
        {
            var match = YearFile.Match(Path.GetFileName(file));
            // Group 1 is the prefix and group 2 the year. Years below 1900 are skipped, so
            // "ps0001.DBF" matches the pattern but is ignored.
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out var year) || year < 1900)
            {
                continue;
            }

            if (!byYear.TryGetValue(year, out var prefixes))
            {
                // The set ignores case, so "C1" and "c1" count as one prefix.
                byYear[year] = prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            prefixes.Add(match.Groups[1].Value);
        }

        // Example: files c12023, tk2023, ps2023, DB2023 and c12024 give [2023], because 2024 has
        // no tk, ps or DB file.
        return byYear
            .Where(pair => RequiredPrefixes.All(pair.Value.Contains))
            .Select(pair => pair.Key)
            .OrderByDescending(year => year)
            .ToList();
    }
}
