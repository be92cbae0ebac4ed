/*
 * Keeps only the newest stale CDX archive for each index in a company's CDX archive folder and
 * deletes the older ones. ArchiveKey accepts only names shaped like base.CDX.stale.<8 chars>_<6
 * chars> with an optional _<digits> part, where the first two parts parse as a timestamp. It
 * returns base.CDX as the grouping key. PruneCompanyArchives groups files by that key
 * case-insensitively and keeps one per group.
 */
namespace DalraTec.Infrastructure.Dbf;

public static class CdxArchiveMaintenance
{
    public static void PruneCompanyArchives(string companyDataPath)
    {
        var archiveDir = CompanyDataLayout.CdxArchiveDirectory(companyDataPath);
        if (!Directory.Exists(archiveDir))
            return;

        // Files that don't match the archive pattern get a null key and are never deleted.
        var artifacts = Directory.EnumerateFiles(archiveDir, "*", SearchOption.TopDirectoryOnly)
            .Select(path => (path, key: ArchiveKey(path)))
            .Where(item => item.key != null);

        foreach (var group in artifacts.GroupBy(item => item.key!, StringComparer.OrdinalIgnoreCase))
        {
            // The timestamp is yyyyMMdd_HHmmss, so a descending name sort within one key puts the
            // latest archive first.
            var newestFirst = group
                .OrderByDescending(item => Path.GetFileName(item.path), StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var obsolete in newestFirst.Skip(1))
            {
                // A failed delete is ignored and the loop moves on to the next file.
                try { File.Delete(obsolete.path); }
                catch
                {
                    // Pruning failure must not affect SYNC.
                }
            }
        }
    }

    private static string? ArchiveKey(string path)
    {
        var fileName = Path.GetFileName(path);
        const string marker = ".CDX.stale.";
        var index = fileName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // An index of 0 would mean an empty base name, so that case is rejected along with a
        // missing marker.
        if (index <= 0)
            return null;

        var suffix = fileName[(index + marker.Length)..].Split('_');
        if (suffix.Length is not 2 and not 3 || suffix[0].Length != 8 || suffix[1].Length != 6
            || (suffix.Length == 3 && (suffix[2].Length == 0 || !suffix[2].All(char.IsDigit))))
        {
            return null;
        }

        if (!DateTime.TryParseExact(
            $"{suffix[0]}_{suffix[1]}",
            "yyyyMMdd_HHmmss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out _))
        {
            return null;
        }

        // The marker starts with the four characters .CDX, so the key is the base name plus .CDX.
        return fileName[..(index + 4)];
    }
}
