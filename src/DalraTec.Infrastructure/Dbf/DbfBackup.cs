/*
 * Takes a gzip-compressed copy of a DBF before it is changed, then either writes that copy back
 * over the file or deletes it. Backup returns a DbfBackupHandle, and Restore and Discard act on
 * it. The handle holds the original path, the backup path, the original length and the record
 * count from the header. Backups sit in the company's backup directory, named from the original
 * file name plus ".bak." and a timestamp. Pruning keeps only the newest three per file, and every
 * pruning error is swallowed.
 */
using System.IO.Compression;

namespace DalraTec.Infrastructure.Dbf;

/// <summary>
/// Creates a compressed (.gz) snapshot of a DBF before an engine modifies it, and
/// restores that snapshot if the engine fails. If the process is killed between
/// steps, the .gz backup still holds the original data.
/// </summary>
public static class DbfBackup
{
    /// <summary>
    /// This count includes the backup just made, so after Backup at most two older ones stay beside
    /// it.
    /// </summary>
    private const int BackupRetentionCount = 3;

    public static DbfBackupHandle Backup(string path)
    {
        // The header is read before copying, so the handle keeps the record count from backup
        // time. An unreadable header throws here, before any backup file is written.
        var header = DbfReader.ReadHeader(path);
        var originalLength = new FileInfo(path).Length;
        // Milliseconds keep two backups made in the same second apart. IsApplicationBackup later
        // parses the leading date-time part of this stamp.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        Directory.CreateDirectory(CompanyDataLayout.DbfBackupDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!));
        var backupPath = CompanyDataLayout.DbfBackupPath(path, timestamp) + ".gz";

        // If the name is taken, a counter is appended: the first retry gives timestamp_1, then
        // timestamp_2, until a free name is found.
        var uniquePart = 1;
        while (File.Exists(backupPath))
        {
            backupPath = CompanyDataLayout.DbfBackupPath(path, $"{timestamp}_{uniquePart}") + ".gz";
            uniquePart++;
        }

        BackupCompression.Create(path, backupPath, CompressionLevel.Optimal);
        // Pruning runs after the new file exists and passes its path as the current backup, so it
        // is never deleted.
        PruneOldBackups(path, backupPath);

        return new DbfBackupHandle(path, backupPath, originalLength, header.RecordCount);
    }

    public static void Restore(DbfBackupHandle handle)
    {
        // Checked first, so a lost backup fails with a FileNotFoundException that names the backup
        // path.
        if (!File.Exists(handle.BackupPath))
        {
            throw new FileNotFoundException("Backup file missing — cannot restore.", handle.BackupPath);
        }

        BackupCompression.Restore(handle.BackupPath, handle.OriginalPath);
    }

    public static void Discard(DbfBackupHandle handle)
    {
        try
        {
            File.Delete(handle.BackupPath);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    public static void PruneCompanyBackups(string companyDataPath)
    {
        try
        {
            var directory = Path.GetFullPath(companyDataPath);
            var backupDirectory = CompanyDataLayout.DbfBackupDirectory(directory);
            if (!Directory.Exists(backupDirectory))
            {
                return;
            }

            // Backup names are mapped back to originals in the company directory. Backups whose
            // original no longer exists are not pruned. Distinct prunes each original once,
            // however many backups it has.
            var originalPaths = Directory.EnumerateFiles(backupDirectory, "*.bak.*", SearchOption.TopDirectoryOnly)
                .Select(path => OriginalPathFromBackup(path, directory))
                .Where(path => path != null && File.Exists(path))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var originalPath in originalPaths)
            {
                PruneOldBackups(originalPath, null);
            }

            // The directory is listed again after pruning and held in a list, so conversions that
            // add or remove files don't disturb the loop. Only names without .gz that pass the
            // backup-name check are converted.
            foreach (var path in Directory.EnumerateFiles(backupDirectory, "*.bak.*", SearchOption.TopDirectoryOnly).ToList())
            {
                if (!path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) &&
                    OriginalPathFromBackup(path, directory) != null)
                {
                    try
                    {
                        BackupCompression.ConvertLegacy(path);
                    }
                    catch
                    {
                        // Best-effort migration of an old backup; leave it in place on failure.
                    }
                }
            }
        }
        catch
        {
            // Backup cleanup must never block invoice processing.
        }
    }

    private static void PruneOldBackups(string originalPath, string? currentBackupPath)
    {
        try
        {
            var fullOriginalPath = Path.GetFullPath(originalPath);
            var directory = CompanyDataLayout.DbfBackupDirectory(Path.GetDirectoryName(fullOriginalPath)!);
            if (!Directory.Exists(directory))
            {
                return;
            }

            var prefix = Path.GetFileName(fullOriginalPath) + ".bak.";
            var fullCurrentBackupPath = currentBackupPath == null ? null : Path.GetFullPath(currentBackupPath);
            // Sorting by name descending puts the newest first, since the timestamp follows a
            // fixed prefix. With a current backup, two others are kept and the current one is
            // added below, making three; without one, the newest three are kept.
            var keep = Directory.EnumerateFiles(directory, prefix + "*", SearchOption.TopDirectoryOnly)
                .Where(candidate => IsApplicationBackup(candidate, prefix))
                .Where(candidate => fullCurrentBackupPath == null || !string.Equals(Path.GetFullPath(candidate), fullCurrentBackupPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Take(fullCurrentBackupPath == null ? BackupRetentionCount : BackupRetentionCount - 1)
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (fullCurrentBackupPath != null)
            {
                keep.Add(fullCurrentBackupPath);
            }

            // Any recognised backup outside the keep set is deleted. Files with the same prefix
            // that fail IsApplicationBackup are left alone.
            foreach (var oldBackup in Directory.EnumerateFiles(directory, prefix + "*", SearchOption.TopDirectoryOnly)
                         .Where(candidate => IsApplicationBackup(candidate, prefix))
                         .Select(Path.GetFullPath))
            {
                if (!keep.Contains(oldBackup))
                {
                    File.Delete(oldBackup);
                }
            }
        }
        catch
        {
            // Backup cleanup must never block invoice processing.
        }
    }

    /// <summary>
    /// A name passes only as prefix, then a yyyyMMdd_HHmmss stamp, then optional
    /// underscore-separated digit groups, then optional .gz. A stamp followed by _123_2 passes, but
    /// one followed by _ab fails. A lone trailing underscore also fails, because Split gives one
    /// empty part.
    /// </summary>
    private static bool IsApplicationBackup(string path, string prefix)
    {
        var fileName = Path.GetFileName(path);
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = fileName[prefix.Length..];
        if (suffix.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            suffix = suffix[..^3];
        }

        if (suffix.Length < 15)
        {
            return false;
        }

        if (!DateTime.TryParseExact(suffix[..15], "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        {
            return false;
        }

        var rest = suffix[15..];
        if (rest.Length == 0)
        {
            return true;
        }

        return rest[0] == '_' &&
            rest[1..].Split('_').All(part => part.Length > 0 && part.All(char.IsDigit));
    }

    /// <summary>
    /// Everything before the first ".bak." is taken as the original name. A name with no ".bak.",
    /// or one starting with it (index 0), gives null. The result is in the company directory, not
    /// the backup directory.
    /// </summary>
    private static string? OriginalPathFromBackup(string backupPath, string companyDirectory)
    {
        var fileName = Path.GetFileName(backupPath);
        var index = fileName.IndexOf(".bak.", StringComparison.OrdinalIgnoreCase);
        if (index <= 0)
        {
            return null;
        }

        var originalFileName = fileName[..index];
        var prefix = originalFileName + ".bak.";
        if (!IsApplicationBackup(backupPath, prefix))
        {
            return null;
        }

        return Path.Combine(companyDirectory, originalFileName);
    }
}
