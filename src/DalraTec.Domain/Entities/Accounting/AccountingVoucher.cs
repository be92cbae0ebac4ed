using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// A draft accounting voucher (<c>PhieuKeToan</c>) generated from one posted sales invoice.
/// It bundles the two header records the desktop accounting app stores, <i>A D003A</i> (sổ nhật
/// ký chung, where header fields are suffixed <c>_D3</c>) and <i>B D004B</i> (the voucher file,
/// suffixed <c>_D4</c>), plus its detail lines (<i>A D003B</i>).
/// <para>
/// <b>Draft → preview → posted.</b> The draft is produced by accruing (theo doanh thu); the UI
/// edits it on the preview screen. Ghi sổ — which creates the voucher in the desktop
/// application's
/// SQL Server and promotes everything to <see cref="VoucherStatus.Committed"/> — happens only at
/// that step.
/// </para>
/// </summary>
public sealed class AccountingVoucher : INotifyPropertyChanged
{
    /// <summary>
    /// Raised for header fields the preview edits. Init-only fields never raise it, so bindings to
    /// them read the value once.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _hasIncompleteC1;
    private string? _mactuOverride;
    private bool _isRegeneratedPreview;

    private void OnChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The source sales-invoice header this voucher replaces.</summary>
    public required long SourceInvoiceHeaderId { get; init; }

    // --- A D003A / B D004B header ---------------------------------------------

    public required VoucherType VoucherType { get; init; }

    /// <summary>
    /// Number of times the source invoice has already been posted (hạch toán).
    /// </summary>
    public int PreviousHachToanCount { get; set; }

    /// <summary>Column text for the preview's posting-count indicator.</summary>
    public string HachToanCountText => PreviousHachToanCount <= 0 ? "Chưa HT" : $"Đã HT {PreviousHachToanCount} lần";

    /// <summary>
    /// Whether this preview row may be regenerated from existing posting entries. The preview grid
    /// still exposes every row when "Hiện cả đã HT" is on, but only back-office rows offer the
    /// destructive regenerate action.
    /// </summary>
    public bool CanRegenerate => PreviousHachToanCount > 0;

    /// <summary>
    /// True when this row has already been rebuilt with "theo cấu hình" defaults in the current
    /// preview session, so it can no longer be distinguished from the original by TKNo.
    /// </summary>
    public bool IsRegeneratedPreview
    {
        get => _isRegeneratedPreview;
        set
        {
            // Re-assigning the same value raises nothing.
            if (_isRegeneratedPreview == value) return;
            _isRegeneratedPreview = value;
            OnChanged(nameof(IsRegeneratedPreview));
            // PreviewSourceText is derived from this flag, so its binding needs its own
            // notification.
            OnChanged(nameof(PreviewSourceText));
        }
    }

    /// <summary>Column text for the preview's PS / Nguồn source indicator.</summary>
    public string PreviewSourceText => IsRegeneratedPreview ? "Theo cấu hình" : (CanRegenerate ? "Từ PS" : "Mới");

    /// <summary>True while one or more lines still lack a required C1 detail.</summary>
    public bool HasIncompleteC1
    {
        get => _hasIncompleteC1;
        // Only a real change notifies. Assigning the current value is silent.
        set { if (_hasIncompleteC1 == value) return; _hasIncompleteC1 = value; OnChanged(nameof(HasIncompleteC1)); }
    }

    public required int Year { get; init; }

    /// <summary>Two-digit month. Stored as <c>char(2)</c> in SQL Server, so not an <see cref="int"/>.</summary>
    public required string Month { get; init; }

    public required DateOnly NgayGhiSo { get; init; }

    /// <summary>Voucher-source code of the A-source voucher this was generated from (for traceability).</summary>
    private string _ctgs = string.Empty;
    public string Ctgs
    {
        get => _ctgs;
        // Same change-only pattern as the other editable header fields. Nothing here checks the
        // value's format.
        set { if (_ctgs != value) { _ctgs = value; OnChanged(nameof(Ctgs)); } }
    }

    /// <summary>
    /// Accounting voucher number, 7 digits fixed-width on disk — e.g. <c>"0000101"</c>.
    /// </summary>
    private string _soCt1 = string.Empty;
    public string SoCt1
    {
        get => _soCt1;
        // The seven-digit width is not enforced here. Whoever assigns the number must pad it, e.g.
        // 101 → "0000101".
        set { if (_soCt1 != value) { _soCt1 = value; OnChanged(nameof(SoCt1)); } }
    }

    public required DateOnly NgayCt1 { get; init; }

    // --- Partner ---------------------------------------------------------------

    public required string CustomerName { get; init; }
    public required string CustomerAddress { get; init; }
    public required string CustomerTaxCode { get; init; }
    public string InvoicePartnerName { get; init; } = string.Empty;
    public string InvoicePartnerAddress { get; init; } = string.Empty;

    // --- Invoice reference -----------------------------------------------------

    /// <summary>
    /// Hóa đơn fields copied from the source sales invoice. The handoff prefers the
    /// original <c>CtHDon.loai_hd</c>, falls back to the manual BK1 cache, then to a configured default before
    /// final posting.
    /// </summary>
    private string _invoiceTypeCode = string.Empty;
    public string InvoiceTypeCode
    {
        get => _invoiceTypeCode;
        set
        {
            // An unchanged code keeps its name. Otherwise the name is cleared, so a name looked up
            // for the old code never shows beside the new one.
            if (_invoiceTypeCode == value) return;
            _invoiceTypeCode = value;
            // Assign InvoiceTypeName after InvoiceTypeCode. Setting the name first is wiped out by
            // this line. The name setter also raises its own InvoiceTypeDisplay change.
            InvoiceTypeName = string.Empty;
            OnChanged(nameof(InvoiceTypeCode));
            // InvoiceTypeDisplay is also raised here, for the case where the name was already
            // empty and the name setter stayed silent.
            OnChanged(nameof(InvoiceTypeDisplay));
        }
    }

    private string _invoiceTypeName = string.Empty;
    public string InvoiceTypeName
    {
        get => _invoiceTypeName;
        set { if (_invoiceTypeName == value) return; _invoiceTypeName = value; OnChanged(nameof(InvoiceTypeName)); OnChanged(nameof(InvoiceTypeDisplay)); }
    }

    /// <summary>Display string: “01GTKT0/001 — Hóa đơn giá trị gia tăng” for the preview grid.</summary>
    public string InvoiceTypeDisplay => string.IsNullOrEmpty(InvoiceTypeName)
        ? InvoiceTypeCode
        : InvoiceTypeCode + " — " + InvoiceTypeName;

    /// <summary>
    /// These plain properties raise no change notification. A preview bound to them will not
    /// refresh when they are reassigned.
    /// </summary>
    public string DefaultInvoiceTypeCode { get; set; } = string.Empty;
    public InvoiceTypeCodeSource InvoiceTypeSource { get; set; }
    public InvoiceTypeCodeSource DefaultInvoiceTypeSource { get; set; }
    public string InvoiceSymbol { get; set; } = string.Empty;
    public required string InvoiceNumber { get; init; }
    public required DateOnly InvoiceDate { get; init; }

    /// <summary>Hóa đơn bán ra tổng tiền thanh toán (<c>tHDon</c>).</summary>
    public decimal InvoiceTotalAmount { get; init; }

    /// <summary>Doanh thu chưa thuế GTGT trên hóa đơn (<c>Thue_at20</c>).</summary>
    public decimal InvoiceAmountBeforeTax { get; init; }

    /// <summary>Tổng thuế GTGT trên hóa đơn (<c>tvat</c>).</summary>
    public decimal InvoiceTaxAmount { get; init; }

    /// <summary>
    /// When <c>false</c> (default) and an <see cref="VoucherType.AccrualRestaurant"/> voucher has a
    /// positive VAT amount, the generator posts the revenue credit (CO) without
    /// its GTGT and adds a separate VAT credit row (TK 33311) to the HĐ BK1 total.
    /// When <c>true</c> the revenue credit is grossed up to include the VAT instead. The choice
    /// is made on the preview rather than committed at Bước 1.
    /// </summary>
    public bool VatIncludedInGoods { get; set; }

    /// <summary>Overrides the voucher-type code otherwise derived from <see cref="VoucherType"/>.</summary>
    public string? MactuOverride
    {
        get => _mactuOverride;
        // Mactu is derived from this override, so both names are raised.
        set { if (_mactuOverride == value) return; _mactuOverride = value; OnChanged(nameof(MactuOverride)); OnChanged(nameof(Mactu)); }
    }

    /// <summary>
    /// Only null falls back to the VoucherType mapping. An empty-string override counts as set and
    /// yields an empty code.
    /// </summary>
    public string Mactu => MactuOverride ?? VoucherType.ToMactu();

    /// <summary>
    /// Computed on every read. Lines is a plain List and the voucher does not watch line edits, so
    /// nothing re-raises this by itself.
    /// </summary>
    public bool HasUnitMismatch => Lines.Any(line => line.UnitFlag == UnitFlag.NeedsReview);
    /// <summary>
    /// Call after adding, removing or replacing lines. It refreshes the Lines binding and the
    /// unit-mismatch flag together.
    /// </summary>
    public void NotifyLinesChanged()
    {
        OnChanged(nameof(Lines));
        NotifyUnitMismatchChanged();
    }
    /// <summary>
    /// Call after changing a line's UnitFlag in place. The list itself has not changed, so
    /// NotifyLinesChanged would be more than needed.
    /// </summary>
    public void NotifyUnitMismatchChanged() => OnChanged(nameof(HasUnitMismatch));

    /// <summary>
    /// Gán dòng chứng từ nhập mua cho hóa đơn mua và các dòng vật tư.
    /// Với loại không phải hóa đơn mua thì vô tác dụng.
    /// </summary>
    public void SetPurchaseReceipt(PurchaseReceipt receipt)
    {
        // Non-purchase vouchers keep their empty receipt, and their lines are left untouched.
        if (!VoucherType.IsPurchase()) return;
        PurchaseReceipt = receipt;
        // Only lines present now receive the receipt. Lines added later keep whatever receipt they
        // carry until this is called again.
        foreach (VoucherLine line in Lines) line.PurchaseReceipt = receipt;
    }

    /// <summary>
    /// Line-set replacement paths need voucher-level code to copy the already-captured receipt onto
    /// the rebuilt lines. The preview keeps the user's edited values and only rehydrates identity.
    /// </summary>
    public bool CopyPurchaseReceiptFrom(VoucherLine source)
    {
        // Returns false when any of these fails: the voucher is a purchase, the source line is one
        // of this voucher's Lines (reference equality, since VoucherLine overrides nothing), and
        // the source holds a non-empty receipt. In those cases nothing is copied.
        if (!VoucherType.IsPurchase() || !Lines.Contains(source) || source.PurchaseReceipt.IsEmpty) return false;
        // Goes through SetPurchaseReceipt so the header and every current line end up with the
        // same receipt.
        SetPurchaseReceipt(source.PurchaseReceipt);
        return true;
    }

    /// <summary>
    /// Chứng từ nhập mua chung của hóa đơn — đúng một bộ (số, ngày, ghi chú) cho
    /// toàn hóa đơn, nhập một lần trên phiếu rồi gán vào từng dòng vật tư khi sinh phiếu.
    /// </summary>
    public PurchaseReceipt PurchaseReceipt { get; private set; } = PurchaseReceipt.Empty;

    /// <summary>
    /// Mutable in place with no notification. Fill it before the preview binds to it.
    /// </summary>
    public List<VoucherTaxBreakdown> TaxBreakdowns { get; } = [];

    // --- Lines ------------------------------------------------------------------

    public List<VoucherLine> Lines { get; } = [];

    // --- Workflow state ---------------------------------------------------------

    public VoucherStatus Status { get; set; }

    /// <summary>Null on success; otherwise the SQL error reported when ghi sổ failed for this voucher.</summary>
    public string? FailureReason { get; set; }
}
