using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Tính lại các chỉ tiêu dẫn xuất của tờ khai 01/GTGT (Thông tư 80/2021/TT-BTC) từ các chỉ tiêu
/// nhập. Ghi thẳng vào tờ khai; gọi lại nhiều lần cho cùng kết quả.
/// </summary>
public static class Gtgt01Calculator
{
    public static void RecomputeFinalIndicators(Gtgt01Declaration d)
    {
        // [25] follows [24] unless the user entered it.
        if (!d.Ct25IsManual) d.Ct25 = d.Ct24;
        d.Ct27 = d.Ct29 + d.Ct30 + d.Ct32 + d.Ct32a;
        d.Ct28 = d.Ct31 + d.Ct33;
        d.Ct34 = d.Ct26 + d.Ct27;
        d.Ct35 = d.Ct28;
        d.Ct36 = d.Ct35 - d.Ct25;
        // A positive balance is payable ([40a]); a negative one is carried as not yet deducted ([41]).
        var balance = d.Ct36 - d.Ct22 + d.Ct37 - d.Ct38 - d.Ct39a;
        d.Ct40a = Math.Max(balance, 0m);
        d.Ct40 = d.Ct40a - d.Ct40b;
        d.Ct41 = Math.Max(-balance, 0m);
        d.Ct43 = d.Ct41 - d.Ct42;
    }
}
