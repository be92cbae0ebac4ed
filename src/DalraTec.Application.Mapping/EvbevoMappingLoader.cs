/*
 * Reads a JSON mapping file into immutable rule objects and turns each rule into an AccountingRule
 * for one voucher type. EvbevoMappingLoader.Load opens the file and requires a defaultMappings
 * object with phieuThu and phieuChi sections. It builds the phieuChi rule first, because the
 * phieuNhapKho rule falls back to phieuChi's codes when its own section is absent. Optional
 * c1Prefixes and nameAbbreviations objects become case-insensitive string maps. The rule classes
 * hold only init-only data, and their conversion methods copy chosen fields into new
 * AccountingRule instances; the receipt rule has separate bank and cash variants.
 */
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Application.Mapping;

/// <summary>
/// Canonical runtime-side mapping model, loaded from <c>evbevo_mapping.json</c>.
/// Its rules are turned into <see cref="AccountingRule"/> entries via
/// <see cref="PhieuThuRule.ToAccountingRule"/>,
/// <see cref="PhieuChiRule.ToAccountingRule"/> and
/// <see cref="PhieuNhapKhoRule.ToAccountingRule"/>.
/// </summary>
public sealed class EvbevoMapping
{
    public required PhieuThuRule PhieuThu { get; init; }
    public required PhieuChiRule PhieuChi { get; init; }
    public required PhieuNhapKhoRule PhieuNhapKho { get; init; }
    /// <summary>
    /// The loader sets this from PhieuNhapKho.AmountThreshold, so it is 5000000 unless the
    /// phieuNhapKho section supplies a usable amountThreshold.
    /// </summary>
    public required decimal AmountThreshold { get; init; }
    /// <summary>
    /// Keys match case-insensitively, so for keys that are equal under that comparison the last one
    /// in the file wins.
    /// </summary>
    public required IReadOnlyDictionary<string, string> C1Prefixes { get; init; }
    public required IReadOnlyDictionary<string, string> NameAbbreviations { get; init; }
}

/// <summary>
/// Strongly-typed slice of <c>evbevo_mapping.json</c> for the <c>PhieuThu</c> voucher.
/// </summary>
public sealed class PhieuThuRule
{
    public required string Mactu { get; init; }
    public required string InvoiceTypeCode { get; init; }
    public required string DefaultTKNo { get; init; }
    public required string DefaultTKCo { get; init; }
    public required string OutputTaxAccount { get; init; }
    public required string ReceivableAccount { get; init; }
    /// <summary>
    /// These defaults equal the loader's fallbacks, which apply both when the JSON property is
    /// missing and when its value is null.
    /// </summary>
    public string CashAccount { get; init; } = "1111";
    public string BankAccount { get; init; } = "1121";
    public string? GoodsRevenueAccount { get; init; }
    /// <summary>
    /// The loader keeps only the string elements of goodsUnits. It leaves this list empty when the
    /// property is missing or is not an array.
    /// </summary>
    public IReadOnlyList<string> GoodsUnits { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Bank variant: DefaultTKNo and CashOrReceivableAccount both take BankAccount, not the
    /// DefaultTKNo property, so with the defaults both are 1121.
    /// </summary>
    public AccountingRule ToAccountingRule() => new()
    {
        VoucherType = VoucherType.PhieuThu,
        DefaultTKNo = BankAccount,
        DefaultTKCo = DefaultTKCo,
        TaxAccount = OutputTaxAccount,
        CashOrReceivableAccount = BankAccount,
        InvoiceTypeCode = InvoiceTypeCode,
        GoodsRevenueAccount = GoodsRevenueAccount,
        GoodsUnits = GoodsUnits
    };

    /// <summary>
    /// This is the cash variant of the receipt rule. It matches ToAccountingRule except that it
    /// uses PhieuThuTienMat and CashAccount.
    /// </summary>
    public AccountingRule ToCashReceiptRule() => new()
    {
        VoucherType = VoucherType.PhieuThuTienMat,
        DefaultTKNo = CashAccount,
        DefaultTKCo = DefaultTKCo,
        TaxAccount = OutputTaxAccount,
        CashOrReceivableAccount = CashAccount,
        InvoiceTypeCode = InvoiceTypeCode,
        GoodsRevenueAccount = GoodsRevenueAccount,
        GoodsUnits = GoodsUnits
    };
}

public sealed class PhieuChiRule
{
    public required string Mactu { get; init; }
    public required string InvoiceTypeCode { get; init; }
    public string? InvoiceTypeCodeNoTax { get; init; }
    public required string DefaultTKNo { get; init; }
    public required string DefaultTKCo { get; init; }
    public required string InputTaxAccount { get; init; }
    public required string CashAccount { get; init; }

    /// <summary>
    /// Copies the payment fields one to one, with CashAccount becoming CashOrReceivableAccount;
    /// InvoiceTypeCodeNoTax stays null when the file omits it.
    /// </summary>
    public AccountingRule ToAccountingRule() => new()
    {
        VoucherType = VoucherType.PhieuChi,
        DefaultTKNo = DefaultTKNo,
        DefaultTKCo = DefaultTKCo,
        TaxAccount = InputTaxAccount,
        CashOrReceivableAccount = CashAccount,
        InvoiceTypeCode = InvoiceTypeCode,
        InvoiceTypeCodeNoTax = InvoiceTypeCodeNoTax
    };
}

/// <summary>
/// Load builds this rule either from the optional phieuNhapKho section or from the phieuChi-based
/// fallback.
/// </summary>
public sealed class PhieuNhapKhoRule
{
    public required string Mactu { get; init; }
    public required string InvoiceTypeCode { get; init; }
    public string? InvoiceTypeCodeNoTax { get; init; }
    public required string DefaultTKNo { get; init; }
    public required string DefaultTKCo { get; init; }
    public required string InputTaxAccount { get; init; }
    /// <summary>
    /// Filled from the phieuNhapKho section's cashAccount key, or set to 331 when that section is
    /// absent.
    /// </summary>
    public required string CreditAccount { get; init; }
    /// <summary>
    /// Taken from amountThreshold only when that property exists and its number fits a decimal;
    /// otherwise it is 5000000.
    /// </summary>
    public required decimal AmountThreshold { get; init; }

    /// <summary>
    /// AmountThreshold is not carried into the AccountingRule; the loader exposes it through
    /// EvbevoMapping.AmountThreshold instead.
    /// </summary>
    public AccountingRule ToAccountingRule() => new()
    {
        VoucherType = VoucherType.PhieuNhapKho,
        DefaultTKNo = DefaultTKNo,
        DefaultTKCo = DefaultTKCo,
        TaxAccount = InputTaxAccount,
        CashOrReceivableAccount = CreditAccount,
        InvoiceTypeCode = InvoiceTypeCode,
        InvoiceTypeCodeNoTax = InvoiceTypeCodeNoTax
    };
}

/// <summary>
/// Loads <c>evbevo_mapping.json</c> into a strongly-typed mapping model.
/// It fails fast (throws) on a missing or malformed file so the app does not
/// start with broken accounting configuration.
/// </summary>
public static class EvbevoMappingLoader
{
    /// <summary>
    /// Throws FileNotFoundException for a missing path, JsonException for malformed JSON, and
    /// InvalidOperationException when defaultMappings is missing. GetProperty throws
    /// KeyNotFoundException for a missing phieuThu or phieuChi section, or a missing required key.
    /// GetString throws InvalidOperationException when a required value is neither a string nor
    /// null.
    /// </summary>
    public static EvbevoMapping Load(string jsonPath)
    {
        if (!File.Exists(jsonPath))
        {
            throw new FileNotFoundException($"Mapping file not found: {jsonPath}");
        }

        using var stream = File.OpenRead(jsonPath);
        // The document is disposed when Load returns, so every value is copied out as strings,
        // decimals or lists first; no JsonElement may outlive it.
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        if (!root.TryGetProperty("defaultMappings", out var defaults))
        {
            throw new InvalidOperationException("evbevo_mapping.json missing 'defaultMappings' section");
        }

        var pt = defaults.GetProperty("phieuThu");
        var pc = defaults.GetProperty("phieuChi");
        // Only phieuNhapKho is optional; phieuThu and phieuChi throw above if absent.
        var hasPhieuNhapKho = defaults.TryGetProperty("phieuNhapKho", out var pnk);

        // A missing c1Prefixes section, or one that is not a JSON object, leaves the map empty
        // rather than failing.
        var prefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (defaults.TryGetProperty("c1Prefixes", out var prefixSection) &&
            prefixSection.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in prefixSection.EnumerateObject())
            {
                // A key beginning with an underscore, such as "_note", never enters the map, and
                // values of any kind other than string are skipped.
                if (p.Name.StartsWith('_')) continue;
                if (p.Value.ValueKind == JsonValueKind.String)
                    prefixes[p.Name] = p.Value.GetString() ?? string.Empty;
            }
        }

        var abbrevs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (defaults.TryGetProperty("nameAbbreviations", out var abbreviationSection) &&
            abbreviationSection.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in abbreviationSection.EnumerateObject())
            {
                if (p.Name.StartsWith('_')) continue;
                if (p.Value.ValueKind == JsonValueKind.String)
                    abbrevs[p.Name] = p.Value.GetString() ?? string.Empty;
            }
        }

        // Built before phieuNhapKho because the fallback rule below copies its invoice codes,
        // debit account and input tax account.
        var phieuChi = new PhieuChiRule
        {
            Mactu = pc.GetProperty("mactu").GetString()!,
            InvoiceTypeCode = pc.GetProperty("invoiceTypeCode").GetString()!,
            InvoiceTypeCodeNoTax = pc.TryGetProperty("invoiceTypeCodeNoTax", out var pcNoTax)
                ? pcNoTax.GetString()
                : null,
            DefaultTKNo = pc.GetProperty("defaultTKNo").GetString()!,
            DefaultTKCo = pc.GetProperty("defaultTKCo").GetString()!,
            InputTaxAccount = pc.GetProperty("inputTaxAccount").GetString()!,
            CashAccount = pc.GetProperty("cashAccount").GetString()!
        };

        // The phieuNhapKho mapping is optional; without it the rule reuses the
        // phieuChi codes and credits the payable account 331.
        var phieuNhapKho = hasPhieuNhapKho
            ? new PhieuNhapKhoRule
            {
                Mactu = pnk.GetProperty("mactu").GetString()!,
                InvoiceTypeCode = pnk.GetProperty("invoiceTypeCode").GetString()!,
                InvoiceTypeCodeNoTax = pnk.TryGetProperty("invoiceTypeCodeNoTax", out var pnkNoTax)
                    ? pnkNoTax.GetString()
                    : null,
                DefaultTKNo = pnk.GetProperty("defaultTKNo").GetString()!,
                DefaultTKCo = pnk.GetProperty("defaultTKCo").GetString()!,
                InputTaxAccount = pnk.GetProperty("inputTaxAccount").GetString()!,
                CreditAccount = pnk.GetProperty("cashAccount").GetString()!,
                AmountThreshold = pnk.TryGetProperty("amountThreshold", out var thr) && thr.TryGetDecimal(out var thrVal)
                    ? thrVal
                    : 5000000m
            }
            : new PhieuNhapKhoRule
            {
                Mactu = "05",
                InvoiceTypeCode = phieuChi.InvoiceTypeCode,
                InvoiceTypeCodeNoTax = phieuChi.InvoiceTypeCodeNoTax,
                DefaultTKNo = phieuChi.DefaultTKNo,
                DefaultTKCo = "331",
                InputTaxAccount = phieuChi.InputTaxAccount,
                CreditAccount = "331",
                AmountThreshold = 5000000m
            };

        // GoodsUnits calls ToList so the elements are read now, while doc is still open; a lazy
        // query would enumerate a disposed document later. For example, when the phieuNhapKho
        // section is missing, the top-level AmountThreshold is 5000000, the same as
        // phieuNhapKho's.
        return new EvbevoMapping
        {
            PhieuThu = new PhieuThuRule
            {
                Mactu = pt.GetProperty("mactu").GetString()!,
                InvoiceTypeCode = pt.GetProperty("invoiceTypeCode").GetString()!,
                DefaultTKNo = pt.GetProperty("defaultTKNo").GetString()!,
                DefaultTKCo = pt.GetProperty("defaultTKCo").GetString()!,
                OutputTaxAccount = pt.GetProperty("outputTaxAccount").GetString()!,
                ReceivableAccount = pt.GetProperty("receivableAccount").GetString()!,
                CashAccount = pt.TryGetProperty("cashAccount", out var ca) ? ca.GetString() ?? "1111" : "1111",
                BankAccount = pt.TryGetProperty("bankAccount", out var ba) ? ba.GetString() ?? "1121" : "1121",
                GoodsRevenueAccount = pt.TryGetProperty("goodsRevenueAccount", out var gra)
                    ? gra.GetString()
                    : null,
                GoodsUnits = pt.TryGetProperty("goodsUnits", out var gu) && gu.ValueKind == JsonValueKind.Array
                    ? gu.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList()
                    : Array.Empty<string>()
            },
            PhieuChi = phieuChi,
            PhieuNhapKho = phieuNhapKho,
            AmountThreshold = phieuNhapKho.AmountThreshold,
            C1Prefixes = prefixes,
            NameAbbreviations = abbrevs
        };
    }
}
