using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalraTec.Infrastructure.Accounting;
using DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Per-company store of the saved quarterly GTGT declarations. Saving a quarter carries its
/// <c>[ct43]</c> forward as the next quarter's <c>[ct22]</c>. Stored as JSON in the company's
/// config folder, keyed by year and quarter.
/// </summary>
public sealed class GtgtDeclarationStore
{
    private const string FileName = "gtgt_declarations.json";
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly Dictionary<string, GtgtSavedPeriod> _periods = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is a copy in dictionary order; Save writes the periods sorted by year then quarter.
    /// </summary>
    public IReadOnlyList<GtgtSavedPeriod> All => _periods.Values.ToList();

    public bool TryGet(int quy, int nam, out GtgtSavedPeriod? period)
    {
        return _periods.TryGetValue(Key(quy, nam), out period);
    }

    /// <summary>ct43 of quarter Q−1 (0 when that quarter has no stored declaration).</summary>
    public decimal GetPreviousCarry(int quy, int nam)
    {
        var prev = PreviousPeriod(quy, nam);
        // Quarter 1 reads quarter 4 of the previous year.
        return _periods.TryGetValue(Key(prev.quy, prev.nam), out var p) ? p.Declaration.Ct43 : 0m;
    }

    public void Set(GtgtSavedPeriod period)
    {
        if (period.Quy < 1 || period.Quy > 4) throw new ArgumentOutOfRangeException(nameof(period), "Quy phai nam trong 1..4.");
        if (period.Nam <= 0) throw new ArgumentOutOfRangeException(nameof(period), "Nam khong hop le.");
        period.Declaration ??= new Gtgt01Declaration();
        period.MuaVao ??= new();
        period.BanRa ??= new();
        // Replaces any period already stored for that quarter.
        _periods[Key(period.Quy, period.Nam)] = period;
    }

    /// <summary>
    /// Marks <paramref name="period"/> saved, then carries its computed ct43 forward as the next
    /// quarter's [ct22] right away and recomputes that quarter's final indicators.
    /// </summary>
    public void SavePeriodAndPropagate(GtgtSavedPeriod period)
    {
        period.IsSaved = true;
        period.SavedAt = DateTimeOffset.Now;
        Set(period);

        var (nextQuy, nextNam) = NextPeriod(period.Quy, period.Nam);
        // A next quarter not yet stored is created unsaved, so the carry is kept until that
        // quarter is edited. Only this one quarter is updated; the one after it changes only when
        // this next one is saved in turn.
        if (!_periods.TryGetValue(Key(nextQuy, nextNam), out var next))
            next = new GtgtSavedPeriod { Quy = nextQuy, Nam = nextNam };
        next.Declaration ??= new Gtgt01Declaration();
        // Overwrites whatever ct22 the next quarter held.
        next.Declaration.Ct22 = period.Declaration.Ct43;
        Gtgt01Calculator.RecomputeFinalIndicators(next.Declaration);
        Set(next);
    }

    public void Save(string companyDataPath)
    {
        if (string.IsNullOrEmpty(companyDataPath)) return;
        Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
        var path = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        var json = JsonSerializer.Serialize(_periods.Values.OrderBy(p => p.Nam).ThenBy(p => p.Quy).ToList(), JsonOpts);
        // Writing a temp file and then moving it keeps the previous file whole if the write fails.
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, path, overwrite: true);
    }

    public static GtgtDeclarationStore Load(string companyDataPath)
    {
        var store = new GtgtDeclarationStore();
        if (string.IsNullOrEmpty(companyDataPath)) return store;
        var path = CompanyDataLayout.ConfigFile(companyDataPath, FileName);
        if (!File.Exists(path)) return store;
        // Entries with an out-of-range quarter or year are dropped. An unreadable file throws, so
        // a later Save cannot overwrite the saved quarters with an empty store.
        try
        {
            var list = JsonSerializer.Deserialize<List<GtgtSavedPeriod>>(File.ReadAllText(path), JsonOpts);
            if (list == null) return store;
            foreach (var p in list.Where(p => p != null && p.Quy is >= 1 and <= 4 && p.Nam > 0))
            {
                p!.Declaration ??= new Gtgt01Declaration();
                // Recompute the derived indicators so a stored snapshot always shows the values
                // produced by the rules currently in force.
                Gtgt01Calculator.RecomputeFinalIndicators(p.Declaration);
                p.MuaVao ??= new();
                p.BanRa ??= new();
                store.Set(p);
            }
        }
        catch (Exception ex) { throw new InvalidDataException($"Không đọc được {path}.", ex); }
        return store;
    }

    public static (int quy, int nam) NextPeriod(int quy, int nam) => quy < 4 ? (quy + 1, nam) : (1, nam + 1);
    public static (int quy, int nam) PreviousPeriod(int quy, int nam) => quy > 1 ? (quy - 1, nam) : (4, nam - 1);
    /// <summary>
    /// The year is padded to four digits, followed by "-Q" and the quarter.
    /// </summary>
    private static string Key(int quy, int nam) => $"{nam:0000}-Q{quy}";
}
