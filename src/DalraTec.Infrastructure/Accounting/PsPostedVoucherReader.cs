/*
 * Rebuilds accounting vouchers from rows already posted in a DBF file. Posted rows are matched to
 * generated vouchers by invoice key (number, symbol, tax code) and an allowed MACTU code. Matching
 * rows are grouped by posting date, CTGS and SOCT1, and per invoice the group that ends latest in
 * the file replaces the generated voucher's header and lines. Restore loads code configuration and
 * feeds Build, which groups rows and calls RestoreVoucher per invoice. Posted rows are paired with
 * generated lines by normalized item name, then by tax/non-tax position, so line metadata can
 * carry over.
 */
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public static class PsPostedVoucherReader
{
    /// <summary>
    /// Filter used only when Build gets neither allowedCodes nor roles; it holds the same four
    /// codes VoucherTypeFromMactu maps.
    /// </summary>
    private static readonly IReadOnlySet<string> SupportedMactu = new HashSet<string>(StringComparer.Ordinal)
    {
        "01", "02", "05", "08"
    };

    /// <summary>
    /// Vouchers has one entry per generated voucher in input order, either restored or the
    /// generated one unchanged; RestoredInvoiceIds holds the SourceInvoiceHeaderId of each replaced
    /// voucher.
    /// </summary>
    public sealed record RestoreResult(
        IReadOnlyList<AccountingVoucher> Vouchers,
        IReadOnlySet<long> RestoredInvoiceIds);

    public static RestoreResult Restore(
        string psPath,
        IReadOnlyList<AccountingVoucher> generatedVouchers,
        bool preferPostedAmounts = false)
    {
        IReadOnlyDictionary<string, VoucherType>? roles = null;
        IReadOnlySet<string>? allowedCodes = null;
        // Configuration is read only when there are vouchers, using the first voucher's year for
        // the whole batch.
        if (generatedVouchers.Count > 0)
        {
            // GetDirectoryName returns null for a root or bare path, so the current directory is
            // used then.
            var dir = Path.GetDirectoryName(psPath) ?? ".";
            var year = generatedVouchers[0].Year;
            roles = VoucherCodeConfiguration.Roles(dir, year);
            // Sales source codes join the role codes here, so rows with those codes pass the
            // filter even though they have no role and get their type from the fixed mapping or
            // the generated voucher.
            allowedCodes = roles.Keys
                .Concat(VoucherCodeConfiguration.SalesSourceCodes(dir, year))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // A missing file yields no records, so every generated voucher comes back unchanged with
        // an empty id set.
        return Build(
            File.Exists(psPath) ? DbfReader.EnumerateRecords(psPath) : Enumerable.Empty<DbfRecord>(),
            generatedVouchers,
            preferPostedAmounts,
            roles,
            allowedCodes);
    }

    /// <summary>
    /// Filter precedence: allowedCodes when given, otherwise the keys of roles, otherwise the fixed
    /// SupportedMactu set.
    /// </summary>
    public static RestoreResult Build(
        IEnumerable<DbfRecord> psRecords,
        IReadOnlyList<AccountingVoucher> generatedVouchers,
        bool preferPostedAmounts = false,
        IReadOnlyDictionary<string, VoucherType>? roles = null,
        IReadOnlySet<string>? allowedCodes = null)
    {
        if (generatedVouchers.Count == 0)
        {
            return new RestoreResult(Array.Empty<AccountingVoucher>(), new HashSet<long>());
        }

        var generatedInvoiceKeys = generatedVouchers
            .Select(v => InvoiceKey(v.InvoiceNumber, v.InvoiceSymbol, v.CustomerTaxCode))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<string, PsGroup>(StringComparer.OrdinalIgnoreCase);
        // Counts every record, including deleted and filtered ones, so it is the record's position
        // in the file; each loop path increments it once.
        var recordIndex = 0;
        foreach (var record in psRecords)
        {
            if (record.IsDeleted) { recordIndex++; continue; }

            var invoiceKey = InvoiceKey(record.GetString("SOHD"), record.GetString("XERI"), record.GetString("MSTHUE"));
            var mactu = record.GetString("MACTU").Trim();
            var allowed = allowedCodes != null ? allowedCodes.Contains(mactu) :
                roles != null ? roles.ContainsKey(mactu) : SupportedMactu.Contains(mactu);
            if (!generatedInvoiceKeys.Contains(invoiceKey)
                || !allowed)
            {
                recordIndex++;
                continue;
            }

            // Rows with no posting date get an empty date part and share a group.
            var date = record.GetDate("NGAYGS")?.ToString("yyyyMMdd") ?? string.Empty;
            // Two rows of the same invoice and MACTU but different CTGS or SOCT1 land in separate
            // groups, which is how repeated postings of one invoice are told apart.
            var groupKey = $"{invoiceKey}|{mactu}|{date}|{record.GetString("CTGS").Trim()}|{record.GetString("SOCT1").Trim()}";
            if (!groups.TryGetValue(groupKey, out var group))
            {
                group = new PsGroup { InvoiceKey = invoiceKey };
                groups[groupKey] = group;
            }

            group.Records.Add(record);
            // Because records arrive in file order, this ends as the position of the group's
            // latest row.
            group.LastRecordIndex = recordIndex;
            recordIndex++;
        }

        // Only one group per invoice survives: the one whose last row is latest. Example: group A
        // has rows at positions 3 and 10, group B at 7, so A is kept and B ignored.
        var groupedByInvoice = groups.Values
            .GroupBy(g => g.InvoiceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(x => x.LastRecordIndex).Last(),
                StringComparer.OrdinalIgnoreCase);

        var restoredInvoiceIds = new HashSet<long>();
        var restored = new List<AccountingVoucher>(generatedVouchers.Count);
        foreach (var generated in generatedVouchers)
        {
            var key = InvoiceKey(generated.InvoiceNumber, generated.InvoiceSymbol, generated.CustomerTaxCode);
            // Invoices with no surviving group keep the generated voucher as it is.
            if (!groupedByInvoice.TryGetValue(key, out var group) || group.Records.Count == 0)
            {
                restored.Add(generated);
                continue;
            }

            restored.Add(RestoreVoucher(generated, group.Records, preferPostedAmounts, roles));
            restoredInvoiceIds.Add(generated.SourceInvoiceHeaderId);
        }

        return new RestoreResult(restored, restoredInvoiceIds);
    }

    /// <summary>
    /// Header fields come from the first posted row with generated values as fallback; one line is
    /// built per posted row, borrowing data from a paired generated line where one is found.
    /// </summary>
    private static AccountingVoucher RestoreVoucher(
        AccountingVoucher generated,
        IReadOnlyList<DbfRecord> records,
        bool preferPostedAmounts,
        IReadOnlyDictionary<string, VoucherType>? roles)
    {
        var first = records[0];

        // When the PS tax-line split differs from the generated lines, the PS amounts are authoritative.
        var psHasSplitTaxLines = records.Any(IsTaxRecord);
        var generatedHasTaxLines = generated.Lines.Any(line => line.IsTaxLine);
        // Example: the generated voucher has no tax line but a posted row credits 333, so every
        // line takes its SOTIEN.
        var restorePostedAmounts = preferPostedAmounts || psHasSplitTaxLines != generatedHasTaxLines;

        // With a role map present, configured codes restore like any other; a null map keeps the fixed set.
        var mactu = first.GetString("MACTU").Trim();
        // Type comes from the role map first, then the fixed code mapping, then the generated
        // voucher's type.
        var voucherType = roles != null && roles.TryGetValue(mactu, out var t)
            ? t
            : VoucherTypeFromMactu(mactu) ?? generated.VoucherType;

        // MactuOverride stays null when the code equals the type's default code, and otherwise
        // keeps the posted code so a configured code survives.
        var restored = new AccountingVoucher
        {
            SourceInvoiceHeaderId = generated.SourceInvoiceHeaderId,
            VoucherType = voucherType,
            MactuOverride = mactu == voucherType.ToMactu() ? null : mactu,
            Year = generated.Year,
            Month = ValueOr(first.GetString("THANG"), generated.Month),
            NgayGhiSo = first.GetDate("NGAYGS") ?? generated.NgayGhiSo,
            Ctgs = ValueOr(first.GetString("CTGS"), generated.Ctgs),
            SoCt1 = ValueOr(first.GetString("SOCT1"), generated.SoCt1),
            NgayCt1 = first.GetDate("NGAYCT1") ?? generated.NgayCt1,
            CustomerName = FirstNonEmpty(first.GetString("HOTEN1"), first.GetString("DONVI"), generated.CustomerName),
            CustomerAddress = FirstNonEmpty(first.GetString("DONVI1"), first.GetString("DIACHI"), generated.CustomerAddress),
            InvoicePartnerName = generated.InvoicePartnerName,
            InvoicePartnerAddress = generated.InvoicePartnerAddress,
            CustomerTaxCode = ValueOr(first.GetString("MSTHUE"), generated.CustomerTaxCode),
            InvoiceTypeCode = ValueOr(first.GetString("MAHD"), generated.InvoiceTypeCode),
            InvoiceTypeSource = string.IsNullOrWhiteSpace(first.GetString("MAHD"))
                ? generated.InvoiceTypeSource
                : InvoiceTypeCodeSource.Posted,
            DefaultInvoiceTypeCode = generated.DefaultInvoiceTypeCode,
            DefaultInvoiceTypeSource = generated.DefaultInvoiceTypeSource,
            InvoiceSymbol = ValueOr(first.GetString("XERI"), generated.InvoiceSymbol),
            InvoiceNumber = ValueOr(first.GetString("SOHD"), generated.InvoiceNumber),
            InvoiceDate = first.GetDate("NGAYHD") ?? generated.InvoiceDate,
            InvoiceTotalAmount = generated.InvoiceTotalAmount,
            InvoiceAmountBeforeTax = generated.InvoiceAmountBeforeTax,
            InvoiceTaxAmount = generated.InvoiceTaxAmount,
            // Trust the already-posted DBF amounts — including rows split by tax category.
            VatIncludedInGoods = generated.VatIncludedInGoods && !psHasSplitTaxLines,
            PreviousHachToanCount = generated.PreviousHachToanCount,
            Status = VoucherStatus.Reviewed
        };
        // Tax breakdowns are not read from the DBF; the generated ones are kept.
        restored.TaxBreakdowns.AddRange(generated.TaxBreakdowns);

        // Each generated line carries its original index so it can be consumed at most once; the
        // index keeps every tuple distinct for Remove.
        var candidates = generated.Lines
            .Select((line, index) => (Line: line, Index: index))
            .ToList();

        foreach (var record in records)
        {
            var match = MatchGeneratedLine(record, candidates);
            if (match is not null) { candidates.Remove((match.Value.Line, match.Value.Index)); }

            var source = match?.Line;
            // Unmatched rows are classified from their own accounts and item name.
            var isTaxLine = source?.IsTaxLine ?? IsTaxRecord(record);
            var quantity = record.GetDecimal("SOLUONG");
            // Unmatched rows count as exact so they take the posted SOTIEN.
            var restoredExactLine = match is null || match.Value.IsExactItemMatch;
            // Example: a positional match with generated amount 1,000 and posted 1,100 keeps 1,000
            // unless posted amounts are forced.
            var amount = restorePostedAmounts || restoredExactLine
                ? record.GetDecimal("SOTIEN")
                : source?.Amount ?? record.GetDecimal("SOTIEN");
            // Example: amount 1,100 and quantity 10 give 110; tax lines, unmatched rows and zero
            // quantity use the posted DONGIA instead.
            var unitPrice = source is not null && !isTaxLine && quantity != 0m
                ? amount / quantity
                : record.GetDecimal("DONGIA");
            var itemName = record.GetString("MATHANG").Trim();
            var description = record.GetString("DGIAIVN").Trim();

            // A non-tax line is treated as grouped when its item or description starts with the
            // grouping prefix, or when quantity and unit price are zero but the amount is not.
            var line = new VoucherLine
            {
                Description = description,
                PurchaseReceipt = new PurchaseReceipt(
                    record.GetString("SOCT2").Trim(),
                    record.GetDate("NGAYCT2"),
                    record.GetString("HOTEN2").Trim(),
                    record.GetString("DONVI2").Trim()),
                TKNo = record.GetString("TKNO").Trim(),
                TKCo = record.GetString("TKCO").Trim(),
                C1No = record.GetString("C1NO").Trim(),
                C2No = record.GetString("C2NO").Trim(),
                C1Co = record.GetString("C1CO").Trim(),
                C2Co = record.GetString("C2CO").Trim(),
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = amount,
                // A lost exact-line match cannot retain the old header tax's per-line allocation.
                IncludedTaxAmount = source is not null && !restoredExactLine && !isTaxLine && restored.VatIncludedInGoods
                    ? source.IncludedTaxAmount
                    : null,
                ItemName = itemName,
                IsGroupedLine = !isTaxLine && (
                    itemName.StartsWith("Gộp mặt hàng", StringComparison.OrdinalIgnoreCase)
                    || description.StartsWith("Hạch toán gộp HĐ", StringComparison.OrdinalIgnoreCase)
                    || quantity == 0m && unitPrice == 0m && amount != 0m),
                IsTaxLine = isTaxLine,
                TaxRate = source?.TaxRate,
                TkNoSource = TkSuggestionSource.None,
                IsOverridden = true
            };
            // Only positional matches copy unit, stock and pick metadata; exact matches and
            // unmatched rows leave these at their defaults.
            if (source is not null && !restoredExactLine)
            {
                line.Unit = source.Unit;
                line.InvoiceQuantity = source.InvoiceQuantity;
                line.InvoiceUnit = source.InvoiceUnit;
                line.UnitFlag = source.UnitFlag;
                line.StockStatus = source.StockStatus;
                line.IsRevenueLine = source.IsRevenueLine;
                line.IsItemPickLine = source.IsItemPickLine;
                line.IsDebitC1PickLine = source.IsDebitC1PickLine;
                line.IsCreditC1PickLine = source.IsCreditC1PickLine;
                line.RevenueCandidates = source.RevenueCandidates;
                line.C1CoCandidates = source.C1CoCandidates;
            }
            restored.Lines.Add(line);
        }

        // Purchase vouchers take the first non-empty receipt found across lines, in posted row
        // order.
        if (restored.VoucherType.IsPurchase())
        {
            var purchaseReceipt = restored.Lines
                .Select(line => line.PurchaseReceipt)
                .FirstOrDefault(value => !value.IsEmpty);
            if (purchaseReceipt is not null)
            {
                restored.SetPurchaseReceipt(purchaseReceipt);
            }
        }

        return restored;
    }

    private readonly record struct GeneratedLineMatch(VoucherLine Line, int Index, bool IsExactItemMatch);

    /// <summary>
    /// Tries a normalized item-name match first, marked exact, then falls back to the first
    /// remaining candidate with the same tax flag; null when neither exists.
    /// </summary>
    private static GeneratedLineMatch? MatchGeneratedLine(
        DbfRecord record,
        IReadOnlyList<(VoucherLine Line, int Index)> candidates)
    {
        if (candidates.Count == 0) { return null; }

        var itemKey = C1ExistingLookup.NormalizeName(record.GetString("MATHANG"));
        // An empty normalized name skips the name match and goes straight to the positional
        // fallback.
        if (itemKey.Length > 0)
        {
            var item = candidates.FirstOrDefault(x =>
                C1ExistingLookup.NormalizeName(x.Line.ItemName) == itemKey);
            // FirstOrDefault on a tuple returns a default with a null Line, which serves as the
            // not-found test.
            if (item.Line is not null)
            {
                return new GeneratedLineMatch(item.Line, item.Index, true);
            }
        }

        // Invoice descriptions can legitimately differ from workbook item codes. Preserve the old
        // tax/nontax pairing as a positional fallback instead of reporting every such line as missing.
        var isTax = IsTaxRecord(record);
        var fallback = candidates.FirstOrDefault(x => x.Line.IsTaxLine == isTax);
        return fallback.Line is null ? null : new GeneratedLineMatch(fallback.Line, fallback.Index, false);
    }

    /// <summary>
    /// A row is tax when its normalized item name contains the VAT label, its debit account starts
    /// with 133, or its credit account starts with 333.
    /// </summary>
    private static bool IsTaxRecord(DbfRecord record)
    {
        var itemName = C1ExistingLookup.NormalizeName(record.GetString("MATHANG"));
        var debit = record.GetString("TKNO").Trim();
        var credit = record.GetString("TKCO").Trim();
        return itemName.Contains("THUẾ GTGT", StringComparison.OrdinalIgnoreCase)
               || debit.StartsWith("133", StringComparison.Ordinal)
               || credit.StartsWith("333", StringComparison.Ordinal);
    }

    /// <summary>
    /// Delegates to PsInvoiceVoucherDeleter.KeyOf so keys built here and there agree.
    /// </summary>
    private static string InvoiceKey(string invoiceNumber, string invoiceSymbol, string taxCode)
        => PsInvoiceVoucherDeleter.KeyOf(invoiceNumber, invoiceSymbol, taxCode);

    private static VoucherType? VoucherTypeFromMactu(string? mactu)
        => mactu?.Trim() switch
        {
            "01" => VoucherType.PhieuThuTienMat,
            "02" => VoucherType.PhieuChi,
            "05" => VoucherType.PhieuNhapKho,
            "08" => VoucherType.PhieuThu,
            _ => null
        };

    /// <summary>
    /// Only the value is trimmed; the fallback is returned unchanged.
    /// </summary>
    private static string ValueOr(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    /// <summary>
    /// Holds the posted rows of one grouping key in file order, plus the position of its latest
    /// row.
    /// </summary>
    private sealed class PsGroup
    {
        public required string InvoiceKey { get; init; }

        public int LastRecordIndex { get; set; }

        public List<DbfRecord> Records { get; } = new();
    }
}
