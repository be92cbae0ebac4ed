/*
 * Reads DBF tables: the fixed 32-byte header, the field descriptors after it, and then fixed-size
 * records split into typed values. ParseRecord uses the field offsets from ReadHeader to slice
 * each record. ParseValue converts each slice by field type, and text goes through Tcvn3Encoding.
 * Records are produced lazily, so the stream stays open while they are enumerated.
 */
using DalraTec.Infrastructure.Dbf.Encoding;

namespace DalraTec.Infrastructure.Dbf;

/// <summary>
/// Each value is the ASCII type letter stored in the descriptor, so a descriptor byte casts
/// straight to this enum. An unknown letter gives an unnamed value, which ParseValue decodes as
/// text.
/// </summary>
public enum DbfFieldType
{
    Character = 'C',
    Numeric   = 'N',
    Float     = 'F',
    Date      = 'D',
    Logical   = 'L',
    Memo      = 'M',
    NullFlags = '0'
}

public sealed record DbfField(
    string Name,
    DbfFieldType Type,
    int Length,
    int Decimals,
    int Offset);

public sealed class DbfHeader
{
    public required byte Version { get; init; }
    public required DateOnly LastUpdate { get; init; }
    public required int RecordCount { get; init; }
    public required int HeaderSize { get; init; }
    public required int RecordSize { get; init; }
    public required IReadOnlyList<DbfField> Fields { get; init; }
}

public sealed class DbfRecord
{
    public bool IsDeleted { get; init; }

    /// <summary>
    /// Field names match case-insensitively, and an absent field reads as null. The typed getters
    /// turn null or a value of another type into empty string, 0 or null.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string field]
    {
        get => _values.TryGetValue(field, out var v) ? v : null;
        set => _values[field] = value;
    }

    public string GetString(string field) => (this[field] as string) ?? string.Empty;

    public decimal GetDecimal(string field) => this[field] is decimal d ? d : 0m;

    public DateOnly? GetDate(string field) => this[field] as DateOnly?;

    public bool? GetBool(string field) => this[field] as bool?;

    public IEnumerable<KeyValuePair<string, object?>> All() => _values;
}

public static class DbfReader
{
    /// <summary>
    /// Reads the DBF header from the given file path. Opens/closes its own stream.
    /// </summary>
    public static DbfHeader ReadHeader(string path)
    {
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return ReadHeader(fs);
    }

    public static DbfHeader ReadHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[32];
        if (stream.Read(header) != 32)
        {
            throw new InvalidDataException("DBF header < 32 bytes");
        }

        var version = header[0];
        var year = 1900 + header[1];
        var month = header[2];
        var day = header[3];
        var recordCount = BitConverter.ToInt32(header.Slice(4, 4));
        var headerSize = BitConverter.ToInt16(header.Slice(8, 2));
        var recordSize = BitConverter.ToInt16(header.Slice(10, 2));

        // A year byte below 80 gives a year before 1980, so it is moved forward a century. A month
        // or day of 0 is raised to 1.
        var lastUpdate = DateOnly.FromDateTime(new DateTime(year < 1980 ? year + 100 : year, Math.Max((int)month, 1), Math.Max((int)day, 1)));

        var fields = new List<DbfField>();
        // Offsets start at 1 because byte 0 of every record is the deletion flag. A 10-byte first
        // field at offset 1 puts the next field at 11.
        var pos = 1;
        Span<byte> descriptor = stackalloc byte[32];
        // Descriptors are read until the 0x0D terminator, the end of the header area, a short read
        // or an empty name. The terminator check reads a byte and steps back, so the stream must
        // be seekable.
        while (stream.Position < headerSize - 1)
        {
            var first = stream.ReadByte();
            if (first == 0x0D)
            {
                break;
            }
            stream.Position -= 1;

            if (stream.Read(descriptor) != 32)
            {
                break;
            }

            var nameLen = descriptor.Slice(0, 11).IndexOf((byte)0);
            if (nameLen < 0)
            {
                nameLen = 11;
            }
            var name = System.Text.Encoding.ASCII.GetString(descriptor.Slice(0, nameLen)).Trim();
            if (string.IsNullOrEmpty(name))
            {
                break;
            }

            var fieldType = (DbfFieldType)descriptor[11];
            var fieldLength = descriptor[16];
            var fieldDecimals = descriptor[17];

            fields.Add(new DbfField(name, fieldType, fieldLength, fieldDecimals, pos));
            pos += fieldLength;
        }

        return new DbfHeader
        {
            Version = version,
            LastUpdate = lastUpdate,
            RecordCount = recordCount,
            HeaderSize = headerSize,
            RecordSize = recordSize,
            Fields = fields,
        };
    }

    public static IEnumerable<DbfRecord> EnumerateRecords(string path)
    {
        // The file stays open, with read-write sharing, until enumeration ends or the enumerator
        // is disposed.
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = ReadHeader(fs);
        fs.Position = header.HeaderSize;

        // One buffer is reused for every record. ParseRecord copies each field out, so the
        // returned records don't share it.
        var buffer = new byte[header.RecordSize];
        for (var i = 0; i < header.RecordCount; i++)
        {
            // A truncated file ends enumeration early without throwing, so fewer than RecordCount
            // records may come back.
            if (fs.Read(buffer, 0, header.RecordSize) < header.RecordSize)
            {
                yield break;
            }
            yield return ParseRecord(buffer, header.Fields);
        }
    }

    /// <summary>
    /// The caller owns the stream, which must be seekable and stay open until enumeration ends. It
    /// is moved to the first record wherever it was.
    /// </summary>
    public static IEnumerable<DbfRecord> EnumerateRecords(Stream stream, DbfHeader header)
    {
        stream.Position = header.HeaderSize;
        var buffer = new byte[header.RecordSize];
        for (var i = 0; i < header.RecordCount; i++)
        {
            if (stream.Read(buffer, 0, header.RecordSize) < header.RecordSize)
            {
                yield break;
            }
            yield return ParseRecord(buffer, header.Fields);
        }
    }

    internal static DbfRecord ParseRecord(byte[] recordBytes, IReadOnlyList<DbfField> fields)
    {
        var record = new DbfRecord
        {
            IsDeleted = recordBytes[0] == (byte)'*'
        };

        foreach (var field in fields)
        {
            var raw = new byte[field.Length];
            Array.Copy(recordBytes, field.Offset, raw, 0, field.Length);
            record[field.Name] = ParseValue(raw, field);
        }
        return record;
    }

    private static object? ParseValue(byte[] raw, DbfField field)
    {
        switch (field.Type)
        {
            case DbfFieldType.Character:
                return Tcvn3Encoding.GetString(raw).TrimEnd();
            case DbfFieldType.Float:
            case DbfFieldType.Numeric:
                // Blank and unparseable numbers both become 0, so they can't be told apart from a
                // real zero. Invariant culture with NumberStyles.Float accepts a sign, a decimal
                // point and an exponent.
                var text = System.Text.Encoding.ASCII.GetString(raw).Trim();
                if (string.IsNullOrEmpty(text))
                {
                    return 0m;
                }
                return decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d
                    : 0m;
            case DbfFieldType.Date:
                var s = System.Text.Encoding.ASCII.GetString(raw).Trim();
                // Only eight digits in YYYYMMDD order parse. A blank or short value gives null,
                // and so does an impossible date such as month 13, through the catch.
                if (s.Length == 8 && int.TryParse(s.AsSpan(0, 4), out var y) && int.TryParse(s.AsSpan(4, 2), out var m) && int.TryParse(s.AsSpan(6, 2), out var dd))
                {
                    try { return new DateOnly(y, m, dd); } catch { return null; }
                }
                return null;
            case DbfFieldType.Logical:
                // Only T, t, Y or y read as true. Anything else, including blank, gives false,
                // never null.
                return raw.Length > 0 && (raw[0] == (byte)'T' || raw[0] == (byte)'t' || raw[0] == (byte)'Y' || raw[0] == (byte)'y');
            case DbfFieldType.NullFlags:
                return null;
            default:
                // Memo fields and unknown types return their bytes decoded as text.
                return Tcvn3Encoding.GetString(raw).TrimEnd();
        }
    }
}
