namespace CharitySync.Services;

/// <summary>
/// Who acts: the member, the signed-in Firebase user and the session revision at the time the
/// scope was taken, so a later sign-out or account switch can be detected.
/// </summary>
public sealed record AuthAccessScope(string MemberId, string? UserId, long SessionRevision);
