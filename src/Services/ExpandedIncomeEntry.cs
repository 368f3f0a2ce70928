namespace CharitySync.Services;

/// <summary>One expanded allocation.</summary>
public sealed record IncomeFundAmount(string FundId, string IncomeTypeId, decimal Amount);

/// <summary>One fully expanded allocation with its user-entered fund recorded.</summary>
public sealed record ExpandedIncomeFund(string EnteredFundId, string FundId, string IncomeTypeId, decimal Amount);
