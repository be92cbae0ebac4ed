namespace DalraTec.Domain.Entities;

/// <summary>Dòng sổ EVBEVO — ánh xạ bảng EVBEVO "Hóa đơn bán hàng", "Hóa đơn bán hàng (tổng hợp)" và "Hóa đơn mua vào".</summary>
public sealed class AccountingSnapshotLine : BaseEntity
{
    // ── Identity & Voucher ───────────────────────────────────
    /// <summary>FK to InvoiceHeader.Id. Allows them to be re-aggregated or re-calculated later.</summary>
    public long SourceInvoiceHeaderId { get; set; }

    /// <summary>0 = PhieuThu (Revenue), 2 = PhieuChi (Purchase), 3 = PhieuNhapKho (Inventory).</summary>
    public int VoucherType { get; set; }

    /// <summary>1 = Sales/Out voucher (Revenue), 2 = Purchase/In voucher.</summary>
    public int Direction { get; set; }

    /// <summary>
    /// Year and Quarter are plain ints, and this type does not limit Quarter to 1–4.
    /// </summary>
    public int Year { get; set; }
    public int Quarter { get; set; }
    /// <summary>
    /// Stored as given. Nothing here keeps LineOrder unique or contiguous within a voucher.
    /// </summary>
    public int LineOrder { get; set; }

    // ── Invoice & partner info ───────────────────────────────

    /// <summary>Hóa đơn.Số_hóa_đơn.</summary>
    public string InvoiceNumber { get; set; } = string.Empty;

    /// <summary>Hóa đơn.Ký_hiệu_mẫu_số_HĐ.</summary>
    public string InvoiceSymbol { get; set; } = string.Empty;

    /// <summary>Hóa đơn.Mã_số_thuế_người_bán.</summary>
    public string PartnerTaxCode { get; set; } = string.Empty;

    // ── Item ──────────────────────────────────────────────────
    /// <summary>Hóa đơn.Mô_tả_hàng_hóa.</summary>
    public string ItemName { get; set; } = string.Empty;

    // ── Amounts ──────────────────────────────────────────────
    /// <summary>Amount before tax. Maps strictly to Hóa đơn.Thanh_tiền.</summary>
    public decimal Amount { get; set; }

    /// <summary>Matches Hóa đơn.GTGT when IsTaxLine is true.</summary>
    public decimal? IncludedTaxAmount { get; set; }

    /// <summary>Hóa đơn.Tỷ_lệ_GTGT.</summary>
    public decimal? TaxRate { get; set; }

    /// <summary>True when this tax row was created from InvoiceHeader.TotalTaxAmount (invoice-level, no item entry).</summary>
    public bool IsTaxLine { get; set; }

    // ── Account mapping header fields ────────────────────────
    public string TKNo { get; set; } = string.Empty;
    /// <summary>
    /// Like TKNo, TKCo defaults to empty rather than null, so an unmapped row carries an empty
    /// account string.
    /// </summary>
    public string TKCo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty, so the absence of C1 shows as an empty string, never null.
    /// </summary>
    public string C1No { get; set; } = string.Empty;
}
