namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Một mặt hàng/vật tư trong bảng C1 của kế toán, kèm tồn kho hiện có.
/// </summary>
public sealed record C1Product(string MaC1, string TenC1, string Dvt, decimal Tonc, string Account = "")
{
    /// <summary>
    /// Zero or negative stock counts as not in stock.
    /// </summary>
    public bool InStock => Tonc > 0m;

    public string Display => $"TK {Account} · {MaC1} — {TenC1} (tồn: {Tonc:N0})";
}
