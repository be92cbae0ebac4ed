namespace DalraTec.Infrastructure.Accounting;

/// <summary>Một ngày bán có phiếu xuất kho đang tồn tại trong DBF, kèm trạng thái phiếu và số LS dòng.</summary>
public sealed record IssuedDayInfo(
    DateOnly Date,
    string Ctgs,
    string SoCt1,
    int LineCount);

/// <summary>Ảnh chụp lịch sử xuất kho trong DBF tại lúc đọc (dùng cho menu ngữ cảnh grid).</summary>
public sealed record XuatKhoHistorySummary(
    IReadOnlyList<IssuedDayInfo> IssuedDays,
    IReadOnlySet<DateOnly> IssuedDates,
    IReadOnlySet<DateOnly> NeedIssueDates)
{
    /// <summary>Ngày cần xuất kho nhưng chưa có phiếu trong DBF.</summary>
    public IReadOnlySet<DateOnly> NotIssuedDates =>
        NeedIssueDates.Where(d => !IssuedDates.Contains(d)).ToHashSet();
}
