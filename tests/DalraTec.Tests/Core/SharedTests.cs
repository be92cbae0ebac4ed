/*
 * Checks the shared parsing and formatting helpers: number text with mixed separators, JSON tokens
 * that hold numbers or number text, and the day-first date strings used for invoices and GDT
 * queries.
 */
using System.Globalization;
using DalraTec.Shared;
using Newtonsoft.Json.Linq;

namespace DalraTec.Tests.Core;

public class SharedTests
{
    /// <summary>
    /// When both marks appear, the last one is the decimal. A repeated mark is grouping. A lone
    /// comma before exactly three digits is grouping, but any other lone comma is a decimal, and a
    /// lone dot stays a decimal as in 1.234. Spaces, no-break spaces and apostrophes are dropped.
    /// </summary>
    [Theory]
    [InlineData("1.234,56", "1234.56")]
    [InlineData("1,234.56", "1234.56")]
    [InlineData("1,234", "1234")]
    [InlineData("1,5", "1.5")]
    [InlineData("1,2345", "1.2345")]
    [InlineData("1,234,567", "1234567")]
    [InlineData("1.234.567", "1234567")]
    [InlineData("1.234", "1.234")]
    [InlineData(" -1 234\u00A0567,5 ", "-1234567.5")]
    [InlineData("1'234.5", "1234.5")]
    [InlineData("abc", null)]
    [InlineData(" ", null)]
    [InlineData(null, null)]
    public void Number_text_takes_the_last_mark_as_decimal_and_drops_grouping(string? raw, string? expected)
    {
        Assert.Equal(expected is not null, JsonNumber.TryParse(raw, out var value));
        // A failed parse leaves the value at 0.
        Assert.Equal(expected is null ? 0m : decimal.Parse(expected, CultureInfo.InvariantCulture), value);
    }

    [Theory]
    [InlineData("""{"v":12}""", "12")]
    [InlineData("""{"v":12.5}""", "12.5")]
    [InlineData("""{"v":"1.234.000"}""", "1234000")]
    [InlineData("""{"v":null}""", null)]
    [InlineData("""{"v":"n/a"}""", null)]
    [InlineData("""{}""", null)]
    public void Json_number_reads_numbers_and_number_text(string json, string? expected)
    {
        var token = JObject.Parse(json)["v"];
        decimal? want = expected is null ? null : decimal.Parse(expected, CultureInfo.InvariantCulture);
        Assert.Equal(want, JsonNumber.ReadNullable(token));
        // Read turns null, unparsable or absent values into 0 where ReadNullable gives null.
        Assert.Equal(want ?? 0m, JsonNumber.Read(token));
    }

    [Fact]
    public void Invoice_date_text_is_day_month_year()
    {
        var d = new DateTime(2025, 3, 7, 9, 5, 3);
        // The GDT bounds keep the day and use fixed start-of-day and end-of-day times, whatever
        // the time in d.
        Assert.Equal(("07/03", "07/03/2025", "07/03/2025 09:05:03", "07/03/2025T00:00:00", "07/03/2025T23:59:59"),
            (InvoiceDateText.ShortDay(d), InvoiceDateText.Day(d), InvoiceDateText.Moment(d),
             InvoiceDateText.GdtStart(d), InvoiceDateText.GdtEnd(d)));
    }
}
