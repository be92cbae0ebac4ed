namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// One prepared write to the C1 item catalog — a new VT or an update of an
/// existing one — together with its optional opening stock.
/// </summary>
public sealed record VthhImportItem(
    VthhAction Action,
    string MaC1,
    string TenC1,
    string? Dvt,
    string? MaKho,
    bool HasOpening,
    decimal Ton,
    decimal DonGia,
    decimal GiaTri,
    string SourceName);

/// <summary>
/// Turns a VTHH report's rows into C1 item changes: dedupes by name, then decides
/// insert-vs-update per C1's existing catalog — it never inserts a duplicate of an
/// item C1 already has.
/// </summary>
public static class VthhImportPlanner
{
    /// <summary>
    /// Works out, for each item the report names (deduped by name within the report):
    /// <b>Update</b> an existing row (same name, this account) or <b>New</b> (append,
    /// code generated); plus destination warehouse and opening stock qty/unit/total.
    /// Duplicate rows of one name merge: quantities and amounts are summed, and the
    /// unit price is recalculated as total value over total quantity. For a new item
    /// the report code (Mã) is used when it is at most 8 characters and not taken;
    /// otherwise a code is generated from the item name and prefix.
    /// </summary>
    public static IReadOnlyList<VthhImportItem> Plan(
        IReadOnlyList<VthhRow> rows,
        string account,
        string prefix,
        C1ExistingLookup existing)
    {
        // Every code chosen below is added to this set, so a later group's report code or
        // generated code cannot reuse it.
        var taken = existing.CodesForTk(account);
        var items = new List<VthhImportItem>();

        var groups = new Dictionary<string, List<VthhRow>>(StringComparer.OrdinalIgnoreCase);
        // Groups are kept in order of first appearance, so the output follows the report's row
        // order.
        var order = new List<string>();
        foreach (var r in rows)
        {
            var key = C1ExistingLookup.NormalizeName(r.Ten);
            if (key.Length == 0)
            {
                continue; // no name, no match — skip
            }

            if (!groups.TryGetValue(key, out var bucket))
            {
                bucket = new List<VthhRow>();
                groups[key] = bucket;
                order.Add(key);
            }

            bucket.Add(r);
        }

        foreach (var key in order)
        {
            var g = groups[key];
            // The display name and the source name come from the first row of the group; later
            // rows only add units, warehouse, code and amounts.
            var ten = g[0].Ten.Trim();
            // The first non-blank unit, warehouse and code across the group's rows are used.
            var dvt = g.Select(i => i.Dvt).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;
            var kho = (g.Select(i => i.Kho).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty).Trim();
            var reportCode = (g.Select(i => i.Ma).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty).Trim();

            // Quantities and amounts of all rows of one name are summed; an opening
            // balance applies only when the total quantity is positive.
            var tonC = g.Sum(i => i.TonDauNam ?? 0m);
            var gtC = g.Sum(i => i.ThanhTien ?? 0m);
            var hasOpening = tonC > 0;
            var ton = hasOpening ? tonC : 0m;
            var gtri = hasOpening ? gtC : 0m;
            // Example: rows of 10 units / 1,000,000 and 5 units / 500,000 give Ton 15, GiaTri
            // 1,500,000 and DonGia 100,000. The tonC > 0 guard prevents division by zero; a zero
            // or negative total drops the amounts as well.
            var donGia = hasOpening ? gtC / tonC : 0m;

            var action = VthhAction.New;
            string code;
            if (existing.ByItemName.TryGetValue(account + "|" + key, out var mapped))
            {
                action = VthhAction.Update;
                // An existing item keeps its catalog code, and the report's Mã is ignored.
                code = mapped;
            }
            else
            {
                // New item: the report's own Mã wins when it fits and nothing else
                // holds it; otherwise a code is generated from the name.
                code = reportCode.Length > 0
                       && reportCode.Length <= C1ManagerService.MaxCodeLength
                       && !taken.Contains(reportCode)
                    ? reportCode
                    : C1CodeGenerator.FromItemName(ten, taken, prefix);
                taken.Add(code);
                // The new code is recorded against this account and name in the lookup.
                existing.Register(account, code, ten, null);
            }

            items.Add(new VthhImportItem(
                action, code, VietnameseCasing.ToProperCase(ten),
                UnitNormalizer.Normalize(dvt, null),
                kho, hasOpening, ton, donGia, gtri, ten));
        }

        return items;
    }
}
