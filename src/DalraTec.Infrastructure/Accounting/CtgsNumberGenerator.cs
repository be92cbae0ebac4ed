/*
 * Computes the next voucher numbers by scanning the non-deleted PS.DBF rows whose MACTU and THANG
 * match. CTGS numbers are a prefix followed by a sequence, and SOCT1 numbers are plain integers.
 * Both are padded to two digits below 100. Nothing is reserved, so each call reflects only what
 * the file holds at that moment.
 */
using DalraTec.Infrastructure.Dbf;
namespace DalraTec.Infrastructure.Accounting;
public static class CtgsNumberGenerator
{
	/// <summary>
	/// Example: if the highest is GS07, prefix "GS" with the default increment gives "GS08".
	/// </summary>
	public static string GetNextCtgs(string psDbfPath, string mactu, string thang, string prefix, int increment = 1)
	{
		int maxSeq = FindMaxSequence(psDbfPath, mactu, thang, prefix);
		return Format(prefix, maxSeq + increment);
	}

	/// <summary>
	/// All numbers come from one scan: a highest of 12 with count 3 gives prefix+13, prefix+14 and
	/// prefix+15.
	/// </summary>
	public static IReadOnlyList<string> GetNextCtgsBatch(string psDbfPath, string mactu, string thang, string prefix, int count)
	{
		int maxSeq = FindMaxSequence(psDbfPath, mactu, thang, prefix);
		var result = new string[count];
		for (int i = 0; i < count; i++) result[i] = Format(prefix, maxSeq + 1 + i);
		return result;
	}

	/// <summary>
	/// Next SOCT1 after the greatest numeric one in PS.DBF for this voucher type and period.
	/// </summary>
	public static string GetNextSoCt1(string psDbfPath, string mactu, string thang)
	{
		int maxValue = 0;
		if (File.Exists(psDbfPath))
		{
			foreach (var row in DbfReader.EnumerateRecords(psDbfPath))
			{
				if (row.IsDeleted || row.GetString("MACTU") != mactu || row.GetString("THANG") != thang)
					continue;
				// SOCT1 values that are not numbers are ignored, so a period with none gives "01".
				if (int.TryParse(row.GetString("SOCT1").Trim(), out int n) && n > maxValue)
					maxValue = n;
			}
		}
		return FormatSoCt1(maxValue + 1);
	}

	/// <summary>
	/// Existing numeric SOCT1 values for this voucher type and period.
	/// </summary>
	public static IReadOnlyList<int> ExistingSoCt1Numbers(string psDbfPath, string mactu, string thang)
	{
		var result = new List<int>();
		if (!File.Exists(psDbfPath)) return result;
		foreach (var row in DbfReader.EnumerateRecords(psDbfPath))
		{
			if (row.IsDeleted || row.GetString("MACTU") != mactu || row.GetString("THANG") != thang)
				continue;
			if (int.TryParse(row.GetString("SOCT1").Trim(), out int n))
				result.Add(n);
		}
		return result;
	}

	/// <summary>
	/// Keeps every non-blank number as is, in its current order. Blank values
	/// are filled by continuing beyond the greatest existing or old number.
	/// </summary>
	public static IReadOnlyList<string> AssignSoCt1Sequence(
		IReadOnlyList<string> oldNumbers,
		IEnumerable<int> existingNumbers)
	{
		int maxValue = 0;
		foreach (int n in existingNumbers)
			if (n > maxValue) maxValue = n;
		foreach (string old in oldNumbers)
			if (!string.IsNullOrWhiteSpace(old) && int.TryParse(old.Trim(), out int n) && n > maxValue)
				maxValue = n;
		var result = new string[oldNumbers.Count];
		int next = maxValue;
		for (int i = 0; i < oldNumbers.Count; i++)
		{
			string old = oldNumbers[i];
			// Example: old ["", "05", "", "abc"] with existing [3] gives a highest of 5, so the
			// result is ["06", "05", "07", "abc"].
			result[i] = string.IsNullOrWhiteSpace(old)
				? FormatSoCt1(++next)
				: old.Trim();
		}
		return result;
	}

	/// <summary>
	/// 7 becomes "07" and 100 stays "100".
	/// </summary>
	public static string FormatSoCt1(int n) => n < 100 ? n.ToString("D2") : n.ToString();

	private static int FindMaxSequence(string psDbfPath, string mactu, string thang, string prefix)
	{
		if (!File.Exists(psDbfPath)) return 0;
		int maxSeq = 0;
		foreach (var row in DbfReader.EnumerateRecords(psDbfPath))
		{
			if (row.IsDeleted) continue;
			if (row.GetString("MACTU") != mactu || row.GetString("THANG") != thang) continue;
			string ctgs = row.GetString("CTGS").Trim();
			// With prefix "GS", "GS12" counts as 12, a bare "15" counts too, and "AB3" is ignored.
			// An empty prefix makes every numeric CTGS count.
			if (ctgs.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
				int.TryParse(ctgs.AsSpan(prefix.Length), out int n) && n > maxSeq)
			{
				maxSeq = n;
			}
			else if (int.TryParse(ctgs, out int bare) && bare > maxSeq) // bare number without prefix
			{
				maxSeq = bare;
			}
		}
		return maxSeq;
	}

	private static string Format(string prefix, int n) =>
		n < 100
			? $"{prefix}{n:D2}"
			: $"{prefix}{n}";
}
