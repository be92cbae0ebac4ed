/*
 * Builds one .xlsx workbook for a quarterly VAT return from a GtgtAppendixModel plus purchase and
 * sales statement rows. Build passes four sheets in a fixed order: declaration, reduction
 * appendix, then the purchase and sales statements, each prefixed by WithPeriod with a
 * filter-period row. All amounts and rates become text through Num. Nothing is kept between calls.
 */
using System.Globalization;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Xuất tờ khai chính GTGT (01/GTGT), phụ lục giảm thuế GTGT và bảng kê mua vào / bán ra.
/// Mỗi dòng ghi "Giá trị hàng hóa, dịch vụ chưa có thuế GTGT" và cột "Thuế giá trị gia tăng".
/// Trả về nguyên bytes .xlsx (1 file duy nhất) — 4 sheet: "Tờ khai 01-GTGT" (tờ khai chính),
/// "PL 204-2025-QH15" (phụ lục) và hai bảng kê có dòng "Kỳ lọc bảng kê" ở đầu.
/// </summary>
public static class GtgtWorkbookExcelExporter
{
    public static byte[] Build(GtgtAppendixModel model, IEnumerable<GtgtStatementExcelRow> purchaseStatements, IEnumerable<GtgtStatementExcelRow> salesStatements, string statementPeriodLabel)
    {
        var purchaseSheet = GtgtStatementExcelExporter.BuildSheet(purchaseStatements, isPurchase: true);
        var salesSheet = GtgtStatementExcelExporter.BuildSheet(salesStatements, isPurchase: false);
        return ExcelWorkbookWriter.Build(new[] { DeclarationSheet(model), AppendixSheet(model), WithPeriod(purchaseSheet, statementPeriodLabel), WithPeriod(salesSheet, statementPeriodLabel) });
    }

    private static ExcelWorksheet WithPeriod(ExcelWorksheet sheet, string periodLabel)
    {
        IReadOnlyList<string> periodRow = new[] { "Kỳ lọc bảng kê", periodLabel };
        // The with expression returns a new sheet whose Rows are the period row followed by all
        // original rows, so the sheet passed in is left unchanged.
        return sheet with { Rows = new[] { periodRow }.Concat(sheet.Rows).ToList() };
    }

    private static ExcelWorksheet DeclarationSheet(GtgtAppendixModel model)
    {
        var d = model.Declaration;
        var rows = new List<IReadOnlyList<string>>();
        // The first three rows are header facts, padded with empty strings to the four columns of
        // the indicator rows; for Quy 2 and Nam 2025 the period cell reads "Quý 2/2025".
        rows.Add(new[] { "Kỳ tính thuế", $"Quý {model.Quy}/{model.Nam}", "", "" });
        rows.Add(new[] { "Mã số thuế", model.Mst, "", "" });
        rows.Add(new[] { "Tên người nộp thuế", model.TenNNT, "", "" });
        // Indicator [21] is a flag, not an amount: taxText puts "X" in the tax column when
        // KhongPhatSinh is true and leaves it empty otherwise.
        rows.Add(Row("[21]", "Không phát sinh hoạt động mua, bán trong kỳ", taxText: d.KhongPhatSinh ? "X" : ""));
        // Named arguments choose the column: tax-only indicators such as [22] leave the value
        // column empty, value-only ones such as [26] leave the tax column empty, and paired codes
        // like [23]-[24] fill both.
        rows.Add(Row("[22]", "Thuế GTGT còn được khấu trừ kỳ trước chuyển sang", tax: d.Ct22));
        rows.Add(Row("[23]-[24]", "Giá trị và thuế GTGT của HHDV mua vào", d.Ct23, d.Ct24));
        rows.Add(Row("[23a]-[24a]", "Trong đó: hàng hóa, dịch vụ nhập khẩu", d.Ct23a, d.Ct24a));
        rows.Add(Row("[25]", "Tổng số thuế GTGT được khấu trừ kỳ này", tax: d.Ct25));
        rows.Add(Row("[26]", "Doanh thu HHDV bán ra không chịu thuế GTGT", d.Ct26));
        rows.Add(Row("[27]-[28]", "Doanh thu và thuế GTGT của HHDV bán ra chịu thuế", d.Ct27, d.Ct28));
        rows.Add(Row("[29]", "Doanh thu bán ra thuế suất 0%", d.Ct29));
        rows.Add(Row("[30]-[31]", "Thuế suất 5%", d.Ct30, d.Ct31));
        rows.Add(Row("[32]-[33]", "Thuế suất 10% (gồm hàng được giảm 10% xuống 8%)", d.Ct32, d.Ct33));
        rows.Add(Row("[32a]", "Hàng hóa, dịch vụ bán ra không tính thuế", d.Ct32a));
        rows.Add(Row("[34]-[35]", "Tổng doanh thu và thuế GTGT của HHDV bán ra", d.Ct34, d.Ct35));
        rows.Add(Row("[36]", "Thuế GTGT phát sinh trong kỳ", tax: d.Ct36));
        rows.Add(Row("[37]", "Điều chỉnh giảm", tax: d.Ct37));
        rows.Add(Row("[38]", "Điều chỉnh tăng", tax: d.Ct38));
        rows.Add(Row("[39a]", "Thuế GTGT nhận bàn giao được khấu trừ trong kỳ", tax: d.Ct39a));
        rows.Add(Row("[40a]", "Thuế GTGT phải nộp của hoạt động sản xuất kinh doanh", tax: d.Ct40a));
        rows.Add(Row("[40b]", "Thuế GTGT mua vào của dự án đầu tư được bù trừ", tax: d.Ct40b));
        rows.Add(Row("[40]", "Thuế GTGT còn phải nộp trong kỳ", tax: d.Ct40));
        rows.Add(Row("[41]", "Thuế GTGT chưa khấu trừ hết kỳ này", tax: d.Ct41));
        rows.Add(Row("[42]", "Thuế GTGT đề nghị hoàn", tax: d.Ct42));
        rows.Add(Row("[43]", "Thuế GTGT còn được khấu trừ chuyển kỳ sau", tax: d.Ct43));
        // The set holds zero-based indexes 2 and 3, which are the value and tax columns in the
        // header order code, label, value, tax.
        return new ExcelWorksheet("Tờ khai 01-GTGT", new[] { "Chỉ tiêu", "Nội dung", "Giá trị chưa thuế", "Thuế GTGT" }, rows, new HashSet<int> { 2, 3 });
    }

    private static ExcelWorksheet AppendixSheet(GtgtAppendixModel model)
    {
        var rows = new List<IReadOnlyList<string>>();
        rows.Add(new[] { "Kỳ tính thuế", $"Quý {model.Quy}/{model.Nam}", "", "", "", "" });
        rows.Add(new[] { "Mã số thuế", model.Mst, "", "", "", "" });
        rows.Add(new[] { "Tên người nộp thuế", model.TenNNT, "", "", "", "" });
        rows.Add(new[] { "I", "HHDV mua vào 8% (được khấu trừ)", "", "", "", "" });
        rows.AddRange(model.MuaVao.Select(r => new[] { "I", r.Ten, Num(r.GiaTri), Num(r.Thue), "", "" }));
        rows.Add(new[] { "I", "TỔNG CỘNG MUA VÀO", Num(model.TongGiaTriMuaVao), Num(model.TongThueMuaVao), "", "" });
        rows.Add(new[] { "II", "HHDV bán ra được giảm thuế (10% xuống 8%)", "", "", "", "" });
        // The rates go through Num so they use the same "0.##" text as the amounts.
        rows.AddRange(model.BanRa.Select(r => new[] { "II", r.Ten, Num(r.GiaTri), Num(r.ThueDuocGiam), Num(r.ThueSuatQuyDinh), Num(r.ThueSuatSauGiam) }));
        // Totals come from the model's own total fields, not from summing the rows listed above.
        rows.Add(new[] { "II", "TỔNG CỘNG BÁN RA", Num(model.TongGiaTriBanRa), Num(model.TongThueDuocGiam), "", "" });
        return new ExcelWorksheet("PL 204-2025-QH15", new[] { "Phần", "Tên hàng hóa, dịch vụ", "Giá trị chưa thuế", "Thuế GTGT khấu trừ / được giảm", "TS quy định (%)", "TS sau giảm (%)" }, rows, new HashSet<int> { 2, 3, 4, 5 });
    }

    private static IReadOnlyList<string> Row(string code, string label, decimal? value = null, decimal? tax = null, string? taxText = null)
    {
        // taxText wins over tax when both are given, and a null value or tax yields an empty cell
        // rather than "0". For example, Row("[22]", label, tax: 1500.5m) gives ["[22]", label, "",
        // "1500.5"].
        return new[] { code, label, value.HasValue ? Num(value.Value) : "", taxText ?? (tax.HasValue ? Num(tax.Value) : "") };
    }

    /// <summary>
    /// Format "0.##" writes at most two decimals, drops trailing zeros and adds no thousands
    /// separator, and the invariant culture fixes '.' as the decimal point: 1200m gives "1200" and
    /// 1234.567m gives "1234.57".
    /// </summary>
    private static string Num(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
