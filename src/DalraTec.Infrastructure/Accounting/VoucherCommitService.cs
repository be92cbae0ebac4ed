/*
 * Writes reviewed accounting vouchers into a year's PS DBF file, replacing any rows already stored
 * for the same invoice. Commit first checks every prerequisite: the file exists, invoice type
 * codes are valid, finished-goods codes are resolved and the file is writable. It then takes a
 * backup and brings the code catalogs and C1 master file up to date. Next it numbers the vouchers
 * and writes them one invoice group at a time, rebuilding each line's PS record with
 * BuildPsRecords. A failed group is marked Failed and the loop goes on, unless the rollback itself
 * fails, which stops the whole run.
 */
using System.IO;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Commits reviewed accounting vouchers to a Ketoan year's PS{year}.DBF.
/// </summary>
public sealed class VoucherCommitService
{
    /// <summary>
    /// Returns per-voucher counts, so an invoice split over several vouchers adds one succeeded id
    /// for each voucher. Callbacks and progress reports fire as each group finishes, and the
    /// statuses of the passed vouchers are changed in place.
    /// </summary>
    public CommitResult Commit(string evbevoDataPath, int year, IReadOnlyList<AccountingVoucher> vouchers, IProgress<CommitProgress>? progress = null, Action<AccountingVoucher, bool, string?>? onInvoiceCommitted = null, IReadOnlyDictionary<string, TkAccountInfo>? tkLookup = null, Action<IReadOnlyList<AccountingVoucher>>? onInvoiceGroupWritten = null)
    {
        // Only Pending or Reviewed vouchers are written. Committed and Failed ones are skipped
        // and are not counted in the progress total.
        var toCommit = vouchers.Where(v => v.Status == VoucherStatus.Pending || v.Status == VoucherStatus.Reviewed).ToList();
        // The PS file is named from the year, so year 2024 gives ps2024.DBF inside the data
        // folder.
        var psPath = Path.Combine(evbevoDataPath, $"ps{year}.DBF");
        if (!File.Exists(psPath)) throw new FileNotFoundException("File phát sinh chưa tồn tại: " + psPath);
        // The code is normalized before validation, so ValidateVouchers and the MAHD field written
        // later both see the final value.
        foreach (var voucher in toCommit)
        {
            voucher.InvoiceTypeCode = PurchaseInvoiceTypeCode.Normalize(voucher);
        }

        // Every check up to the lock runs before anything is written, so a failure here throws
        // with the PS file and catalogs untouched.
        InvoiceTypeCatalog.ValidateVouchers(evbevoDataPath, psPath, toCommit);
        var postingRequirements = C1PostingRequirementPolicy.Load(evbevoDataPath, year);
        var postingCatalog = C2PostingCatalog.Load(evbevoDataPath, year);
        // This loops over every passed voucher, not only toCommit, so an already committed
        // stock-issue voucher also gets the override. A missing mapping throws before any write.
        foreach (var voucher in vouchers.Where(v => v.VoucherType == VoucherType.PhieuXuatKho))
            voucher.MactuOverride = FinishedGoodsVoucherMapping.Resolve(evbevoDataPath, year)
                ?? throw new InvalidOperationException("Chưa xác nhận mã chứng từ xuất kho thành phẩm cho 5112 trong danh mục năm đang ghi sổ.");
        var bookType = CompanyAccountingSettings.ResolveBookType(evbevoDataPath, year);
        // When no company settings exist, purchase-receipt columns are still written.
        var includePurchaseReceipt = CompanyAccountingSettings.Load(evbevoDataPath, year)?.IncludePurchaseReceipt ?? true;

        // Runs before the backup and before any catalog or C1 write, so a locked file aborts the
        // commit with nothing changed.
        DbfFileLock.EnsureAllWritable(psPath);

        // Only the PS file is backed up. The backup is returned in the result and named in the
        // message if a rollback fails.
        var backup = DbfBackup.Backup(psPath);

        var succeededIds = new List<long>();
        var failures = new List<(long Id, string Msg)>();

        // A posting may use any MACTU registered for the same voucher type. Learn
        // only when an incoming business code has no classification yet so a GTGT
        // chứng từ cannot turn a Bán COD code into a Hàng tháng type.
        foreach (var classification in toCommit
            .Where(v => v.VoucherType != VoucherType.PhieuXuatKho && v.Mactu != v.VoucherType.ToMactu())
            .Select(v => (v.Mactu, v.VoucherType))
            .Distinct())
        {
            // Registers a code only when it has no role yet, or when its role already equals this
            // voucher type. A code already bound to another type is left as it is.
            if (!VoucherCodeConfiguration.Roles(evbevoDataPath, year).TryGetValue(classification.Mactu, out var existingRole)
                || existingRole == classification.VoucherType)
                VoucherCodeConfiguration.Register(evbevoDataPath, year, classification.Mactu, classification.VoucherType);
        }

        // A newly learned posted sales code must remain explicit in the catalog,
        // otherwise the reference book silently loses those invoices.
        foreach (var mactu in toCommit
            .Where(v => v.VoucherType == VoucherType.PhieuThuTienMat || v.VoucherType == VoucherType.PhieuThu)
            .Select(v => v.Mactu)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            VoucherCodeConfiguration.IncludePostedSalesCode(evbevoDataPath, year, mactu);
        }

        // Must run before BuildPsRecords writes C1NO and C1CO, so that every C1 code a line refers
        // to exists in the C1 file.
        EnsureC1CodesExist(evbevoDataPath, year, toCommit, tkLookup);
        TkC1FlagService.EnableForVouchers(evbevoDataPath, year, toCommit);
        // Taken before any group replaces rows, because replacement removes the old SOCT1 values
        // that AssignVoucherNumbers wants to keep.
        var oldSoCt1ByKey = CaptureExistingSoCt1(psPath, toCommit);

        // One invoice is one unit: every voucher line belongs to a key while
        // missing header data stays per-record so one malformed voucher is rejected.
        var incomingInvoiceKeys = toCommit.Select(v => PsInvoiceVoucherDeleter.KeyOf(v.InvoiceNumber, v.InvoiceSymbol, v.CustomerTaxCode))
            .Where(key => key.Replace("|", "").Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Maps each incoming invoice key to the positions of its live PS rows. These are the rows
        // the group write replaces.
        var existingIndexesByInvoice = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var recordIndex = 0;
        foreach (var record in DbfReader.EnumerateRecords(psPath))
        {
            var key = PsInvoiceVoucherDeleter.KeyOf(record.GetString("SOHD"), record.GetString("XERI"), record.GetString("MSTHUE"));
            if (!record.IsDeleted && incomingInvoiceKeys.Contains(key))
            {
                if (!existingIndexesByInvoice.TryGetValue(key, out var indexes))
                    existingIndexesByInvoice[key] = indexes = [];
                indexes.Add(recordIndex);
            }

            recordIndex++;
        }

        // Has to come after CaptureExistingSoCt1 and before BuildPsRecords, which copies CTGS and
        // SOCT1 into every record.
        AssignVoucherNumbers(psPath, toCommit, oldSoCt1ByKey, bookType);

        // Vouchers with a real invoice key share one group. When the key holds nothing but '|'
        // characters, the voucher itself becomes the second part of the group key, so each such
        // voucher stands alone and cannot pull others into its failure.
        var groupedVouchers = toCommit
            .GroupBy(v =>
            {
                var key = PsInvoiceVoucherDeleter.KeyOf(v.InvoiceNumber, v.InvoiceSymbol, v.CustomerTaxCode);
                return (key, key.Replace("|", "").Length == 0 ? v : null);
            });
        var completed = 0;

        foreach (var group in groupedVouchers)
        {
            var batch = group.ToList();
            try
            {
                // One empty voucher fails its whole invoice group, because the invoice is written
                // as a single unit.
                if (batch.Any(v => v.Lines.Count == 0)) throw new InvalidOperationException("Voucher không có dòng bút toán nào");

                foreach (var voucher in batch)
                {
                    foreach (var line in voucher.Lines)
                    {
                        // C1 is required only when the policy is explicit and lists the account.
                        // Otherwise an empty C1 passes here and is left to the catalog check.
                        if (postingRequirements.IsExplicit && postingRequirements.IsRequired(line.TKNo)
                            && string.IsNullOrWhiteSpace(line.C1No))
                            throw new InvalidOperationException("Thiếu C1 Nợ cho TK " + line.TKNo + ".");
                        if (postingRequirements.IsExplicit && postingRequirements.IsRequired(line.TKCo)
                            && string.IsNullOrWhiteSpace(line.C1Co))
                            throw new InvalidOperationException("Thiếu C1 Có cho TK " + line.TKCo + ".");
                        // A blank C2 is filled only with what SingleOption returns for the account
                        // and C1, before validation judges the result.
                        if (string.IsNullOrWhiteSpace(line.C2No))
                            line.C2No = postingCatalog.SingleOption(line.TKNo, line.C1No);
                        if (string.IsNullOrWhiteSpace(line.C2Co))
                            line.C2Co = postingCatalog.SingleOption(line.TKCo, line.C1Co);
                        var debitError = postingCatalog.Validate(line.TKNo, line.C1No, line.C2No, "Nợ");
                        var creditError = postingCatalog.Validate(line.TKCo, line.C1Co, line.C2Co, "Có");
                        // When both sides fail, only the debit message is reported.
                        if (debitError is not null || creditError is not null) throw new InvalidOperationException(debitError ?? creditError);
                    }
                }

                // The header is read again for each group, after earlier groups have already
                // written to the file.
                var header = DbfReader.ReadHeader(psPath);
                var hasC2NoField = header.Fields.Any(field => field.Name.Equals("C2NO", StringComparison.OrdinalIgnoreCase));
                var hasC2CoField = header.Fields.Any(field => field.Name.Equals("C2CO", StringComparison.OrdinalIgnoreCase));
                // A C2 value with no matching column would otherwise be lost, so the group is
                // rejected instead of being written without it.
                if (batch.SelectMany(voucher => voucher.Lines).Any(line =>
                    (!string.IsNullOrWhiteSpace(line.C2No) && !hasC2NoField) || (!string.IsNullOrWhiteSpace(line.C2Co) && !hasC2CoField)))
                    throw new InvalidOperationException("File PS chưa có trường C2NO/C2CO để lưu chi tiết cấp 2.");

                var records = batch.SelectMany(v => BuildPsRecords(v, header, includePurchaseReceipt)).ToList();
                var oldIndexes = existingIndexesByInvoice.TryGetValue(group.Key.key, out var indexes) ? indexes : [];
                // The callback marks the batch Committed and raises the group callback, then the
                // per-voucher callbacks, in that order.
                DbfWriter.ReplaceRecords(psPath, header, oldIndexes, records, () =>
                {
                    foreach (var voucher in batch)
                    {
                        voucher.Status = VoucherStatus.Committed;
                    }
                    onInvoiceGroupWritten?.Invoke(batch);
                    foreach (var voucher in batch)
                    {
                        onInvoiceCommitted?.Invoke(voucher, true, null);
                    }
                });
                // Runs only once ReplaceRecords has returned without throwing, so a failure reason
                // left from an earlier attempt is cleared.
                foreach (var voucher in batch)
                {
                    voucher.FailureReason = null;
                    succeededIds.Add(voucher.SourceInvoiceHeaderId);
                }
            }
            catch (DbfRollbackException rollback)
            {
                foreach (var voucher in batch)
                {
                    voucher.Status = VoucherStatus.Failed;
                    voucher.FailureReason = rollback.Message;
                }
                throw new IOException("Không thể tự khôi phục hạch toán cũ. Đã dừng ghi. Bản sao lưu: " + backup.BackupPath, rollback);
            }
            catch (Exception ex)
            {
                foreach (var voucher in batch)
                {
                    voucher.Status = VoucherStatus.Failed;
                    voucher.FailureReason = ex.Message;
                    failures.Add((voucher.SourceInvoiceHeaderId, ex.Message));
                    try { onInvoiceCommitted?.Invoke(voucher, false, ex.Message); } catch { }
                }
            }

            // Progress is reported once per voucher after its group ends, against the toCommit
            // total, so Completed reaches Total only when no run-stopping error occurred.
            foreach (var voucher in batch)
            {
                completed++;
                progress?.Report(new CommitProgress
                {
                    Completed = completed,
                    Total = toCommit.Count,
                    CurrentInvoiceId = voucher.SourceInvoiceHeaderId,
                    Status = voucher.Status,
                    Message = voucher.FailureReason
                });
            }
        }

        return new CommitResult
        {
            SucceededCount = succeededIds.Count,
            FailedCount = failures.Count,
            SucceededInvoiceIds = succeededIds,
            Failures = failures,
            PsBackup = backup
        };
    }

    /// <summary>
    /// Does nothing when the year has no C1 file. Otherwise it appends one record per missing
    /// account and C1 pair, plus copies under each cross-branch sibling account.
    /// </summary>
    private static void EnsureC1CodesExist(string evbevoDataPath, int year, IReadOnlyList<AccountingVoucher> vouchers, IReadOnlyDictionary<string, TkAccountInfo>? tkLookup)
    {
        var c1Path = Path.Combine(evbevoDataPath, $"c1{year}.DBF");
        if (!File.Exists(c1Path)) return;

        var existingKeys = MasterDataSyncService.LoadC1ExistingSet(c1Path);
        var missing = new Dictionary<string, (string TK, string Code, string Name, string Mst, string Unit)>(StringComparer.OrdinalIgnoreCase);

        foreach (var v in vouchers)
        {
            foreach (var l in v.Lines)
            {
                // Both the debit and credit sides are checked, so a code used only on the credit
                // side is still created.
                TryAddMissing(l.TKNo, l.C1No, l.ItemName, l.Unit, v, missing, existingKeys, tkLookup);
                TryAddMissing(l.TKCo, l.C1Co, l.ItemName, l.Unit, v, missing, existingKeys, tkLookup);
            }
        }

        // When nothing is missing, the DB file is never read.
        if (missing.Count == 0) return;

        // A missing C1 code is also created under each cross-branch sibling account.
        var sharedDb = AccountGroupLookup.Load(Path.Combine(evbevoDataPath, $"DB{year}.DBF"));
        var header = DbfReader.ReadHeader(c1Path);
        // Seeded with the existing keys so that Emit skips a sibling pair that already exists, and
        // a pair reached both directly and as a sibling is written only once.
        var written = new HashSet<string>(existingKeys, StringComparer.OrdinalIgnoreCase);
        var newRecords = new List<DbfRecord>();

        void Emit(string tk, string c1, string name, string mst, string dvt)
        {
            if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(c1) || !written.Add(tk + "|" + c1)) return;
            var record = new DbfRecord();
            // Every header field gets a typed default first, so columns not set below hold empty
            // or zero values instead of being absent.
            foreach (var f in header.Fields) record[f.Name] = DefaultForField(f);
            record["MATK"] = tk;
            record["MAC1"] = c1;
            record["TENC1"] = name;
            if (!string.IsNullOrEmpty(mst)) record["MSTHUE"] = mst;
            if (!string.IsNullOrEmpty(dvt)) record["DVT"] = dvt;
            record["TYGIA"] = 1m;
            newRecords.Add(record);
        }

        foreach (var m in missing.Values)
        {
            Emit(m.TK, m.Code, m.Name, m.Mst, m.Unit);
            // For example, a missing code under an account with two siblings produces three
            // records, less any that already exist.
            foreach (var sibling in sharedDb.CrossBranchSiblings(m.TK))
                Emit(sibling, m.Code, m.Name, m.Mst, m.Unit);
        }

        if (newRecords.Count > 0)
        {
            DbfWriter.AppendRecords(c1Path, header, newRecords);
        }
    }

    /// <summary>
    /// The first line that reveals a missing pair decides its name, tax code and unit, and later
    /// duplicates are ignored.
    /// </summary>
    private static void TryAddMissing(string? tk, string? c1, string? itemName, string? unit, AccountingVoucher voucher,
        Dictionary<string, (string TK, string Code, string Name, string Mst, string Dvt)> missing,
        HashSet<string> existingKeys,
        IReadOnlyDictionary<string, TkAccountInfo>? tkLookup)
    {
        if (string.IsNullOrEmpty(tk) || string.IsNullOrEmpty(c1)) return;
        var key = tk + "|" + c1;
        if (existingKeys.Contains(key)) return;
        if (missing.ContainsKey(key)) return;

        // A lookup entry for the account decides whether C1 is a party. Without one, accounts
        // starting with 131 or 331 are treated as parties.
        var isParty = tkLookup != null && tkLookup.TryGetValue(tk, out var tkInfo)
            ? tkInfo.C1IsParty
            : tk.StartsWith("131") || tk.StartsWith("331");
        // A party is named after the voucher's customer and carries its tax code. An item is named
        // after the line's item, or after the code itself when the item name is empty, and carries
        // the unit.
        var name = isParty
            ? voucher.CustomerName
            : (string.IsNullOrEmpty(itemName) ? c1 : itemName);
        var mst = isParty ? voucher.CustomerTaxCode : string.Empty;
        var dvt = isParty ? string.Empty : (unit ?? string.Empty);
        missing[key] = (tk, c1, name, mst, dvt);
    }

    /// <summary>
    /// Date fields default to null. Any field type not listed gets an empty string.
    /// </summary>
    private static object? DefaultForField(DbfField f) => f.Type switch
    {
        DbfFieldType.Character => string.Empty,
        DbfFieldType.Float or DbfFieldType.Numeric => 0m,
        DbfFieldType.Logical => false,
        DbfFieldType.Date => null,
        _ => string.Empty
    };

    /// <summary>
    /// Renumbers only vouchers with a blank CTGS or SOCT1, or whose CTGS does not fit the book
    /// type: a general journal needs "0", other books need a value other than "0".
    /// </summary>
    private static void AssignVoucherNumbers(string psPath, IReadOnlyList<AccountingVoucher> vouchers, IReadOnlyDictionary<string, string> oldSoCt1ByKey, AccountingBookType bookType)
    {
        foreach (var group in vouchers.Where(v => string.IsNullOrWhiteSpace(v.Ctgs) || string.IsNullOrWhiteSpace(v.SoCt1)
            || (bookType == AccountingBookType.GeneralJournal ? v.Ctgs != "0" : v.Ctgs == "0")).GroupBy(v => (v.VoucherType, v.Month, v.Mactu)))
        {
            var batch = group.ToList();
            var mactu = group.Key.Mactu;
            var prefix = group.Key.VoucherType.GetCtgsPrefix();
            // Keeps the number an invoice already carries in the PS file or on the voucher.
            string? PreservedNumber(AccountingVoucher v)
            {
                // A number already stored for this invoice and MACTU in the PS file wins over the
                // one on the voucher. With neither, the voucher gets a freshly assigned number.
                var key = PsInvoiceVoucherDeleter.KeyOf(v.InvoiceNumber, v.InvoiceSymbol, v.CustomerTaxCode) + "|" + mactu;
                if (oldSoCt1ByKey.TryGetValue(key, out var old) && !string.IsNullOrWhiteSpace(old)) return old;
                if (!string.IsNullOrWhiteSpace(v.SoCt1)) return v.SoCt1!;
                return null;
            }
            // Stock-issue vouchers get only CTGS here, and their SOCT1 is left untouched.
            if (group.Key.VoucherType == VoucherType.PhieuXuatKho)
            {
                if (bookType == AccountingBookType.GeneralJournal)
                {
                    foreach (var voucher in batch) voucher.Ctgs = "0";
                }
                else
                {
                    // One CTGS value is requested per voucher, and the values are assigned in
                    // batch order.
                    var ctgsValues = CtgsNumberGenerator.GetNextCtgsBatch(psPath, mactu, group.Key.Month, prefix, batch.Count);
                    for (var i = 0; i < batch.Count; i++) batch[i].Ctgs = ctgsValues[i];
                }
            }
            else
            {
                // A general journal stores no control-group number.
                var ctgs = bookType == AccountingBookType.GeneralJournal ? "0" : prefix + group.Key.Month;
                // Sorting by posting date, then by invoice number, makes new SOCT1 numbers follow
                // the posting order.
                batch = batch.OrderBy(v => v.NgayGhiSo).ThenBy(v => v.InvoiceNumber, StringComparer.Ordinal).ToList();
                var used = CtgsNumberGenerator.ExistingSoCt1Numbers(psPath, mactu, group.Key.Month);
                var explicitValues = batch.Select(PreservedNumber).ToList();
                // Preserved numbers are passed in position by position together with the numbers
                // already used, so the result lines up index for index with the batch.
                var numbers = CtgsNumberGenerator.AssignSoCt1Sequence(explicitValues, used);
                for (var i = 0; i < batch.Count; i++)
                {
                    batch[i].Ctgs = ctgs;
                    batch[i].SoCt1 = numbers[i];
                }
            }
        }
    }

    private static Dictionary<string, string> CaptureExistingSoCt1(string psPath, IReadOnlyList<AccountingVoucher> vouchers)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(psPath)) return result;
        // Only keys of incoming vouchers are collected, in the same invoice-plus-MACTU form that
        // PreservedNumber looks up.
        var incoming = new HashSet<string>(vouchers.Select(v => PsInvoiceVoucherDeleter.KeyOf(v.InvoiceNumber, v.InvoiceSymbol, v.CustomerTaxCode) + "|" + v.Mactu), StringComparer.OrdinalIgnoreCase);
        foreach (var record in DbfReader.EnumerateRecords(psPath))
        {
            if (record.IsDeleted) continue;
            var key = PsInvoiceVoucherDeleter.KeyOf(record.GetString("SOHD"), record.GetString("XERI"), record.GetString("MSTHUE")) + "|" + record.GetString("MACTU").Trim();
            // When several live rows share a key, the first row in file order supplies the number.
            if (!incoming.Contains(key) || result.ContainsKey(key)) continue;
            result[key] = record.GetString("SOCT1").Trim();
        }

        return result;
    }

    /// <summary>
    /// Builds one PS record per voucher line. Voucher-level fields such as invoice, customer, CTGS
    /// and SOCT1 are repeated on every record of the voucher.
    /// </summary>
    private static List<DbfRecord> BuildPsRecords(AccountingVoucher voucher, DbfHeader header, bool includePurchaseReceipt)
    {
        var records = new List<DbfRecord>(voucher.Lines.Count);

        foreach (var line in voucher.Lines)
        {
            var record = new DbfRecord();
            // Filling every header field first gives each record all the file's columns before the
            // known fields are set.
            foreach (var field in header.Fields)
            {
                record[field.Name] = DefaultForField(field);
            }

            record["MACTU"] = voucher.Mactu;
            record["THANG"] = voucher.Month;
            record["NGAYGS"] = voucher.NgayGhiSo;
            record["CTGS"] = voucher.Ctgs;
            record["SOCT1"] = voucher.SoCt1;
            record["NGAYCT1"] = voucher.NgayCt1;
            // When the setting is off, the four purchase-receipt columns keep their defaults.
            if (includePurchaseReceipt)
            {
                record["SOCT2"] = line.PurchaseReceipt.Number;
                record["NGAYCT2"] = line.PurchaseReceipt.Date;
                record["HOTEN2"] = line.PurchaseReceipt.Name;
                record["DONVI2"] = line.PurchaseReceipt.Address;
            }
            record["HOTEN1"] = voucher.CustomerName;
            record["DONVI1"] = voucher.CustomerAddress;
            record["DGIAIVN"] = line.Description;
            record["TKNO"] = line.TKNo;
            record["TKCO"] = line.TKCo;
            record["C1NO"] = line.C1No;
            // C2 values are trimmed before being stored, while the C1 values are written as they
            // are.
            record["C2NO"] = line.C2No.Trim();
            record["C1CO"] = line.C1Co;
            record["C2CO"] = line.C2Co.Trim();
            record["SOLUONG"] = line.Quantity;
            record["DONGIA"] = line.UnitPrice;
            record["SOTIEN"] = line.Amount;
            record["MAHD"] = voucher.InvoiceTypeCode;
            record["XERI"] = voucher.InvoiceSymbol;
            record["SOHD"] = voucher.InvoiceNumber;
            record["NGAYHD"] = voucher.InvoiceDate;
            record["DONVI"] = voucher.CustomerName;
            record["DIACHI"] = voucher.CustomerAddress;
            record["MSTHUE"] = voucher.CustomerTaxCode;
            record["MATHANG"] = line.ItemName;
            record["PSMARK"] = 0m;

            records.Add(record);
        }

        return records;
    }
}
