namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Numeric values are stored as ints elsewhere; AccountingSnapshotLine.VoucherType uses 0, 2 and 3.
/// Renumbering breaks stored rows.
/// </summary>
public enum VoucherType
{
    /// <summary>Phiếu Thu (doanh thu hóa đơn bán ra, no-TK-641).</summary>
    PhieuThu = 0,

    /// <summary>Phiếu Thu Tiền Mặt.</summary>
    PhieuThuTienMat = 1,

    /// <summary>Phiếu Chi (hóa đơn mua vào).</summary>
    PhieuChi = 2,

    /// <summary>Phiếu Nhập Kho (hàng đặc thù "thịt"/"mì" mua vào).</summary>
    PhieuNhapKho = 3,

    /// <summary>Phiếu Xuất Kho Thành Phẩm (hàng đặc thù "thịt"/"mì" bán ra).</summary>
    PhieuXuatKho = 4,
}

/// <summary>
/// ToMactu and GetCtgsPrefix throw on undefined values, while DisplayName falls back to the enum
/// name. A new member needs a case in every switch.
/// </summary>
public static class VoucherTypeExtensions
{
    /// <summary>Giá trị Mã_loại_chứng_từ trong EVBEVO.</summary>
    public static string ToMactu(this VoucherType t) => t switch
    {
        VoucherType.PhieuThu        => "08",
        VoucherType.PhieuThuTienMat => "01",
        VoucherType.PhieuChi        => "02",
        VoucherType.PhieuNhapKho    => "05",
        VoucherType.PhieuXuatKho    => "10",
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };

    /// <summary>Nhãn đầy đủ theo tên phiếu trong EVBEVO.</summary>
    public static string DisplayName(this VoucherType t) => t switch
    {
        VoucherType.PhieuThu        => "Phiếu Thu",
        VoucherType.PhieuThuTienMat => "Phiếu Thu Tiền Mặt",
        VoucherType.PhieuChi        => "Phiếu Chi",
        VoucherType.PhieuNhapKho    => "Phiếu Nhập Kho",
        VoucherType.PhieuXuatKho    => "Phiếu Xuất Kho Thành Phẩm",
        _ => t.ToString(),
    };

    /// <summary>
    /// Only PhieuChi and PhieuNhapKho count as purchases. PhieuXuatKho returns false.
    /// </summary>
    public static bool IsPurchase(this VoucherType t) =>
        t is VoucherType.PhieuChi or VoucherType.PhieuNhapKho;

    /// <summary>Mã tiền tố cho trường ctgs_phieu trong EVBEVO.</summary>
    public static string GetCtgsPrefix(this VoucherType t) => t switch
    {
        VoucherType.PhieuThu        => "DT",
        VoucherType.PhieuThuTienMat => "PT",
        VoucherType.PhieuChi        => "PC",
        VoucherType.PhieuNhapKho    => "NK",
        VoucherType.PhieuXuatKho    => "XK",
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };
}
