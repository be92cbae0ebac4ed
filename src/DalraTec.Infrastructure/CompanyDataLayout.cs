namespace DalraTec.Infrastructure;

/// <summary>
/// Where this tool keeps its own files inside a company's data folder: JSON settings under
/// config/, DBF snapshots and stale CDX archives under backups/.
/// </summary>
public static class CompanyDataLayout
{
    /// <summary>
    /// The company folder itself. Null gives an empty root, so the paths below are relative
    /// instead of throwing; callers check for a missing folder themselves.
    /// </summary>
    public static string Root(string? companyDataPath) => companyDataPath ?? string.Empty;

    public static string ConfigDirectory(string? companyDataPath) => Path.Combine(Root(companyDataPath), "config");

    public static string ConfigFile(string? companyDataPath, string fileName) => Path.Combine(ConfigDirectory(companyDataPath), fileName);

    public static string DbfBackupDirectory(string companyDataPath) => Path.Combine(Root(companyDataPath), "backups", "dbf");

    /// <summary>
    /// For example, ps2024.DBF with stamp 20240131_101500_123 gives
    /// backups/dbf/ps2024.DBF.bak.20240131_101500_123. DbfBackup appends ".gz" and its pruning
    /// parses this shape.
    /// </summary>
    public static string DbfBackupPath(string dbfPath, string stamp)
    {
        var fullPath = Path.GetFullPath(dbfPath);
        return Path.Combine(DbfBackupDirectory(Path.GetDirectoryName(fullPath)!), Path.GetFileName(fullPath) + ".bak." + stamp);
    }

    public static string CdxArchiveDirectory(string companyDataPath) => Path.Combine(Root(companyDataPath), "backups", "cdx");
}
