/*
 * Plans and then carries out the merge of one catalog code into another for one company and year.
 * Analyze reads the yearly c1 catalog, the ps postings, ps files of other years and the JSON
 * config (recipes, revenue maps, unit rules). For every account holding both codes it computes
 * merged quantities, prices and balances, counts the references that would change, collects
 * blocking messages and warnings, and fingerprints every watched file. Apply runs Analyze again,
 * requires identical fingerprints, backs up the files it writes, and rewrites ps, c1 and JSON. It
 * soft-deletes the source rows last and restores the backups if any step throws. The Visit helpers
 * take a mutate flag, so one traversal both counts references for the preview and edits them
 * during Apply.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraTec.Infrastructure.Dbf;
using DalraTec.Infrastructure.Dbf.Encoding;
using DalraTec.Shared;

namespace DalraTec.Infrastructure.Accounting;

public static class C1MergeService
{
    /// <summary>
    /// Balance columns summed from the source and target rows when an account is treated as a party
    /// account. Analyze skips any name missing from the c1 header, so older files with fewer
    /// columns still merge.
    /// </summary>
    private static readonly string[] PartyBalanceFields =
        ["DUNO", "DUCO", "DUNOC", "DUCOC", "DUNONT", "DUCONT"];
    /// <summary>
    /// For material accounts only these two columns are summed, and only when the header has DUNO;
    /// their difference is also the opening value used to price the merged stock.
    /// </summary>
    private static readonly string[] MaterialOpeningBalanceFields = ["DUNO", "DUCO"];

    /// <summary>
    /// Accounts whose code begins with 152 or 156, compared without case, get material handling:
    /// closing stock comes from StockAsOfLookup, and Apply writes neither TONC nor DONGIAC for
    /// them.
    /// </summary>
    private static bool IsMaterialAccount(string account)
        => account.StartsWith("152", StringComparison.OrdinalIgnoreCase)
           || account.StartsWith("156", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Indented output used only when Apply writes the rewritten JSON files back to disk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Base names of the two revenue map files. IsMapFile also accepts variants named
    /// "&lt;base&gt;_&lt;anything&gt;.json", and MapPaths resolves each base name through the
    /// year-scoped config.
    /// </summary>
    private static readonly string[] MapFiles = [RevenueC1MapStore.PurchaseFileName, RevenueC1MapStore.DefaultFileName];

    /// <summary>
    /// The order is relied on by index: slot 0 is the year's effective dish file, 1 the daily
    /// override file, 2 the snapshot file. Analyze passes bomLines[0..2] positionally into the
    /// plan, and Apply pairs each slot with BomLines, OverrideLines and SnapshotLines.
    /// </summary>
    private static string[] BomFiles(string companyPath, int year)
        => [DishBomStore.EffectiveFileName(companyPath, year), "xuatkho_dinhmuc_override.json",
            "xuatkho_bom_snapshot.json"];

    /// <summary>
    /// Names treated as recipe files, including every dish_bom_*.json and not only the year's
    /// effective one. The final scan in Analyze skips them, so a dish_bom file for another year
    /// never triggers the generic leftover-reference block.
    /// </summary>
    private static bool IsBomFile(string name) => name.Equals("dish_bom.json", StringComparison.OrdinalIgnoreCase)
        || (name.StartsWith("dish_bom_", StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        || name.Equals("xuatkho_dinhmuc_override.json", StringComparison.OrdinalIgnoreCase)
        || name.Equals("xuatkho_bom_snapshot.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reduces a recipe file to the parts that belong to the requested year. The override file is
    /// an object keyed by eight-character day keys, and only keys that begin with the four year
    /// digits are kept. The snapshot file is an array whose entries need a DateKey starting with
    /// the year. Any other file is returned whole. A root with the wrong shape yields nothing here,
    /// whereas VisitDishBom throws on the same shape.
    /// </summary>
    private static IEnumerable<JsonNode> BomNodesForYear(JsonNode root, string fileName, int year)
    {
        if (fileName.Equals("xuatkho_dinhmuc_override.json", StringComparison.OrdinalIgnoreCase))
            return root is not JsonObject overrides
                ? []
                : overrides.Where(pair => pair.Key.Length == 8 && pair.Key.StartsWith(
                        year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    .Select(pair => pair.Value).ToList()!;
        if (fileName.Equals("xuatkho_bom_snapshot.json", StringComparison.OrdinalIgnoreCase))
            return root is not JsonArray snapshot
                ? []
                : snapshot.Where(entry => entry is JsonObject record
                        && (record["DateKey"]?.ToString().StartsWith(
                            year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ?? false))
                    .ToList()!;
        return [root];
    }

    private static string[] MapPaths(string companyPath, int year)
        => MapFiles.Select(name => YearScopedConfig.ReadPath(companyPath, name, year)).ToArray();

    private static bool IsMapFile(string name)
        => MapFiles.Any(baseName => name.Equals(baseName, StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith(Path.GetFileNameWithoutExtension(baseName) + "_",
                    StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Builds the merge preview without writing anything. It throws when the c1 file is absent,
    /// when the account is blank, or when the two codes are equal after trimming and case folding.
    /// It also throws unless each code occurs exactly once in the chosen account. Every other
    /// problem becomes a blocking message, so the caller sees the whole list at once instead of
    /// failing on the first.
    /// </summary>
    public static C1MergePlan Analyze(
        string companyPath, int year, string account, string sourceCode, string targetCode)
    {
        // An absolute root keeps every watched path, and therefore every fingerprint key, stable
        // between Analyze and the second Analyze inside Apply.
        var root = Path.GetFullPath(companyPath);
        var c1 = Path.Combine(root, $"c1{year}.DBF");
        var ps = Path.Combine(root, $"ps{year}.DBF");
        if (!File.Exists(c1)) throw new FileNotFoundException("Không thấy danh mục C1 của năm đã chọn.", c1);
        if (string.IsNullOrWhiteSpace(account) || Same(sourceCode, targetCode))
            throw new InvalidOperationException("Hãy chọn hai mã khác nhau trong cùng tài khoản.");
        // Deleted records are kept in rows so that rows[x.Index] lines up with the record
        // positions that the catalog rows carry; items is the live subset used for searching.
        var rows = DbfReader.EnumerateRecords(c1).ToList();
        var items = rows.Where(r => !r.IsDeleted).ToList();
        var wholeCatalog = C1ManagerService.Load(c1, account);
        var sourceRows = wholeCatalog.Where(r => Same(r.MaC1, sourceCode)).ToList();
        var targetRows = wholeCatalog.Where(r => Same(r.MaC1, targetCode)).ToList();
        if (sourceRows.Count != 1 || targetRows.Count != 1)
            throw new InvalidOperationException("Hai mã phải còn tồn tại duy nhất trong tài khoản đã chọn. Hãy làm mới danh sách.");
        var source = sourceRows[0];
        var target = targetRows[0];
        var blocking = new List<string>();
        var warnings = new List<string>();
        var header = DbfReader.ReadHeader(c1);
        var tkLookup = TkAccountLookup.Load(Path.Combine(root, $"tk{year}.DBF"));
        // Every account in which either code appears among live records is considered, not only
        // the chosen one. Sorting gives a fixed processing order and stable message order.
        var impactedAccounts = items.Where(r => Same(r.GetString("MAC1"), source.MaC1)
                || Same(r.GetString("MAC1"), target.MaC1))
            .Select(r => r.GetString("MATK").Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var merges = new List<C1MergeAccountPlan>();
        // Each account yields at most one plan. An account with duplicate rows for a code, or
        // holding only one of the two codes, adds a blocking message and gets no plan, so nothing
        // in it would be rewritten.
        foreach (var tk in impactedAccounts)
        {
            // Reuses the catalog already loaded for the chosen account instead of reading c1 a
            // second time.
            var tkRows = Same(tk, account) ? wholeCatalog : C1ManagerService.Load(c1, tk);
            var tkSourceRows = tkRows.Where(r => Same(r.MaC1, source.MaC1)).ToList();
            var tkTargetRows = tkRows.Where(r => Same(r.MaC1, target.MaC1)).ToList();
            if (tkSourceRows.Count != 1 || tkTargetRows.Count != 1)
            {
                if (tkSourceRows.Count > 1 || tkTargetRows.Count > 1)
                    blocking.Add($"TK {tk} có mã C1 trùng bản ghi; cần xử lý danh mục trước khi gộp.");
                else
                    blocking.Add($"TK {tk} chỉ có một trong hai mã; thiếu " +
                        $"{(tkSourceRows.Count == 0 ? source.MaC1 : target.MaC1)}. Cần có đủ {source.MaC1} và {target.MaC1} " +
                        "ở tài khoản này mới gộp được.");
                continue;
            }
            var sourceRow = tkSourceRows[0]; var targetRow = tkTargetRows[0];
            // && binds tighter than ||, so an account counts as a party account when the tk lookup
            // marks it C1IsParty, or when its code starts with 131 or 331 whatever the lookup
            // says.
            var isTkPartyAccount = tkLookup.TryGetValue(tk, out var tkInfo) && tkInfo.C1IsParty
                || tk.StartsWith("131", StringComparison.OrdinalIgnoreCase)
                || tk.StartsWith("331", StringComparison.OrdinalIgnoreCase);
            // These defaults stay in force for party accounts: stock and prices remain the
            // target's own, and only the balance columns below are summed.
            var opening = targetRow.Ton; var closing = targetRow.Tonc;
            var opPrice = targetRow.DonGia; var closePrice = targetRow.DonGia;
            var balanceTotals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // A total too wide for its column adds a blocking message but is still stored, so the
            // preview can show the value that would not fit.
            if (isTkPartyAccount)
            {
                var sourceRecord = rows[sourceRow.Index];
                var targetRecord = rows[targetRow.Index];
                foreach (var field in PartyBalanceFields)
                    if (header.Fields.Any(f => Same(f.Name, field)))
                    {
                        var total = sourceRecord.GetDecimal(field) + targetRecord.GetDecimal(field);
                        if (!FitsNumeric(header, field, total))
                            blocking.Add($"TK {tk}: số dư {field} sau gộp vượt độ rộng của c1{year}.DBF.");
                        balanceTotals[field] = total;
                    }
            }
            if (!isTkPartyAccount)
            {
                // Quantities in different units cannot simply be added, so a unit mismatch blocks.
                // The computation still continues, so that every other problem is reported too.
                if (!Same(sourceRow.Dvt, targetRow.Dvt)) blocking.Add($"TK {tk}: khác đơn vị ({sourceRow.MaC1} = '{sourceRow.Dvt}', {targetRow.MaC1} = '{targetRow.Dvt}'). Hãy quy đổi hoặc chỉnh đơn vị trước khi gộp.");
                opening = sourceRow.Ton + targetRow.Ton;
                var isMaterialAccount = IsMaterialAccount(tk);
                // For material accounts the merged closing stock is recomputed from the stock
                // position at 31 December of the year, per code, rather than by adding the stored
                // TONC values.
                if (isMaterialAccount)
                {
                    var before = StockAsOfLookup.Load(c1, ps, new DateOnly(year, 12, 31), tk, null, null);
                    before.TryGetTonc(sourceRow.MaC1, out var sourceClosing);
                    before.TryGetTonc(targetRow.MaC1, out var targetClosing);
                    closing = sourceClosing + targetClosing;
                }
                else closing = sourceRow.Tonc + targetRow.Tonc;
                var sourceRecord = rows[sourceRow.Index];
                var targetRecord = rows[targetRow.Index];
                // Material accounts with a DUNO column are priced by value. For example, source
                // Ton 10 with DUNO 1000 and DUCO 0, and target Ton 30 with DUNO 2000, give an
                // opening value of 3000 over 40 units, so opPrice is 75.
                if (isMaterialAccount
                    && header.Fields.Any(field => Same(field.Name, "DUNO")))
                {
                    foreach (var field in MaterialOpeningBalanceFields)
                        if (header.Fields.Any(f => Same(f.Name, field)))
                        {
                            var total = sourceRecord.GetDecimal(field) + targetRecord.GetDecimal(field);
                            if (!FitsNumeric(header, field, total))
                                blocking.Add($"TK {tk}: giá trị {field} sau gộp vượt độ rộng của c1{year}.DBF.");
                            balanceTotals[field] = total;
                        }
                    var openingValue = OpeningBalanceValue(
                        sourceRecord, sourceRow, warnings, tk) +
                        OpeningBalanceValue(targetRecord, targetRow, warnings, tk);
                    // A merged opening quantity of zero would divide by zero, so the target's
                    // price is kept. A warning follows if a value is still left over.
                    opPrice = opening != decimal.Zero ? openingValue / opening : targetRow.DonGia;
                    closePrice = opPrice;
                    if (opening == decimal.Zero && openingValue != decimal.Zero)
                        warnings.Add($"TK {tk}: tồn đầu sau gộp bằng 0 nhưng còn giá trị đầu kỳ; giữ đơn giá đầu của mã đích.");
                }
                else
                {
                    // Weighted average of opening prices: source 10 units at 5 and target 30 at 9
                    // give (50 + 270) / 40 = 8. A zero total keeps the target's price.
                    opPrice = opening != decimal.Zero ? (sourceRow.DonGia * sourceRow.Ton + targetRow.DonGia * targetRow.Ton) / opening : targetRow.DonGia;
                    // The closing price per code comes from DONGIAC when c1 has that column,
                    // otherwise from the opening price DonGia.
                    var sourceClosingPrice = header.Fields.Any(f => Same(f.Name, "DONGIAC")) ? sourceRecord.GetDecimal("DONGIAC") : sourceRow.DonGia;
                    var targetClosingPrice = header.Fields.Any(f => Same(f.Name, "DONGIAC")) ? targetRecord.GetDecimal("DONGIAC") : targetRow.DonGia;
                    // This branch is also reached by material accounts without a DUNO column;
                    // those keep the opening price. Other accounts weight each code's closing
                    // price by its TONC, falling back to the target's closing price when the
                    // merged closing stock is zero.
                    closePrice = isMaterialAccount ? opPrice : closing != decimal.Zero
                        ? (sourceClosingPrice * sourceRow.Tonc + targetClosingPrice * targetRow.Tonc) / closing
                        : targetClosingPrice;
                }
                // The fields checked for width here are exactly those Apply writes for each kind
                // of account, so a plan that passes never produces a value that overflows during
                // the write.
                var updates = isMaterialAccount
                    ? new[] { ("TON", opening), ("DONGIA", opPrice) }
                    : new[] { ("TON", opening), ("TONC", closing), ("DONGIA", opPrice) };
                foreach (var (field, value) in updates)
                    if (!FitsNumeric(header, field, value))
                        blocking.Add($"TK {tk}: {field} sau gộp vượt độ rộng của c1{year}.DBF.");
                if (!isMaterialAccount && header.Fields.Any(field => Same(field.Name, "DONGIAC"))
                    && !FitsNumeric(header, "DONGIAC", closePrice))
                    blocking.Add($"TK {tk}: DONGIAC sau gộp vượt độ rộng của c1{year}.DBF.");
                // A negative price can only come from a quantity and a value of opposite sign, so
                // this blocks instead of writing a negative price.
                if (opPrice < decimal.Zero || (!isMaterialAccount && closePrice < decimal.Zero))
                    blocking.Add($"TK {tk}: số lượng và giá trị sau gộp trái dấu, dẫn đến đơn giá âm; cần kiểm tra lại giá trị tồn.");
                if (sourceRow.DonGia != targetRow.DonGia) warnings.Add($"TK {tk}: đơn giá khác nhau; sau gộp tính đơn giá đầu kỳ ({opPrice:N3}).");
            }
            // PostedLines is set per account after the ps scan below, through a with-expression.
            merges.Add(new C1MergeAccountPlan(
                tk, sourceRow, targetRow, opening, closing, closePrice, 0, isTkPartyAccount) { BalanceTotals = balanceTotals, OpeningUnitPrice = opPrice });
        }
        // Keys are the accounts that received a valid plan; Distinct above guarantees there is
        // only one plan per account. Posting lines on blocked accounts are therefore neither
        // counted nor rewritten.
        var pairs = merges.ToDictionary(m => m.Account, StringComparer.OrdinalIgnoreCase);
        var postedLines = 0; var postedItemNames = 0;
        var postedByAccount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var impacted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var impactedInvoices = new List<string>();
        // The ps file is optional; without it the posting counts stay zero and Apply leaves ps
        // alone.
        if (File.Exists(ps))
        {
            var psHeader = DbfReader.ReadHeader(ps);
            // A C1NO or C1CO column narrower than the target code, or absent (treated as width 0),
            // blocks, because Apply would write the target code into it.
            foreach (var field in new[] { "C1NO", "C1CO" })
                if ((psHeader.Fields.FirstOrDefault(f => Same(f.Name, field))?.Length ?? 0) < target.MaC1.Length)
                    blocking.Add($"Mã giữ lại dài hơn độ rộng cột {field} của ps{year}.DBF.");
            foreach (var record in DbfReader.EnumerateRecords(ps).Where(r => !r.IsDeleted))
            {
                // A side matches only when its account has a plan and its code equals the source
                // code. One line can match on both sides.
                var debitMatch = pairs.ContainsKey(record.GetString("TKNO").Trim()) && Same(record.GetString("C1NO"), source.MaC1);
                var creditMatch = pairs.ContainsKey(record.GetString("TKCO").Trim()) && Same(record.GetString("C1CO"), source.MaC1);
                if (debitMatch || creditMatch)
                {
                    postedLines++;
                    // The item name is rewritten only when it equals the source's catalog name.
                    // Two different target names for one line block, and a single name must fit
                    // the MATHANG column once encoded as TCVN3 bytes.
                    var replacementNames = ReplacementItemNames(record, pairs, source.MaC1);
                    if (replacementNames.Count > 1)
                        blocking.Add($"Dòng PS có tên '{record.GetString("MATHANG").Trim()}' khớp nhiều C1 nguồn nhưng tên đích khác nhau.");
                    else if (replacementNames.Count == 1)
                    {
                        var itemField = psHeader.Fields.FirstOrDefault(f => Same(f.Name, "MATHANG"));
                        if (itemField is null || Tcvn3Encoding.GetBytes(replacementNames[0]).Length > itemField.Length)
                            blocking.Add($"Tên mặt hàng '{replacementNames[0]}' không vừa cột MATHANG của ps{year}.DBF.");
                        else postedItemNames++;
                    }
                    if (debitMatch) postedByAccount[record.GetString("TKNO").Trim()] =
                        postedByAccount.GetValueOrDefault(record.GetString("TKNO").Trim()) + 1;
                    // A line that debits and credits the same account with the source code on both
                    // sides is counted once for that account, not twice.
                    if (creditMatch && (!debitMatch || !Same(record.GetString("TKCO"), record.GetString("TKNO"))))
                        postedByAccount[record.GetString("TKCO").Trim()] =
                            postedByAccount.GetValueOrDefault(record.GetString("TKCO").Trim()) + 1;
                    // Lines without an invoice number are still counted above but are not listed.
                    // Invoices are de-duplicated by series, number and tax code, and only the
                    // first eight are kept for display.
                    var sohd = record.GetString("SOHD").Trim();
                    if (sohd.Length == 0) continue;
                    var key = $"{record.GetString("XERI").Trim()}|{sohd}|{record.GetString("MSTHUE").Trim()}";
                    if (impacted.Add(key) && impactedInvoices.Count < 8)
                        impactedInvoices.Add((record.GetString("XERI").Trim() + " " + sohd).Trim());
                }
            }
        }
        merges = merges.Select(m => m with
        {
            PostedLines = postedByAccount.GetValueOrDefault(m.Account)
        }).ToList();
        // Posting files of other years are only counted for a warning. They are matched by the
        // accounts that have plans this year, and Apply never changes them.
        var otherYearLines = 0;
        foreach (var other in Directory.EnumerateFiles(root, "ps*.DBF")
                     .Where(p => !Same(Path.GetFileName(p), Path.GetFileName(ps))))
            foreach (var record in DbfReader.EnumerateRecords(other).Where(r => !r.IsDeleted))
                if ((pairs.ContainsKey(record.GetString("TKNO").Trim()) && Same(record.GetString("C1NO"), source.MaC1))
                    || (pairs.ContainsKey(record.GetString("TKCO").Trim()) && Same(record.GetString("C1CO"), source.MaC1)))
                    otherYearLines++;
        if (otherYearLines > 0)
            warnings.Add($"Có {otherYearLines} dòng PS ở năm khác; việc gộp năm {year} sẽ không đổi các năm đó.");
        var config = CompanyDataLayout.ConfigDirectory(root);
        var materialPairs = merges.Where(m => IsMaterialAccount(m.Account)).ToList();
        var materialCatalog = items.Where(r => IsMaterialAccount(r.GetString("MATK").Trim())).ToList();
        var bomFiles = BomFiles(root, year);
        var bomLines = new int[bomFiles.Length];
        var dishBomCounts = new int[bomFiles.Length];
        // Recipes are renamed only for account 154 plans whose normalized names differ; when the
        // names are the same, the dish entries need no change.
        var productRecipeMerges = merges.Where(m => Same(m.Account, "154")
            && C1ExistingLookup.NormalizeName(m.Source.TenC1)
               != C1ExistingLookup.NormalizeName(m.Target.TenC1)).ToList();
        // Per recipe file, bomLines counts material component rows referring to the source, and
        // dishBomCounts counts dish entries that would be renamed or folded into the target dish.
        for (var i = 0; i < bomFiles.Length; i++)
        {
            var path = Path.Combine(config, bomFiles[i]);
            if (!File.Exists(path)) continue;
            var node = ReadJson(path);
            foreach (var part in BomNodesForYear(node, bomFiles[i], year))
            {
                if (materialPairs.Count > 0) bomLines[i] += VisitBom(part, materialPairs, materialCatalog,
                    blocking, mutate: false);
            }
            // The whole root is passed here because VisitDishBom filters by year itself and throws
            // on a root of the wrong shape.
            foreach (var pair in productRecipeMerges)
                dishBomCounts[i] += VisitDishBom(node, bomFiles[i], year, pair, blocking, false);
        }
        // Checks dishes overridden on only some days, which the per-file counts above do not
        // cover.
        if (productRecipeMerges.Count > 0)
            ValidateEffectiveDishRecipes(root, year, productRecipeMerges, blocking);
        var mappings = MapPaths(root, year);
        var mapLines = 0;
        // Revenue maps are rewritten only for non-party plans. If there are none, any reference to
        // the source code in a map file blocks instead of being left behind.
        var productPairs = merges.Where(m => !m.IsParty).ToList();
        foreach (var map in mappings) if (File.Exists(map))
        {
            var node = ReadJson(map);
            if (productPairs.Count == 0 && ContainsExactValue(node, source.MaC1))
                blocking.Add($"{Path.GetFileName(map)} còn tham chiếu mã {source.MaC1} nhưng không thuộc tài khoản hàng hóa; cần xử lý ánh xạ này trước khi gộp.");
            else mapLines += VisitMaps(node, productPairs, blocking, false);
        }
        // Unit rules match by item name, so a rule keyed to a source name that the merge removes
        // would no longer apply after the merge. Such rules block the merge.
        var unitRulesChanged = 0;
        if (File.Exists(YearScopedConfig.ReadPath(root, "unit_rules.json", year)))
        {
            var changedNames = productPairs
                .Where(m => C1ExistingLookup.NormalizeName(m.Source.TenC1)
                    != C1ExistingLookup.NormalizeName(m.Target.TenC1))
                .Select(m => C1ExistingLookup.NormalizeName(m.Source.TenC1)).ToHashSet(StringComparer.Ordinal);
            unitRulesChanged = UnitRuleStore.Load(root, year).Rules
                .Count(r => changedNames.Contains(C1ExistingLookup.NormalizeName(r.Keyword)));
        }
        if (unitRulesChanged > 0)
            blocking.Add($"Có {unitRulesChanged} quy tắc đổi đơn vị theo tên cũ; hãy xử lý trước khi gộp để tránh sai đơn vị.");
        // Any other JSON file in the config folder that still holds the source code as a value
        // blocks, since the merge has no rewrite for it.
        if (Directory.Exists(config))
            foreach (var file in Directory.EnumerateFiles(config, "*.json"))
            {
                var name = Path.GetFileName(file);
                if (!IsBomFile(name) && !IsMapFile(name)
                    && ContainsExactValue(ReadJson(file), source.MaC1))
                    blocking.Add($"{name} còn tham chiếu mã {source.MaC1}; chưa có quy tắc chuyển an toàn.");
            }
        // Watched files include paths that may not exist. Fingerprint returns null for those, so a
        // file that appears or disappears between preview and apply also changes the fingerprint
        // map.
        var watch = new List<string> { c1, ps };
        watch.AddRange(bomFiles.Select(n => Path.Combine(config, n)).Concat(mappings));
        if (Directory.Exists(config))
            watch.AddRange(Directory.EnumerateFiles(config, "*.json"));
        watch.AddRange(Directory.EnumerateFiles(root, "ps*.DBF"));
        // The lists overlap (for example the config JSON files and the recipe paths), so Distinct
        // is needed before ToDictionary to avoid duplicate keys.
        var hashes = watch.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p => p, Fingerprint, StringComparer.OrdinalIgnoreCase);
        // Single throws if the chosen account produced no plan. The preview figures come from that
        // account, while the plan still carries every account's merge.
        var preview = merges.Single(m => Same(m.Account, account));
        return new C1MergePlan(root, year, account, source, target, postedLines, impacted.Count,
            otherYearLines, bomLines[0], bomLines[1], bomLines[2], mapLines, unitRulesChanged,
            preview.NewOpeningStock, preview.NewClosingStock, preview.NewUnitPrice,
            impactedInvoices, warnings.Distinct().ToArray(),
            blocking.Distinct().ToArray(), hashes, merges) { PostedItemNames = postedItemNames, DishBomCounts = dishBomCounts };
    }

    /// <summary>
    /// Performs the merge described by a preview and returns the path of the backup folder. The
    /// caller must pass a plan from Analyze; it is checked again against the current data before
    /// anything is written.
    /// </summary>
    public static string Apply(C1MergePlan preview)
    {
        if (!preview.CanApply) throw new InvalidOperationException("Bản xem trước có vấn đề cần xử lý trước khi gộp.");
        // Apply trusts nothing in the preview: it re-analyses the data and then compares the
        // fingerprint sets in both directions. Any file added, removed or changed since the
        // preview aborts the run.
        var current = Analyze(preview.CompanyPath, preview.Year, preview.Account, preview.Source.MaC1, preview.Target.MaC1);
        if (!current.CanApply || preview.FileHashes.Count != current.FileHashes.Count
            || preview.FileHashes.Any(kv => !current.FileHashes.TryGetValue(kv.Key, out var hash) || hash != kv.Value))
            throw new InvalidOperationException("Dữ liệu đã đổi sau khi xem trước. Hãy mở lại báo cáo ảnh hưởng.");
        var c1 = Path.Combine(preview.CompanyPath, $"c1{preview.Year}.DBF");
        var ps = Path.Combine(preview.CompanyPath, $"ps{preview.Year}.DBF");
        var config = CompanyDataLayout.ConfigDirectory(preview.CompanyPath);
        var boms = BomFiles(preview.CompanyPath, preview.Year);
        var mapping = MapPaths(preview.CompanyPath, preview.Year);
        var productPairs = preview.AccountMerges.Where(m => !m.IsParty).ToList();
        // JSON files to write are the recipe slots whose component count plus dish count is above
        // zero, taken by index as in BomFiles. Map files are added when a dry run of VisitMaps
        // finds at least one reference.
        var jsonFiles = boms.Select((name, i) => (name, bomCount: i switch
            { 0 => preview.BomLines + preview.DishBomCounts[0], 1 => preview.OverrideLines + preview.DishBomCounts[1],
            _ => preview.SnapshotLines + preview.DishBomCounts[2] }))
            .Where(x => x.bomCount > 0).Select(x => Path.Combine(config, x.name))
            .Concat(mapping.Where(path => File.Exists(path)
                && VisitMaps(ReadJson(path), productPairs, new List<string>(), false) > 0))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Only these files are backed up and restored; ps joins them only when posting lines will
        // change.
        var locked = new List<string> { c1 };
        if (preview.PostedLines > 0) locked.Add(ps);
        locked.AddRange(jsonFiles);
        // The writability check covers only the DBF files in the list; JSON files are not checked
        // here.
        DbfFileLock.EnsureAllWritable(locked.Where(p => p.EndsWith(".DBF", StringComparison.OrdinalIgnoreCase)));
        // Precise timestamp + random suffix: two users cannot choose the same backup folder,
        // even if their local clocks agree to millisecond precision.
        var backup = Path.Combine(CompanyDataLayout.Root(preview.CompanyPath), "backups",
            "c1-merge", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N")[..6]);
        // Each file is copied by bare file name into one flat folder, and the rollback below finds
        // its copy by the same name.
        Directory.CreateDirectory(backup);
        foreach (var file in locked) File.Copy(file, Path.Combine(backup, Path.GetFileName(file)));
        try
        {
            // Order of writes: ps codes and names first, then target rows in c1, then JSON, and
            // the source rows in c1 are soft-deleted last.
            var pairs = preview.AccountMerges.ToDictionary(m => m.Account, StringComparer.OrdinalIgnoreCase);
            var mergeAccounts = pairs.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (preview.PostedLines > 0)
            {
                // Each update is (record position, field, value). index advances for deleted
                // records too, so it matches the physical record position in ps.
                var updates = new List<(int, string, object)>();
                var index = 0;
                foreach (var r in DbfReader.EnumerateRecords(ps))
                {
                    if (!r.IsDeleted)
                    {
                        if (mergeAccounts.Contains(r.GetString("TKNO").Trim()) && Same(r.GetString("C1NO"), preview.Source.MaC1))
                            updates.Add((index, "C1NO", preview.Target.MaC1));
                        if (mergeAccounts.Contains(r.GetString("TKCO").Trim()) && Same(r.GetString("C1CO"), preview.Source.MaC1))
                            updates.Add((index, "C1CO", preview.Target.MaC1));
                        // Analyze has already blocked lines with more than one candidate name, so
                        // only the single-name case is written here.
                        var replacementNames = ReplacementItemNames(r, pairs, preview.Source.MaC1);
                        if (replacementNames.Count == 1)
                            updates.Add((index, "MATHANG", replacementNames[0]));
                    }
                    index++;
                }
                DbfWriter.OverwriteFieldValues(ps, DbfReader.ReadHeader(ps), updates);
            }
            var c1Header = DbfReader.ReadHeader(c1);
            // Every non-party plan writes TON and the opening unit price. Non-material plans also
            // write TONC, whereas material plans keep their TONC.
            var c1Updates = preview.AccountMerges.Where(m => !m.IsParty).SelectMany(m =>
            {
                var values = new List<(int, string, object)>
                {
                    (m.Target.Index, "TON", m.NewOpeningStock),
                    (m.Target.Index, "DONGIA", m.OpeningUnitPrice)
                };
                if (!IsMaterialAccount(m.Account)) values.Add((m.Target.Index, "TONC", m.NewClosingStock));
                return values;
            }).ToList();
            // DONGIAC is written only when the column exists and only for accounts that are
            // neither party nor material, matching the width checks in Analyze.
            if (c1Header.Fields.Any(field => Same(field.Name, "DONGIAC")))
                c1Updates.AddRange(preview.AccountMerges.Where(m => !m.IsParty && !IsMaterialAccount(m.Account)).Select(m =>
                    (m.Target.Index, "DONGIAC", (object)m.NewUnitPrice)));
            // Non-party balance totals hold only the material DUNO/DUCO sums. Party balance totals
            // hold the summed party columns and are the only c1 change made for party accounts.
            c1Updates.AddRange(preview.AccountMerges.Where(m => !m.IsParty).SelectMany(m => m.BalanceTotals
                .Select(balance => ((int, string, object)) (m.Target.Index, balance.Key, balance.Value))));
            c1Updates.AddRange(preview.AccountMerges.Where(m => m.IsParty).SelectMany(m =>
                m.BalanceTotals.Select(balance => ((int, string, object))
                    (m.Target.Index, balance.Key, balance.Value))));
            DbfWriter.OverwriteFieldValues(c1, c1Header, c1Updates);
            // Recipe files are identified by name and get both component rewrites and dish merges;
            // every other file in the list is a revenue map. The rewritten blocking lists are
            // discarded, since the checks already passed.
            foreach (var file in jsonFiles)
            {
                var node = ReadJson(file);
                if (boms.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                {
                    var materialMerges = preview.AccountMerges
                        .Where(m => IsMaterialAccount(m.Account)).ToList();
                    // Re-read after the c1 write; the source rows are still live here, so the
                    // legacy-name checks in VisitBom see both codes exactly as in Analyze.
                    var catalog = DbfReader.EnumerateRecords(c1).Where(r => !r.IsDeleted
                        && IsMaterialAccount(r.GetString("MATK").Trim())).ToList();
                    foreach (var part in BomNodesForYear(node, Path.GetFileName(file), preview.Year))
                    {
                        if (materialMerges.Count > 0)
                            VisitBom(part, materialMerges, catalog, new List<string>(), true);
                    }
                    foreach (var pair in preview.AccountMerges.Where(m => Same(m.Account, "154")
                        && C1ExistingLookup.NormalizeName(m.Source.TenC1)
                           != C1ExistingLookup.NormalizeName(m.Target.TenC1)))
                        VisitDishBom(node, Path.GetFileName(file), preview.Year, pair,
                            new List<string>(), true);
                }
                else VisitMaps(node, productPairs, new List<string>(), true);
                // Writing a temporary file and renaming it over the original replaces each JSON
                // file in one move, instead of leaving it half written.
                var tempFile = file + ".tmp";
                var fileName = Path.GetFileName(file);
                // dish_bom.json and the two base map files keep their previous last-write time
                // after the rewrite; every other rewritten file gets a new time.
                var originalFileTime = fileName.Equals("dish_bom.json", StringComparison.OrdinalIgnoreCase)
                        || MapFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase)
                    ? (DateTime?)File.GetLastWriteTimeUtc(file) : null;
                File.WriteAllText(tempFile, node.ToJsonString(JsonOptions));
                File.Move(tempFile, file, overwrite: true);
                if (originalFileTime.HasValue)
                    File.SetLastWriteTimeUtc(file, originalFileTime.Value);
            }
            // Source rows of every planned account, party accounts included, are soft-deleted only
            // after all references to them have been moved to the target.
            DbfWriter.SoftDeleteRecords(c1, DbfReader.ReadHeader(c1), preview.AccountMerges.Select(m => m.Source.Index).ToList());
            return backup;
        }
        catch
        {
            // Copies every backed-up file back over its original before rethrowing, so a failure
            // at any step leaves the locked files as they were before the run.
            foreach (var file in locked) File.Copy(Path.Combine(backup, Path.GetFileName(file)), file, overwrite: true);
            throw;
        }
    }

    /// <summary>
    /// Trims both sides and ignores case. Two nulls compare equal, while null and an empty string
    /// do not.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the target catalog names that should replace a posting line's item name. A plan
    /// qualifies when its account is on a matching side with the source code, it is not a party
    /// account, and the line's normalized name equals the source name but not the target name. More
    /// than one distinct result means the debit and credit sides disagree.
    /// </summary>
    private static List<string> ReplacementItemNames(
        DbfRecord row,
        IReadOnlyDictionary<string, C1MergeAccountPlan> pairs,
        string sourceCode)
    {
        var itemName = C1ExistingLookup.NormalizeName(row.GetString("MATHANG"));
        if (itemName.Length == 0) return [];
        var matches = new List<C1MergeAccountPlan>();
        if (pairs.TryGetValue(row.GetString("TKNO").Trim(), out var debit)
            && Same(row.GetString("C1NO"), sourceCode)) matches.Add(debit);
        if (pairs.TryGetValue(row.GetString("TKCO").Trim(), out var credit)
            && Same(row.GetString("C1CO"), sourceCode)) matches.Add(credit);
        return matches.Where(pair => !pair.IsParty
                && C1ExistingLookup.NormalizeName(pair.Source.TenC1) == itemName
                && C1ExistingLookup.NormalizeName(pair.Target.TenC1) != itemName)
            .Select(pair => pair.Target.TenC1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Checks that a value rendered as the DBF column would render it fits the column width.
    /// Decimal columns round to their digits, for example width 10 with 2 decimals accepts
    /// 1234567.891 ("1234567.89") but rejects 12345678.9 ("12345678.90", 11 characters). Integer
    /// columns truncate. A minus sign counts toward the width, and a missing column never fits.
    /// </summary>
    private static bool FitsNumeric(DbfHeader header, string field, decimal value)
    {
        var f = header.Fields.FirstOrDefault(x => Same(x.Name, field));
        if (f is null) return false;
        var text = f.Decimals > 0
            ? value.ToString("F" + f.Decimals, CultureInfo.InvariantCulture)
            : decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
        return text.Length <= f.Length;
    }

    /// <summary>
    /// Opening value is DUNO minus DUCO. When both are zero but the row has a quantity and price,
    /// quantity times price is used instead, for example Ton 4 at 2.5 gives 10, and a warning is
    /// added; the stored balances themselves are not changed.
    /// </summary>
    private static decimal OpeningBalanceValue(DbfRecord record, C1Row row, List<string> warnings, string account)
    {
        var debit = record.GetDecimal("DUNO");
        var credit = record.GetDecimal("DUCO");
        if (debit == decimal.Zero && credit == decimal.Zero && row.Ton != decimal.Zero && row.DonGia != decimal.Zero)
        {
            warnings.Add($"TK {account}, mã {row.MaC1}: chưa có giá trị đầu kỳ; tính đơn giá gộp từ tồn đầu × đơn giá đã nhập, giữ nguyên số dư kế toán.");
            return row.Ton * row.DonGia;
        }
        return debit - credit;
    }

    /// <summary>
    /// A file whose content parses to a JSON null throws instead of returning null.
    /// </summary>
    private static JsonNode ReadJson(string path) => JsonNode.Parse(File.ReadAllText(path)) ?? throw new InvalidDataException("JSON rỗng: " + Path.GetFileName(path));
    /// <summary>
    /// Returns the SHA-256 of the file as hex, or null when the file is absent. Read sharing lets
    /// the hash be taken while another process has the file open for writing.
    /// </summary>
    private static string? Fingerprint(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Walks a revenue map and counts each object whose C1Code equals the source code. All plans
    /// share the same source and target codes, so pairs[0] stands for them when matching and when
    /// writing the code. With several plans, the target name is chosen by narrowing to the account
    /// implied by RevenueAccount, then to plans whose source name equals ProductName. If the
    /// remaining plans still disagree on the target name, the merge blocks. The walk continues into
    /// children of matched objects, iterating copies so assignments during mutate do not disturb
    /// enumeration.
    /// </summary>
    private static int VisitMaps(JsonNode? node, IReadOnlyList<C1MergeAccountPlan> pairs, List<string> blocking, bool mutate)
    {
        var count = 0;
        if (node is JsonObject obj)
        {
            var c1 = obj["C1Code"];
            if (c1 is not null && pairs.Count > 0 && Same(c1.ToString(), pairs[0].Source.MaC1))
            {
                count++;
                var revenueAccount = obj["RevenueAccount"]?.ToString()?.Trim();
                // Revenue account 5111 points to plan account 156, 5112 to 154, and 152 and 156
                // point to themselves; any other value gives no hint, and a hint that matches no
                // plan falls back to all plans.
                string accountHint = revenueAccount switch
                {
                    "5111" => "156",
                    "5112" => "154",
                    "152" => "152",
                    "156" => "156",
                    _ => string.Empty
                };
                var matches = accountHint.Length == 0
                    ? pairs.ToList() : pairs.Where(p => Same(p.Account, accountHint)).ToList();
                if (matches.Count == 0) matches = pairs.ToList();
                // Do not make a revenue mapping silently favor one catalog account when two
                // merges share a target. The product name distinguishes legitimate existing
                // splits; unnamed duplicates remain fail-closed.
                var productName = C1ExistingLookup.NormalizeName(obj["ProductName"]?.ToString() ?? string.Empty);
                if (matches.Count > 1 && productName.Length > 0)
                {
                    var named = matches.Where(p => C1ExistingLookup.NormalizeName(p.Source.TenC1) == productName).ToList();
                    if (named.Count > 0) matches = named;
                }
                if (matches.Count > 1 && matches.Select(p => C1ExistingLookup.NormalizeName(p.Target.TenC1))
                        .Distinct().Count() > 1)
                    blocking.Add($"Ánh xạ mã {c1} không ghi đủ tài khoản/tên để xác định tên C1 sau gộp.");
                if (mutate)
                {
                    obj["C1Code"] = pairs[0].Target.MaC1;
                    obj["ProductName"] = matches[0].Target.TenC1;
                }
            }
            foreach (var kv in obj.ToList()) count += VisitMaps(kv.Value, pairs, blocking, mutate);
        }
        else if (node is JsonArray arr)
            foreach (var item in arr.ToList()) count += VisitMaps(item, pairs, blocking, mutate);
        return count;
    }

    /// <summary>
    /// Counts, and when mutate is set applies, dish-level merges for one plan within one recipe
    /// file. Day override files are objects of day keys each holding a dish object, and snapshots
    /// are arrays of dated entries with Dishes arrays. Both are limited to the year. Any other file
    /// must be a dish array. A root of the wrong shape throws, which makes Analyze fail rather than
    /// block.
    /// </summary>
    private static int VisitDishBom(JsonNode root, string fileName, int year,
        C1MergeAccountPlan pair, List<string> blocking, bool mutate)
    {
        if (fileName.Equals("xuatkho_dinhmuc_override.json", StringComparison.OrdinalIgnoreCase))
        {
            if (root is not JsonObject overrides)
                throw new InvalidDataException("Định mức theo ngày không đúng cấu trúc.");
            return overrides.Where(kv => kv.Key.Length == 8 && kv.Key.StartsWith(
                    year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                .Sum(kv => kv.Value is JsonObject dishes
                    ? MergeDishObject(dishes, pair, fileName + ", ngày " + kv.Key, blocking, mutate) : 0);
        }
        if (fileName.Equals("xuatkho_bom_snapshot.json", StringComparison.OrdinalIgnoreCase))
        {
            if (root is not JsonArray snapshot)
                throw new InvalidDataException("Snapshot định mức không đúng cấu trúc.");
            return snapshot.OfType<JsonObject>().Where(entry => entry["DateKey"]?.ToString()
                    .StartsWith(year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ?? false)
                .Sum(entry => entry["Dishes"] is JsonArray dishes
                    ? MergeDishArray(dishes, pair, $"{fileName}, ngày {entry["DateKey"]}", blocking, mutate)
                    : 0);
        }
        if (root is not JsonArray dishArray)
            throw new InvalidDataException("Định mức gốc không đúng cấu trúc.");
        return MergeDishArray(dishArray, pair, fileName, blocking, mutate);
    }

    /// <summary>
    /// Returns 1 when the source dish occurs exactly once and the target dish is either absent or
    /// has the same components. Duplicate names or differing recipes block and return 0. When
    /// mutating, the source entry is removed if the target exists, otherwise it is renamed to the
    /// target's catalog name.
    /// </summary>
    private static int MergeDishArray(JsonArray dishes, C1MergeAccountPlan pair, string context,
        List<string> blocking, bool mutate)
    {
        var sourceKey = C1ExistingLookup.NormalizeName(pair.Source.TenC1);
        var targetKey = C1ExistingLookup.NormalizeName(pair.Target.TenC1);
        var sourceDishes = dishes.OfType<JsonObject>().Where(d => C1ExistingLookup.NormalizeName(
                d["Dish"]?.ToString() ?? "") == sourceKey).ToList();
        var targetDishes = dishes.OfType<JsonObject>().Where(d => C1ExistingLookup.NormalizeName(
                d["Dish"]?.ToString() ?? "") == targetKey).ToList();
        if (sourceDishes.Count == 0) return 0;
        if (sourceDishes.Count != 1 || targetDishes.Count > 1)
        {
            blocking.Add($"TK 154: {context} có tên món trùng; cần sửa định mức trước khi gộp.");
            return 0;
        }
        var source = sourceDishes[0];
        if (targetDishes.Count == 1
            && !SameComponents(source["Components"], targetDishes[0]["Components"]))
        {
            blocking.Add($"TK 154: định mức của '{pair.Source.TenC1}' và '{pair.Target.TenC1}' khác nhau trong {context}.");
            return 0;
        }
        if (mutate)
        {
            if (targetDishes.Count == 1) dishes.Remove(source);
            else source["Dish"] = pair.Target.TenC1;
        }
        return 1;
    }

    /// <summary>
    /// Same rules as MergeDishArray for a dish object keyed by name. When mutating and no target
    /// key exists, the component value is reinserted under the normalized target name, not the
    /// catalog spelling.
    /// </summary>
    private static int MergeDishObject(JsonObject dishes, C1MergeAccountPlan pair, string context,
        List<string> blocking, bool mutate)
    {
        var sourceKey = C1ExistingLookup.NormalizeName(pair.Source.TenC1);
        var targetKey = C1ExistingLookup.NormalizeName(pair.Target.TenC1);
        var source = dishes.Where(kv => C1ExistingLookup.NormalizeName(kv.Key) == sourceKey).ToList();
        var target = dishes.Where(kv => C1ExistingLookup.NormalizeName(kv.Key) == targetKey).ToList();
        if (source.Count == 0) return 0;
        if (source.Count != 1 || target.Count > 1)
        {
            blocking.Add($"TK 154: {context} có tên món trùng; cần sửa định mức trước khi gộp.");
            return 0;
        }
        if (target.Count == 1 && !SameComponents(source[0].Value, target[0].Value))
        {
            blocking.Add($"TK 154: định mức của '{pair.Source.TenC1}' và '{pair.Target.TenC1}' khác nhau trong {context}.");
            return 0;
        }
        if (mutate)
        {
            // A node can belong to only one parent, so the value is cloned before the source key
            // is removed and the clone is reinserted.
            var component = source[0].Value?.DeepClone();
            dishes.Remove(source[0].Key);
            if (target.Count == 0) dishes[targetKey] = component;
        }
        return 1;
    }

    /// <summary>
    /// Equal when both sides are arrays whose parsed totals match key by key. Order and row
    /// splitting do not matter, for example rows of 0.1 and 0.1 equal a single row of 0.2. Any
    /// unparseable quantity makes the two sides unequal, which blocks the merge.
    /// </summary>
    private static bool SameComponents(JsonNode? left, JsonNode? right)
    {
        if (left is not JsonArray leftComponents || right is not JsonArray rightComponents) return false;
        var first = ComponentTotals(leftComponents);
        var second = ComponentTotals(rightComponents);
        return first is not null && second is not null && first.Count == second.Count
            && first.All(kv => second.TryGetValue(kv.Key, out var qty) && qty == kv.Value);
    }

    /// <summary>
    /// Sums QtyPerDish per component key. The key uses account and code when a code is present,
    /// otherwise the normalized name, plus the normalized unit in both cases. Returns null as soon
    /// as any element is not an object or its quantity does not parse.
    /// </summary>
    internal static Dictionary<string, decimal>? ComponentTotals(JsonArray components)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in components)
        {
            if (node is not JsonObject component || !decimal.TryParse(component["QtyPerDish"]?.ToString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var qty)) return null;
            var code = component["MaterialCode"]?.ToString()?.Trim() ?? "";
            var account = component["MaterialAccount"]?.ToString()?.Trim() ?? "";
            var name = C1ExistingLookup.NormalizeName(component["Material"]?.ToString() ?? "");
            var unit = C1ExistingLookup.NormalizeName(component["Unit"]?.ToString() ?? "");
            var key = (code.Length > 0 ? "C:" + account.ToUpperInvariant()
                + "|" + code.ToUpperInvariant() : "N:" + name) + "|" + unit;
            result[key] = result.GetValueOrDefault(key) + qty;
        }
        return result;
    }

    /// <summary>
    /// Looks a dish up by normalized name and returns the first match's value, or null when none
    /// matches.
    /// </summary>
    internal static JsonNode? FindDish(JsonObject dishes, string name)
        => dishes.FirstOrDefault(kv => C1ExistingLookup.NormalizeName(kv.Key)
            == C1ExistingLookup.NormalizeName(name)).Value;

    /// <summary>
    /// Blocks when, on a day of the year, only one of the two dishes has an override and that
    /// override differs from the other dish's base recipe. Nothing is checked when the other dish
    /// has no base recipe, or when the override or base file is absent or has the wrong shape.
    /// </summary>
    private static void ValidateEffectiveDishRecipes(string companyPath, int year,
        IReadOnlyList<C1MergeAccountPlan> pairs, List<string> blocking)
    {
        var config = CompanyDataLayout.ConfigDirectory(companyPath);
        var basePath = Path.Combine(config, DishBomStore.EffectiveFileName(companyPath, year));
        var overridePath = Path.Combine(config, "xuatkho_dinhmuc_override.json");
        var baseDishes = File.Exists(basePath) && ReadJson(basePath) is JsonArray b ? b : null;
        var overrides = File.Exists(overridePath) && ReadJson(overridePath) is JsonObject o ? o : null;
        JsonNode? EffectiveBase(string name)
            => baseDishes?.OfType<JsonObject>().FirstOrDefault(d =>
                C1ExistingLookup.NormalizeName(d["Dish"]?.ToString() ?? "") == C1ExistingLookup.NormalizeName(name))?["Components"];
        foreach (var pair in pairs)
        {
            var sourceBase = EffectiveBase(pair.Source.TenC1);
            var targetBase = EffectiveBase(pair.Target.TenC1);
            if (overrides is not null)
                foreach (var dayOverride in overrides.Where(kv => kv.Key.Length == 8 && kv.Key.StartsWith(
                    year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)))
                {
                    if (dayOverride.Value is not JsonObject dishes) continue;
                    var s = FindDish(dishes, pair.Source.TenC1);
                    var t = FindDish(dishes, pair.Target.TenC1);
                    if ((s is not null && t is null && targetBase is not null && !SameComponents(s, targetBase))
                        || (t is not null && s is null && sourceBase is not null && !SameComponents(t, sourceBase)))
                        blocking.Add($"TK 154: định mức gốc và định mức ngày {dayOverride.Key} của hai món khác nhau.");
                }
        }
    }

    /// <summary>
    /// Walks recipe JSON looking for component objects, recognised by having both Material and
    /// QtyPerDish. A coded component matches only the source code. A legacy component without a
    /// code matches plans by source name. A non-empty MaterialAccount narrows the plans further.
    /// Each matched component counts once and is not searched inside. In mutate mode its code,
    /// account, name and unit are replaced by the target's.
    /// </summary>
    private static int VisitBom(
        JsonNode? node, IReadOnlyList<C1MergeAccountPlan> pairs, IReadOnlyList<DbfRecord> catalog,
        List<string> blocking, bool mutate)
    {
        var count = 0;
        if (node is JsonObject obj && obj.ContainsKey("Material") && obj.ContainsKey("QtyPerDish"))
        {
            var code = obj["MaterialCode"]?.ToString()?.Trim() ?? string.Empty;
            var account = obj["MaterialAccount"]?.ToString()?.Trim() ?? string.Empty;
            var name = obj["Material"]?.ToString() ?? string.Empty;
            var unit = obj["Unit"]?.ToString() ?? string.Empty;
            var isLegacyNameOnly = code.Length == 0;
            // Coded components referring to any other code end the visit of this object with a
            // count of 0.
            if (!isLegacyNameOnly && (pairs.Count == 0 || !Same(code, pairs[0].Source.MaC1))) return 0;
            var candidates = isLegacyNameOnly
                ? pairs.Where(p => C1ExistingLookup.NormalizeName(p.Source.TenC1)
                    == C1ExistingLookup.NormalizeName(name)).ToList()
                : pairs.ToList();
            if (account.Length > 0) candidates = candidates.Where(p => Same(p.Account, account)).ToList();
            if (candidates.Count == 0) return 0;
            count++;
            // A legacy readable recipe is ambiguous between 152 and 156 when the same
            // name/unit exists in both groups. Prefer the exact name; then block unless
            // exactly one merge remains instead of merging a finished-goods recipe.
            if (candidates.Count > 1)
            {
                var exactName = candidates.Where(p => C1ExistingLookup.NormalizeName(p.Source.TenC1)
                    == C1ExistingLookup.NormalizeName(name)).ToList();
                if (exactName.Count > 0) candidates = exactName;
            }
            // After preferring exact names, plans with the same unit as the component are
            // preferred. If more than one plan still remains, the merge blocks, and the first one
            // is only used for the count.
            if (candidates.Count > 1)
            {
                var exactUnit = candidates.Where(p => Same(p.Source.Dvt, unit)).ToList();
                if (exactUnit.Count > 0) candidates = exactUnit;
            }
            if (candidates.Count > 1)
                blocking.Add($"Định mức '{name}' dùng mã {code}, không phân biệt được TK 152 hay 156.");
            var pair = candidates[0];
            // A component without a code is accepted only if every catalog row with its name
            // belongs to the plan's account and is the source or target, preferring rows with the
            // same unit when some exist. Several such rows under differing source and target names
            // also block.
            if (isLegacyNameOnly)
            {
                var nameMatches = catalog.Where(r => C1ExistingLookup.NormalizeName(r.GetString("TENC1"))
                    == C1ExistingLookup.NormalizeName(name)).ToList();
                var sameUnit = nameMatches.Where(r => Same(r.GetString("DVT"), unit)).ToList();
                if (sameUnit.Count > 0) nameMatches = sameUnit;
                if (nameMatches.Any(r => !Same(r.GetString("MATK"), pair.Account)
                        || (!Same(r.GetString("MAC1"), pair.Source.MaC1)
                            && !Same(r.GetString("MAC1"), pair.Target.MaC1)))
                    || nameMatches.Count > 1 && C1ExistingLookup.NormalizeName(pair.Source.TenC1)
                        != C1ExistingLookup.NormalizeName(pair.Target.TenC1))
                    blocking.Add($"Định mức cũ '{name}' chưa có mã và tên/đơn vị trùng nhiều vật tư C1.");
            }
            if (mutate)
            {
                obj["MaterialCode"] = pair.Target.MaC1;
                obj["MaterialAccount"] = pair.Account;
                obj["Material"] = pair.Target.TenC1;
                obj["Unit"] = pair.Target.Dvt;
            }
            return count;
        }
        if (node is JsonObject children)
            foreach (var kv in children.ToList()) count += VisitBom(kv.Value, pairs, catalog, blocking, mutate);
        else if (node is JsonArray arr)
        {
            foreach (var item in arr.ToList()) count += VisitBom(item, pairs, catalog, blocking, mutate);
            // After a component array has been rewritten, rows that now share the target code are
            // folded together; this runs only in mutate mode and only when every element is a
            // component.
            if (mutate && pairs.Count > 0
                && arr.All(x => x is JsonObject o && o.ContainsKey("Material") && o.ContainsKey("QtyPerDish")))
                CoalesceTargetComponents(arr, pairs[0].Target.MaC1);
        }
        return count;
    }

    /// <summary>
    /// For each row carrying the target code, looks for an earlier row with the same code, a
    /// compatible account (either blank or equal), the same normalized name and the same unit. If
    /// found, it adds the quantity to that row, fills a blank account from the current row, removes
    /// the current row, and steps i back so the shifted element at that index is checked. For
    /// example rows of 0.2 and 0.3 become one row of 0.5. An unparseable quantity throws, which in
    /// Apply triggers the rollback.
    /// </summary>
    private static void CoalesceTargetComponents(JsonArray components, string targetCode)
    {
        // When source/target share a dish, replacing every row with the same code
        // must not keep two near-identical component lines in the projected BOM.
        for (var i = 0; i < components.Count; i++)
        {
            if (components[i] is not JsonObject current || !Same(current["MaterialCode"]?.ToString(), targetCode)) continue;
            var first = components.Take(i).OfType<JsonObject>().FirstOrDefault(other =>
                Same(other["MaterialCode"]?.ToString(), targetCode)
                && (string.IsNullOrWhiteSpace(other["MaterialAccount"]?.ToString())
                    || string.IsNullOrWhiteSpace(current["MaterialAccount"]?.ToString())
                    || Same(other["MaterialAccount"]?.ToString(), current["MaterialAccount"]?.ToString()))
                && C1ExistingLookup.NormalizeName(other["Material"]?.ToString() ?? string.Empty)
                    == C1ExistingLookup.NormalizeName(current["Material"]?.ToString() ?? string.Empty)
                && Same(other["Unit"]?.ToString(), current["Unit"]?.ToString()));
            if (first is null) continue;
            if (!decimal.TryParse(first["QtyPerDish"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var firstQty)
                || !decimal.TryParse(current["QtyPerDish"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var secondQty))
                throw new InvalidDataException("Số lượng định mức không hợp lệ khi gộp.");
            first["QtyPerDish"] = firstQty + secondQty;
            if (string.IsNullOrWhiteSpace(first["MaterialAccount"]?.ToString()))
                first["MaterialAccount"] = current["MaterialAccount"]?.ToString() ?? string.Empty;
            components.RemoveAt(i--);
        }
    }
    /// <summary>
    /// True when any value anywhere in the tree equals the code after trimming and ignoring case;
    /// numbers are compared through their text, and property names are never examined.
    /// </summary>
    private static bool ContainsExactValue(JsonNode? node, string code)
    {
        if (node is JsonValue value && Same(value.ToString(), code)) return true;
        return node is JsonObject obj && obj.Any(kv => ContainsExactValue(kv.Value, code))
            || node is JsonArray arr && arr.Any(child => ContainsExactValue(child, code));
    }
}
