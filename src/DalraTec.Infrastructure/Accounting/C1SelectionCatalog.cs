/*
 * Turns C1 records into selection options keyed by account and code, dropping deleted rows and
 * rows missing either value. It keeps one option per pair and sorts the options for display, and
 * ForAccount narrows a built list to a single account.
 */
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>A professional identifier paired with its account scope.</summary>
public sealed record C1SelectionOption(string Account, string Code, string Name)
{
    public string Display => $"{Code} — {Name} (TK {Account})";
}

public static class C1SelectionCatalog
{
    public static IReadOnlyList<C1SelectionOption> Load(string c1Path)
        => File.Exists(c1Path) ? Build(DbfReader.EnumerateRecords(c1Path)) : Array.Empty<C1SelectionOption>();

    public static IReadOnlyList<C1SelectionOption> Build(IEnumerable<DbfRecord> records)
        => records.Where(r => !r.IsDeleted)
            .Select(r => new C1SelectionOption(r.GetString("MATK").Trim(), r.GetString("MAC1").Trim(), r.GetString("TENC1").Trim()))
            .Where(item => item.Account.Length > 0 && item.Code.Length > 0)
            .GroupBy(item => item.Account + "\0" + item.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(item => item.Name.Length > 0) ?? group.First())
            .OrderBy(item => item.Account, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<C1SelectionOption> ForAccount(IReadOnlyList<C1SelectionOption> options, string account)
    {
        var selected = account?.Trim() ?? string.Empty;
        // A null or blank account returns the whole list unfiltered.
        if (selected.Length == 0) return options;
        return options.Where(item => string.Equals(item.Account, selected, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
