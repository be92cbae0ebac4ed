using System.Globalization;
using DalraTec.Infrastructure.Dbf.Encoding;

namespace DalraTec.Infrastructure.Dbf;

/// <summary>
/// The write side of DbfReader. The header passed in gives the field layout; the record count is
/// read from the file. Record indexes are physical positions, deleted rows counted, as
/// DbfReader.EnumerateRecords yields them. Every value is encoded and every index checked before
/// the first byte is written, so a refused call leaves the file as it was.
/// </summary>
public static class DbfWriter
{
    private const byte EndOfFile = 0x1A;

    public static void AppendRecords(string path, DbfHeader header, IEnumerable<DbfRecord> records)
    {
        var rows = records.Select(record => EncodeRecord(header, record, null)).ToList();
        using var fs = Open(path);
        Append(fs, header, rows);
    }

    /// <summary>
    /// Fields the reader cannot read back (memo, null flags and unknown types) keep their bytes,
    /// and so does the deletion flag.
    /// </summary>
    public static void OverwriteRecords(string path, DbfHeader header, IEnumerable<(int RecordIndex, DbfRecord Record)> records)
    {
        using var fs = Open(path);
        var count = ReadCount(fs);
        var rows = records.Select(item => (item.RecordIndex, Bytes: EncodeRecord(header, item.Record, ReadRow(fs, header, count, item.RecordIndex)))).ToList();
        foreach (var (index, bytes) in rows)
        {
            fs.Position = RowPosition(header, index);
            fs.Write(bytes);
        }
    }

    /// <summary>
    /// Names that are not fields of the table are ignored. Several values for one record are
    /// applied in order, so the last one wins.
    /// </summary>
    public static void OverwriteFieldValues(string path, DbfHeader header, IEnumerable<(int RecordIndex, string FieldName, object? Value)> values)
    {
        using var fs = Open(path);
        var count = ReadCount(fs);
        var rows = new Dictionary<int, byte[]>();
        foreach (var (index, fieldName, value) in values)
        {
            var field = header.Fields.FirstOrDefault(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (field is null)
            {
                continue;
            }
            if (!rows.TryGetValue(index, out var row))
            {
                rows[index] = row = ReadRow(fs, header, count, index);
            }
            EncodeField(field, value).CopyTo(row, field.Offset);
        }
        foreach (var (index, row) in rows)
        {
            fs.Position = RowPosition(header, index);
            fs.Write(row);
        }
    }

    /// <summary>Sets the '*' deletion flag; the rows stay in the file.</summary>
    public static void SoftDeleteRecords(string path, DbfHeader header, IEnumerable<int> recordIndexes)
    {
        using var fs = Open(path);
        SoftDelete(fs, header, recordIndexes.ToList());
    }

    /// <summary>
    /// Soft-deletes the old rows, appends the new ones, then calls onWritten. If the write or
    /// onWritten throws, the flags, the record count, the update date and the file end are put
    /// back and the error is rethrown; if that undo fails too, DbfRollbackException is thrown.
    /// </summary>
    public static void ReplaceRecords(string path, DbfHeader header, IReadOnlyCollection<int> oldIndexes, IReadOnlyList<DbfRecord> records, Action onWritten)
    {
        var rows = records.Select(record => EncodeRecord(header, record, null)).ToList();
        var flags = new Dictionary<int, byte>();
        var head = new byte[32];
        long end, length;
        byte[] tail;
        using (var fs = Open(path))
        {
            var count = ReadCount(fs);
            foreach (var index in oldIndexes)
            {
                flags[index] = ReadRow(fs, header, count, index)[0];
            }
            fs.Position = 0;
            fs.ReadExactly(head);
            end = RowPosition(header, count);
            length = fs.Length;
            tail = new byte[Math.Max(0, length - end)];
            fs.Position = Math.Min(end, length);
            fs.ReadExactly(tail);
        }

        try
        {
            using (var fs = Open(path))
            {
                SoftDelete(fs, header, oldIndexes.ToList());
                Append(fs, header, rows);
            }
            onWritten();
        }
        catch (Exception error)
        {
            try
            {
                using var fs = Open(path);
                foreach (var (index, flag) in flags)
                {
                    fs.Position = RowPosition(header, index);
                    fs.WriteByte(flag);
                }
                fs.Position = 0;
                fs.Write(head);
                fs.Position = Math.Min(end, length);
                fs.Write(tail);
                fs.SetLength(length);
            }
            catch (Exception undoError)
            {
                throw new DbfRollbackException(
                    $"Ghi {Path.GetFileName(path)} lỗi ({error.Message}) và không hoàn tác được ({undoError.Message}).",
                    new AggregateException(error, undoError));
            }
            throw;
        }
    }

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

    private static int ReadCount(FileStream fs)
    {
        var bytes = new byte[4];
        fs.Position = 4;
        fs.ReadExactly(bytes);
        return BitConverter.ToInt32(bytes);
    }

    private static long RowPosition(DbfHeader header, int index) =>
        header.HeaderSize + (long)index * header.RecordSize;

    private static byte[] ReadRow(FileStream fs, DbfHeader header, int count, int index)
    {
        if (index < 0 || index >= count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"Dòng {index} ngoài phạm vi {count} dòng của file DBF.");
        }
        var row = new byte[header.RecordSize];
        fs.Position = RowPosition(header, index);
        fs.ReadExactly(row);
        return row;
    }

    private static void SoftDelete(FileStream fs, DbfHeader header, List<int> indexes)
    {
        var count = ReadCount(fs);
        foreach (var index in indexes)
        {
            ReadRow(fs, header, count, index);
        }
        foreach (var index in indexes)
        {
            fs.Position = RowPosition(header, index);
            fs.WriteByte((byte)'*');
        }
    }

    /// <summary>
    /// Rows go after the last counted record, over the old end mark, and a new 0x1A follows them.
    /// The count and the last-update date in the header are then rewritten.
    /// </summary>
    private static void Append(FileStream fs, DbfHeader header, List<byte[]> rows)
    {
        var count = ReadCount(fs);
        fs.Position = RowPosition(header, count);
        foreach (var row in rows)
        {
            fs.Write(row);
        }
        fs.WriteByte(EndOfFile);

        var today = DateTime.Today;
        fs.Position = 1;
        fs.Write([(byte)(today.Year - 1900), (byte)today.Month, (byte)today.Day]);
        fs.Write(BitConverter.GetBytes(count + rows.Count));
    }

    /// <summary>
    /// A new row starts blank (spaces, zero null flags, not deleted); an existing row starts from
    /// its bytes. Only C, N, F, D and L fields are written, null or absent values as blanks.
    /// </summary>
    private static byte[] EncodeRecord(DbfHeader header, DbfRecord record, byte[]? existing)
    {
        var row = existing ?? Enumerable.Repeat((byte)' ', header.RecordSize).ToArray();
        foreach (var field in header.Fields)
        {
            if (field.Type is DbfFieldType.Character or DbfFieldType.Numeric or DbfFieldType.Float or DbfFieldType.Date or DbfFieldType.Logical)
            {
                EncodeField(field, record[field.Name]).CopyTo(row, field.Offset);
            }
            else if (existing is null && field.Type == DbfFieldType.NullFlags)
            {
                Array.Clear(row, field.Offset, field.Length);
            }
        }
        return row;
    }

    private static byte[] EncodeField(DbfField field, object? value)
    {
        var bytes = Enumerable.Repeat((byte)' ', field.Length).ToArray();
        if (value is null)
        {
            return bytes;
        }

        byte[] text;
        var rightAligned = false;
        switch (field.Type)
        {
            case DbfFieldType.Numeric:
            case DbfFieldType.Float:
                // The same text C1MergeService measures: the field's decimals, or the whole part
                // when it has none.
                var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                text = System.Text.Encoding.ASCII.GetBytes(field.Decimals > 0
                    ? number.ToString("F" + field.Decimals, CultureInfo.InvariantCulture)
                    : decimal.Truncate(number).ToString(CultureInfo.InvariantCulture));
                rightAligned = true;
                break;
            case DbfFieldType.Date:
                text = System.Text.Encoding.ASCII.GetBytes(((DateOnly)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                break;
            case DbfFieldType.Logical:
                text = [(byte)((bool)value ? 'T' : 'F')];
                break;
            default:
                text = Tcvn3Encoding.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                break;
        }

        if (text.Length > field.Length)
        {
            throw new ArgumentException($"Giá trị '{value}' dài {text.Length} ký tự, vượt độ rộng {field.Length} của trường {field.Name}.");
        }
        text.CopyTo(bytes, rightAligned ? field.Length - text.Length : 0);
        return bytes;
    }
}

public sealed class DbfRollbackException(string message, Exception inner) : Exception(message, inner);
