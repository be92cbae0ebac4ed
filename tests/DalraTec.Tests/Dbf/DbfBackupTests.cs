/*
 * Checks DbfBackup and CdxArchiveMaintenance on temporary company folders built with TestDbf. One
 * test takes a gzip snapshot of a table, changes the table, restores it byte for byte and then
 * discards the snapshot. Another seeds backup files by hand to show which names count as stamped
 * backups, that an uncompressed legacy backup gets compressed, and that a new backup prunes its
 * table's stamped backups to three. The last test shows that stale CDX archives are thinned to the
 * newest per index name, ignoring case, while names without a valid stamp stay.
 */
using System.IO.Compression;
using DalraTec.Infrastructure;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Dbf;

public class DbfBackupTests
{
    [Fact]
    public void Backup_then_restore_puts_the_table_back_and_discard_removes_the_snapshot()
    {
        using var t = new TempFolder();
        var path = t.File("c12025.DBF");
        var header = TestDbf.Create(path, "MAC1 C10, TON N10.2", TestDbf.Row(("MAC1", "A01"), ("TON", 5m)));
        var before = File.ReadAllBytes(path);

        var backup = DbfBackup.Backup(path);
        // The snapshot records the table's byte length and its single record, both taken before
        // the append below.
        Assert.Equal((before.LongLength, 1), (backup.OriginalSize, backup.OriginalRecordCount));
        // Backups go to backups/dbf under the company folder, the same folder
        // CompanyDataLayout.DbfBackupDirectory returns in the next test.
        Assert.Equal(Path.Combine(t.Path, "backups", "dbf"), Path.GetDirectoryName(backup.BackupPath));
        // The name is the table file name, ".bak.", a date_time_milliseconds stamp, an optional
        // numeric suffix and ".gz".
        Assert.Matches(@"^c12025\.DBF\.bak\.\d{8}_\d{6}_\d{3}(_\d+)?\.gz$", Path.GetFileName(backup.BackupPath));
        // Appending a row after the backup gives Restore a change to undo.
        DbfWriter.AppendRecords(path, header, [TestDbf.Row(("MAC1", "A02"))]);

        DbfBackup.Restore(backup);
        Assert.Equal(before, File.ReadAllBytes(path));
        DbfBackup.Discard(backup);
        Assert.False(File.Exists(backup.BackupPath));
        // Once the snapshot file is gone, Restore fails with FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => DbfBackup.Restore(backup));
    }

    [Fact]
    public void Backups_are_pruned_to_the_three_newest_and_legacy_ones_compressed()
    {
        using var t = new TempFolder();
        var path = t.File("ps2025.DBF");
        TestDbf.Create(path, "MACTU C2");
        var dir = CompanyDataLayout.DbfBackupDirectory(t.Path);
        Directory.CreateDirectory(dir);
        string Old(string stamp) => Path.Combine(dir, "ps2025.DBF.bak." + stamp);
        // Five files share the table's prefix: two compressed stamps (one with a numeric suffix),
        // one uncompressed legacy stamp, and two names that turn out not to count as stamps.
        foreach (var stamp in new[] { "20240101_000000.gz", "20240102_000000_7.gz", "20240103_000000", "notes.txt", "20240104_000000_.gz" })
            File.WriteAllBytes(Old(stamp), [1, 2, 3]);
        // A backup of a table no longer in the folder is left alone.
        File.WriteAllBytes(Path.Combine(dir, "gone.DBF.bak.20200101_000000.gz"), [1]);

        // Pruning alone deletes nothing here: only three names parse as stamps, which is within
        // the limit of three, and the legacy file is only compressed.
        DbfBackup.PruneCompanyBackups(t.Path);
        var names = Directory.EnumerateFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
        Assert.Equal(["gone.DBF.bak.20200101_000000.gz", "ps2025.DBF.bak.20240101_000000.gz", "ps2025.DBF.bak.20240102_000000_7.gz",
            "ps2025.DBF.bak.20240103_000000.gz", "ps2025.DBF.bak.20240104_000000_.gz", "ps2025.DBF.bak.notes.txt"], names);
        // The compressed legacy backup decompresses to the original three bytes, so compression
        // keeps the content intact.
        using (var gz = new GZipStream(File.OpenRead(Old("20240103_000000.gz")), CompressionMode.Decompress))
        using (var copy = new MemoryStream())
        {
            gz.CopyTo(copy);
            Assert.Equal([1, 2, 3], copy.ToArray());
        }

        // A new backup keeps itself and the two newest others.
        var current = DbfBackup.Backup(path);
        Assert.True(File.Exists(current.BackupPath));
        // With the new backup counted there are four stamped backups, and the oldest, 20240101, is
        // the one removed.
        Assert.False(File.Exists(Old("20240101_000000.gz")));
        Assert.True(File.Exists(Old("20240102_000000_7.gz")) && File.Exists(Old("20240103_000000.gz")));
        // The trailing-underscore name and notes.txt do not parse as stamps, so they survive both
        // prunes.
        Assert.True(File.Exists(Old("notes.txt")) && File.Exists(Old("20240104_000000_.gz")));
    }

    [Fact]
    public void Cdx_archives_keep_only_the_newest_of_each_index()
    {
        using var t = new TempFolder();
        var dir = CompanyDataLayout.CdxArchiveDirectory(t.Path);
        Directory.CreateDirectory(dir);
        // The first three name the same index once case is ignored, and the _2 suffix ranks the
        // third after the second's equal stamp. C12025 has a single archive. The last two hold no
        // valid stamp, one because of its shape and one because its month is 13.
        string[] names = ["PS2025.CDX.stale.20250101_080000", "ps2025.cdx.stale.20250102_080000", "PS2025.CDX.stale.20250102_080000_2",
            "C12025.CDX.stale.20250101_080000", "PS2025.CDX.stale.2025_08", "PS2025.CDX.stale.20251301_080000"];
        foreach (var name in names) File.WriteAllText(Path.Combine(dir, name), "");

        // Only the two older PS2025 archives are removed, whatever the case of their names.
        CdxArchiveMaintenance.PruneCompanyArchives(t.Path);

        // Names that do not parse as a stamp are never touched.
        Assert.Equal(names[2..].Order(), Directory.EnumerateFiles(dir).Select(Path.GetFileName).Order());
        // Pruning a company folder that does not exist must not throw.
        CdxArchiveMaintenance.PruneCompanyArchives(t.File("no-such-company"));
    }
}
