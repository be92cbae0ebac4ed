/*
 * Compares invoices and prepared vouchers with the DBF files in an EVBEVO data folder, reports
 * which DMDV tax codes and account|C1 pairs are absent, and appends the approved ones. Check reads
 * DMDV.DBF, c1{year}.DBF and ps{year}.DBF into case-insensitive sets and collects DMDV gaps per
 * tax code. When both prepared vouchers and an account lookup are passed, it also collects C1 gaps
 * per account|code pair through AddC1GapIfNeeded. The caller sets Approved on gaps and may edit
 * them. Apply then rereads the files and appends only rows still missing, and
 * PropagateEditedC1Codes rewrites voucher lines to match edited codes, while DeriveUnitRules
 * separately learns unit conversion factors from saved purchase vouchers.
 */
using System.Text;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Detects customers (DMDV) and accounting objects (Đối tượng table) that exist in the prepared
/// vouchers but are missing from the target EVBEVO DBF files, and can append approved corrections.
/// </summary>
public sealed class MasterDataSyncService
{
    /// <summary>
    /// Two-step check. Pass <paramref name="tkLookup"/> (building it requires a DB round-trip, so the
    /// caller decides) to also detect per-voucher-line Đối tượng rows (DBTK) that are missing.
    /// </summary>
    /// <param name="nameAbbreviations">Word-trigger → target-abbreviation map applied to DMDV
    /// name/address on detection (e.g. "CÔNG TY"→"Cty"); empty dictionary skips abbreviation.</param>
    public MasterDataReport Check(
        string evbevoDataPath,
        int year,
        VoucherType type,
        IReadOnlyList<InvoiceHeader> invoices,
        IReadOnlyList<AccountingVoucher>? preparedVouchers = null,
        IReadOnlyDictionary<string, TkAccountInfo>? tkLookup = null,
        IReadOnlyDictionary<string, string>? nameAbbreviations = null,
        string? voucherCode = null)
    {
        // A case-insensitive empty map lets the casing helper run with no substitutions; the map
        // is only passed on and never changed here.
        nameAbbreviations ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var report = new MasterDataReport();

        string dmdvPath = Path.Combine(evbevoDataPath, "DMDV.DBF");
        string c1Path = Path.Combine(evbevoDataPath, $"c1{year}.DBF");
        string psPath = Path.Combine(evbevoDataPath, $"ps{year}.DBF");

        var dmdvExisting = LoadDmdvExisting(dmdvPath);
        var c1Existing = LoadC1ExistingSet(c1Path);
        // An explicit voucherCode overrides the type's default code, and it is the fourth part of
        // every idempotency key, so keys only match PS rows written with the same code.
        string mactu = string.IsNullOrWhiteSpace(voucherCode) ? type.ToMactu() : voucherCode.Trim();

        // Build idempotency lookup from PS.DBF: SOHD|XERI|MSTHUE|MACTU
        var accountedKeys = LoadAccountedKeys(psPath);

        // Keyed per tax code so that several invoices from one partner produce a single gap whose
        // SourceInvoiceIds lists all of them.
        var dmdvByTax = new Dictionary<string, MasterDataGap>(StringComparer.OrdinalIgnoreCase);
        var c1ByKey = new Dictionary<string, MasterDataGap>(StringComparer.OrdinalIgnoreCase);

        // Step 1 — DMDV detection from invoice partner.
        foreach (var inv in invoices)
        {
            string key = BuildIdempotencyKey(inv.InvoiceNumber, inv.InvoiceSymbol ?? string.Empty,
                ResolveTaxCode(inv, type), mactu);

            // Accounted invoices are flagged but not skipped: they still count as eligible and can
            // still produce DMDV gaps.
            if (accountedKeys.Contains(key))
                report.AlreadyAccountedIds.Add(inv.Id);

            report.EligibleInvoiceIds.Add(inv.Id);

            string tax = ResolveTaxCode(inv, type);
            // An empty tax code can't be matched or written as a DMDV key, so partners without one
            // are never reported.
            if (string.IsNullOrEmpty(tax) || dmdvExisting.Contains(tax))
                continue;

            if (!dmdvByTax.TryGetValue(tax, out var gap))
            {
                // Name and address come from the first invoice seen for this tax code; later
                // invoices only add their ids.
                gap = new MasterDataGap
                {
                    Kind = MasterDataKind.Dmdv,
                    Key = tax,
                    MaSoThue = tax,
                    DonVi = ResolveCustomerName(inv, type, nameAbbreviations),
                    DiaChi = ResolveCustomerAddress(inv, type, nameAbbreviations)
                };
                dmdvByTax[tax] = gap;
                report.DmdvGaps.Add(gap);
            }
            gap.SourceInvoiceIds.Add(inv.Id);
        }

        // Step 2 — per-line object detection in prepared vouchers.
        if (preparedVouchers is not null && tkLookup is not null)
        {
            foreach (var v in preparedVouchers)
            {
                // Step 2 only considers vouchers whose source invoice was in the invoices list,
                // and ignores vouchers skipped as duplicates.
                if (v.Status == VoucherStatus.SkippedDuplicate) continue;
                if (!report.EligibleInvoiceIds.Contains(v.SourceInvoiceHeaderId)) continue;

                foreach (var ln in v.Lines)
                {
                    // Each line is checked on both its debit (No) and credit (Co) side, since
                    // either account may require a C1 code.
                    AddC1GapIfNeeded(ln.TKNo, ln.C1No, ln, v, tkLookup, c1Existing, c1ByKey, report);
                    AddC1GapIfNeeded(ln.TKCo, ln.C1Co, ln, v, tkLookup, c1Existing, c1ByKey, report);
                }
            }
        }

        return report;
    }

    /// <summary>
    /// Runs the same C1 detection as step 2 of Check, but reads no file and applies no invoice
    /// filter: the caller supplies the existing account|code set, for example from
    /// LoadC1ExistingSet, and only the collected C1 gaps are returned.
    /// </summary>
    public static IReadOnlyList<MasterDataGap> DetectC1Gaps(
        IReadOnlyList<AccountingVoucher> vouchers,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        IReadOnlySet<string> c1Existing)
    {
        var report = new MasterDataReport();
        var c1ByKey = new Dictionary<string, MasterDataGap>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in vouchers)
        {
            if (v.Status == VoucherStatus.SkippedDuplicate) continue;
            foreach (var ln in v.Lines)
            {
                AddC1GapIfNeeded(ln.TKNo, ln.C1No, ln, v, tkLookup, c1Existing, c1ByKey, report);
                AddC1GapIfNeeded(ln.TKCo, ln.C1Co, ln, v, tkLookup, c1Existing, c1ByKey, report);
            }
        }
        return report.C1Gaps;
    }

    /// <summary>
    /// Learns conversion rules from saved vouchers: a purchase line whose invoice unit differs from
    /// the EVBEVO unit and whose qty is an exact multiple of the invoice qty yields
    /// (itemName, invoiceUnit → targetUnit, factor = Quantity / InvoiceQuantity).
    /// </summary>
    public static IReadOnlyList<UnitRule> DeriveUnitRules(IEnumerable<AccountingVoucher> vouchers)
    {
        var rules = new Dictionary<string, UnitRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in vouchers)
        {
            if (v.Status == VoucherStatus.SkippedDuplicate || !v.VoucherType.IsPurchase())
                continue;
            foreach (var ln in v.Lines)
            {
                if (ln.IsTaxLine || string.IsNullOrWhiteSpace(ln.ItemName) || ln.InvoiceQuantity <= 0)
                    continue;

                string invoiceUnit = (ln.InvoiceUnit ?? string.Empty).Trim();
                string unit = (ln.Unit ?? string.Empty).Trim();
                if (string.Equals(invoiceUnit, unit, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Example: Quantity 24 against InvoiceQuantity 2 gives factor 12 and is kept;
                // Quantity 5 against 2 gives 2.5, which is not whole, so the line is skipped.
                decimal factor = ln.Quantity / ln.InvoiceQuantity;
                if (factor <= 0 || factor != decimal.Truncate(factor))
                    continue;

                string name = (ln.ItemName ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name)) continue;

                // Rules are keyed on the normalized item name, so a later line for the same item
                // overwrites an earlier rule whatever its units.
                string key = C1ExistingLookup.NormalizeName(name);
                rules[key] = new UnitRule(name, invoiceUnit, unit, factor);
            }
        }
        return rules.Values.ToList();
    }

    /// <summary>
    /// After C1 gaps are confirmed/appended, propagates the user's edits back onto the in-memory
    /// vouchers: where an approved gap's <see cref="MasterDataGap.MaC1"/> differs from the code
    /// already stamped into the voucher, swap it. Keeps the live preview, view and next regeneration
    /// consistent with what was just written to the C1 list, so a renamed row doesn't reappear.
    /// </summary>
    public static void PropagateEditedC1Codes(
        IEnumerable<AccountingVoucher> vouchers,
        IEnumerable<MasterDataGap> approvedGaps)
    {
        foreach (var gap in approvedGaps)
        {
            if (gap.Kind != MasterDataKind.C1) continue;
            // The gap key is "account|code" as built by AddC1GapIfNeeded; the part after the first
            // '|' is the code originally stamped on the lines.
            int sep = gap.Key.IndexOf('|');
            if (sep < 0) continue;
            string oldC1 = gap.Key[(sep + 1)..];
            // For a party C1 with a mapped code, lines are redirected to that mapped code;
            // otherwise the possibly edited MaC1 is used. Example: key "331|ABC" with MaC1 edited
            // to "ABC01" changes every line with account 331 and code ABC to ABC01.
            string newC1 = (gap.IsPartyC1 && !string.IsNullOrWhiteSpace(gap.MappedC1Code) ? gap.MappedC1Code : gap.MaC1)?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(newC1) || newC1 == oldC1) continue;

            foreach (var v in vouchers)
                foreach (var line in v.Lines)
                {
                    // These comparisons are ordinal and case-sensitive, unlike the
                    // case-insensitive sets used during detection.
                    if (line.TKNo == gap.MaTk && line.C1No == oldC1) line.C1No = newC1;
                    if (line.TKCo == gap.MaTk && line.C1Co == oldC1) line.C1Co = newC1;
                }
        }
    }

    private static void AddC1GapIfNeeded(
        string tk, string c1,
        VoucherLine line, AccountingVoucher voucher,
        IReadOnlyDictionary<string, TkAccountInfo> tkLookup,
        IReadOnlySet<string> c1Existing,
        Dictionary<string, MasterDataGap> gapsByKey,
        MasterDataReport report)
    {
        // Lines without an account or code, accounts not in the lookup, and accounts that don't
        // require C1 never yield a gap.
        if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(c1)) return;
        if (!tkLookup.TryGetValue(tk, out var acct)) return;
        if (!acct.RequiresC1) return;

        string pairKey = $"{tk}|{c1}";
        if (c1Existing.Contains(pairKey)) return;

        // A repeated pair only adds the voucher's invoice id, once, to the gap already recorded.
        if (gapsByKey.TryGetValue(pairKey, out var existing))
        {
            if (!existing.SourceInvoiceIds.Contains(voucher.SourceInvoiceHeaderId))
                existing.SourceInvoiceIds.Add(voucher.SourceInvoiceHeaderId);
            return;
        }

        // Party-type accounts name the row after the voucher's customer; other accounts use the
        // item name, falling back to the code itself when the item name is empty.
        string tenC1 = acct.C1IsParty
            ? voucher.CustomerName
            : (line.ItemName.Length > 0 ? line.ItemName : c1);

        var gap = new MasterDataGap
        {
            Kind = MasterDataKind.C1,
            Key = pairKey,
            MaTk = tk,
            MaC1 = c1,
            IsPartyC1 = acct.C1IsParty,
            MaSoThue = acct.C1IsParty ? voucher.CustomerTaxCode : string.Empty,
            TenC1 = tenC1,
            Dvt = acct.C1IsParty ? string.Empty : (line.Unit ?? string.Empty)
        };
        gap.SourceInvoiceIds.Add(voucher.SourceInvoiceHeaderId);
        gapsByKey[pairKey] = gap;
        report.C1Gaps.Add(gap);
    }

    public void Apply(
        string evbevoDataPath,
        int year,
        MasterDataReport report)
    {
        string dmdvPath = Path.Combine(evbevoDataPath, "DMDV.DBF");
        string c1Path = Path.Combine(evbevoDataPath, $"c1{year}.DBF");

        var dmdvGaps = report.DmdvGaps.Where(g => g.Approved).ToList();
        // Approved party gaps that carry a mapped code are left out, since their lines point at
        // that code and no new row is written for them.
        var c1Gaps = report.C1Gaps.Where(g => g.Approved && !(g.IsPartyC1 && !string.IsNullOrWhiteSpace(g.MappedC1Code))).ToList();

        if (dmdvGaps.Count > 0 && File.Exists(dmdvPath))
        {
            var header = DbfReader.ReadHeader(dmdvPath);
            // The file is reread instead of reusing the sets from Check, so rows added since
            // detection are not appended twice.
            var existing = DbfReader.EnumerateRecords(dmdvPath)
                .Where(r => !r.IsDeleted)
                .Select(r => r.GetString("MSTHUE").Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var toAppend = new List<DbfRecord>();
            foreach (var gap in dmdvGaps)
            {
                if (existing.Contains(gap.MaSoThue)) continue;
                var row = new DbfRecord();
                // Every field first gets a type default so the appended record has a value in each
                // column before the known fields are set.
                foreach (var f in header.Fields)
                    row[f.Name] = DefaultForField(f);
                row["DONVI"] = gap.DonVi;
                row["DIACHI"] = gap.DiaChi;
                row["MSTHUE"] = gap.MaSoThue;
                toAppend.Add(row);
            }

            if (toAppend.Count > 0)
                DbfWriter.AppendRecords(dmdvPath, header, toAppend);
        }

        if (c1Gaps.Count > 0 && File.Exists(c1Path))
        {
            var header = DbfReader.ReadHeader(c1Path);
            var existing = DbfReader.EnumerateRecords(c1Path)
                .Where(r => !r.IsDeleted)
                .Select(r => $"{r.GetString("MATK").Trim()}|{r.GetString("MAC1").Trim()}")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Each approved C1 row is also written under every sibling account that the DB{year}
            // account groups return for its account.
            var groups = AccountGroupLookup.Load(Path.Combine(evbevoDataPath, $"DB{year}.DBF"));
            var toAppend = new List<DbfRecord>();
            foreach (var gap in c1Gaps)
            {
                AddC1Record(gap.MaTk, gap, header, existing, toAppend);
                foreach (string sibling in groups.CrossBranchSiblings(gap.MaTk))
                    AddC1Record(sibling, gap, header, existing, toAppend);
            }

            if (toAppend.Count > 0)
                DbfWriter.AppendRecords(c1Path, header, toAppend);
        }
    }

    private static void AddC1Record(
        string tk,
        MasterDataGap gap,
        DbfHeader header,
        HashSet<string> existing,
        List<DbfRecord> dest)
    {
        if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(gap.MaC1)) return;
        // HashSet.Add returns false for a pair already in the file or already queued in this
        // batch, which prevents duplicates both against the file and between a gap and its
        // siblings.
        if (!existing.Add($"{tk}|{gap.MaC1}")) return;

        var row = new DbfRecord();
        foreach (var f in header.Fields)
            row[f.Name] = DefaultForField(f);
        row["MATK"] = tk;
        row["MAC1"] = gap.MaC1;
        row["TENC1"] = gap.TenC1;
        if (!string.IsNullOrEmpty(gap.MaSoThue)) row["MSTHUE"] = gap.MaSoThue;
        if (!string.IsNullOrEmpty(gap.DiaChi)) row["DIACHI"] = gap.DiaChi;
        if (!string.IsNullOrEmpty(gap.Dvt)) row["DVT"] = gap.Dvt;
        // TYGIA is set to 1 on every new row.
        row["TYGIA"] = 1m;
        dest.Add(row);
    }

    /// <summary>
    /// Returns an empty set when the file is missing, so every required pair then reports as a gap.
    /// Pairs are stored as "MATK|MAC1", trimmed and case-insensitive, matching the keys built in
    /// AddC1GapIfNeeded.
    /// </summary>
    public static HashSet<string> LoadC1ExistingSet(string c1Path)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(c1Path)) return set;
        foreach (var r in DbfReader.EnumerateRecords(c1Path))
        {
            if (r.IsDeleted) continue;
            string tk = r.GetString("MATK").Trim();
            string c1 = r.GetString("MAC1").Trim();
            if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(c1)) continue;
            set.Add($"{tk}|{c1}");
        }
        return set;
    }

    /// <summary>
    /// Example: (" 0012 ", "AA/24E", "0101", "X") yields "0012|AA/24E|0101|X". The fourth part is
    /// not trimmed here, so LoadAccountedKeys trims MACTU before the call.
    /// </summary>
    internal static string BuildIdempotencyKey(string sohd, string xeri, string msthue, string mactu)
        => $"{sohd.Trim()}|{xeri.Trim()}|{msthue.Trim()}|{mactu}";

    private static HashSet<string> LoadDmdvExisting(string dmdvPath)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(dmdvPath)) return set;
        foreach (var r in DbfReader.EnumerateRecords(dmdvPath))
        {
            if (r.IsDeleted) continue;
            string taxCode = r.GetString("MSTHUE").Trim();
            if (!string.IsNullOrEmpty(taxCode)) set.Add(taxCode);
        }
        return set;
    }

    private static HashSet<string> LoadAccountedKeys(string psPath)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(psPath)) return set;
        foreach (var r in DbfReader.EnumerateRecords(psPath))
        {
            if (r.IsDeleted) continue;
            // DBF character fields are padded, so each part is trimmed to match keys built from
            // invoice data.
            set.Add(BuildIdempotencyKey(r.GetString("SOHD"), r.GetString("XERI"), r.GetString("MSTHUE"), r.GetString("MACTU").Trim()));
        }
        return set;
    }

    /// <summary>
    /// Purchases take the seller as the partner and other types the buyer; a missing party yields
    /// an empty tax code.
    /// </summary>
    private static string ResolveTaxCode(InvoiceHeader inv, VoucherType vt)
        => vt.IsPurchase() ? inv.Seller?.TaxCode ?? string.Empty : inv.Buyer?.TaxCode ?? string.Empty;

    private static string ResolveCustomerName(InvoiceHeader inv, VoucherType vt,
        IReadOnlyDictionary<string, string> abbreviations)
    {
        var raw = vt.IsPurchase() ? inv.Seller?.CompanyName ?? string.Empty : inv.Buyer?.CompanyName ?? string.Empty;
        return VietnameseCasing.ToProperCaseAndAbbreviate(raw, abbreviations);
    }

    private static string ResolveCustomerAddress(InvoiceHeader inv, VoucherType vt,
        IReadOnlyDictionary<string, string> abbreviations)
    {
        var raw = vt.IsPurchase() ? inv.Seller?.Address ?? string.Empty : inv.Buyer?.Address ?? string.Empty;
        return VietnameseCasing.ToProperCaseAndAbbreviate(raw, abbreviations);
    }

    /// <summary>
    /// Unknown field types fall back to an empty string, the same as character fields.
    /// </summary>
    private static object? DefaultForField(DbfField f) => f.Type switch
    {
        DbfFieldType.Character => string.Empty,
        DbfFieldType.Numeric or DbfFieldType.Float => 0m,
        DbfFieldType.Logical => false,
        DbfFieldType.Date => null,
        _ => string.Empty
    };

    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) ? string.Empty : s.Length > max ? s[..max] : s;
}
