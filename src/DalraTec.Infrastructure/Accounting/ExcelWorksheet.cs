/*
 * Holds one worksheet's name, headers and string rows, plus optional numeric columns, title,
 * subtitle, column widths and header highlighting.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record ExcelWorksheet(
    string Name,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlySet<int>? NumericColumns = null,
    string? Title = null,
    string? Subtitle = null,
    IReadOnlyList<double>? ColumnWidths = null,
    bool HighlightHeader = false);
