/*
 * Exposes the current member's id, which may be null.
 */
namespace CharitySync.Services;

public interface ICurrentMemberContext
{
    string? MemberId { get; }
}
