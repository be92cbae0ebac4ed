using System.IO.Compression;

namespace DalraTec.Infrastructure.Dbf;

/// <summary>gzip snapshots of DBF files, as DbfBackup keeps them.</summary>
public static class BackupCompression
{
    public static void Create(string sourcePath, string gzPath, CompressionLevel level)
    {
        using var source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var target = File.Create(gzPath);
        using var gzip = new GZipStream(target, level);
        source.CopyTo(gzip);
    }

    /// <summary>The target is overwritten with the snapshot's bytes.</summary>
    public static void Restore(string gzPath, string targetPath)
    {
        using var source = File.OpenRead(gzPath);
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        using var target = File.Create(targetPath);
        gzip.CopyTo(target);
    }

    /// <summary>An uncompressed backup of older versions becomes backupPath + ".gz".</summary>
    public static void ConvertLegacy(string backupPath)
    {
        Create(backupPath, backupPath + ".gz", CompressionLevel.Optimal);
        File.Delete(backupPath);
    }
}
