/*
 * Builds a quarterly VAT declaration as an XML string from a GtgtAppendixModel. The document has
 * three parts: a general-information block, a main indicator block, and an appendix. The
 * general-information block holds fixed service and form metadata, the period and the taxpayer.
 * The main indicator block is filled from the model's Declaration. The appendix holds purchase
 * rows, sales rows and a difference value. Every element is created in one namespace through the E
 * and Empty helpers. Every money amount goes through Num, which rounds it to a whole number. The
 * period bounds come from GtgtAppendixAggregator.QuarterRange.
 */
using System.Globalization;
using System.Xml.Linq;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Sinh XML tờ khai thuế GTGT theo quý (mẫu 842) cho phần mềm HTKK, kèm chỉ tiêu chính và phụ lục.
/// </summary>
public static class HtkkGtgtXmlExporter
{
    private static readonly XNamespace Ns = "http://kekhaithue.gdt.gov.vn/TKhaiThue";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static string Build(GtgtAppendixModel m)
    {
        // One day is subtracted from end for the declared last day and for the default signing
        // date. So if end is the first day after the quarter, a first quarter reads 01/01 to 31/03
        // of that year.
        var (start, end) = GtgtAppendixAggregator.QuarterRange(m.Quy, m.Nam);
        var kieu = "Q";
        // The period label is quarter, slash, year: Quy = 3 produces "3/" followed by the
        // four-digit Nam.
        var kyKhai = $"{m.Quy}/{m.Nam}";
        // Period dates use dd/MM/yyyy in the invariant culture, while ngayKy below uses
        // yyyy-MM-dd.
        var tuNgay = start.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var denNgay = end.AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // A NgayKy left at default(DateOnly) falls back to the last day of the period.
        var ngayKy = m.NgayKy == default
            ? DateOnly.FromDateTime(end.AddDays(-1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : m.NgayKy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Child order in the output follows the argument order here. E with an empty string writes
        // an element with empty text as an opening and closing tag pair. Empty writes a
        // self-closing element.
        var xml = new XElement(Ns + "HSoThueDTu",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XElement(Ns + "HSoKhaiThue",
                new XAttribute("id", "ID_1"),
                new XElement(Ns + "TTinChung",
                    new XElement(Ns + "TTinDVu",
                        E("maDVu", "HTKK"),
                        E("tenDVu", "HỖ TRỢ KÊ KHAI THUẾ"),
                        E("pbanDVu", "4.9.0"),
                        E("ttinNhaCCapDVu", "6FE3EBAE8C4A2D5F0830217700D4D7FD")),
                    new XElement(Ns + "TTinTKhaiThue",
                        new XElement(Ns + "TKhaiThue",
                            E("maTKhai", "842"),
                            E("tenTKhai", "TỜ KHAI THUẾ GIÁ TRỊ GIA TĂNG (Mẫu số 01/GTGT)"),
                            E("moTaBMau", "(Ban hành kèm theo Thông tư số 80/2021/TT-BTC ngày 29 tháng 9 năm 2021 của Bộ trưởng Bộ Tài chính)"),
                            E("pbanTKhaiXML", "2.7.4"),
                            E("loaiTKhai", "C"),
                            E("soLan", "0"),
                            new XElement(Ns + "KyKKhaiThue",
                                E("kieuKy", kieu),
                                E("kyKKhai", kyKhai),
                                E("kyKKhaiTuNgay", tuNgay),
                                E("kyKKhaiDenNgay", denNgay),
                                Empty("kyKKhaiTuThang"),
                                Empty("kyKKhaiDenThang")),
                            E("maCQTNoiNop", ""),
                            E("tenCQTNoiNop", ""),
                            E("ngayLapTKhai", ""),
                            new XElement(Ns + "GiaHan",
                                Empty("maLyDoGiaHan"),
                                Empty("lyDoGiaHan")),
                            E("nguoiKy", ""),
                            E("ngayKy", ngayKy),
                            Empty("nganhNgheKD"))),
                    new XElement(Ns + "NNT",
                        E("mst", m.Mst),
                        E("tenNNT", m.TenNNT),
                        E("dchiNNT", ""),
                        Empty("phuongXa"),
                        Empty("maHuyenNNT"),
                        E("tenHuyenNNT", ""),
                        Empty("maTinhNNT"),
                        E("tenTinhNNT", ""),
                        E("dthoaiNNT", ""),
                        Empty("faxNNT"),
                        E("emailNNT", ""))),
                MainDeclaration(m.Declaration),
                new XElement(Ns + "PLuc",
                    new XElement(Ns + "PL_NQ142_GTGT",
                        MuaVaoTable(m),
                        BanRaTable(m),
                        new XElement(Ns + "ChenhLech", E("ct9", Num(m.ChenhLechCt9)))))));

        // XElement.ToString omits the XML declaration, so it is prepended by hand with a CRLF
        // after it. The body keeps XElement's default indented formatting.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + xml.ToString();
    }

    /// <summary>
    /// Row IDs are numbered from ID_1 in enumeration order. Names go into CDATA, so characters such
    /// as &amp; or &lt; are written as is. The two totals are taken from the model rather than
    /// summed here, and they follow the rows.
    /// </summary>
    private static XElement MuaVaoTable(GtgtAppendixModel m)
    {
        var table = new XElement(Ns + "HH_DV_MuaVaoTrongKy");
        var i = 1;
        foreach (var row in m.MuaVao)
        {
            table.Add(new XElement(Ns + "BangKeTenHHDV",
                new XAttribute("ID", $"ID_{i++}"),
                new XElement(Ns + "tenHHDVMuaVao", new XCData(row.Ten)),
                E("giaTriHHDVMuaVao", Num(row.GiaTri)),
                E("thueGTGTHHDV", Num(row.Thue))));
        }
        table.Add(E("tongCongGiaTriHHDVMuaVao", Num(m.TongGiaTriMuaVao)));
        table.Add(E("tongCongThueGTGTHHDV", Num(m.TongThueMuaVao)));
        return table;
    }

    /// <summary>
    /// Same layout as MuaVaoTable. The two tax rates are written as raw decimals in the invariant
    /// culture and are not rounded through Num.
    /// </summary>
    private static XElement BanRaTable(GtgtAppendixModel m)
    {
        var table = new XElement(Ns + "HH_DV_BanRaTrongKy");
        var i = 1;
        foreach (var row in m.BanRa)
        {
            table.Add(new XElement(Ns + "BangKeTenHHDV",
                new XAttribute("ID", $"ID_{i++}"),
                new XElement(Ns + "tenHHDV", new XCData(row.Ten)),
                E("giaTriHHDV", Num(row.GiaTri)),
                E("thueSuatTheoQuyDinh", row.ThueSuatQuyDinh.ToString(CultureInfo.InvariantCulture)),
                E("thueSuatSauGiam", row.ThueSuatSauGiam.ToString(CultureInfo.InvariantCulture)),
                E("thueGTGTDuocGiam", Num(row.ThueDuocGiam))));
        }
        table.Add(E("tongCongGiaTriHHDV", Num(m.TongGiaTriBanRa)));
        table.Add(E("tongCongThueGTGTDuocGiam", Num(m.TongThueDuocGiam)));
        return table;
    }

    /// <summary>
    /// The industry and header elements are fixed or empty. ct21 is "X" when KhongPhatSinh is set
    /// and "0" otherwise. Each other ctNN element takes the Declaration property of the same name,
    /// and some are paired inside group elements.
    /// </summary>
    private static XElement MainDeclaration(Gtgt01Declaration d) => new(Ns + "CTieuTKhaiChinh",
        Empty("ma_NganhNghe"),
        E("ten_NganhNghe", "Hoạt động sản xuất kinh doanh thông thường"),
        E("tieuMucHachToan", "1701"),
        new XElement(Ns + "Header", Empty("ct09"), Empty("ct10"), new XElement(Ns + "DiaChiHDSXKDKhacTinhNDTSC", Empty("ct11a_phuongXa_ma"), Empty("ct11a_phuongXa_ten"), Empty("ct11b_quanHuyen_ma"), Empty("ct11b_quanHuyen_ten"), Empty("ct11c_tinhTP_ma"), Empty("ct11c_tinhTP_ten"))),
        E("ct21", d.KhongPhatSinh ? "X" : "0"),
        E("ct22", Num(d.Ct22)),
        new XElement(Ns + "GiaTriVaThueGTGTHHDVMuaVao", E("ct23", Num(d.Ct23)), E("ct24", Num(d.Ct24))),
        new XElement(Ns + "HangHoaDichVuNhapKhau", E("ct23a", Num(d.Ct23a)), E("ct24a", Num(d.Ct24a))),
        E("ct25", Num(d.Ct25)),
        E("ct26", Num(d.Ct26)),
        new XElement(Ns + "HHDVBRaChiuThueGTGT", E("ct27", Num(d.Ct27)), E("ct28", Num(d.Ct28))),
        E("ct29", Num(d.Ct29)),
        new XElement(Ns + "HHDVBRaChiuTSuat5", E("ct30", Num(d.Ct30)), E("ct31", Num(d.Ct31))),
        new XElement(Ns + "HHDVBRaChiuTSuat10", E("ct32", Num(d.Ct32)), E("ct33", Num(d.Ct33))),
        E("ct32a", Num(d.Ct32a)),
        new XElement(Ns + "TongDThuVaThueGTGTHHDVBRa", E("ct34", Num(d.Ct34)), E("ct35", Num(d.Ct35))),
        E("ct36", Num(d.Ct36)),
        E("ct37", Num(d.Ct37)),
        E("ct38", Num(d.Ct38)),
        E("ct39a", Num(d.Ct39a)),
        E("ct40a", Num(d.Ct40a)),
        E("ct40b", Num(d.Ct40b)),
        E("ct40", Num(d.Ct40)),
        E("ct41", Num(d.Ct41)),
        E("ct42", Num(d.Ct42)),
        E("ct43", Num(d.Ct43)));

    /// <summary>
    /// Keeps every element in Ns. Children built without it would be written with xmlns="" under
    /// the namespaced root.
    /// </summary>
    private static XElement E(string name, string value) => new(Ns + name, value);

    private static XElement Empty(string name) => new(Ns + name);

    /// <summary>Làm tròn về số nguyên (không lẻ thập phân).</summary>
    private static string Num(decimal d)
    {
        // Rounds half away from zero, then converts to long: 12.5 gives "13", -12.5 gives "-13",
        // 12.49 gives "12". A rounded value outside the long range throws OverflowException.
        return ((long)Math.Round(d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
    }
}
