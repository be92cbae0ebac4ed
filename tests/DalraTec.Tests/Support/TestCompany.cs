using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Data;
using DalraTec.Infrastructure.Dbf;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DalraTec.Tests.Support;

/// <summary>
/// A temporary EVBEVO company data folder for one year, with the tables the voucher jobs read and
/// write, all empty except svar.DBF (one row, GHTSOSACH 1 = chứng từ ghi sổ). File names are spelt
/// as the code builds them: ps{year}.DBF, c1{year}.DBF, c2{year}.DBF, tk{year}.DBF, DB{year}.DBF,
/// DMDV.DBF, dmhd.DBF, svar.DBF, dmct{year}.DBF.
/// </summary>
public sealed class TestCompany : IDisposable
{
    /// <summary>The fields VoucherCommitService writes and the PS readers read.</summary>
    public const string PsFields = "MACTU C2, THANG C2, NGAYGS D, CTGS C6, SOCT1 C7, NGAYCT1 D, SOCT2 C10, NGAYCT2 D, "
        + "HOTEN2 C40, DONVI2 C80, HOTEN1 C80, DONVI1 C120, DGIAIVN C90, TKNO C10, TKCO C10, C1NO C10, C2NO C10, "
        + "C1CO C10, C2CO C10, SOLUONG N15.3, DONGIA N17.2, SOTIEN N17.2, MAHD C3, XERI C12, SOHD C12, NGAYHD D, "
        + "DONVI C80, DIACHI C120, MSTHUE C14, MATHANG C60, PSMARK N1";
    public const string C1Fields = "MATK C10, MAC1 C10, TENC1 C60, MSTHUE C14, DIACHI C120, DVT C10, TYGIA N10.2, COC2 L, "
        + "MAKHO C6, TONC N15.3, DONGIAC N17.2, DUNO N17.2, DUCO N17.2";
    public const string C2Fields = "MATK C10, MAC1 C10, MAC2 C10, TENC2 C60, DVT C10, TON N15.3, DONGIA N17.2, TONC N15.3";
    public const string TkFields = "MATK C10, TENTK C60, TINHCHAT N1, COC1 L";
    public const string DbFields = "MANHOM C10, MATK C10, TENTK C60";
    public const string DmdvFields = "DONVI C80, DIACHI C120, MSTHUE C14";
    public const string DmhdFields = "MAHD C3, LOAIHD C60";
    public const string SvarFields = "GHTSOSACH N1";
    public const string DmctFields = "MACTU C2, TENCT C40, TKCO C10";

    private readonly TempFolder _folder = new();

    public TestCompany(int year = 2025)
    {
        Year = year;
        TestDbf.Create(Ps, PsFields);
        TestDbf.Create(C1, C1Fields);
        TestDbf.Create(C2, C2Fields);
        TestDbf.Create(Tk, TkFields);
        TestDbf.Create(Db, DbFields);
        TestDbf.Create(Dmdv, DmdvFields);
        TestDbf.Create(Dmhd, DmhdFields);
        TestDbf.Create(Svar, SvarFields, TestDbf.Row(("GHTSOSACH", 1m)));
        TestDbf.Create(Dmct, DmctFields);
    }

    public int Year { get; }
    public string Path => _folder.Path;
    public string File(string name) => _folder.File(name);
    public string Ps => File($"ps{Year}.DBF");
    public string C1 => File($"c1{Year}.DBF");
    public string C2 => File($"c2{Year}.DBF");
    public string Tk => File($"tk{Year}.DBF");
    public string Db => File($"DB{Year}.DBF");
    public string Dmdv => File("DMDV.DBF");
    public string Dmhd => File("dmhd.DBF");
    public string Svar => File("svar.DBF");
    public string Dmct => File($"dmct{Year}.DBF");

    /// <summary>Appends rows to one of the tables (a path above).</summary>
    public TestCompany Add(string table, params DbfRecord[] rows)
    {
        DbfWriter.AppendRecords(table, DbfReader.ReadHeader(table), rows);
        return this;
    }

    /// <summary>tk rows: TINHCHAT 2 = party C1, 3/4 = item C1; COC1 the account's own C1 flag.</summary>
    public TestCompany Accounts(params (string Tk, int TinhChat, bool CoC1)[] rows) =>
        Add(Tk, rows.Select(r => TestDbf.Row(("MATK", r.Tk), ("TENTK", "TK " + r.Tk), ("TINHCHAT", (decimal)r.TinhChat), ("COC1", r.CoC1))).ToArray());

    public TestCompany C1Codes(params (string Tk, string Code, string Name)[] rows) =>
        Add(C1, rows.Select(r => TestDbf.Row(("MATK", r.Tk), ("MAC1", r.Code), ("TENC1", r.Name), ("TYGIA", 1m))).ToArray());

    /// <summary>dmhd rows: invoice-type codes (V01, V02 ...).</summary>
    public TestCompany InvoiceTypes(params string[] codes) =>
        Add(Dmhd, codes.Select(code => TestDbf.Row(("MAHD", code), ("LOAIHD", "Loại " + code))).ToArray());

    /// <summary>The live (not deleted) rows of a table.</summary>
    public List<DbfRecord> Rows(string table) => DbfReader.EnumerateRecords(table).Where(r => !r.IsDeleted).ToList();

    public void Dispose() => _folder.Dispose();
}

/// <summary>
/// A temporary staging SQLite database (EnsureCreated), with invoices stored as the sync stores
/// them: a sync job, the raw record, the header with seller and buyer, its lines and one tax row
/// per rate.
/// </summary>
public sealed class TestStaging : IDisposable
{
    /// <summary>The company's own tax code, the other party of every invoice.</summary>
    public const string OwnTaxCode = "0319999999";

    private readonly TempFolder _folder = new();

    public TestStaging()
    {
        using var db = Open();
        db.Database.EnsureCreated();
    }

    public string DbPath => _folder.File("staging.db");

    public StagingDbContext Open() =>
        new(new DbContextOptionsBuilder<StagingDbContext>().UseSqlite($"Data Source={DbPath}").Options);

    /// <summary>One invoice; items at their VAT rate (8 = 8%), tax rounded per line.</summary>
    public InvoiceHeader AddInvoice(InvoiceDirection direction, string symbol, string number, DateTime date,
        string partnerTaxCode, string partnerName, params (string Name, string Unit, decimal Quantity, decimal Price, decimal TaxRate)[] items)
    {
        var lines = items.Select((item, i) => new InvoiceLine
        {
            LineNumber = i + 1, ItemName = item.Name, Unit = item.Unit, Quantity = item.Quantity, UnitPrice = item.Price,
            Amount = item.Quantity * item.Price, TaxRate = item.TaxRate,
            TaxAmount = Math.Round(item.Quantity * item.Price * item.TaxRate / 100m, MidpointRounding.AwayFromZero),
        }).ToList();
        foreach (var line in lines) line.AmountAfterTax = line.Amount + line.TaxAmount;
        var net = lines.Sum(l => l.Amount);
        var tax = lines.Sum(l => l.TaxAmount!.Value);
        var uuid = $"{direction}-{symbol}-{number}";
        var partner = (TaxCode: partnerTaxCode, Name: partnerName, Address: "Số 1 Lê Lợi, Quận 1, TP HCM");
        var own = (TaxCode: OwnTaxCode, Name: "CÔNG TY TNHH THỬ NGHIỆM", Address: "Số 9 Nguyễn Huệ, Quận 1, TP HCM");
        var (seller, buyer) = direction == InvoiceDirection.Purchase ? (partner, own) : (own, partner);
        var header = new InvoiceHeader
        {
            Direction = direction, InvoiceUuid = uuid, InvoiceSymbol = symbol, InvoiceNumber = number, InvoiceDate = date,
            TotalAmountBeforeTax = net, TotalTaxAmount = tax, TotalAmount = net + tax, CurrencyCode = "VND",
            Status = InvoiceStatus.Downloaded,
            InvoiceRaw = new InvoiceRaw
            {
                SyncJob = new InvoiceSyncJob { DateFrom = date.Date, DateTo = date.Date, Direction = direction, Status = SyncStatus.Completed },
                Direction = direction, InvoiceUuid = uuid, InvoiceNumber = number, InvoiceSymbol = symbol, InvoiceDate = date, IsParsed = true,
            },
            Seller = new InvoiceSeller { TaxCode = seller.TaxCode, CompanyName = seller.Name, Address = seller.Address },
            Buyer = new InvoiceBuyer { TaxCode = buyer.TaxCode, CompanyName = buyer.Name, Address = buyer.Address },
            Lines = lines,
            Taxes = lines.GroupBy(l => l.TaxRate!.Value).Select(g => new InvoiceTax
            {
                TaxRate = g.Key, TaxableAmount = g.Sum(l => l.Amount), TaxAmount = g.Sum(l => l.TaxAmount!.Value),
            }).ToList(),
        };
        using var db = Open();
        db.InvoiceHeaders.Add(header);
        db.SaveChanges();
        return header;
    }

    /// <summary>The headers of one direction with everything Generate reads, in Id order.</summary>
    public List<InvoiceHeader> Invoices(InvoiceDirection direction)
    {
        using var db = Open();
        return db.InvoiceHeaders.AsNoTracking().Where(h => h.Direction == direction).OrderBy(h => h.Id)
            .Include(h => h.InvoiceRaw).Include(h => h.Seller).Include(h => h.Buyer).Include(h => h.Lines).Include(h => h.Taxes)
            .ToList();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        _folder.Dispose();
    }
}
