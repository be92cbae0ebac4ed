/*
 * Drives DbfWriter through files made by TestDbf and checked with DbfReader, and tests
 * Tcvn3Encoding on its own. The tests cover appending typed values and blanks, and round trips of
 * Vietnamese text through the single-byte encoding. They check that values wider than their field
 * are refused with the file left unchanged, and that soft deletes and field or record overwrites
 * are addressed by physical row index. They also cover ReplaceRecords, which soft-deletes and
 * appends together and runs a callback. If the callback throws, both changes are undone; if the
 * undo itself fails, DbfRollbackException is raised.
 */
using DalraTec.Infrastructure.Dbf;
using DalraTec.Infrastructure.Dbf.Encoding;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Dbf;

public class DbfWriterTests
{
    /// <summary>
    /// Each spec is a name, a type letter and a width with optional decimals: C20 holds 20
    /// characters, N12.2 is a 12-character number with 2 decimals, D is a date and L is a logical
    /// flag.
    /// </summary>
    private const string Fields = "TEN C20, SOTIEN N12.2, SOLUONG N5, NGAY D, COC1 L";

    [Fact]
    public void Appended_rows_read_back_with_their_values()
    {
        using var t = new TempFolder();
        var path = t.File("ps2025.DBF");
        // The rows cover a negative amount, a null date, a field the table lacks ("KHONGCO", which
        // must be ignored) and an entirely empty row.
        TestDbf.Create(path, Fields,
            TestDbf.Row(("TEN", "Bán hàng tiền mặt"), ("SOTIEN", 1234.5m), ("SOLUONG", 7m), ("NGAY", new DateOnly(2025, 3, 9)), ("COC1", true)),
            TestDbf.Row(("TEN", "CÔNG TY Ư Đ"), ("SOTIEN", -0.25m), ("COC1", false)),
            TestDbf.Row(("TEN", "Vie\u0302\u0323t"), ("NGAY", (DateOnly?)null), ("KHONGCO", "x")),
            TestDbf.Row());

        var header = DbfReader.ReadHeader(path);
        var rows = DbfReader.EnumerateRecords(path).ToList();
        Assert.Equal(4, header.RecordCount);
        // Writing stamps the header's last-update date with today's date.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today), header.LastUpdate);
        var bytes = File.ReadAllBytes(path);
        // The file is exactly the header, four fixed-size records and one trailing byte, the dBASE
        // end-of-file marker 0x1A.
        Assert.Equal(header.HeaderSize + 4 * header.RecordSize + 1, bytes.Length);
        Assert.Equal(0x1A, bytes[^1]);

        // Numeric fields of either width read back as decimal, and the L field as a nullable bool.
        Assert.Equal(("Bán hàng tiền mặt", 1234.5m, 7m, new DateOnly(2025, 3, 9), true),
            (rows[0].GetString("TEN"), rows[0].GetDecimal("SOTIEN"), rows[0].GetDecimal("SOLUONG"), rows[0].GetDate("NGAY")!.Value, rows[0].GetBool("COC1")!.Value));
        Assert.Equal(("CÔNG TY Ư Đ", -0.25m, false), (rows[1].GetString("TEN"), rows[1].GetDecimal("SOTIEN"), rows[1].GetBool("COC1")!.Value));
        // A decomposed input is composed first, so "ệ" takes one byte and reads back composed.
        Assert.Equal("Việt", rows[2].GetString("TEN"));
        // Both the explicit null date and the unset one read as null.
        Assert.All(rows.Skip(2), r => Assert.Null(r.GetDate("NGAY")));
        // Blanks: the row is spaces after the flag, and a blank number reads as 0.
        Assert.All(bytes.AsSpan(header.HeaderSize + 3 * header.RecordSize, header.RecordSize).ToArray(), b => Assert.Equal((byte)' ', b));
        Assert.Equal(0m, rows[3].GetDecimal("SOTIEN"));
    }

    [Theory]
    [InlineData("Việt Nam", "56 69 D6 74 20 4E 61 6D")]
    [InlineData("Đường ăn", "A7 AD EA 6E 67 20 A8 6E")]
    [InlineData("ĂÂÊÔƠƯĐ", "A1 A2 A3 A4 A5 A6 A7")]
    [InlineData("ấ ỵ", "CA 20 FE")]
    public void Tcvn3_maps_vietnamese_letters_to_single_bytes(string text, string hex)
    {
        var bytes = Tcvn3Encoding.GetBytes(text);
        // The bytes are compared as upper-case hex pairs separated by spaces, then decoded back to
        // the exact input text.
        Assert.Equal(hex, Convert.ToHexString(bytes).Chunk(2).Select(c => new string(c)).Aggregate((a, b) => a + " " + b));
        Assert.Equal(text, Tcvn3Encoding.GetString(bytes));
    }

    [Theory]
    [InlineData("ẤN", "ấN")]
    [InlineData("Ý KIẾN", "ý KIếN")]
    [InlineData("a\u0301", "á")]
    public void Tcvn3_writes_toned_capitals_and_decomposed_letters_with_the_lower_case_byte(string text, string readBack)
    {
        var bytes = Tcvn3Encoding.GetBytes(text);
        Assert.Equal(readBack.Length, bytes.Length);
        Assert.Equal(readBack, Tcvn3Encoding.GetString(bytes));
    }

    [Fact]
    public void A_value_too_wide_is_refused_and_the_file_is_unchanged()
    {
        using var t = new TempFolder();
        var path = t.File("c12025.DBF");
        var header = TestDbf.Create(path, Fields, TestDbf.Row(("TEN", "A"), ("SOTIEN", 1m)));
        var before = File.ReadAllBytes(path);

        // "Mười hai nghìn đồng lẻ" is 22 letters; the good row before it is not written either.
        Assert.Throws<ArgumentException>(() => DbfWriter.AppendRecords(path, header,
            [TestDbf.Row(("TEN", "B")), TestDbf.Row(("TEN", "Mười hai nghìn đồng lẻ"))]));
        // "-1234567890.50" is 14 characters for N12.2, 123456 is 6 for N5; the first update is not applied either.
        Assert.Throws<ArgumentException>(() => DbfWriter.OverwriteFieldValues(path, header,
            [(0, "TEN", "C"), (0, "SOTIEN", -1234567890.5m)]));
        // 123456 needs six digits, but SOLUONG is N5.
        Assert.Throws<ArgumentException>(() => DbfWriter.OverwriteFieldValues(path, header, [(0, "SOLUONG", 123456m)]));
        // The table has one record, so index 1 is out of range, and index 0 is not deleted either.
        Assert.Throws<ArgumentOutOfRangeException>(() => DbfWriter.SoftDeleteRecords(path, header, [0, 1]));
        // None of the refused calls changed a byte, so each call checks all of its input before
        // writing anything.
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void Soft_delete_and_field_updates_touch_only_their_rows_and_fields()
    {
        using var t = new TempFolder();
        var path = t.File("ps2025.DBF");
        var header = TestDbf.Create(path, Fields + ", GHICHU M10",
            TestDbf.Row(("TEN", "một"), ("SOTIEN", 1m)),
            TestDbf.Row(("TEN", "hai"), ("SOTIEN", 2m)),
            TestDbf.Row(("TEN", "ba"), ("SOTIEN", 3m), ("NGAY", new DateOnly(2025, 1, 2)), ("COC1", true)));
        // A memo block number the reader does not follow; overwrites must keep its bytes.
        var memo = header.Fields.Single(f => f.Name == "GHICHU");
        // File.OpenWrite opens without truncating, so only the bytes at the second record's GHICHU
        // position (header size + one record + field offset) change.
        using (var fs = File.OpenWrite(path))
        {
            fs.Position = header.HeaderSize + header.RecordSize + memo.Offset;
            // A space-padded block number is written straight into the file, bypassing DbfWriter.
            fs.Write("        42"u8);
        }

        // Soft delete sets only the first row's flag by physical index.
        DbfWriter.SoftDeleteRecords(path, header, [0]);
        // Indexes are physical: index 2 is the third row although row 0 is now deleted.
        DbfWriter.OverwriteFieldValues(path, header, [(2, "SOTIEN", 30m), (2, "KHONGCO", 1m)]);
        // The second row is read, edited in memory and written back whole at its physical index 1.
        var second = DbfReader.EnumerateRecords(path).ElementAt(1);
        second["TEN"] = "hai mươi";
        DbfWriter.OverwriteRecords(path, header, [(1, second)]);

        var rows = DbfReader.EnumerateRecords(path).ToList();
        Assert.Equal([true, false, false], rows.Select(r => r.IsDeleted));
        Assert.Equal(("một", 1m), (rows[0].GetString("TEN"), rows[0].GetDecimal("SOTIEN")));
        // The whole-record overwrite leaves the memo field's raw bytes exactly as they were.
        Assert.Equal(("hai mươi", 2m, "        42"), (rows[1].GetString("TEN"), rows[1].GetDecimal("SOTIEN"), (string)rows[1]["GHICHU"]!));
        Assert.Equal(("ba", 30m, new DateOnly(2025, 1, 2), true),
            (rows[2].GetString("TEN"), rows[2].GetDecimal("SOTIEN"), rows[2].GetDate("NGAY")!.Value, rows[2].GetBool("COC1")!.Value));
        // Soft delete leaves the row in place, so the header still counts three records.
        Assert.Equal(3, DbfReader.ReadHeader(path).RecordCount);
    }

    [Fact]
    public void Replace_deletes_the_old_rows_appends_the_new_and_undoes_both_when_the_callback_fails()
    {
        using var t = new TempFolder();
        var path = t.File("ps2025.DBF");
        var header = TestDbf.Create(path, Fields, TestDbf.Row(("TEN", "cũ 1")), TestDbf.Row(("TEN", "giữ")), TestDbf.Row(("TEN", "cũ 2")));
        var before = File.ReadAllBytes(path);

        // Rows 0 and 2 are to be replaced by one new row, and the callback throws.
        var failure = Assert.Throws<InvalidOperationException>(() => DbfWriter.ReplaceRecords(path, header, [0, 2],
            [TestDbf.Row(("TEN", "mới"))], () => throw new InvalidOperationException("callback")));
        // The callback's own exception comes out unchanged, not wrapped.
        Assert.Equal("callback", failure.Message);
        // The undo restored the table byte for byte: the deletion flags are cleared and the
        // appended row is gone.
        Assert.Equal(before, File.ReadAllBytes(path));

        var written = 0;
        DbfWriter.ReplaceRecords(path, header, [0, 2], [TestDbf.Row(("TEN", "mới")), TestDbf.Row(("TEN", "mới 2"))], () => written++);
        // On success the callback runs exactly once.
        Assert.Equal(1, written);
        var rows = DbfReader.EnumerateRecords(path).ToList();
        Assert.Equal(["giữ", "mới", "mới 2"], rows.Where(r => !r.IsDeleted).Select(r => r.GetString("TEN")));
        // The old rows stay in the file marked deleted, so 3 originals + 2 appended = 5 physical
        // rows.
        Assert.Equal(5, rows.Count);
    }

    [Fact]
    public void Replace_reports_a_failed_undo_as_a_rollback_exception()
    {
        using var t = new TempFolder();
        var path = t.File("ps2025.DBF");
        var header = TestDbf.Create(path, Fields, TestDbf.Row(("TEN", "cũ")));

        // The table vanishes inside the callback, so the undo cannot open it.
        var rollback = Assert.Throws<DbfRollbackException>(() => DbfWriter.ReplaceRecords(path, header, [0],
            [TestDbf.Row(("TEN", "mới"))], () => { File.Delete(path); throw new IOException("callback"); }));
        // The rollback exception's message carries the callback's message, so the first failure is
        // not lost.
        Assert.Contains("callback", rollback.Message);
    }
}
