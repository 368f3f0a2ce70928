/*
 * Bootstrap outcome the login workflow checks: hydration, reset flag, member id.
 */
using CharitySync.Data;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed record FirebaseMemberBootstrapResult(
    bool Hydrated,
    bool RequiresPasswordReset,
    string? MemberId = null);
