/*
 * Builds the fixtures the tests in this folder share: ps and c1 DBF rows through TestDbf, a SQLite
 * staging database holding synced invoices, accounting vouchers with their lines, and a reader
 * that pulls sheet names and cell text out of xlsx bytes. Ps fills each of the fourteen columns
 * declared in PsFields, so a ps file must be created with that layout. AddInvoice needs a context
 * from Staging. Sheet reads workbook.xml and one worksheet part straight from the zip, with no
 * spreadsheet library.
 */
using System.IO.Compression;
using System.Xml.Linq;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Data;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Tests.Support;
using Microsoft.EntityFrameworkCore;

namespace DalraTec.Tests.Gtgt;

/// <summary>The staging database, ps/c1 tables and workbook reading the tests of this folder share.</summary>
internal static class GtgtData
{
    /// <summary>
    /// dBase layout of the ps table: a name, a type letter and a width per column, with N12.3 and
    /// N15.2 keeping three and two decimals.
    /// </summary>
    public const string PsFields = "MACTU C2, CTGS C5, SOCT1 C7, NGAYGS D, SOHD C10, XERI C10, MSTHUE C14, TKNO C6, TKCO C6, "
        + "C1NO C12, C1CO C12, MATHANG C40, SOLUONG N12.3, SOTIEN N15.2";

    /// <summary>
    /// The defaults give a row of CTGS 1, number 0000001, empty accounts and zero amounts, so a
    /// test passes only the fields its case depends on; c1No and c1Co carry the detail code on the
    /// debit or the credit side.
    /// </summary>
    public static DbfRecord Ps(string mactu, DateOnly day, string tkNo = "", string tkCo = "", decimal amount = 0m,
        string c1No = "", string c1Co = "", string item = "", decimal qty = 0m, string ctgs = "1", string soCt1 = "0000001",
        string sohd = "", string xeri = "", string mst = "")
        => TestDbf.Row(("MACTU", mactu), ("CTGS", ctgs), ("SOCT1", soCt1), ("NGAYGS", day), ("SOHD", sohd), ("XERI", xeri),
            ("MSTHUE", mst), ("TKNO", tkNo), ("TKCO", tkCo), ("C1NO", c1No), ("C1CO", c1Co), ("MATHANG", item),
            ("SOLUONG", qty), ("SOTIEN", amount));

    /// <summary>
    /// One c1 detail row: a code under an account, with its name and its unit, which is kg unless
    /// one is given.
    /// </summary>
    public static DbfRecord C1(string account, string code, string name, string unit = "kg")
        => TestDbf.Row(("MATK", account), ("MAC1", code), ("TENC1", name), ("DVT", unit));

    public static void CreateC1(string path, params DbfRecord[] rows) => TestDbf.Create(path, "MATK C6, MAC1 C12, TENC1 C40, DVT C10", rows);

    public static StagingDbContext Staging(string path)
    {
        // Each call opens a new context on the SQLite file at path, and the caller disposes it.
        var db = new StagingDbContext(new DbContextOptionsBuilder<StagingDbContext>().UseSqlite($"Data Source={path}").Options);
        // EnsureCreated builds the schema on first use and leaves an existing database as it is.
        db.Database.EnsureCreated();
        return db;
    }

    /// <summary>One synced invoice with its lines; the partner is the seller of a purchase, the buyer of a sale.</summary>
    public static long AddInvoice(StagingDbContext db, InvoiceDirection dir, string number, DateTime date, decimal totalTax,
        string partnerTax, params InvoiceLine[] lines)
    {
        // Each invoice gets its own sync job and raw record, so it is stored with the chain a real
        // sync would create.
        var job = new InvoiceSyncJob { Direction = dir };
        // The company's side always gets the fixed tax code 0312345678 and the partner gets
        // partnerTax: for a purchase the partner is the Seller, for a sale the Buyer.
        var header = new InvoiceHeader
        {
            InvoiceRaw = new InvoiceRaw { SyncJob = job, Direction = dir }, Direction = dir, InvoiceNumber = number,
            InvoiceSymbol = "C25TAA", InvoiceDate = date, TotalTaxAmount = totalTax,
            Seller = new InvoiceSeller { TaxCode = dir == InvoiceDirection.Purchase ? partnerTax : "0312345678" },
            Buyer = new InvoiceBuyer { TaxCode = dir == InvoiceDirection.Sales ? partnerTax : "0312345678" },
            Lines = lines,
        };
        db.InvoiceHeaders.Add(header);
        // SaveChanges assigns the generated Id, which is returned for vouchers to point at through
        // SourceInvoiceHeaderId.
        db.SaveChanges();
        return header.Id;
    }

    public static InvoiceLine Line(string name, decimal amount, decimal? rate, decimal? tax = null)
        => new() { ItemName = name, Amount = amount, TaxRate = rate, TaxAmount = tax };

    /// <summary>
    /// Month is two-digit text: 5 May 2025 gives Year 2025 and Month "05", and NgayGhiSo and
    /// NgayCt1 both take the same date.
    /// </summary>
    public static AccountingVoucher Voucher(long invoiceId, VoucherType type, string number, string partnerTax, DateOnly date,
        params VoucherLine[] lines)
    {
        var v = new AccountingVoucher
        {
            SourceInvoiceHeaderId = invoiceId, VoucherType = type, Year = date.Year, Month = date.ToString("MM"), NgayGhiSo = date,
            NgayCt1 = date, CustomerName = "", CustomerAddress = "", CustomerTaxCode = partnerTax, InvoiceNumber = number,
            InvoiceSymbol = "C25TBB", InvoiceDate = date,
        };
        v.Lines.AddRange(lines);
        return v;
    }

    /// <summary>
    /// Every line credits account 331; tax sets IsTaxLine, and included is null unless given.
    /// </summary>
    public static VoucherLine VLine(string item, string tkNo, decimal amount, decimal? rate, string c1No = "",
        bool tax = false, decimal? included = null)
        => new() { ItemName = item, TKNo = tkNo, TKCo = "331", C1No = c1No, Amount = amount, TaxRate = rate, IsTaxLine = tax, IncludedTaxAmount = included };

    /// <summary>Sheet names in workbook order, and the cells of sheet n (1-based), gaps filled with "".</summary>
    public static (List<string> Names, List<List<string>> Rows) Sheet(byte[] xlsx, int n)
    {
        // The SpreadsheetML main namespace, under which the sheet, row and c elements are looked
        // up.
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        // Names come from the sheet elements of workbook.xml in document order.
        var names = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open())
            .Descendants(x + "sheet").Select(s => s.Attribute("name")!.Value).ToList();
        // n picks the part named sheet{n}.xml, not the n-th entry of names.
        var rows = XDocument.Load(zip.GetEntry($"xl/worksheets/sheet{n}.xml")!.Open()).Descendants(x + "row").Select(r =>
        {
            var cells = new List<string>();
            // A cell's column is taken from the first letter of its reference: for C4, C minus A
            // is 2, so blanks pad the list to two entries before the value goes in. Only the first
            // letter counts, so this fits sheets that stop at column Z, and no blanks follow the
            // last cell.
            foreach (var c in r.Elements(x + "c"))
            {
                while (cells.Count < c.Attribute("r")!.Value[0] - 'A') cells.Add("");
                // c.Value joins all the text under the cell element, as it is written in the part.
                cells.Add(c.Value);
            }
            return cells;
        }).ToList();
        return (names, rows);
    }
}
