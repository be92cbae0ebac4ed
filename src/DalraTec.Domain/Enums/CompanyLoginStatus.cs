namespace DalraTec.Domain.Enums;

/// <summary>
/// Trạng thái đăng nhập của từng công ty.
/// </summary>
public enum CompanyLoginStatus
{
    /// <summary>
    /// NotLoggedIn is 0, so an unset company reads as not logged in.
    /// </summary>
    NotLoggedIn = 0,
    LoggedIn = 1,
    TokenExpired = 2,
    LoginFailed = 3
}
