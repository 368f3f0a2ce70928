/*
 * Mutable login state: authenticated flag, remember-me flag and member id, plus Clear.
 */
namespace CharitySync.Services;

public interface IAuthStateStore
{
    bool IsAuthenticated { get; set; }
    bool RememberMe { get; set; }
    string? MemberId { get; set; }
    void Clear();
}
