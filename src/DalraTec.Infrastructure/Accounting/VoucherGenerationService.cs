/*
 * Turns parsed e-invoices into accounting vouchers, one per invoice and in input order. Each
 * voucher gets one line per goods row, plus one VAT line per non-zero tax breakdown unless VAT is
 * folded into goods. BuildVoucher first reads the raw GDT JSON to mark line nature and to patch
 * discount rows; these are changes to the invoice entity itself. It then reconciles per-rate tax
 * totals with the header. For purchases that fold VAT into goods or carry discount rows, it
 * spreads tax and discounts across the goods lines. Last, it picks debit and credit accounts and
 * C1 codes line by line. Inconsistent amounts raise InvalidDataException, which ends the whole
 * call.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Has no fields; all results come from Generate's arguments and the static helpers below.
/// </summary>
public sealed class VoucherGenerationService
{
    /// <summary>
    /// The lookup stores are optional, and each null one just turns off the step that would use it.
    /// Null prefix and abbreviation maps become empty case-insensitive dictionaries, so later
    /// TryGetValue calls need no null checks. Nothing is caught here, so an InvalidDataException
    /// from one invoice's allocation aborts the whole batch.
    /// </summary>
    public IReadOnlyList<AccountingVoucher> Generate(
        IReadOnlyList<InvoiceHeader> invoices,
        AccountingRule rule,
        int year,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        C1ExistingLookup c1Lookup,
        IReadOnlyDictionary<string, string>? c1Prefixes = null,
        IReadOnlyDictionary<string, string>? nameAbbreviations = null,
        PsHistoryAccountLookup? psHistory = null,
        UnitRuleStore? unitRules = null,
        C1DvtLookup? c1Dvt = null,
        CompanyAccountRuleStore? companyRules = null,
        RevenueC1MapStore? revenueMap = null,
        IReadOnlyDictionary<string, C1StockLookup>? revenueLookups = null,
        CompanyAccountRuleStore? companyCreditRules = null,
        RevenueC1MapStore? purchaseMap = null,
        IReadOnlyDictionary<string, C1StockLookup>? purchaseLookups = null,
        bool vatIncludedInPurchaseGoods = false,
        CompanyAccountingSettings? companySettings = null,
        DmdvSupplierLookup? suppliers = null)
    {
        c1Prefixes ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        nameAbbreviations ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Vouchers are added in the same order as the invoices.
        var result = new List<AccountingVoucher>(invoices.Count);
        foreach (var inv in invoices)
        {
            result.Add(BuildVoucher(inv, rule, year, tkLookup, c1Lookup, c1Prefixes, nameAbbreviations, psHistory, unitRules, c1Dvt, companyRules, revenueMap, revenueLookups, companyCreditRules, purchaseMap, purchaseLookups, vatIncludedInPurchaseGoods, companySettings, suppliers));
        }
        return result;
    }

    private static AccountingVoucher BuildVoucher(InvoiceHeader inv, AccountingRule rule, int year,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup, C1ExistingLookup c1Lookup,
        IReadOnlyDictionary<string, string> c1Prefixes, IReadOnlyDictionary<string, string> nameAbbreviations,
        PsHistoryAccountLookup? psHistory, UnitRuleStore? unitRules, C1DvtLookup? c1Dvt, CompanyAccountRuleStore? companyRules,
        RevenueC1MapStore? revenueMap, IReadOnlyDictionary<string, C1StockLookup>? revenueLookups, CompanyAccountRuleStore? companyCreditRules,
        RevenueC1MapStore? purchaseMap, IReadOnlyDictionary<string, C1StockLookup>? purchaseLookups, bool vatIncludedInPurchaseGoods,
        CompanyAccountingSettings? companySettings, DmdvSupplierLookup? suppliers)
    {
        // Must run before anything reads the lines, because it sets GdtLineNature (which
        // IsDiscountLine prefers) and can zero Amount on discount rows. Every amount sum below
        // depends on it.
        PopulateGdtLineNature(inv);

        var invoiceDate = DateOnly.FromDateTime(inv.InvoiceDate);
        // Posting date always equals the invoice date.
        var postingDate = invoiceDate;

        var customerName = ResolveCustomerName(inv, rule.VoucherType, nameAbbreviations);
        var customerTaxCode = ResolveTaxCode(inv, rule.VoucherType);
        // For purchases, a supplier directory name found by seller tax code replaces the cased and
        // abbreviated invoice name. InvoicePartnerName below still keeps the raw invoice name.
        if (rule.VoucherType.IsPurchase() && suppliers?.TryGetName(customerTaxCode, out var supplierName) == true)
        {
            customerName = supplierName;
        }

        // The allocation arrays are indexed in this order, so the same list must be passed to the
        // allocator and used in the line loop.
        var orderedLines = inv.Lines.OrderBy(l => l.LineNumber).ToList();
        var includeVatInGoods = vatIncludedInPurchaseGoods && rule.VoucherType.IsPurchase();
        // Discount rows get special handling only on purchase vouchers; on sales they stay as
        // negative lines.
        var hasPurchaseDiscount = rule.VoucherType.IsPurchase() && orderedLines.Any(IsDiscountLine);
        var taxBreakdowns = BuildTaxBreakdowns(inv);
        // Allocation needs breakdowns that add up exactly to the header TotalTaxAmount. Example:
        // breakdowns 8% = 800 and 10% = 1000 with a header of 1801 make the 10% entry 1001.
        // BuildTaxBreakdowns always returns at least one entry, so the index is valid.
        if ((includeVatInGoods || hasPurchaseDiscount) && inv.TotalTaxAmount != 0m)
        {
            var difference = inv.TotalTaxAmount - taxBreakdowns.Sum(x => x.TaxAmount);
            if (difference != 0m)
            {
                var index = taxBreakdowns.FindLastIndex(x => x.TaxRate.HasValue);
                if (index < 0) index = taxBreakdowns.Count - 1;
                taxBreakdowns[index] = taxBreakdowns[index] with { TaxAmount = taxBreakdowns[index].TaxAmount + difference };
            }
        }
        var totalTax = taxBreakdowns.Sum(x => x.TaxAmount);
        // grossAllocation is set only when VAT goes into goods. With discounts alone, each line's
        // net after discount is its allocated gross minus its allocated tax. Example: goods 1000,
        // discount 100, 10% VAT gives gross 990 and tax 90, so the net is 900.
        var purchaseAllocation = includeVatInGoods || hasPurchaseDiscount ? AllocatePurchaseGrossAmounts(inv, orderedLines, taxBreakdowns, totalTax) : null;
        var grossAllocation = includeVatInGoods ? purchaseAllocation : null;
        var discountedNetAmounts = hasPurchaseDiscount && !includeVatInGoods
            ? Enumerable.Range(0, orderedLines.Count).Select(i => purchaseAllocation!.Amounts[i] - purchaseAllocation.Taxes[i]).ToArray()
            : null;
        // The no-tax type code is used only when the reconciled tax is zero and the rule defines
        // one. Only codes from the Mapping source go through normalization.
        var useNoTaxTypeCode = totalTax == 0m && !string.IsNullOrEmpty(rule.InvoiceTypeCodeNoTax);
        var voucherTypeCode = useNoTaxTypeCode ? rule.InvoiceTypeCodeNoTax : rule.InvoiceTypeCode;
        var voucherTypeCodeSource = useNoTaxTypeCode ? rule.InvoiceTypeNoTaxSource : rule.InvoiceTypeSource;
        if (voucherTypeCodeSource == InvoiceTypeCodeSource.Mapping)
            voucherTypeCode = PurchaseInvoiceTypeCode.Normalize(rule.VoucherType, voucherTypeCode, totalTax);

        // Month is zero-padded ("03"). Invoice symbol and number are cut to 12 characters.
        var voucher = new AccountingVoucher
        {
            SourceInvoiceHeaderId = inv.Id,
            VoucherType = rule.VoucherType,
            Year = year,
            Month = inv.InvoiceDate.Month.ToString("D2"),
            NgayGhiSo = postingDate,
            NgayCt1 = invoiceDate,
            CustomerName = customerName,
            CustomerAddress = ResolveCustomerAddress(inv, rule.VoucherType, nameAbbreviations),
            InvoicePartnerName = rule.VoucherType.IsPurchase() ? inv.Seller?.CompanyName ?? inv.Seller?.Name ?? string.Empty : inv.BuyerDisplayName,
            InvoicePartnerAddress = rule.VoucherType.IsPurchase() ? inv.Seller?.Address ?? string.Empty : inv.Buyer?.Address ?? string.Empty,
            CustomerTaxCode = customerTaxCode,
            InvoiceTypeCode = voucherTypeCode,
            InvoiceTypeSource = voucherTypeCodeSource,
            DefaultInvoiceTypeCode = voucherTypeCode,
            DefaultInvoiceTypeSource = voucherTypeCodeSource,
            InvoiceSymbol = Truncate(inv.InvoiceSymbol ?? string.Empty, 12),
            InvoiceNumber = Truncate(inv.InvoiceNumber, 12),
            InvoiceDate = invoiceDate,
            InvoiceTotalAmount = inv.TotalAmount,
            InvoiceAmountBeforeTax = ComputeTotalBeforeTax(inv, totalTax),
            InvoiceTaxAmount = totalTax,
            VatIncludedInGoods = includeVatInGoods,
        };

        voucher.TaxBreakdowns.AddRange(taxBreakdowns);
        var description = BuildDescription(rule.VoucherType, inv);
        // Purchases credit the cash or payable account, shared by goods and tax lines. Sales start
        // from DefaultTKCo, and each line may change it below.
        var creditCo = rule.VoucherType.IsPurchase() ? rule.CashOrReceivableAccount : rule.DefaultTKCo;
        // Only purchase vouchers let a company mapping by tax code replace the credit account.
        // The replacement applies to goods and tax lines alike.
        if (rule.VoucherType.IsPurchase() &&
            companyCreditRules?.TryGet(customerTaxCode, out var mappedCreditTk) == true &&
            !string.IsNullOrWhiteSpace(mappedCreditTk))
        {
            creditCo = mappedCreditTk;
        }

        // For purchases with discounts, the discount rows are skipped because their amounts were
        // already spread into the goods lines' nets.
        for (var lineIndex = 0; lineIndex < orderedLines.Count; lineIndex++)
        {
            var line = orderedLines[lineIndex];
            if (hasPurchaseDiscount && IsDiscountLine(line)) continue;

            // Amount precedence: allocated gross (VAT included), then discounted net, then the
            // line's signed raw amount.
            var lineAmount = grossAllocation?.Amounts[lineIndex]
                             ?? (discountedNetAmounts != null ? discountedNetAmounts[lineIndex] : SignedLineAmount(line));
            var itemName = VietnameseCasing.ToProperCase(line.ItemName);

            string tkNo;
            TkSuggestionSource tkNoSource = default;

            // Purchase debit account priority: company rule by seller tax code, then history by
            // cased item name, then the rule default. Sales always debit cash or receivable, and
            // tkNoSource stays default.
            if (rule.VoucherType.IsPurchase())
            {
                if (companyRules != null && companyRules.TryGet(customerTaxCode, out var coMapped) && !string.IsNullOrEmpty(coMapped))
                {
                    tkNo = coMapped;
                    tkNoSource = TkSuggestionSource.CompanyRule;
                }
                else if (psHistory != null && psHistory.TryGetAccount(itemName, out var historyTk) && !string.IsNullOrEmpty(historyTk))
                {
                    tkNo = historyTk;
                    tkNoSource = TkSuggestionSource.History;
                }
                else
                {
                    tkNo = rule.DefaultTKNo;
                    tkNoSource = TkSuggestionSource.DefaultNoHistory;
                }
            }
            else
            {
                tkNo = rule.CashOrReceivableAccount;
            }

            // InvoiceQuantity and InvoiceUnit keep the invoice values; quantity and unit may be
            // converted below.
            var invoiceQuantity = line.Quantity;
            var invoiceUnit = line.Unit ?? string.Empty;
            var quantity = invoiceQuantity;
            var unit = invoiceUnit;
            var unitFlag = UnitFlag.None;

            // Price uses the unit the invoice reported, before any unit mapping
            // rewrites the unit below. Discount lines can have zero quantity.
            var unitPrice = IsDiscountLine(line) && quantity != 0 ? lineAmount / quantity : line.UnitPrice;

            if (rule.VoucherType.IsPurchase())
            {
                // The rule is looked up by the raw item name. It applies only when its FromUnit
                // matches the invoice unit (trimmed, case-insensitive) and Factor is positive.
                // Example: 2 units with Factor 24 become quantity 48 in ToUnit.
                if (unitRules != null &&
                    unitRules.TryGet(line.ItemName, out var unitRule) &&
                    unitRule.Factor > 0m &&
                    string.Equals((unitRule.FromUnit ?? string.Empty).Trim(), invoiceUnit.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    quantity = invoiceQuantity * unitRule.Factor;
                    unit = unitRule.ToUnit;
                }
                else
                {
                    // C1 master has a different unit for this item than the invoice
                    // sent and no unit rule covers the gap; let the user decide.
                    if (c1Dvt != null &&
                        c1Dvt.TryGetUnit(line.ItemName, out var c1Unit) &&
                        !string.IsNullOrEmpty(invoiceUnit) &&
                        !string.Equals(c1Unit.Trim(), invoiceUnit.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Only flags the line; quantity and unit stay as invoiced.
                        unitFlag = UnitFlag.NeedsReview;
                    }
                }

                // The purchase price comes from the final amount and quantity. Example: 480000
                // over a converted 48 gives 10000. In VAT-included mode this is therefore a gross
                // price. Zero quantity falls back to the invoice price.
                unitPrice = quantity != 0 ? lineAmount / quantity : line.UnitPrice;
            }

            // TKCo: default for the voucher type, overridden by the goods revenue
            // account and the revenue lookups when this is a sales invoice.
            var tkCo = creditCo;

            // A sales line whose invoice unit is listed in GoodsUnits moves to the goods revenue
            // account.
            if (!rule.VoucherType.IsPurchase() &&
                !string.IsNullOrEmpty(rule.GoodsRevenueAccount) &&
                IsGoodsUnit(invoiceUnit, rule.GoodsUnits))
            {
                tkCo = rule.GoodsRevenueAccount;
            }

            if (!rule.VoucherType.IsPurchase())
            {
                // The resolver gets the current choice and both rule defaults, and its result is
                // the final credit account for the sales line.
                tkCo = RevenueC1Resolver.ResolveAccount(
                    itemName,
                    tkCo,
                    rule.DefaultTKCo,
                    rule.GoodsRevenueAccount,
                    revenueLookups,
                    revenueMap);
            }

            // IncludedTaxAmount is set only in VAT-included mode. The unit is normalized against
            // the C1 master's distinct units when those are available.
            var vl = new VoucherLine
            {
                Description = description,
                TKNo = tkNo,
                TKCo = tkCo,
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = lineAmount,
                IncludedTaxAmount = grossAllocation?.Taxes[lineIndex],
                ItemName = itemName,
                IsTaxLine = false,
                TaxRate = NormalizeTaxRate(line.TaxRate),
                TkNoSource = tkNoSource,
                Unit = UnitNormalizer.Normalize(unit, c1Dvt?.DistinctUnits),
                InvoiceQuantity = invoiceQuantity,
                InvoiceUnit = invoiceUnit,
                UnitFlag = unitFlag,
            };

            // Fills C1 codes from the account settings first, so the revenue and selectable steps
            // below can overwrite them. On PhieuThu, the debit C1 of a selectable account is
            // skipped and left to ConfigureSelectableDebitC1.
            AssignC1(vl, tkLookup, customerName, customerTaxCode, itemName, line.ItemCode, c1Lookup, c1Prefixes, companySettings, rule.VoucherType == VoucherType.PhieuThu);

            if (!rule.VoucherType.IsPurchase())
            {
                // Looked up by the final TKCo, so a goods revenue override changes which stock
                // list is searched.
                C1StockLookup? revenueLookup = revenueLookups != null && revenueLookups.TryGetValue(vl.TKCo, out var rl) ? rl : null;
                // Overwrites any C1Co that AssignC1 set, and the same candidate list feeds both
                // pickers.
                var resolvedC1 = RevenueC1Resolver.Resolve(itemName, revenueLookup, revenueMap);
                vl.IsRevenueLine = true;
                vl.RevenueCandidates = resolvedC1.Candidates;
                vl.C1CoCandidates = resolvedC1.Candidates;
                vl.C1Co = resolvedC1.Code;
                vl.StockStatus = StockStatus.None;
            }
            else if (purchaseLookups != null && !vl.IsTaxLine &&
                     tkLookup.TryGetValue(vl.TKNo, out var debitInfo) && debitInfo.RequiresC1ForPosting && !debitInfo.C1IsParty)
            {
                // Applies when the debit account needs a C1 that is not a party code. C1No is
                // replaced by a match against that account's stock list and purchaseMap.
                C1StockLookup? debitLookup = purchaseLookups != null && purchaseLookups.TryGetValue(vl.TKNo, out var debitStock) ? debitStock : null;
                var resolvedC1 = RevenueC1Resolver.Resolve(itemName, debitLookup, purchaseMap);
                vl.IsItemPickLine = true;
                vl.RevenueCandidates = resolvedC1.Candidates;
                vl.C1No = resolvedC1.Code;
            }

            // Runs last so that, on selectable accounts, the user-pick setup wins over AssignC1.
            // The credit setup acts only on purchases, the debit setup only on PhieuThu.
            ConfigureSelectableCreditC1(vl, voucher, rule, tkLookup, revenueLookups);
            ConfigureSelectableDebitC1(vl, rule, tkLookup, revenueLookups);

            voucher.Lines.Add(vl);
        }

        // Purchases debit the tax account and credit creditCo, including any company mapping.
        // Sales debit cash or receivable and credit the tax account. The label reads like "Thuế
        // GTGT 10%", or KCT for a breakdown without a rate.
        foreach (var taxLine in taxBreakdowns.Where(x => !includeVatInGoods && x.TaxAmount != 0m))
        {
            var taxVl = new VoucherLine
            {
                Description = $"{description} - Thuế GTGT {FormatTaxRate(taxLine.TaxRate)}",
                TKNo = rule.VoucherType.IsPurchase() ? rule.TaxAccount : rule.CashOrReceivableAccount,
                TKCo = rule.VoucherType.IsPurchase() ? creditCo : rule.TaxAccount,
                Amount = taxLine.TaxAmount,
                ItemName = $"Thuế GTGT {FormatTaxRate(taxLine.TaxRate)}",
                IsTaxLine = true,
                TaxRate = taxLine.TaxRate,
            };
            // No item code is passed, so an item-type C1 is keyed by the tax line's own name.
            AssignC1(taxVl, tkLookup, customerName, customerTaxCode, taxVl.ItemName, null, c1Lookup, c1Prefixes, companySettings, rule.VoucherType == VoucherType.PhieuThu);
            ConfigureSelectableCreditC1(taxVl, voucher, rule, tkLookup, revenueLookups);
            ConfigureSelectableDebitC1(taxVl, rule, tkLookup, revenueLookups);
            voucher.Lines.Add(taxVl);
        }

        return voucher;
    }


    /// <summary>
    /// A parsed GDT nature decides alone, and only value 3 counts, even when the name looks like a
    /// discount. Without it, a name starting with the accented or unaccented discount word
    /// (case-insensitive, leading spaces ignored) counts.
    /// </summary>
    private static bool IsDiscountLine(InvoiceLine line)
    {
        if (line.GdtLineNature.HasValue)
            return line.GdtLineNature.Value == 3;

        // Supports older cached rows loaded before GDT nature parsing existed.
        var name = line.ItemName?.TrimStart() ?? string.Empty;
        return name.StartsWith("Chiết khấu", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("Chiet khau", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches raw JSON item rows to lines by position (LineNumber - 1) and by exact item name. It
    /// sets GdtLineNature from tchat and patches discount rows. Only JsonException is swallowed.
    /// </summary>
    private static void PopulateGdtLineNature(InvoiceHeader invoice)
    {
        if (string.IsNullOrWhiteSpace(invoice.InvoiceRaw?.RawJson)) return;

        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(invoice.InvoiceRaw.RawJson);
            // Items may sit under "detail" or at the root, under any of three array keys.
            var detail = root["detail"] as Newtonsoft.Json.Linq.JObject ?? root;
            var items = detail["hdhhdvu"] as Newtonsoft.Json.Linq.JArray
                        ?? detail["hhdvu"] as Newtonsoft.Json.Linq.JArray
                        ?? detail["chi_tiet"] as Newtonsoft.Json.Linq.JArray;
            // Also returns when no array is found, since a null count never equals the line count.
            if (items?.Count != invoice.Lines.Count) return;

            foreach (var line in invoice.Lines)
            {
                var index = line.LineNumber - 1;
                if (index < 0 || index >= items.Count || items[index] is not Newtonsoft.Json.Linq.JObject raw) continue;
                var rawName = raw["ten"]?.ToString() ?? raw["thhdvu"]?.ToString() ?? string.Empty;
                // The exact ordinal name check stops a shifted or reordered row from tagging the
                // wrong line.
                if (!string.Equals(line.ItemName, rawName, StringComparison.Ordinal)) continue;
                if (int.TryParse(raw["tchat"]?.ToString(), out var nature)) line.GdtLineNature = nature;
                // The detailed API keeps chiết khấu rows with thtien=0 and the
                // real discount in stckhau; keep only the VAT amount there.
                if (TryReadRawDecimal(raw["thtien"], out var rawAmount) && rawAmount == 0m
                    && TryReadRawDecimal(raw["stckhau"], out var discount) && discount > 0m)
                {
                    // Example: thtien 0, stckhau 50000, line tax 4000 gives Amount 0 and
                    // AmountAfterTax 4000.
                    line.Amount = 0m;
                    line.AmountAfterTax = line.TaxAmount.GetValueOrDefault();
                }
            }
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Raw column values and discount-row matching remain the fallback.
        }
    }

    /// <summary>
    /// Discount lines are always negative whatever their stored sign: 100 or -100 both give -100.
    /// Other lines return their stored amount.
    /// </summary>
    private static decimal SignedLineAmount(InvoiceLine line)
    {
        if (!IsDiscountLine(line)) return line.Amount;
        return -Math.Abs(line.Amount);
    }

    /// <summary>
    /// Same sign rule as SignedLineAmount, applied to a tax value.
    /// </summary>
    private static decimal SignedLineTax(InvoiceLine line, decimal tax)
    {
        if (!IsDiscountLine(line)) return tax;
        return -Math.Abs(tax);
    }


    /// <summary>
    /// Fallback reader for the thttltsuat summary under "detail" or "list". It returns an empty
    /// list on missing data or malformed JSON.
    /// </summary>
    private static List<VoucherTaxBreakdown> ReadGdtTaxSummary(InvoiceHeader invoice)
    {
        if (string.IsNullOrWhiteSpace(invoice.InvoiceRaw?.RawJson)) return [];
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(invoice.InvoiceRaw.RawJson);
            var rows = root["detail"]?["thttltsuat"] ?? root["list"]?["thttltsuat"];
            if (rows is not Newtonsoft.Json.Linq.JArray array) return [];

            var result = new List<VoucherTaxBreakdown>();
            foreach (var row in array.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                // Rows without a readable tthue are dropped.
                if (!TryReadRawDecimal(row["tthue"], out var tax)) continue;
                TryReadRawDecimal(row["thtien"], out var taxable);
                var tokenRate = row["tsuat"];
                decimal rateValue;
                // String rates such as "10%" lose the percent sign and are parsed with the
                // invariant culture. A rate that cannot be parsed becomes null, the no-rate
                // bucket.
                var parsedRate = tokenRate is not null && tokenRate.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? decimal.TryParse(tokenRate.Value<string>()?.Trim().TrimEnd('%'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out rateValue)
                    : Shared.JsonNumber.TryRead(tokenRate, out rateValue);
                decimal? rate = parsedRate ? NormalizeTaxRate(rateValue) : null;
                result.Add(new VoucherTaxBreakdown(rate, taxable, tax));
            }
            return result;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return [];
        }
    }

    private static bool TryReadRawDecimal(Newtonsoft.Json.Linq.JToken? token, out decimal value)
        => Shared.JsonNumber.TryRead(token, out value);

    /// <summary>
    /// Grouping key that keeps "no rate" apart from rate 0 and normalizes fractions, so 0.1 and 10
    /// land in the same bucket.
    /// </summary>
    private readonly record struct TaxRateKey(bool HasRate, decimal Rate)
    {
        public decimal? Value => HasRate ? Rate : null;
        public static TaxRateKey From(decimal? rate)
        {
            var normalized = NormalizeTaxRate(rate);
            return normalized.HasValue ? new(true, normalized.Value) : new(false, 0m);
        }
    }

    /// <summary>
    /// Spreads each rate's tax over lines with the same rate key. It weights by line tax when every
    /// matching line has one, otherwise by signed amount. Each line's gross is then its amount plus
    /// allocated tax, rounded to whole units. The rounding difference against the invoice total
    /// goes to one line.
    /// </summary>
    private static PurchaseGrossAllocation AllocatePurchaseGrossAmounts(
        InvoiceHeader invoice,
        IReadOnlyList<InvoiceLine> lines,
        IReadOnlyList<VoucherTaxBreakdown> breakdowns,
        decimal totalTax)
    {
        if (lines.Count == 0)
            throw new System.IO.InvalidDataException($"Hóa đơn {invoice.InvoiceNumber} không có dòng hàng để phân bổ VAT.");
        // Discounted invoices take the per-group net-then-tax path and return from there.
        if (lines.Any(IsDiscountLine))
            return AllocateDiscountedPurchaseGrossAmounts(invoice, lines, breakdowns, totalTax);

        var allocatedTax = new decimal[lines.Count];
        foreach (var breakdown in breakdowns.Where(x => x.TaxAmount != 0m))
        {
            var indexes = Enumerable.Range(0, lines.Count)
                .Where(i => TaxRateKey.From(lines[i].TaxRate) == TaxRateKey.From(breakdown.TaxRate))
                .ToList();
            // Tax for a rate with no matching line cannot be placed.
            if (indexes.Count == 0)
                throw new System.IO.InvalidDataException(
                    $"Hóa đơn {invoice.InvoiceNumber} có VAT {FormatTaxRate(breakdown.TaxRate)} nhưng không có dòng hàng cùng thuế suất.");

            var useLineTaxes = indexes.All(i => lines[i].TaxAmount.HasValue);
            var weights = indexes.Select(i => useLineTaxes
                    ? SignedLineTax(lines[i], lines[i].TaxAmount!.Value)
                    : SignedLineAmount(lines[i]))
                .ToList();
            var weightTotal = weights.Sum();
            // Line taxes that cancel to zero would divide by zero, so amounts become the weights.
            if (weightTotal == 0m && useLineTaxes)
            {
                weights = indexes.Select(i => SignedLineAmount(lines[i])).ToList();
                weightTotal = weights.Sum();
            }

            var remaining = 0m;
            for (var position = 0; position < indexes.Count; position++)
            {
                // Every line but the last gets a rounded proportional share, and the last takes
                // the rest. Example: 1001 over equal weights gives 334, 334, then 1001 - 668 =
                // 333.
                var amount = position == indexes.Count - 1
                    ? breakdown.TaxAmount - remaining
                    : weightTotal == 0m
                        ? 0m
                        : Math.Round(breakdown.TaxAmount * weights[position] / weightTotal,
                            0, MidpointRounding.AwayFromZero);
                allocatedTax[indexes[position]] += amount;
                remaining += amount;
            }
        }

        var amounts = new decimal[lines.Count];
        // Without a header total, pre-tax total plus tax stands in.
        var invoiceTotal = invoice.TotalAmount != 0m ? invoice.TotalAmount : ComputeTotalBeforeTax(invoice, totalTax) + totalTax;
        for (var i = 0; i < lines.Count; i++)
            amounts[i] = Math.Round(SignedLineAmount(lines[i]) + allocatedTax[i], 0, MidpointRounding.AwayFromZero);

        var difference = invoiceTotal - amounts.Sum();
        if (lines.Any(IsDiscountLine) && Math.Abs(difference) > Math.Max(5m, lines.Count * 2m))
            throw new System.IO.InvalidDataException(
                $"Hóa đơn {invoice.InvoiceNumber} có chênh lệch {difference:N0} đồng sau khi trừ chiết khấu; cần kiểm tra lại dữ liệu hóa đơn.");

        var penny = Enumerable.Range(0, lines.Count).Where(i => allocatedTax[i] != 0m).DefaultIfEmpty(-1).Last();
        amounts[penny >= 0 ? penny : lines.Count - 1] += difference;
        return new PurchaseGrossAllocation(amounts, allocatedTax);
    }

    /// <summary>
    /// Works in steps. It takes per-group nets after discount, then allocates each group's tax over
    /// goods lines with positive net. It requires the tax to sum exactly to totalTax, then builds
    /// rounded grosses. Discount lines keep amount 0 and tax 0.
    /// </summary>
    private static PurchaseGrossAllocation AllocateDiscountedPurchaseGrossAmounts(
        InvoiceHeader invoice,
        IReadOnlyList<InvoiceLine> lines,
        IReadOnlyList<VoucherTaxBreakdown> breakdowns,
        decimal totalTax)
    {
        var netAmounts = AllocateDiscountedPurchaseNetAmounts(invoice, lines);
        var allocatedTax = new decimal[lines.Count];
        // group.Key.Value is null for the no-rate group, which FormatTaxRate shows as KCT.
        foreach (var group in Enumerable.Range(0, lines.Count).GroupBy(i => TaxRateKey.From(lines[i].TaxRate)))
        {
            var goodsIndexes = group.Where(i => !IsDiscountLine(lines[i])).ToList();
            var groupTax = breakdowns.Where(x => TaxRateKey.From(x.TaxRate) == group.Key).Sum(x => x.TaxAmount);
            var groupNet = goodsIndexes.Sum(i => netAmounts[i]);
            // Fully discounted lines (net 0) get no tax.
            var taxableIndexes = goodsIndexes.Where(i => netAmounts[i] > 0m).ToList();
            if (groupNet == 0m && groupTax != 0m)
                throw new System.IO.InvalidDataException(
                    $"Hóa đơn {invoice.InvoiceNumber} có VAT nhưng không còn giá trị hàng sau chiết khấu {FormatTaxRate(group.Key.Value)}.");
            var allocatedGroupTax = AllocateTaxAfterDiscount(
                groupTax,
                taxableIndexes.Select(i => netAmounts[i]).ToList(),
                group.Key.Value);
            for (var position = 0; position < allocatedGroupTax.Length; position++)
                allocatedTax[taxableIndexes[position]] = allocatedGroupTax[position];
        }

        // Exact match is required; totalTax was already reconciled to the header total.
        if (allocatedTax.Sum() != totalTax)
            throw new System.IO.InvalidDataException(
                $"Hóa đơn {invoice.InvoiceNumber} có mức thuế không khớp với các dòng hàng sau chiết khấu.");

        var amounts = new decimal[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            if (IsDiscountLine(lines[i])) continue;
            amounts[i] = Math.Round(netAmounts[i] + allocatedTax[i], 0, MidpointRounding.AwayFromZero);
        }
        var invoiceTotal = invoice.TotalAmount != 0m ? invoice.TotalAmount : ComputeTotalBeforeTax(invoice, totalTax) + totalTax;
        var difference = invoiceTotal - amounts.Sum();
        var goodsCount = Enumerable.Range(0, lines.Count).Count(i => !IsDiscountLine(lines[i]));
        // Tolerance is max(5, 2 × goods lines). Example: 3 goods lines allow a difference of up to
        // 6.
        if (Math.Abs(difference) > Math.Max(5m, goodsCount * 2m))
            throw new System.IO.InvalidDataException(
                $"Hóa đơn {invoice.InvoiceNumber} có chênh lệch {difference:N0} đồng sau khi phân bổ chiết khấu; cần kiểm tra lại dữ liệu hóa đơn.");
        // Prefers the last goods line with tax, else the last goods line. The net step threw for
        // any group without goods, so such a line exists.
        var penny = Enumerable.Range(0, lines.Count)
            .Where(i => !IsDiscountLine(lines[i]) && allocatedTax[i] != 0m)
            .DefaultIfEmpty(Enumerable.Range(0, lines.Count).Reverse().First(i => !IsDiscountLine(lines[i])))
            .Last();
        amounts[penny] += difference;
        return new PurchaseGrossAllocation(amounts, allocatedTax);
    }

    /// <summary>
    /// Per rate group, it rejects negative non-discount lines and discounts larger than the
    /// positive goods. A group made only of discount rows is also rejected. It then subtracts the
    /// discount total from positive goods lines by weight. Example: goods 600 and 400 with discount
    /// 100 become 540 and 360.
    /// </summary>
    private static decimal[] AllocateDiscountedPurchaseNetAmounts(InvoiceHeader invoice, IReadOnlyList<InvoiceLine> lines)
    {
        var netAmounts = new decimal[lines.Count];
        foreach (var group in Enumerable.Range(0, lines.Count).GroupBy(i => TaxRateKey.From(lines[i].TaxRate)))
        {
            var goodsIndexes = group.Where(i => !IsDiscountLine(lines[i])).ToList();
            var discountIndexes = group.Where(i => IsDiscountLine(lines[i])).ToList();
            var discountTotal = discountIndexes.Sum(i => Math.Abs(lines[i].Amount));
            var negativeGoods = goodsIndexes.Where(i => SignedLineAmount(lines[i]) < 0m).ToList();
            if (negativeGoods.Count != 0)
                throw new System.IO.InvalidDataException(
                    $"Hóa đơn {invoice.InvoiceNumber} có dòng hàng âm không phải chiết khấu {FormatTaxRate(group.Key.Value)}; cần kiểm tra trước khi phân bổ.");
            var positiveGoods = goodsIndexes.Where(i => SignedLineAmount(lines[i]) > 0m).ToList();
            var positiveTotal = positiveGoods.Sum(i => SignedLineAmount(lines[i]));
            if (goodsIndexes.Count == 0 || discountTotal > positiveTotal || positiveTotal == 0m && discountTotal != 0m)
                throw new System.IO.InvalidDataException(
                    $"Hóa đơn {invoice.InvoiceNumber} không thể phân bổ chiết khấu {FormatTaxRate(group.Key.Value)} vào các mặt hàng.");
            foreach (var index in goodsIndexes)
                netAmounts[index] = SignedLineAmount(lines[index]);
            var discountShares = AllocateByWeight(discountTotal, positiveGoods.Select(i => SignedLineAmount(lines[i])).ToList());
            for (var position = 0; position < positiveGoods.Count; position++)
                netAmounts[positiveGoods[position]] -= discountShares[position];
        }
        return netAmounts;
    }

    /// <summary>
    /// Without a positive rate, tax is spread purely by weight. Otherwise each line gets round(net
    /// × rate / 100), and the group's leftover, which may be negative, is spread by weight.
    /// Example: nets 540 and 360 at 10% give 54 and 36, and a group tax of 91 puts the extra 1 on
    /// the first, giving 55.
    /// </summary>
    private static decimal[] AllocateTaxAfterDiscount(decimal invoiceGroupTax, IReadOnlyList<decimal> netAmounts, decimal? taxRate)
    {
        if (netAmounts.Count == 0) return Array.Empty<decimal>();
        if (!taxRate.HasValue || taxRate.Value <= 0m)
            return AllocateByWeight(invoiceGroupTax, netAmounts);
        var taxes = netAmounts.Select(amount => Math.Round(amount * taxRate.Value / 100m,
            0, MidpointRounding.AwayFromZero)).ToArray();
        var remainder = AllocateByWeight(invoiceGroupTax - taxes.Sum(), netAmounts);
        for (var i = 0; i < taxes.Length; i++) taxes[i] += remainder[i];
        return taxes;
    }

    /// <summary>
    /// Largest-remainder split of the whole part of |total|, with ties going to the lower index.
    /// The fractional part is added to the top-ranked share, and the sign is restored at the end. A
    /// zero total returns zeros before the weights are checked. Example: 10 over 1,1,1 gives 4,3,3,
    /// and -10.5 gives -4.5,-3,-3.
    /// </summary>
    private static decimal[] AllocateByWeight(decimal total, IReadOnlyList<decimal> weights)
    {
        var shares = new decimal[weights.Count];
        if (total == 0m) return shares;
        var weightTotal = weights.Sum();
        if (weights.Count == 0 || weightTotal <= 0m || weights.Any(weight => weight < 0m))
            throw new System.IO.InvalidDataException("Không thể phân bổ tiền theo tỷ lệ các mặt hàng.");
        var whole = Math.Floor(Math.Abs(total));
        var exact = weights.Select(weight => whole * weight / weightTotal).ToArray();
        for (var i = 0; i < shares.Length; i++) shares[i] = Math.Floor(exact[i]);
        var remaining = (int)(whole - shares.Sum());
        var order = Enumerable.Range(0, weights.Count)
            .OrderByDescending(i => exact[i] - shares[i]).ThenBy(i => i).ToArray();
        for (var i = 0; i < remaining; i++) shares[order[i]] += 1m;
        shares[order[0]] += Math.Abs(total) - whole;
        if (total < 0m) for (var i = 0; i < shares.Length; i++) shares[i] = -shares[i];
        return shares;
    }

    /// <summary>
    /// Both arrays are indexed like the ordered lines: Amounts holds the gross (or
    /// discount-adjusted) amount, Taxes the allocated tax.
    /// </summary>
    private sealed record PurchaseGrossAllocation(decimal[] Amounts, decimal[] Taxes);

    /// <summary>
    /// Merges per-rate totals computed from lines with reported header totals. Reported taxable
    /// wins when non-zero. Reported tax wins whenever the rate appears in the report at all, even
    /// as zero. The result is reconciled to ComputeTotalTax.
    /// </summary>
    private static List<VoucherTaxBreakdown> BuildTaxBreakdowns(InvoiceHeader inv)
    {
        // A line without TaxAmount uses its rate times amount, rounded to whole units. Example:
        // 12345 at 8% is 987.6, giving 988.
        var lineTax = inv.Lines
            .GroupBy(line => TaxRateKey.From(line.TaxRate))
            .ToDictionary(
                group => group.Key,
                group => (taxable: group.Sum(SignedLineAmount),
                    tax: group.Sum(line => line.TaxAmount.HasValue
                        ? SignedLineTax(line, line.TaxAmount.Value)
                        : line.TaxRate.HasValue
                            ? Math.Round(SignedLineAmount(line) * NormalizeTaxRate(line.TaxRate)!.Value / 100m,
                                MidpointRounding.AwayFromZero)
                            : 0m)));

        var result = inv.Taxes.Select(t => new VoucherTaxBreakdown(
                NormalizeTaxRate(t.TaxRate),
                t.TaxableAmount,
                t.TaxAmount))
            .ToList();

        // Older cached headers had an empty thttltsuat collection; read it from
        // the raw JSON there. Reported totals take precedence over line totals.
        if (result.Count == 0)
            result = ReadGdtTaxSummary(inv);

        var reportedTax = result
            .GroupBy(tax => TaxRateKey.From(tax.TaxRate))
            .ToDictionary(group => group.Key,
                group => (
                    taxable: group.Sum(tax => tax.TaxableAmount),
                    tax: group.Sum(tax => tax.TaxAmount)));
        var allRates = lineTax.Keys.Concat(reportedTax.Keys).Distinct().ToList();

        var normalized = new List<VoucherTaxBreakdown>();
        // No-rate first (key -1), then ascending, so the reconciliation below lands on the highest
        // rate.
        foreach (var rate in allRates.OrderBy(x => x.HasRate ? x.Rate : -1))
        {
            lineTax.TryGetValue(rate, out var lineTotals);
            reportedTax.TryGetValue(rate, out var reportedTotals);

            var taxableAmount = reportedTotals.taxable != 0m ? reportedTotals.taxable : lineTotals.taxable;
            var vatAmount = reportedTax.ContainsKey(rate) ? reportedTotals.tax : lineTotals.tax;

            normalized.Add(new VoucherTaxBreakdown(rate.Value, taxableAmount, vatAmount));
        }

        // Only reached when the invoice has neither lines nor reported taxes; one no-rate entry
        // carries the totals.
        if (normalized.Count == 0)
        {
            var total = ComputeTotalBeforeTax(inv, ComputeTotalTax(inv));
            normalized.Add(new VoucherTaxBreakdown(null, total, ComputeTotalTax(inv)));
        }

        // Any gap to the invoice's total tax goes to the last entry with a rate, else the last
        // entry.
        var difference = ComputeTotalTax(inv) - normalized.Sum(x => x.TaxAmount);
        if (difference != 0m)
        {
            var index = normalized.FindLastIndex(x => x.TaxRate.HasValue);
            if (index < 0) index = normalized.Count - 1;
            normalized[index] = normalized[index] with { TaxAmount = normalized[index].TaxAmount + difference };
        }

        return normalized;
    }

    /// <summary>
    /// Non-zero values of magnitude up to 1 are read as fractions and scaled: 0.08 gives 8. Larger
    /// values and 0 pass through unchanged.
    /// </summary>
    private static decimal? NormalizeTaxRate(decimal? rate)
    {
        if (!rate.HasValue) return null;
        var value = rate.Value;
        return Math.Abs(value) <= 1m && value != 0m ? value * 100m : value;
    }

    /// <summary>
    /// Trailing zeros are dropped: 10.00 gives "10%", 5.5 gives "5.5%". Null gives "KCT".
    /// </summary>
    private static string FormatTaxRate(decimal? rate) => rate.HasValue ? $"{rate:0.####}%" : "KCT";

    /// <summary>
    /// Accounts missing from tkLookup or not requiring C1 get no code. A selectable credit account
    /// is left blank here for ConfigureSelectableCreditC1, and on PhieuThu the same holds for the
    /// debit side. The prefix is per account, and naming falls back to Default without company
    /// settings.
    /// </summary>
    private static void AssignC1(VoucherLine line, IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        string customerName, string customerTaxCode, string itemName, string? itemCode,
        C1ExistingLookup c1Lookup, IReadOnlyDictionary<string, string> c1Prefixes, CompanyAccountingSettings? companySettings,
        bool skipSelectableDebitC1 = false)
    {
        if (tkLookup.TryGetValue(line.TKNo, out var infoNo) && infoNo.RequiresC1ForPosting
            && !(skipSelectableDebitC1 && IsSelectableCreditC1(infoNo)))
        {
            var prefix = c1Prefixes.TryGetValue(line.TKNo, out var p) ? p : string.Empty;
            line.C1No = ResolveC1(line.TKNo, infoNo, customerName, customerTaxCode, itemName, itemCode,
                c1Lookup, prefix, companySettings?.NamingModeFor(line.TKNo) ?? C1CodeNamingMode.Default);
        }
        if (tkLookup.TryGetValue(line.TKCo, out var infoCo) && infoCo.RequiresC1ForPosting && !IsSelectableCreditC1(infoCo))
        {
            var prefix = c1Prefixes.TryGetValue(line.TKCo, out var p) ? p : string.Empty;
            line.C1Co = ResolveC1(line.TKCo, infoCo, customerName, customerTaxCode, itemName, itemCode,
                c1Lookup, prefix, companySettings?.NamingModeFor(line.TKCo) ?? C1CodeNamingMode.Default);
        }
    }


    /// <summary>
    /// Accounts needing C1, flagged CoC1, with TinhChat 1 are filled by user choice instead of
    /// generated codes.
    /// </summary>
    private static bool IsSelectableCreditC1(TkAccountInfo info)
        => info.RequiresC1ForPosting && info.CoC1 && info.TinhChat == 1;

    /// <summary>
    /// Only on PhieuThu with a selectable debit account. The candidates are that account's stock
    /// products, and the choice is made automatically only when there is exactly one.
    /// </summary>
    private static void ConfigureSelectableDebitC1(
        VoucherLine line,
        AccountingRule rule,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        IReadOnlyDictionary<string, C1StockLookup>? lookups)
    {
        if (rule.VoucherType != VoucherType.PhieuThu ||
            !tkLookup.TryGetValue(line.TKNo, out var info) ||
            !IsSelectableCreditC1(info))
            return;

        var stock = lookups != null && lookups.TryGetValue(line.TKNo, out var found) ? found : null;
        var options = stock?.Products.Select(product => new RevenueC1Option(product.MaC1, product.TenC1)).ToList()
                      ?? [];
        line.IsDebitC1PickLine = true;
        line.RevenueCandidates = options;
        // Do not infer the payment subsidiary from C1 code digits.
        line.C1No = options.Count == 1 ? options[0].MaC1 : string.Empty;
    }

    /// <summary>
    /// Only on purchases with a selectable credit account. It matches the voucher customer name
    /// against that account's stock list, taking the resolved code, else the sole candidate, else
    /// blank.
    /// </summary>
    private static void ConfigureSelectableCreditC1(
        VoucherLine line,
        AccountingVoucher voucher,
        AccountingRule rule,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        IReadOnlyDictionary<string, C1StockLookup>? lookups)
    {
        if (!rule.VoucherType.IsPurchase() || !tkLookup.TryGetValue(line.TKCo, out var info) || !IsSelectableCreditC1(info))
            return;

        var stock = lookups != null && lookups.TryGetValue(line.TKCo, out var found) ? found : null;
        var resolved = RevenueC1Resolver.Resolve(voucher.CustomerName, stock, null);
        line.IsCreditC1PickLine = true;
        line.C1CoCandidates = resolved.Candidates;
        line.C1Co = !string.IsNullOrWhiteSpace(resolved.Code)
            ? resolved.Code
            : resolved.Candidates.Count == 1 ? resolved.Candidates[0].MaC1 : string.Empty;
    }

    /// <summary>
    /// Party accounts are coded from customer name and tax code. Item accounts use the item code
    /// when it is not blank, else the item name.
    /// </summary>
    private static string ResolveC1(string tk, TkAccountInfo info, string customerName, string customerTaxCode,
        string itemName, string? itemCode,
        C1ExistingLookup c1Lookup, string prefix, C1CodeNamingMode mode)
    {
        if (info.C1IsParty)
            return C1CodeGenerator.ResolveForParty(tk, customerName, customerTaxCode, c1Lookup, prefix, mode);
        var itemKey = !string.IsNullOrWhiteSpace(itemCode) ? itemCode! : itemName;
        return C1CodeGenerator.ResolveForItem(tk, itemKey, c1Lookup, prefix, mode);
    }

    /// <summary>
    /// Order of sources: header tax rows, then signed line taxes, then the header TotalTaxAmount,
    /// but only if positive. The first non-zero result wins.
    /// </summary>
    private static decimal ComputeTotalTax(InvoiceHeader inv)
    {
        var taxAmount = inv.Taxes.Sum(x => x.TaxAmount);
        if (taxAmount == 0m)
            taxAmount = inv.Lines.Sum(l => l.TaxAmount.HasValue
                ? SignedLineTax(l, l.TaxAmount.Value)
                : 0m);
        if (taxAmount == 0m && inv.TotalTaxAmount > 0m)
            taxAmount = inv.TotalTaxAmount;
        return taxAmount;
    }

    /// <summary>
    /// Order of sources: header pre-tax total, then the signed detail sum, then total minus tax,
    /// floored at 0.
    /// </summary>
    private static decimal ComputeTotalBeforeTax(InvoiceHeader inv, decimal totalTax)
    {
        if (inv.TotalAmountBeforeTax != 0m)
            return inv.TotalAmountBeforeTax;

        // Chiết khấu detail rows count as negative amounts, so summing detail
        // lines yields the discounted pre-tax total directly. Do not subtract
        // magnitudes from a raw gross header amount first; that double-counts
        // discounts.
        var detailTotal = inv.Lines.Sum(SignedLineAmount);
        if (detailTotal != 0m)
            return detailTotal;

        return Math.Max(0m, inv.TotalAmount - totalTax);
    }

    /// <summary>
    /// Counterparty tax code: seller on purchases, buyer on sales, empty when missing.
    /// </summary>
    private static string ResolveTaxCode(InvoiceHeader inv, VoucherType vt)
        => vt.IsPurchase() ? inv.Seller?.TaxCode ?? string.Empty : inv.Buyer?.TaxCode ?? string.Empty;

    /// <summary>
    /// Counterparty name (seller company name or name, or buyer display name), converted to proper
    /// case with abbreviations applied.
    /// </summary>
    private static string ResolveCustomerName(InvoiceHeader inv, VoucherType vt,
        IReadOnlyDictionary<string, string> abbreviations)
    {
        var raw = vt.IsPurchase() ? inv.Seller?.CompanyName ?? inv.Seller?.Name ?? string.Empty : inv.BuyerDisplayName;
        return VietnameseCasing.ToProperCaseAndAbbreviate(raw, abbreviations);
    }

    private static string ResolveCustomerAddress(InvoiceHeader inv, VoucherType vt,
        IReadOnlyDictionary<string, string> abbreviations)
    {
        var raw = vt.IsPurchase() ? inv.Seller?.Address ?? string.Empty : inv.Buyer?.Address ?? string.Empty;
        return VietnameseCasing.ToProperCaseAndAbbreviate(raw, abbreviations);
    }

    /// <summary>
    /// Example: "Mua hàng HĐ 123" for a purchase, cut to 90 characters.
    /// </summary>
    private static string BuildDescription(VoucherType vt, InvoiceHeader inv)
    {
        var prefix = vt.IsPurchase() ? "Mua hàng HĐ" : "Bán hàng HĐ";
        return Truncate($"{prefix} {inv.InvoiceNumber}", 90);
    }

    /// <summary>
    /// Null or empty input gives an empty string.
    /// </summary>
    private static string Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? string.Empty : s.Length <= max ? s : s[..max];

    /// <summary>
    /// Comparison is trimmed and case-insensitive; a blank unit or an empty list never matches.
    /// </summary>
    private static bool IsGoodsUnit(string unit, IReadOnlyList<string> goodsUnits)
    {
        if (goodsUnits == null || goodsUnits.Count == 0 || string.IsNullOrWhiteSpace(unit)) return false;
        var normalized = unit.Trim();
        foreach (var u in goodsUnits)
        {
            if (string.Equals(u.Trim(), normalized, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
