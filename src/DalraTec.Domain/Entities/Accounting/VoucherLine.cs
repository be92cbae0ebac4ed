using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// One accounting line of a <see cref="AccountingVoucher"/> — maps to a <c>D004B</c> / <c>D003B</c>
/// row (TKNo/TKCo, C1, C2, QUANTITY, UNIT_PRICE, AMOUNT, GHICHU, …).
/// <para>
/// Editable in the preview grid; the columns the accountant works with are
/// ghichu, C2No, C2Co, TKNo, TKCo, Quantity, UnitPrice, Amount.
/// The remaining are filled by the generator (<c>C1No</c>, <c>C1Co</c>, số CT2) and are
/// read-only in the UI.
/// </para>
/// <para>
/// <see cref="TKNo"/>/<see cref="TKCo"/> start as pattern-based suggestions; the accountant
/// corrects them per line in the preview and the generator just copies the final
/// values through.
/// </para>
/// </summary>
public sealed class VoucherLine : INotifyPropertyChanged
{
    /// <summary>
    /// Every editable setter below raises only on an actual value change, except the two
    /// candidate-list setters.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private string _description = string.Empty;
    public string? Description
    {
        get => _description;
        set { if (_description != value) { _description = value; OnChanged(nameof(Description)); } }
    }

    private string _tkNo = string.Empty;
    private string _tkCo = string.Empty;

    /// <summary>
    /// Chứng từ nhập mua gắn kèm dòng — được sao chép từ phiếu (mỗi dòng một bản riêng).
    /// </summary>
    private PurchaseReceipt _purchaseReceipt = PurchaseReceipt.Empty;
    public PurchaseReceipt PurchaseReceipt
    {
        get => _purchaseReceipt;
        set { if (_purchaseReceipt != value) { _purchaseReceipt = value; OnChanged(nameof(PurchaseReceipt)); } }
    }

    public string? TKNo
    {
        get => _tkNo;
        // Null is stored as empty. C2No belongs to the previous account, so it is cleared first.
        // IsOverridden is set only when an account already there is changed: the generator's
        // first fill of a new line is a suggestion, not an edit.
        set { var v = value ?? string.Empty; if (_tkNo != v) { var edited = _tkNo.Length > 0; _tkNo = v; C2No = string.Empty; OnChanged(nameof(TKNo)); OnChanged(nameof(CanPickDebitC1)); OnChanged(nameof(RequiresDebitC1Selection)); if (edited) IsOverridden = true; } }
    }

    public string? TKCo
    {
        get => _tkCo;
        // Same as TKNo but on the credit side. CanPickDebitC1 does not read TKCo, so it is not
        // raised here.
        set { var v = value ?? string.Empty; if (_tkCo != v) { var edited = _tkCo.Length > 0; _tkCo = v; C2Co = string.Empty; OnChanged(nameof(TKCo)); OnChanged(nameof(RequiresCreditC1Selection)); if (edited) IsOverridden = true; } }
    }

    private string _c1No = string.Empty;
    public string? C1No
    {
        get => _c1No;
        // Null is stored as empty. Any change clears C2No, because C2 sits under C1. When filling
        // a line, set the TK, then C1, then C2, or the C2 value is lost.
        set { var v = value ?? string.Empty; if (_c1No != v) { _c1No = v; C2No = string.Empty; OnChanged(nameof(C1No)); } }
    }

    private string _c1Co = string.Empty;
    public string? C1Co
    {
        get => _c1Co;
        // Credit-side twin of C1No: null becomes empty, and a change clears C2Co.
        set { var v = value ?? string.Empty; if (_c1Co != v) { _c1Co = v; C2Co = string.Empty; OnChanged(nameof(C1Co)); } }
    }

    private string _c2No = string.Empty;
    public string? C2No
    {
        get => _c2No;
        set { if (_c2No != value) { _c2No = value; OnChanged(nameof(C2No)); } }
    }

    private string _c2Co = string.Empty;
    public string? C2Co
    {
        get => _c2Co;
        set { if (_c2Co != value) { _c2Co = value; OnChanged(nameof(C2Co)); } }
    }

    private decimal _quantity;
    public decimal Quantity
    {
        get => _quantity;
        set { if (_quantity != value) { _quantity = value; OnChanged(nameof(Quantity)); } }
    }

    private decimal _unitPrice;
    public decimal UnitPrice
    {
        get => _unitPrice;
        set { if (_unitPrice != value) { _unitPrice = value; OnChanged(nameof(UnitPrice)); } }
    }

    private decimal _amount;
    public decimal Amount
    {
        get => _amount;
        set { if (_amount != value) { _amount = value; OnChanged(nameof(Amount)); } }
    }

    /// <summary>
    /// No change notification. Null and zero are both possible and are distinct values.
    /// </summary>
    public decimal? IncludedTaxAmount { get; set; }

    private string _itemName = string.Empty;
    /// <summary>
    /// Name of the hàng hoá/dịch vụ this line accounts for, human-readable Vietnamese from the
    /// source sales invoice (<c>CtHDon.ten_hh</c>). The preview shows it in the dedicated Mặt hàng
    /// column rather than leaking it into GHICHU.
    /// </summary>
    public string? ItemName
    {
        get => _itemName;
        set { if (_itemName != value) { _itemName = value; OnChanged(nameof(ItemName)); } }
    }

    /// <summary>
    /// True once the accountant has edited a field on this line. Drives the preview's bold cells
    /// and tells the Bước 2 generator not to clobber an edited value with
    /// the original sales-invoice figure.
    /// </summary>
    private bool _isOverridden;
    public bool IsOverridden
    {
        get => _isOverridden;
        set { if (_isOverridden != value) { _isOverridden = value; OnChanged(nameof(IsOverridden)); } }
    }

    /// <summary>
    /// True when this item line absorbed several source invoice lines. Its quantity/unit price then
    /// show a combined display quantity and an implied unit price.
    /// </summary>
    private bool _isGroupedLine;
    public bool IsGroupedLine
    {
        get => _isGroupedLine;
        set { if (_isGroupedLine != value) { _isGroupedLine = value; OnChanged(nameof(IsGroupedLine)); } }
    }

    private TkSuggestionSource _tkNoSource;
    /// <summary>
    /// Provenance of the debit-side account suggestion. Never posted to a file.
    /// </summary>
    public TkSuggestionSource TkNoSource
    {
        get => _tkNoSource;
        set { if (_tkNoSource != value) { _tkNoSource = value; OnChanged(nameof(TkNoSource)); } }
    }

    private string _unit = string.Empty;
    /// <summary>
    /// DVT — material unit of this line.
    /// </summary>
    public string? Unit
    {
        get => _unit;
        set { if (_unit != value) { _unit = value; OnChanged(nameof(Unit)); } }
    }

    private decimal _invoiceQuantity;
    /// <summary>HĐ BK1 leaf quantity from the source invoice. Never substitutes for posting <see cref="Quantity"/>.</summary>
    public decimal InvoiceQuantity
    {
        get => _invoiceQuantity;
        // Kept apart from Quantity so a grouped or unit-converted posting quantity is never
        // replaced by the invoice figure.
        set { if (_invoiceQuantity != value) { _invoiceQuantity = value; OnChanged(nameof(InvoiceQuantity)); } }
    }

    private string _invoiceUnit = string.Empty;
    public string? InvoiceUnit
    {
        get => _invoiceUnit;
        set { if (_invoiceUnit != value) { _invoiceUnit = value; OnChanged(nameof(InvoiceUnit)); } }
    }

    private UnitFlag _unitFlag;
    /// <summary>Invoice-material unit risk for the preview and mismatch guards; never goes to the accounting file.</summary>
    public UnitFlag UnitFlag
    {
        get => _unitFlag;
        set { if (_unitFlag != value) { _unitFlag = value; OnChanged(nameof(UnitFlag)); } }
    }

    private StockStatus _stockStatus;
    /// <summary>Opening stock versus period-to-date usage. Informational only; never blocks generation.</summary>
    public StockStatus StockStatus
    {
        get => _stockStatus;
        set { if (_stockStatus != value) { _stockStatus = value; OnChanged(nameof(StockStatus)); } }
    }

    private bool _isRevenueLine;
    /// <summary>
    /// True for the actual revenue-recognition leg of an accrual/revenue voucher.
    /// The bottom C1 picker reads this flag directly instead of re-matching the TK string.
    /// </summary>
    public bool IsRevenueLine
    {
        get => _isRevenueLine;
        // Raises the two credit-side properties derived from this flag.
        set { if (_isRevenueLine != value) { _isRevenueLine = value; OnChanged(nameof(IsRevenueLine)); OnChanged(nameof(UsesC1CoPicker)); OnChanged(nameof(RequiresCreditC1Selection)); } }
    }

    private IReadOnlyList<RevenueC1Option> _revenueCandidates = Array.Empty<RevenueC1Option>();
    /// <summary>
    /// Candidate C1s for a revenue line whose row C1 couldn't be auto-resolved (treo /
    /// orphan / multi-C1) — populated by the generator. Shared with the COGS pickers in
    /// <see cref="C1CoCandidates"/>. Empty list when the line never needed a picker.
    /// </summary>
    public IReadOnlyList<RevenueC1Option> RevenueCandidates
    {
        get => _revenueCandidates;
        // Always raises, even when the same list is assigned again. Null is stored as an empty
        // list, so readers never see null.
        set { _revenueCandidates = value ?? Array.Empty<RevenueC1Option>(); OnChanged(nameof(RevenueCandidates)); }
    }

    private bool _isItemPickLine;
    /// <summary>
    /// True for a beverage COGS-by-C1 line when the form row's C1 couldn't be decided — the
    /// bottom grid then offers item candidates for the accountant to pick.
    /// </summary>
    public bool IsItemPickLine
    {
        get => _isItemPickLine;
        // UsesC1NoPicker, CanPickDebitC1 and RequiresDebitC1Selection all read this flag, so each
        // is raised.
        set { if (_isItemPickLine != value) { _isItemPickLine = value; OnChanged(nameof(IsItemPickLine)); OnChanged(nameof(UsesC1NoPicker)); OnChanged(nameof(CanPickDebitC1)); OnChanged(nameof(RequiresDebitC1Selection)); } }
    }

    private bool _isDebitC1PickLine;
    /// <summary>
    /// True for a COGS line that still debits 632 but reached the debit-C1 decision path
    /// without an explicit <c>C1No</c>. Drives the same picker visibility as <see cref="IsItemPickLine"/>
    /// without pretending every material 632 line is a beverage/direct-raw-material row.
    /// </summary>
    public bool IsDebitC1PickLine
    {
        get => _isDebitC1PickLine;
        // Same dependents as IsItemPickLine. Either flag alone turns the debit picker on.
        set { if (_isDebitC1PickLine != value) { _isDebitC1PickLine = value; OnChanged(nameof(IsDebitC1PickLine)); OnChanged(nameof(UsesC1NoPicker)); OnChanged(nameof(CanPickDebitC1)); OnChanged(nameof(RequiresDebitC1Selection)); } }
    }

    /// <summary>Shows/hides the bottom C1 picker for debit-side pick lines.</summary>
    public bool UsesC1NoPicker => IsItemPickLine || IsDebitC1PickLine;

    private bool? _debitC1RequiredOverride;
    /// <summary>Per-line TKNo C1 requirement override; null follows <see cref="C1PostingPolicy"/>.</summary>
    public bool? DebitC1RequiredOverride
    {
        get => _debitC1RequiredOverride;
        // Only the derived properties are raised, not DebitC1RequiredOverride itself.
        set { if (_debitC1RequiredOverride != value) { _debitC1RequiredOverride = value; OnChanged(nameof(RequiresDebitC1Selection)); OnChanged(nameof(CanPickDebitC1)); } }
    }

    private bool? _creditC1RequiredOverride;
    /// <summary>Per-line TKCo C1 requirement override; null follows <see cref="C1PostingPolicy"/>.</summary>
    public bool? CreditC1RequiredOverride
    {
        get => _creditC1RequiredOverride;
        set { if (_creditC1RequiredOverride != value) { _creditC1RequiredOverride = value; OnChanged(nameof(RequiresCreditC1Selection)); } }
    }

    /// <summary>True when TKNo has C1 required — editor enabled and Luu blocks empty C1No.</summary>
    public bool RequiresDebitC1Selection
    {
        // An override wins outright. Otherwise C1 is required only when a debit picker is in use
        // and the policy does not treat TKNo as optional. Example: an item-pick line on 632 that
        // is not optional → true; override false → false.
        get => DebitC1RequiredOverride ?? (UsesC1NoPicker && !C1PostingPolicy.IsOptional(TKNo));
    }

    /// <summary>
    /// False for tax lines whose TKNo is neither 131 nor 331, unless a picker or an override asks for C1.
    /// </summary>
    public bool CanPickDebitC1
    {
        get
        {
            // Prefix match after trimming. On a tax line with no picker and no true override, TKNo
            // " 1311" still allows picking, but "33311" does not.
            if (IsTaxLine && !UsesC1NoPicker && DebitC1RequiredOverride != true
                && !_tkNo.Trim().StartsWith("131", StringComparison.OrdinalIgnoreCase)
                && !_tkNo.Trim().StartsWith("331", StringComparison.OrdinalIgnoreCase))
                return false;
            // Every non-tax line may pick a debit C1.
            return true;
        }
    }

    private bool _isCreditC1PickLine;
    /// <summary>
    /// True for financial revenue/credit lines (e.g. 515) that still require an explicit C1 before
    /// Bước 2 can write the COA binding. Reuses the shared <see cref="RevenueC1Option"/> catalog.
    /// </summary>
    public bool IsCreditC1PickLine
    {
        get => _isCreditC1PickLine;
        // Raises both credit-side values that read this flag.
        set { if (_isCreditC1PickLine != value) { _isCreditC1PickLine = value; OnChanged(nameof(IsCreditC1PickLine)); OnChanged(nameof(UsesC1CoPicker)); OnChanged(nameof(RequiresCreditC1Selection)); } }
    }

    /// <summary>True when TKCo requires C1 — combobox hat, grid hien, Luu check sau TKNo.</summary>
    public bool RequiresCreditC1Selection
    {
        // Credit-side mirror of RequiresDebitC1Selection, using TKCo and the credit override.
        get => CreditC1RequiredOverride ?? (UsesC1CoPicker && !C1PostingPolicy.IsOptional(TKCo));
    }
    /// <summary>True for an actual C1-picker credit line, not merely a revenue-looking account code.</summary>
    public bool UsesC1CoPicker => IsRevenueLine || IsCreditC1PickLine;

    private IReadOnlyList<RevenueC1Option> _c1CoCandidates = Array.Empty<RevenueC1Option>();
    /// <summary>
    /// Candidate list used by the credit-side C1 picker on <see cref="IsCreditC1PickLine"/> rows.
    /// Populated alongside <see cref="RevenueCandidates"/> by the generator (same catalog shape).
    /// </summary>
    public IReadOnlyList<RevenueC1Option> C1CoCandidates
    {
        get => _c1CoCandidates;
        // Same rule as RevenueCandidates: null becomes empty, and every assignment notifies.
        set { _c1CoCandidates = value ?? Array.Empty<RevenueC1Option>(); OnChanged(nameof(C1CoCandidates)); }
    }

    private decimal? _taxRate;
    /// <summary>
    /// VAT rate (%) for tax-obligation lines (the HĐ BK1 generator's 33311 row). Null for
    /// all other lines.
    /// </summary>
    public decimal? TaxRate
    {
        get => _taxRate;
        // Null means the line carries no VAT rate. Zero is a real 0% rate and is kept as such.
        set { if (_taxRate != value) { _taxRate = value; OnChanged(nameof(TaxRate)); } }
    }

    /// <summary>
    /// True for the 33311/33311* tax-obligation lines emitted by the HĐ BK1 generator.
    /// Distinct from <see cref="IsRevenueLine"/>.
    /// </summary>
    public bool IsTaxLine { get; init; }
}
