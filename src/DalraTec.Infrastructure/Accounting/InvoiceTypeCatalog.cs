/*
 * Loads invoice-type codes and names from a company's dmhd.DBF and checks the codes used by
 * accounting vouchers against them. Load reads the file once into a code-sorted list that the
 * instance then only reads. Require, SetVoucherCode and FillNames match codes without regard to
 * case and accept a code only when exactly one entry matches. ValidateVouchers also limits code
 * length to the width of the MAHD character field in the given ps file.
 */
using System.Text;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed record InvoiceTypeCatalogEntry(string Code, string Name)
{
    public override string ToString()
    {
        // A blank name shows just the code.
        return string.IsNullOrWhiteSpace(Name) ? Code : Code + " — " + Name;
    }
}

public sealed class InvoiceTypeCatalog
{
    public IReadOnlyList<InvoiceTypeCatalogEntry> Entries { get; }

    private InvoiceTypeCatalog(IReadOnlyList<InvoiceTypeCatalogEntry> entries)
    {
        Entries = entries;
    }

    public static InvoiceTypeCatalog Load(string folder)
    {
        // The file name is matched ignoring case, so dmhd.dbf also qualifies. A missing folder
        // ends in the same FileNotFoundException as a missing file.
        var path = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).FirstOrDefault(file => Path.GetFileName(file).Equals("dmhd.DBF", StringComparison.OrdinalIgnoreCase))
            : null;
        if (path == null)
        {
            throw new FileNotFoundException("Không tìm thấy danh mục loại hóa đơn dmhd.DBF của công ty.");
        }

        var header = DbfReader.ReadHeader(path);
        // MAHD must be a character field, while LOAIHD may be any type.
        if (!header.Fields.Any(field => field.Name.Equals("MAHD", StringComparison.OrdinalIgnoreCase) && field.Type == DbfFieldType.Character)
            || !header.Fields.Any(field => field.Name.Equals("LOAIHD", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Danh mục dmhd.DBF thiếu trường MAHD hoặc LOAIHD.");
        }

        // Deleted records and blank codes are dropped. Duplicate codes are kept, which is why the
        // lookups below reject a code that matches more than one entry.
        var entries = DbfReader.EnumerateRecords(path)
            .Where(row => !row.IsDeleted && !string.IsNullOrWhiteSpace(row.GetString("MAHD")))
            .Select(row => new InvoiceTypeCatalogEntry(
                row.GetString("MAHD").Trim(),
                row.GetString("LOAIHD").Trim()))
            .OrderBy(entry => entry.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new InvoiceTypeCatalog(entries);
    }

    public InvoiceTypeCatalogEntry Require(string code, int? maxLength = null)
    {
        // code?.Trim() keeps the comparison from failing on null, and a null or blank code is
        // still rejected by the check below. Entry codes were already trimmed by Load.
        var matches = Entries.Where(entry => entry.Code.Equals(code?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (string.IsNullOrWhiteSpace(code) || matches.Count != 1)
        {
            throw new InvalidOperationException(
                "Mã loại hóa đơn '" + code + "' không tồn tại duy nhất trong danh mục EVBEVO. Hãy chọn lại mã hoặc tải lại danh mục.");
        }

        var entry = matches[0];
        // Rejects a code wider than the target MAHD column: a 4-character code against a width of
        // 3 throws.
        if (maxLength.HasValue && entry.Code.Length > maxLength.Value)
        {
            throw new InvalidOperationException(
                $"Mã loại hóa đơn '{entry.Code}' vượt quá {maxLength.Value} ký tự của trường MAHD trong sổ năm đang ghi.");
        }

        return entry;
    }

    public static int ReadPsCodeLength(string psPath)
    {
        // A missing MAHD field, or one that is not a character field, ends in
        // InvalidDataException. The returned width is what ValidateVouchers passes to Require as
        // maxLength.
        var field = DbfReader.ReadHeader(psPath).Fields
            .SingleOrDefault(field => field.Name.Equals("MAHD", StringComparison.OrdinalIgnoreCase)
                && field.Type == DbfFieldType.Character)
            ?? throw new InvalidDataException("Sổ phát sinh thiếu trường MAHD kiểu ký tự.");
        return field.Length;
    }

    /// <summary>
    /// Files are read only when at least one voucher is not PhieuXuatKho, so a batch of only those
    /// vouchers never touches dmhd or ps.
    /// </summary>
    public static void ValidateVouchers(string folder, string psPath, IReadOnlyList<AccountingVoucher> vouchers)
    {
        var checkedVouchers = vouchers.Where(voucher => voucher.VoucherType != VoucherType.PhieuXuatKho).ToList();
        if (checkedVouchers.Count == 0)
        {
            return;
        }

        var catalog = Load(folder);
        var maxLength = ReadPsCodeLength(psPath);
        // Checking stops at the first voucher whose code fails.
        foreach (var voucher in checkedVouchers)
        {
            try
            {
                catalog.Require(voucher.InvoiceTypeCode, maxLength);
            }
            catch (InvalidOperationException error)
            {
                // Prefixes the invoice number and keeps the original error as the inner exception.
                throw new InvalidOperationException("HĐ " + voucher.InvoiceNumber + ": " + error.Message, error);
            }
        }
    }

    public void SetVoucherCode(AccountingVoucher voucher, string code, InvoiceTypeCodeSource source, int? maxLength = null)
    {
        // Require runs first, so a failed lookup leaves the voucher unchanged. The stored code
        // takes the catalog's casing and trimming, not the input's.
        var entry = Require(code, maxLength);
        voucher.InvoiceTypeCode = entry.Code;
        voucher.InvoiceTypeSource = source;
        voucher.InvoiceTypeName = entry.Name;
    }

    public void FillNames(IEnumerable<AccountingVoucher> vouchers)
    {
        foreach (var voucher in vouchers)
        {
            var match = Entries.Where(entry => entry.Code.Equals(voucher.InvoiceTypeCode, StringComparison.OrdinalIgnoreCase)).ToList();
            // Unlike Require, this never throws. A missing or duplicated code gets a fixed message
            // in place of its name.
            voucher.InvoiceTypeName = match.Count == 1 ? match[0].Name : "Mã không có hoặc bị trùng trong danh mục";
        }
    }
}
