/*
 * Checks whether DBF files can be opened exclusively and reports all that can't in one exception.
 * TryAcquireExclusive opens with FileShare.None and closes the handle before returning, so its
 * answer covers only that moment. EnsureAllWritable runs this check on each path that exists and
 * throws DbfFileLockedException listing the locked ones.
 */
namespace DalraTec.Infrastructure.Dbf;

public static class DbfFileLock
{
    /// <summary>
    /// Attempts to open the file with exclusive read+write access. If another process
    /// (e.g. EVBEVO10/EVBEVO20) has an open handle, opening fails and this returns false.
    /// </summary>
    public static bool TryAcquireExclusive(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Missing files are skipped rather than reported. Every path is checked before throwing, so
    /// one message lists all locked files.
    /// </summary>
    public static void EnsureAllWritable(params IEnumerable<string> paths)
    {
        var locked = new List<string>();
        foreach (var path in paths)
        {
            if (!File.Exists(path))
            {
                continue;
            }
            if (!TryAcquireExclusive(path))
            {
                locked.Add(path);
            }
        }
        if (locked.Count > 0)
        {
            throw new DbfFileLockedException(locked);
        }
    }
}

public sealed class DbfFileLockedException : Exception
{
    public IReadOnlyList<string> LockedFiles { get; }

    public DbfFileLockedException(IReadOnlyList<string> lockedFiles)
        : base(BuildMessage(lockedFiles))
    {
        LockedFiles = lockedFiles;
    }

    /// <summary>
    /// The user-facing text is followed by each path on its own line, indented with two spaces and
    /// a dash.
    /// </summary>
    private static string BuildMessage(IReadOnlyList<string> files)
    {
        return "Một số file DBF đang bị mở bởi tiến trình khác (thường là phần mềm EVBEVO10/EVBEVO20). " +
               "Vui lòng đóng phần mềm EVBEVO rồi thử lại.\n  - " + string.Join("\n  - ", files);
    }
}
