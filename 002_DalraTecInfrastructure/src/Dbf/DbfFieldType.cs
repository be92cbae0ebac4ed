namespace DalraTec.Infrastructure.Dbf;

/// <summary>
/// Each value is the ASCII type letter, so a raw field-type byte casts directly to this enum.
/// </summary>
public enum DbfFieldType : byte
{
    Character = (byte)'C',
    Numeric = (byte)'N',
    Date = (byte)'D',
    Logical = (byte)'L',
    Memo = (byte)'M',
    Float = (byte)'F',
    /// <summary>
    /// This is the character '0', not a zero byte.
    /// </summary>
    NullFlags = (byte)'0',
}
