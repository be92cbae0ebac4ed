/*
 * Builds throwaway dBase III tables for tests inside a temporary folder that deletes itself.
 * Create writes the file header, one field descriptor per entry of a compact spec string and the
 * header terminator. It then reads that header back through DbfReader and passes any rows to
 * DbfWriter, so rows are never written by hand. Row turns name/value pairs into a DbfRecord for
 * those calls.
 */
using System.Globalization;
using System.Text;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Tests.Support;

/// <summary>A temporary folder, deleted with its contents on Dispose.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Made once per instance by CreateTempSubdirectory, which creates a new directory whose name
    /// starts with "dalratec-", so tests running side by side get separate folders.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("dalratec-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Deletes recursively. An IOException, such as one from a file still held open, is
        // swallowed so that cleanup does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Makes small dBase III tables for tests: an empty header, then rows through DbfWriter.</summary>
public static class TestDbf
{
    /// <summary>
    /// fields: "MACTU C2, SOTIEN N15.2, NGAYCT D, COC1 L" (D is 8 wide, L is 1 wide).
    /// </summary>
    public static DbfHeader Create(string path, string fields, params DbfRecord[] rows)
    {
        // Each comma-separated spec becomes (name, type, length, decimals); for example "SOTIEN
        // N15.2" parses to ("SOTIEN", 'N', 15, 2).
        var specs = fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Parse).ToList();
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            // Byte 0 is the dBase III signature 0x03, and bytes 1 to 3 hold the update date as
            // year since 1900, month and day. The other bytes stay zero, including the record
            // count at offset 4, so the table starts empty.
            var header = new byte[32];
            header[0] = 0x03;
            var today = DateTime.Today;
            header[1] = (byte)(today.Year - 1900);
            header[2] = (byte)today.Month;
            header[3] = (byte)today.Day;
            // Offset 8 is the header length: 32 for the file header, 32 per field and 1 for the
            // 0x0D terminator. With two fields that is 32 + 64 + 1 = 97.
            BitConverter.GetBytes((short)(32 + 32 * specs.Count + 1)).CopyTo(header, 8);
            // Offset 10 is the record length: one deletion-flag byte plus every field width, so
            // "MACTU C2, SOTIEN N15.2" gives 1 + 2 + 15 = 18.
            BitConverter.GetBytes((short)(1 + specs.Sum(s => s.Length))).CopyTo(header, 10);
            fs.Write(header);
            foreach (var (name, type, length, decimals) in specs)
            {
                var descriptor = new byte[32];
                Encoding.ASCII.GetBytes(name).CopyTo(descriptor, 0);
                descriptor[11] = (byte)type;
                descriptor[16] = (byte)length;
                descriptor[17] = (byte)decimals;
                fs.Write(descriptor);
            }
            // 0x0D ends the field descriptors and 0x1A marks end of file; no record bytes follow
            // yet.
            fs.WriteByte(0x0D);
            fs.WriteByte(0x1A);
        }
        // The header is read from disk so that DbfWriter gets the layout as the reader sees it. It
        // is read again after appending so the returned header matches the file with its rows.
        var created = DbfReader.ReadHeader(path);
        if (rows.Length > 0)
        {
            DbfWriter.AppendRecords(path, created, rows);
        }
        return DbfReader.ReadHeader(path);
    }

    /// <summary>A record from name/value pairs: Row(("MACTU", "02"), ("SOTIEN", 100m)).</summary>
    public static DbfRecord Row(params (string Field, object? Value)[] values)
    {
        var record = new DbfRecord();
        foreach (var (field, value) in values) record[field] = value;
        return record;
    }

    private static (string Name, char Type, int Length, int Decimals) Parse(string spec)
    {
        var parts = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var type = char.ToUpperInvariant(parts[1][0]);
        var size = parts[1][1..].Split('.');
        // An empty width takes the type's fixed size: 8 for D and 1 for any other type. So "NGAYCT
        // D" is 8 wide and "COC1 L" is 1 wide, and decimals default to 0.
        var length = size[0].Length > 0 ? int.Parse(size[0], CultureInfo.InvariantCulture) : type == 'D' ? 8 : 1;
        var decimals = size.Length > 1 ? int.Parse(size[1], CultureInfo.InvariantCulture) : 0;
        return (parts[0].ToUpperInvariant(), type, length, decimals);
    }
}
