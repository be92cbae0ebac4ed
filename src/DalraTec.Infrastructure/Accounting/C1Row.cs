/*
 * Rows read by Load and the edits passed back, both keyed by record Index.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

public sealed record C1Row(int Index, string MaC1, string TenC1, string Dvt, decimal Ton, decimal DonGia, decimal Tonc);
public sealed record C1Edit(int Index, string TenC1, string Dvt, decimal Ton, decimal DonGia, decimal Tonc);
