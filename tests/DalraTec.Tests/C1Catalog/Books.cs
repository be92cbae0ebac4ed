/*
 * Builds the company-year DBF tables the C1 tests read and write: field lists for the c1, ps, tk,
 * DB and c2 tables, row helpers that fill the fields each test needs, and lookups over the live
 * records of a written file. Table writes a file into a TempFolder and returns its path, which the
 * tests then pass to the services.
 */
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.C1Catalog;

/// <summary>The c1/ps/tk/DB/c2 tables of a company year, with the fields the C1 jobs read and write.</summary>
internal static class Books
{
    /// <summary>
    /// Field specs use dBase types: C is character with its width, N numeric as width.decimals, D a
    /// date and L a logical.
    /// </summary>
    public const string C1 = "MATK C10, MAC1 C8, TENC1 C40, DVT C10, MAKHO C8, MSTHUE C14, TON N15.3, DONGIA N15.2, "
        + "TONC N15.3, DONGIAC N15.2, DUNO N15.0, DUCO N15.0, DUNOC N15.0, TYGIA N8.2, COC2 L";
    public const string Ps = "MACTU C2, SOCT1 C8, NGAYGS D, NGAYHD D, SOHD C10, XERI C10, MSTHUE C14, TKNO C10, TKCO C10, "
        + "C1NO C8, C1CO C8, C2NO C8, C2CO C8, MATHANG C40, SOLUONG N15.3, SOTIEN N15.0";
    public const string Tk = "MATK C10, TENTK C40, TINHCHAT N1, COC1 L";
    public const string Db = "MANHOM C10, MATK C10, TENTK C40";
    public const string C2 = "MATK C10, MAC1 C8, MAC2 C8, TENC2 C40, DVT C10, TON N15.3, DONGIA N15.2, TONC N15.3";

    public static string Table(TempFolder dir, string name, string fields, params DbfRecord[] rows)
    {
        var path = dir.File(name);
        TestDbf.Create(path, fields, rows);
        return path;
    }

    /// <summary>
    /// Fields not named here, such as MAKHO, DONGIAC, TYGIA or COC2, are left unset in the row.
    /// </summary>
    public static DbfRecord Item(string tk, string code, string name, string dvt = "cái",
        decimal ton = 0m, decimal gia = 0m, decimal tonc = 0m, decimal duno = 0m) =>
        TestDbf.Row(("MATK", tk), ("MAC1", code), ("TENC1", name), ("DVT", dvt),
            ("TON", ton), ("DONGIA", gia), ("TONC", tonc), ("DUNO", duno));

    /// <summary>
    /// SOCT1 is always "0001" and NGAYGS and NGAYHD share one date; XERI, MSTHUE, C2NO and C1 codes
    /// beyond those given stay unset.
    /// </summary>
    public static DbfRecord Post(string mactu, string tkNo, string c1No, string tkCo, string c1Co,
        decimal qty, decimal amount, DateOnly date, string item = "", string sohd = "", string c2Co = "") =>
        TestDbf.Row(("MACTU", mactu), ("SOCT1", "0001"), ("NGAYGS", date), ("NGAYHD", date), ("SOHD", sohd),
            ("TKNO", tkNo), ("TKCO", tkCo), ("C1NO", c1No), ("C1CO", c1Co), ("C2CO", c2Co),
            ("MATHANG", item), ("SOLUONG", qty), ("SOTIEN", amount));

    /// <summary>
    /// TINHCHAT is numeric, so the int is passed as a decimal.
    /// </summary>
    public static DbfRecord Account(string account, bool coC1, int tinhChat = 0) =>
        TestDbf.Row(("MATK", account), ("TENTK", "TK " + account), ("TINHCHAT", (decimal)tinhChat), ("COC1", coC1));

    public static DbfRecord Group(string group, string account) =>
        TestDbf.Row(("MANHOM", group), ("MATK", account), ("TENTK", "TK " + account));

    /// <summary>
    /// Soft-deleted records are skipped, so positions in this list differ from physical record
    /// indexes once anything is deleted.
    /// </summary>
    public static List<DbfRecord> Live(string path) =>
        DbfReader.EnumerateRecords(path).Where(r => !r.IsDeleted).ToList();

    /// <summary>
    /// Both fields are trimmed before comparing, and Single throws unless exactly one live row
    /// matches.
    /// </summary>
    public static DbfRecord Find(string path, string tk, string code) =>
        Live(path).Single(r => r.GetString("MATK").Trim() == tk && r.GetString("MAC1").Trim() == code);
}
