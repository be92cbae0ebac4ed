using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Dbf;

public class DbfFileLockTests
{
    // The host opens its tables shared for reading and writing. On Windows any other handle
    // defeats FileShare.None; elsewhere .NET takes an advisory flock on open, shared for this
    // handle and exclusive for the check, so the two still conflict.
    [Theory]
    [InlineData(FileAccess.Read, FileShare.ReadWrite)]
    [InlineData(FileAccess.ReadWrite, FileShare.None)]
    public void A_table_held_open_elsewhere_is_reported_as_locked(FileAccess access, FileShare share)
    {
        using var t = new TempFolder();
        var ps = t.File("ps2025.DBF");
        var c1 = t.File("c12025.DBF");
        TestDbf.Create(ps, "MACTU C2");
        TestDbf.Create(c1, "MAC1 C2");

        using (File.Open(ps, FileMode.Open, access, share))
        {
            Assert.False(DbfFileLock.TryAcquireExclusive(ps));
            Assert.True(DbfFileLock.TryAcquireExclusive(c1));
            var locked = Assert.Throws<DbfFileLockedException>(() => DbfFileLock.EnsureAllWritable(c1, ps, t.File("missing.DBF")));
            Assert.Equal([ps], locked.LockedFiles);
            Assert.Contains(ps, locked.Message);
        }

        Assert.True(DbfFileLock.TryAcquireExclusive(ps));
        DbfFileLock.EnsureAllWritable(ps);
    }
}
