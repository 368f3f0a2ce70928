using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.Services;

/// <summary>
/// Production-safe onboarding identity supplied by the existing sign-in path.
/// No password or durable provider token is represented here.
/// </summary>
public sealed record AccountOnboardingIdentity(
    string Uid,
    string Email,
    bool EmailVerified);

/// <summary>
/// Permissions are evaluated after sign-in and must be valid for first-run people.
/// </summary>
public sealed record AccountOnboardingCapabilities(
    bool ViewPlans,
    bool Purchase,
    bool CreateOrganization,
    bool AcceptInvitation);

/// <summary>
/// Safe server-owned tier shape subset shared by onboarding and replacement checkout.
/// Stripe identifiers and payment details must never enter the client model.
/// </summary>
public sealed record AccountOnboardingTier(
    string TierId,
    int ActivePeopleLimit,
    int ManagingUserLimit,
    int OrganizationLimit,
    long AttachmentLimitBytes,
    int PeopleMonthlyCents,
    int MessagingMonthlyCents,
    int FinanceMonthlyCents,
    int OperationsMonthlyCents,
    int IncludedEmailUnits,
    string Currency);
