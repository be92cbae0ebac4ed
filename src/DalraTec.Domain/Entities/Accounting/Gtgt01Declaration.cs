/*
 * Holds the values of the 01/GTGT return as settable decimal properties named by indicator, plus
 * two boolean flags. It performs no calculation, so outside code fills in every value and any
 * unset one stays at zero.
 */
namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Tờ khai thuế GTGT 01/GTGT (Thông tư 80/2021/TT-BTC).
/// </summary>
public sealed class Gtgt01Declaration
{
    public bool KhongPhatSinh { get; set; } = false;

    public decimal Ct22 { get; set; }
    public decimal Ct23 { get; set; }
    public decimal Ct24 { get; set; }
    public decimal Ct23a { get; set; }
    public decimal Ct24a { get; set; }

    public decimal Ct25 { get; set; }
    /// <summary>
    /// Flag stored beside Ct25; nothing in this class reads it or keeps Ct25 from changing when it
    /// is set.
    /// </summary>
    public bool Ct25IsManual { get; set; }
    public decimal Ct26 { get; set; }
    public decimal Ct27 { get; set; }
    public decimal Ct28 { get; set; }
    public decimal Ct29 { get; set; }
    public decimal Ct30 { get; set; }
    public decimal Ct31 { get; set; }
    public decimal Ct32 { get; set; }
    public decimal Ct33 { get; set; }
    public decimal Ct32a { get; set; }

    public decimal Ct34 { get; set; }
    public decimal Ct35 { get; set; }
    public decimal Ct36 { get; set; }
    public decimal Ct37 { get; set; }
    public decimal Ct38 { get; set; }

    public decimal Ct39a { get; set; }
    public decimal Ct40a { get; set; }
    public decimal Ct40b { get; set; }
    public decimal Ct40 { get; set; }
    public decimal Ct41 { get; set; }
    public decimal Ct42 { get; set; }
    public decimal Ct43 { get; set; }
}
