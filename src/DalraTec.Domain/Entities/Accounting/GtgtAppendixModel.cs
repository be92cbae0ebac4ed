namespace DalraTec.Domain.Entities.Accounting;

/// <summary>Một dòng chi tiết Mua vào (đầu vào) của phụ lục tờ khai GTGT 01/GTGT.</summary>
public sealed record GtgtMuaVaoRow(
    string Ten,
    decimal GiaTri,
    decimal Thue)
{
    /// <summary>
    /// This is init-only and sits outside the positional parameters, yet it still takes part in
    /// record equality.
    /// </summary>
    public string? GroupKey { get; init; }
}

/// <summary>Một dòng chi tiết Bán ra (đầu ra) của phụ lục tờ khai GTGT 01/GTGT.</summary>
public sealed record GtgtBanRaRow(
    string Ten,
    decimal GiaTri,
    decimal ThueDuocGiam,
    int ThueSuatQuyDinh = 10,
    int ThueSuatSauGiam = 8);

/// <summary>Mô hình dữ liệu phụ lục kèm theo tờ khai GTGT 01/GTGT.</summary>
public sealed class GtgtAppendixModel
{
    public int Quy { get; set; }
    public int Nam { get; set; }
    public string Mst { get; set; } = string.Empty;
    public string TenNNT { get; set; } = string.Empty;
    public DateOnly NgayKy { get; set; }

    /// <summary>
    /// This defaults to a fresh declaration whose amounts are all zero, never null.
    /// </summary>
    public Gtgt01Declaration Declaration { get; set; } = new();

    /// <summary>
    /// Both lists default to empty, so the totals start at 0; setting either list to null makes its
    /// totals throw.
    /// </summary>
    public IReadOnlyList<GtgtMuaVaoRow> MuaVao { get; set; } = new List<GtgtMuaVaoRow>();
    public IReadOnlyList<GtgtBanRaRow> BanRa { get; set; } = new List<GtgtBanRaRow>();

    // Tổng hợp đầu vào & đầu ra
    public decimal TongGiaTriMuaVao => MuaVao.Sum(r => r.GiaTri);
    /// <summary>
    /// Totals are recomputed on every read. ChenhLechCt9 is TongThueDuocGiam minus this value, e.g.
    /// 800 - 500 = 300, and it goes negative when input tax is larger.
    /// </summary>
    public decimal TongThueMuaVao => MuaVao.Sum(r => r.Thue);

    public decimal TongGiaTriBanRa => BanRa.Sum(r => r.GiaTri);
    public decimal TongThueDuocGiam => BanRa.Sum(r => r.ThueDuocGiam);

    // Ct9 = Chênh lệch giữa tổng số thuế GTGT của hàng hóa, dịch vụ bán ra được giảm trong kỳ so với tổng số thuế GTGT của hàng hóa, dịch vụ mua vào tương ứng trong kỳ
    public decimal ChenhLechCt9 => TongThueDuocGiam - TongThueMuaVao;
}
