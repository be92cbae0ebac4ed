using System.Globalization;
using System.Text;
namespace DalraTec.Infrastructure.Accounting;
public static class CsvGrid
{
	/// <summary>
	/// Only the first line is counted, and delimiters inside quotes are ignored. A tie, including
	/// zero of each, picks a comma.
	/// </summary>
	public static char DetectDelimiter(string content)
	{
		int eol = content.IndexOf('\n');
		string header = eol >= 0 ? content[..eol] : content;
		int commas = 0, semis = 0;
		bool quoted = false;
		foreach (char ch in header)
		{
			if (ch == '"') quoted = !quoted;
			else if (!quoted && ch == ',') commas++;
			else if (!quoted && ch == ';') semis++;
		}
		return semis > commas ? ';' : ',';
	}

	/// <summary>Parses a number by a fixed culture; returns null when blank or invalid.</summary>
	public static decimal? ParseNum(string? raw, bool decimalComma)
	{
		if (string.IsNullOrWhiteSpace(raw)) return null;
		var s = raw.Trim();
		// Thousands separators are stripped because NumberStyles.Float does not accept them.
		// "1.234,5" with decimalComma and "1,234.5" without both give 1234.5.
		s = decimalComma
			? s.Replace(".", "", StringComparison.Ordinal).Replace(',', '.')
			: s.Replace(",", "", StringComparison.Ordinal);
		s = s.Replace(" ", "");
		return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
	}

	/// <summary>Heuristic numeric parse used where the CSV grid does not declare its
	/// decimal convention: the rightmost of a comma/dot combination is decimal,
	/// a lone comma with one or two trailing digits is decimal, and a lone dot
	/// before three trailing digits is a thousand separator when there are more than four digits.</summary>
	public static decimal? ParseNumAuto(string? raw)
	{
		if (string.IsNullOrWhiteSpace(raw)) return null;
		string s = raw.Trim().Replace(" ", string.Empty);
		// "1.234,56" and "1,234.56" give 1234.56. "12,5" gives 12.5 and "1,234" gives 1234.
		// "12.345" gives 12345, but "1.234" has only four digits and stays 1.234.
		int comma = s.LastIndexOf(','), dot = s.LastIndexOf('.');
		if (comma >= 0 && dot >= 0)
			s = comma > dot ? s.Replace(".", string.Empty).Replace(',', '.') : s.Replace(",", string.Empty);
		else if (comma >= 0)
		{
			int decimals = s.Length - comma - 1;
			s = decimals > 0 && decimals <= 2
				? s.Replace(".", string.Empty).Replace(',', '.') : s.Replace(",", string.Empty);
		}
		else if (dot >= 0 && s.Length - dot - 1 == 3 && s.Count(char.IsDigit) > 4)
			s = s.Replace(".", string.Empty);
		return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
	}

	/// <summary>
	/// A doubled quote inside quotes is a literal quote. CR and LF inside quotes stay in the field.
	/// A quote in the middle of an unquoted field starts quoting. Rows may differ in length.
	/// </summary>
	public static List<List<string>> Tokenize(string content, char delimiter)
	{
		var rows = new List<List<string>>();
		var row = new List<string>();
		var field = new StringBuilder();
		bool quoted = false;
		for (int i = 0; i < content.Length; i++)
		{
			char ch = content[i];
			if (quoted)
			{
				if (ch == '"')
				{
					if (i + 1 < content.Length && content[i + 1] == '"') { field.Append('"'); i++; }
					else quoted = false;
				}
				else field.Append(ch);
				continue;
			}
			if (ch == '"') { quoted = true; continue; }
			if (ch == delimiter) { row.Add(field.ToString()); field.Clear(); continue; }
			if (ch == '\r') continue;
			if (ch == '\n')
			{
				row.Add(field.ToString());
				field.Clear();
				rows.Add(row);
				row = new List<string>();
				continue;
			}
			field.Append(ch);
		}
		// A trailing newline adds no empty row, and a last line without a newline is still kept.
		// Empty content gives no rows.
		if (field.Length > 0 || row.Count > 0)
		{
			row.Add(field.ToString());
			rows.Add(row);
		}
		return rows;
	}
}
