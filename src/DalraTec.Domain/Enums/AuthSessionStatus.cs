/*
 * Login session state; an unset field reads as Active, the zero value.
 */
namespace DalraTec.Domain.Enums;

public enum AuthSessionStatus
{
    Active = 0,
    Expired = 1,
    Revoked = 2,
    Failed = 3
}
