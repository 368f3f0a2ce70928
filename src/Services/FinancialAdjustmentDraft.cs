/*
 * Immutable value holding the inputs of one financial adjustment: type, organization, date,
 * amount, bank accounts, source record, text, poster and optional fund classification.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// The fund ids and allocation list default to null, so callers may leave fund classification out.
/// </summary>
public sealed record FinancialAdjustmentDraft(
    FinancialAdjustmentType Type,
    string OrganizationId,
    DateTime EffectiveDate,
    decimal Amount,
    string SourceBankAccountId,
    string DestinationBankAccountId,
    string SourceRecordId,
    string Description,
    string Reason,
    string PostedByMemberId,
    string? SourceFundId = null,
    string? DestinationFundId = null,
    IReadOnlyList<FinancialAdjustmentFundLeg>? FundAllocations = null);
