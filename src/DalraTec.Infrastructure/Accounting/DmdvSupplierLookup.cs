/*
 * Builds a case-insensitive map from supplier tax code to supplier name by reading the MSTHUE and
 * DONVI fields of each non-deleted record in a DBF file. A missing file yields an empty lookup.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Danh mục nhà cung cấp by_ad\dmdv.dbf (MSTHUE → DONVI). Dùng tra tên pháp lý
/// theo mã số thuế.
/// </summary>
public sealed class DmdvSupplierLookup
{
    private readonly Dictionary<string, string> _namesByTaxCode = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> NamesByTaxCode => _namesByTaxCode;

    public void Register(string? taxCode, string? name)
    {
        var tax = taxCode?.Trim() ?? string.Empty;
        var supplierName = name?.Trim() ?? string.Empty;
        if (tax.Length == 0 || supplierName.Length == 0) return;
        // Both values are trimmed and must be non-empty; TryAdd keeps the first name seen for a
        // tax code and ignores later duplicates.
        _namesByTaxCode.TryAdd(tax, supplierName);
    }

    public bool TryGetName(string? taxCode, out string name)
        => _namesByTaxCode.TryGetValue(taxCode?.Trim() ?? string.Empty, out name!);

    public static DmdvSupplierLookup Load(string dmdvPath)
    {
        var lookup = new DmdvSupplierLookup();
        if (!File.Exists(dmdvPath)) return lookup;

        foreach (var rec in DbfReader.EnumerateRecords(dmdvPath))
        {
            if (rec.IsDeleted) continue;
            lookup.Register(rec.GetString("MSTHUE"), rec.GetString("DONVI"));
        }

        return lookup;
    }
}
