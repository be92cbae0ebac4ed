namespace DalraTec.Domain.Enums;

/// <summary>
/// Phiên bản EVBEVO.
/// </summary>
public enum EvbevoVersion
{
    /// <summary>
    /// Values are 10 and 20, so a default 0 matches neither version.
    /// </summary>
    Evbevo10 = 10,
    Evbevo20 = 20
}
