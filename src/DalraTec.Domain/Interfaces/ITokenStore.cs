/*
 * Stores string tokens under string keys, with a separate validity check.
 */
namespace DalraTec.Domain.Interfaces;

public interface ITokenStore
{
    Task SaveTokenAsync(string key, string token);
    Task<string?> GetTokenAsync(string key);
    Task RemoveTokenAsync(string key);
    Task<bool> HasValidTokenAsync(string key);
}
