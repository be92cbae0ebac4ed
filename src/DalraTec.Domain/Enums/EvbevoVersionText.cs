/*
 * Converts EvbevoVersion values to and from their text labels; Label throws for undefined values,
 * but Parse returns null instead.
 */
namespace DalraTec.Domain.Enums;

public static class EvbevoVersionText
{
    public static string Label(EvbevoVersion version) => version switch
    {
        EvbevoVersion.Evbevo10 => "EVBEVO10",
        EvbevoVersion.Evbevo20 => "EVBEVO20",
        _ => throw new ArgumentOutOfRangeException(nameof(version)),
    };

    /// <summary>
    /// Trims and upper-cases the text first, so " evbevo20 " parses, and null input gives null.
    /// </summary>
    public static EvbevoVersion? Parse(string? text) => text?.Trim().ToUpperInvariant() switch
    {
        "EVBEVO10" => EvbevoVersion.Evbevo10,
        "EVBEVO20" => EvbevoVersion.Evbevo20,
        _ => null,
    };
}
