using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>One TK master row from the restored backup's <c>TK_data.DBF</c>.</summary>
public sealed class TkAccountInfo
{
    public required string MaTk { get; init; }
    public required string TenTk { get; init; }

    /// <summary>TINHCHAT sub-object type; 2, 3 and 4 require a C1 code.</summary>
    public required int TinhChat { get; init; }

    /// <summary>True when the account's own "cần mã C1" flag is set (separate from TINHCHAT).</summary>
    public required bool CoC1 { get; init; }

    /// <summary>Account requires a C1 code whenever posted.</summary>
    public bool RequiresC1 => CoC1 || TinhChat is 2 or 3 or 4;

    /// <summary>Accounts on which C1 is optional at post time (see C1PostingPolicy).</summary>
    public static bool IsC1OptionalForPosting(string account) => C1PostingPolicy.IsOptional(account);

    /// <summary>
    /// Whether a phieu line on this account must carry a C1 code at post time: RequiresC1 minus the
    /// accounts on which C1 is optional (see IsC1OptionalForPosting).
    /// </summary>
    public bool RequiresC1ForPosting => RequiresC1 && !IsC1OptionalForPosting(MaTk);

    /// <summary>True when the account's C1 is a "đối tượng" party (TINHCHAT 2).</summary>
    public bool C1IsParty => TinhChat == 2;
}

/// <summary>
/// Reads the TK master into a lookup keyed by account code (MATK). A missing file yields an empty lookup.
/// </summary>
public static class TkAccountLookup
{
    /// <summary>
    /// Keys compare case-insensitively, and a later row with the same MATK replaces an earlier one.
    /// </summary>
    public static IReadOnlyDictionary<string, TkAccountInfo> Load(string tkDbfPath)
    {
        var result = new Dictionary<string, TkAccountInfo>(StringComparer.OrdinalIgnoreCase);
        // A missing file and an empty file both give an empty lookup, so callers cannot tell them
        // apart.
        if (!File.Exists(tkDbfPath))
        {
            return result;
        }

        foreach (var record in DbfReader.EnumerateRecords(tkDbfPath))
        {
            if (record.IsDeleted)
            {
                continue;
            }

            var ma = record.GetString("MATK").Trim();
            // Rows with a blank MATK are skipped because they cannot be keyed.
            if (ma.Length == 0)
            {
                continue;
            }

            // The TINHCHAT cast truncates toward zero, and a null COC1 counts as not set.
            var info = new TkAccountInfo
            {
                MaTk = ma,
                TenTk = record.GetString("TENTK").Trim(),
                TinhChat = (int)record.GetDecimal("TINHCHAT"),
                CoC1 = record.GetBool("COC1") == true,
            };
            result[ma] = info;
        }

        return result;
    }
}
