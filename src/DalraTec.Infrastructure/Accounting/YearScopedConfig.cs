/*
 * Builds year-suffixed config file names and picks which copy to read, using the unsuffixed file
 * only when it was last written in the requested year.
 */
using System;
using System.IO;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Per-fiscal-year configs (NK/PX voucher loai) keep an explicit year suffix.
/// </summary>
public static class YearScopedConfig
{
    public static string FileName(string fileName, int year)
    {
        if (year is < 1900 or > 9999)
            throw new ArgumentOutOfRangeException(nameof(year));
        var ext = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // For example, stock.json with year 2024 becomes stock_2024.json.
        return $"{stem}_{year}{ext}";
    }

    public static string ReadPath(string companyPath, string fileName, int year)
    {
        var scoped = CompanyDataLayout.ConfigFile(companyPath, FileName(fileName, year));
        if (File.Exists(scoped))
            return scoped;
        var legacy = CompanyDataLayout.ConfigFile(companyPath, fileName);
        // If neither file qualifies, the scoped path is returned even though it may not exist.
        if (!File.Exists(legacy) || File.GetLastWriteTime(legacy).Year != year)
            return scoped;
        return legacy;
    }
}
