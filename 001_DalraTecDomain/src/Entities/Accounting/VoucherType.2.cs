namespace DalraTec.Domain.Entities.Accounting;

public enum VoucherType
{
    /// <summary>
    /// Values start at 1, so a default 0 matches no named member.
    /// </summary>
    PhieuThu = 1,
    PhieuChi = 2,
    PhieuNhapKho = 3,
    PhieuThuTienMat = 4,
    PhieuXuatKho = 5,
}
