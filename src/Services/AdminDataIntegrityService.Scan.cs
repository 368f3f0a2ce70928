using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class AdminDataIntegrityService : IAdminDataIntegrityService
{
    public const int MaximumRowsPerTable = 5000;
    public const int MaximumIssues = 250;

    private readonly IDbContextFactory<CharitySyncDbContext> contextFactory;

    public AdminDataIntegrityService(
        IDbContextFactory<CharitySyncDbContext> factory)
    {
        contextFactory = factory;
    }

    public async Task<AdminDataIntegritySnapshot> ScanAsync(
        CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db =
            await contextFactory.CreateDbContextAsync(cancellationToken)
                .ConfigureAwait(false);
        List<AdminDataIntegrityIssue> issues = [];
        bool limited = false;

        BoundedRows<Data.Entities.MemberEntity> members =
            await BoundedAsync(
                db.Members.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.EmailAddressEntity> emails =
            await BoundedAsync(
                db.EmailAddresses.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.OrganizationEntity> organizations =
            await BoundedAsync(
                db.Organizations.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.OrganizationMembershipEntity>
            memberships = await BoundedAsync(
                db.OrganizationMemberships.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.RoleEntity> roles =
            await BoundedAsync(
                db.Roles.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.OrganizationMemberRoleEntity>
            organizationRoles = await BoundedAsync(
                db.OrganizationMemberRoles.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.IncomeEntity> incomes =
            await BoundedAsync(
                db.Incomes.AsNoTracking()
                    .OrderByDescending(income => income.DonationDate),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.IncomeSplitFundAllocationEntity> splits =
            await BoundedAsync(
                db.IncomeSplitFundAllocations.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.DonorTypeEntity> donorTypes =
            await BoundedAsync(
                db.DonorTypes.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.PaymentMethodEntity> paymentMethods =
            await BoundedAsync(
                db.PaymentMethods.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.IncomeTypeEntity> incomeTypes =
            await BoundedAsync(
                db.IncomeTypes.AsNoTracking().IgnoreQueryFilters()
                    .OrderBy(item => item.IsDeleted)
                    .ThenBy(item => item.IncomeTypeId),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.FundEntity> funds =
            await BoundedAsync(
                db.Funds.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.BankAccountEntity> bankAccounts =
            await BoundedAsync(
                db.BankAccounts.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.DepositBatchEntity> depositBatches =
            await BoundedAsync(
                db.DepositBatches.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.DepositBatchAllocationEntity>
            depositAllocations = await BoundedAsync(
                db.DepositBatchAllocations.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.BankStatementCycleEntity>
            statementCycles = await BoundedAsync(
                db.BankStatementCycles.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.BudgetExpenseEntity> expenses =
            await BoundedAsync(
                db.BudgetExpenses.AsNoTracking()
                    .OrderByDescending(expense => expense.DateOccurred),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.ExpenseTransactionEntity>
            expenseTransactions = await BoundedAsync(
                db.ExpenseTransactions.AsNoTracking()
                    .OrderByDescending(expense => expense.TransactionDate),
                cancellationToken).ConfigureAwait(false);
        BoundedRows<Data.Entities.BudgetCategoryEntity> budgetCategories =
            await BoundedAsync(
                db.BudgetCategories.AsNoTracking(),
                cancellationToken).ConfigureAwait(false);

        limited = members.Limited || emails.Limited ||
            organizations.Limited || memberships.Limited ||
            roles.Limited || organizationRoles.Limited ||
            incomes.Limited || splits.Limited || donorTypes.Limited ||
            paymentMethods.Limited || incomeTypes.Limited ||
            funds.Limited || bankAccounts.Limited ||
            depositBatches.Limited || depositAllocations.Limited ||
            statementCycles.Limited || expenses.Limited ||
            expenseTransactions.Limited ||
            budgetCategories.Limited;
        HashSet<string> memberIds = members.Rows
            .Select(member => member.MemberId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> organizationIds = organizations.Rows
            .Select(organization => organization.OrganizationId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> membershipIds = memberships.Rows
            .Select(membership => membership.OrganizationMembershipId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> roleIds = roles.Rows
            .Select(role => role.RoleId)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var email in emails.Rows)
        {
            bool orphan = !members.Limited &&
                !memberIds.Contains(email.MemberId);
            if (orphan)
            {
                Add(issues, "People and access",
                    AdminDataIntegritySeverity.Critical,
                    "Email has no active member",
                    email.Email +
                    " points to a member that is not available in the local directory.",
                    "EmailAddressId=" + email.EmailAddressId +
                    "; MemberId=" + email.MemberId,
                    "Open Organization administration and repair or retire the affected member record.");
            }
        }

        foreach (var group in emails.Rows.Where(email => email.IsPrimary)
            .GroupBy(email => email.MemberId,
                StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Add(issues, "People and access",
                AdminDataIntegritySeverity.Warning,
                "Member has multiple primary emails",
                $"Member {group.Key} has {group.Count()} primary email addresses.",
                string.Join(", ", group.Select(email =>
                    email.Email + " (" + email.EmailAddressId + ")")),
                "Open People and keep exactly one primary email before repairing sign-in identity.");
        }

        foreach (var membership in memberships.Rows)
        {
            List<string> missing = [];
            if (!members.Limited && !memberIds.Contains(membership.MemberId))
            {
                missing.Add("member");
            }

            if (!organizations.Limited &&
                !organizationIds.Contains(membership.OrganizationId))
            {
                missing.Add("organization");
            }

            if (missing.Count > 0)
            {
                Add(issues, "People and access",
                    AdminDataIntegritySeverity.Critical,
                    "Organization membership is orphaned",
                    "A membership references a missing " +
                    string.Join(" and ", missing) + ".",
                    $"MembershipId={membership.OrganizationMembershipId}; MemberId={membership.MemberId}; OrganizationId={membership.OrganizationId}",
                    "Open Organization administration and remove or recreate the membership through the guarded workflow.",
                    membership.OrganizationId);
            }
        }

        foreach (var group in memberships.Rows
            .GroupBy(membership => new
            {
                membership.OrganizationId,
                membership.MemberId
            })
            .Where(group => group.Count() > 1))
        {
            Add(issues, "People and access",
                AdminDataIntegritySeverity.Warning,
                "Duplicate organization membership",
                $"The same member has {group.Count()} memberships in one organization.",
                $"OrganizationId={group.Key.OrganizationId}; MemberId={group.Key.MemberId}; MembershipIds={string.Join(",", group.Select(item => item.OrganizationMembershipId))}",
                "Open Organization administration and use member merge/removal tools; do not delete relationship rows directly.",
                group.Key.OrganizationId);
        }

        foreach (var assignment in organizationRoles.Rows.Where(assignment =>
            (!memberships.Limited &&
                !membershipIds.Contains(
                    assignment.OrganizationMembershipId)) ||
            (!roles.Limited && !roleIds.Contains(assignment.RoleId))))
        {
            Add(issues, "People and access",
                AdminDataIntegritySeverity.Critical,
                "Role assignment is orphaned",
                "An organization role assignment references a missing membership or role.",
                $"AssignmentId={assignment.OrganizationMemberRoleId}; MembershipId={assignment.OrganizationMembershipId}; RoleId={assignment.RoleId}",
                "Open Organization administration and reassign the role through Assign roles.");
        }

        AddFinancialIssues(
            issues,
            incomes.Rows,
            splits.Rows,
            memberIds,
            organizationIds,
            donorTypes.Rows
                .Select(item => item.DonorTypeId)
                .ToHashSet(StringComparer.Ordinal),
            paymentMethods.Rows
                .Select(item => item.PaymentMethodId)
                .ToHashSet(StringComparer.Ordinal),
            incomeTypes.Rows.ToDictionary(
                item => item.IncomeTypeId,
                StringComparer.Ordinal),
            funds.Rows.Select(item => item.FundId)
                .ToHashSet(StringComparer.Ordinal),
            bankAccounts.Rows.Select(item => item.BankAccountId)
                .ToHashSet(StringComparer.Ordinal),
            depositBatches.Rows,
            depositAllocations.Rows,
            statementCycles.Rows,
            members.Limited,
            organizations.Limited,
            donorTypes.Limited,
            paymentMethods.Limited,
            incomeTypes.Limited,
            funds.Limited,
            bankAccounts.Limited,
            depositBatches.Limited,
            depositAllocations.Limited,
            statementCycles.Limited,
            incomes.Limited);

        AddExpenseIssues(
            issues,
            expenses.Rows,
            expenseTransactions.Rows,
            organizationIds,
            budgetCategories.Rows
                .Select(item => item.BudgetCategoryId)
                .ToHashSet(StringComparer.Ordinal),
            funds.Rows.Select(item => item.FundId)
                .ToHashSet(StringComparer.Ordinal),
            bankAccounts.Rows.Select(item => item.BankAccountId)
                .ToHashSet(StringComparer.Ordinal),
            statementCycles.Rows.Select(item => item.BankStatementCycleId)
                .ToHashSet(StringComparer.Ordinal),
            organizations.Limited,
            budgetCategories.Limited,
            funds.Limited,
            bankAccounts.Limited,
            statementCycles.Limited,
            expenseTransactions.Limited,
            expenses.Limited);

        // Synchronization -----------------------------------------------
        List<Data.Entities.SyncConflictEntity> conflicts =
            await db.SyncConflicts.AsNoTracking()
                .Where(conflict => conflict.ResolvedUtc == null)
                .OrderByDescending(conflict => conflict.DetectedUtc)
                .Take(MaximumIssues + 1)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        limited |= conflicts.Count > MaximumIssues;
        foreach (var conflict in conflicts.Take(MaximumIssues))
        {
            Add(issues, "Synchronization",
                AdminDataIntegritySeverity.Warning,
                "Unresolved synchronization conflict",
                conflict.TableName + " record " + conflict.RecordId +
                " has competing versions.",
                "ConflictId=" + conflict.SyncConflictId +
                "; CommandId=" + conflict.CommandId,
                "Open Operations and compare the local and server versions before resolving the conflict.",
                conflict.OrganizationId);
        }

        List<Data.Entities.SyncOutboxMessageEntity> failedMessages =
            await db.SyncOutboxMessages.AsNoTracking()
                .Where(message => message.ProcessedUtc == null &&
                    message.AttemptCount >= 5)
                .OrderByDescending(message => message.OccurredUtc)
                .Take(MaximumIssues + 1)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        limited |= failedMessages.Count > MaximumIssues;
        foreach (var message in failedMessages.Take(MaximumIssues))
        {
            Add(issues, "Synchronization",
                AdminDataIntegritySeverity.Critical,
                "Queued change failed repeatedly",
                "A " + message.TableName + " change has reached the retry limit.",
                $"MessageId={message.SyncOutboxMessageId}; attempts={message.AttemptCount}; operation={message.Operation}",
                "Open Operations, inspect the error, and retry only after correcting the underlying record.",
                message.OrganizationId);
        }

        if (issues.Count > MaximumIssues)
        {
            issues = issues.Take(MaximumIssues).ToList();
            limited = true;
        }
        return new AdminDataIntegritySnapshot(
            DateTimeOffset.UtcNow, issues, limited);
    }

    private static void AddExpenseIssues(
        List<AdminDataIntegrityIssue> issues,
        IReadOnlyList<Data.Entities.BudgetExpenseEntity> expenses,
        IReadOnlyList<Data.Entities.ExpenseTransactionEntity>
            expenseTransactions,
        HashSet<string> organizationIds,
        HashSet<string> budgetCategoryIds,
        HashSet<string> fundIds,
        HashSet<string> bankAccountIds,
        HashSet<string> statementCycleIds,
        bool organizationsLimited,
        bool categoriesLimited,
        bool fundsLimited,
        bool bankAccountsLimited,
        bool statementCyclesLimited,
        bool expenseTransactionsLimited,
        bool expensesLimited)
    {
        foreach (var group in expenses
            .Where(expense => string.IsNullOrWhiteSpace(
                expense.BudgetCategoryId))
            .GroupBy(expense => expense.OrganizationId,
                StringComparer.Ordinal))
        {
            List<Data.Entities.BudgetExpenseEntity> rows = group
                .OrderByDescending(expense => expense.DateOccurred)
                .ToList();
            Add(issues, "Finance",
                AdminDataIntegritySeverity.Warning,
                "Expenses need coding",
                $"{rows.Count} expense record{(rows.Count == 1 ? string.Empty : "s")} have no natural expense category.",
                $"Amount={rows.Sum(expense => expense.Amount):C}; sample ExpenseIds={string.Join(',', rows.Take(12).Select(expense => expense.BudgetExpenseId))}",
                "Open Expenses and assign an expense category. A fund or restriction does not replace the natural expense category.",
                group.Key);
        }

        foreach (var expense in expenses)
        {
            List<string> missing = [];
            if (!organizationsLimited &&
                !organizationIds.Contains(expense.OrganizationId))
            {
                missing.Add("organization");
            }
            if (!categoriesLimited && !string.IsNullOrWhiteSpace(
                expense.BudgetCategoryId) &&
                !budgetCategoryIds.Contains(expense.BudgetCategoryId))
            {
                missing.Add("expense category");
            }
            if (!fundsLimited && !string.IsNullOrWhiteSpace(
                expense.FundId) && !fundIds.Contains(expense.FundId))
            {
                missing.Add("fund");
            }
            if (!bankAccountsLimited && !string.IsNullOrWhiteSpace(
                expense.BankAccountId) &&
                !bankAccountIds.Contains(expense.BankAccountId))
            {
                missing.Add("bank account");
            }
            if (!statementCyclesLimited && !string.IsNullOrWhiteSpace(
                expense.ReconciledBankStatementCycleId) &&
                !statementCycleIds.Contains(
                    expense.ReconciledBankStatementCycleId))
            {
                missing.Add("reconciled statement");
            }
            if (missing.Count > 0)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Expense references unavailable data",
                    "An expense references an unavailable " +
                    string.Join(", ", missing) + ".",
                    $"ExpenseId={expense.BudgetExpenseId}; date={expense.DateOccurred:d}; amount={expense.Amount:C}",
                    "Open Expenses and select valid reference values. Do not change historical totals merely to repair a reference.",
                    expense.OrganizationId);
            }
            if (expense.IsDesignated && string.IsNullOrWhiteSpace(
                expense.FundId))
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Warning,
                    "Designated expense has no fund",
                    "An expense marked restricted or designated does not identify the related fund.",
                    $"ExpenseId={expense.BudgetExpenseId}; date={expense.DateOccurred:d}; amount={expense.Amount:C}",
                    "Open Expenses and select the applicable fund or clear the restricted/designated indicator.",
                    expense.OrganizationId);
            }
        }

        HashSet<string> headerIds = expenseTransactions
            .Select(item => item.ExpenseTransactionId)
            .ToHashSet(StringComparer.Ordinal);
        if (!expenseTransactionsLimited)
        {
            foreach (Data.Entities.BudgetExpenseEntity expense in expenses
                .Where(item => !string.IsNullOrWhiteSpace(
                    item.ExpenseTransactionId) &&
                    !headerIds.Contains(item.ExpenseTransactionId)))
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Expense allocation has no payment header",
                    "An expense allocation belongs to a grouped payment that is not available.",
                    $"ExpenseId={expense.BudgetExpenseId}; ExpenseTransactionId={expense.ExpenseTransactionId}; amount={expense.Amount:C}",
                    "Open Expenses and recreate the payment grouping before reconciling this transaction.",
                    expense.OrganizationId);
            }
        }

        if (!expensesLimited)
        {
        foreach (Data.Entities.ExpenseTransactionEntity header in
            expenseTransactions)
        {
            List<Data.Entities.BudgetExpenseEntity> allocations = expenses
                .Where(item =>
                    item.OrganizationId == header.OrganizationId &&
                    item.ExpenseTransactionId ==
                        header.ExpenseTransactionId)
                .ToList();
            decimal allocatedAmount = allocations.Sum(item =>
                item.Amount);
            if (allocations.Count == 0)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Payment has no expense allocations",
                    "A bank-facing payment header has no expense coding rows.",
                    $"ExpenseTransactionId={header.ExpenseTransactionId}; date={header.TransactionDate:d}; total={header.TotalAmount:C}",
                    "Open Expenses and add at least one category/fund allocation, or retire the empty payment through the guarded workflow.",
                    header.OrganizationId);
            }
            else
            if (Math.Abs(allocatedAmount - header.TotalAmount) >= .005m)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Payment allocation total does not balance",
                    "The bank-facing payment total differs from its expense allocations.",
                    $"ExpenseTransactionId={header.ExpenseTransactionId}; payment={header.TotalAmount:C}; allocations={allocatedAmount:C}; rows={allocations.Count}",
                    "Open Expenses and correct the allocation amounts before statement reconciliation.",
                    header.OrganizationId);
            }
        }
        }
    }

    private static void AddFinancialIssues(
        List<AdminDataIntegrityIssue> issues,
        IReadOnlyList<Data.Entities.IncomeEntity> incomes,
        IReadOnlyList<Data.Entities.IncomeSplitFundAllocationEntity> splits,
        HashSet<string> memberIds,
        HashSet<string> organizationIds,
        HashSet<string> donorTypeIds,
        HashSet<string> paymentMethodIds,
        IReadOnlyDictionary<string, Data.Entities.IncomeTypeEntity>
            incomeTypesById,
        HashSet<string> fundIds,
        HashSet<string> bankAccountIds,
        IReadOnlyList<Data.Entities.DepositBatchEntity> depositBatches,
        IReadOnlyList<Data.Entities.DepositBatchAllocationEntity>
            depositAllocations,
        IReadOnlyList<Data.Entities.BankStatementCycleEntity>
            statementCycles,
        bool membersLimited,
        bool organizationsLimited,
        bool donorTypesLimited,
        bool paymentMethodsLimited,
        bool incomeTypesLimited,
        bool fundsLimited,
        bool bankAccountsLimited,
        bool depositBatchesLimited,
        bool depositAllocationsLimited,
        bool statementCyclesLimited,
        bool incomesLimited)
    {
        Dictionary<string, Data.Entities.IncomeEntity> incomesById =
            incomes.ToDictionary(income => income.IncomeId,
                StringComparer.Ordinal);
        HashSet<string> depositBatchIds = depositBatches
            .Select(batch => batch.DepositBatchId)
            .ToHashSet(StringComparer.Ordinal);
        Dictionary<string, Data.Entities.BankStatementCycleEntity>
            statementsById = statementCycles.ToDictionary(
                cycle => cycle.BankStatementCycleId,
                StringComparer.Ordinal);
        Dictionary<string, List<Data.Entities.IncomeEntity>>
            missingAccountByOrganization = new(StringComparer.Ordinal);

        foreach (var income in incomes)
        {
            Data.Entities.IncomeTypeEntity? incomeType =
                !string.IsNullOrWhiteSpace(income.IncomeTypeId) &&
                incomeTypesById.TryGetValue(income.IncomeTypeId,
                    out Data.Entities.IncomeTypeEntity? type) &&
                (type.OrganizationId == income.OrganizationId ||
                    type.OrganizationId is null or "" or "__global__")
                    ? type : null;
            bool donorTypeMissing = string.IsNullOrWhiteSpace(
                income.DonorTypeId);
            bool donorIsOptional = donorTypeMissing &&
                string.IsNullOrWhiteSpace(income.DonorId) &&
                IncomeDonorPolicy.AllowsNoDonor(incomeType?.Name);
            List<string> missing = [];
            if (!organizationsLimited && !organizationIds.Contains(
                income.OrganizationId))
            {
                missing.Add("organization");
            }
            if (!membersLimited && !string.IsNullOrWhiteSpace(
                income.DonorId) && !memberIds.Contains(income.DonorId))
            {
                missing.Add("donor");
            }
            if (!donorTypesLimited && !donorIsOptional &&
                (donorTypeMissing ||
                    !donorTypeIds.Contains(income.DonorTypeId)))
            {
                missing.Add("donor type");
            }
            if (!paymentMethodsLimited && (string.IsNullOrWhiteSpace(
                income.PaymentMethodId) ||
                !paymentMethodIds.Contains(income.PaymentMethodId)))
            {
                missing.Add("payment method");
            }
            if (!incomeTypesLimited && (incomeType is null ||
                incomeType.IsDeleted))
            {
                missing.Add("income type");
            }
            if (!fundsLimited && (string.IsNullOrWhiteSpace(income.FundId) ||
                !fundIds.Contains(income.FundId)))
            {
                missing.Add("fund");
            }
            if (string.IsNullOrWhiteSpace(income.BankAccountId))
            {
                if (string.IsNullOrWhiteSpace(income.InKind))
                {
                    if (!missingAccountByOrganization.TryGetValue(
                        income.OrganizationId, out List<Data.Entities.IncomeEntity>? rows))
                    {
                        rows = [];
                        missingAccountByOrganization[income.OrganizationId] = rows;
                    }
                    rows.Add(income);
                }
            }
            else if (!bankAccountsLimited &&
                !bankAccountIds.Contains(income.BankAccountId))
            {
                missing.Add("bank account");
            }
            if (!depositBatchesLimited && !string.IsNullOrWhiteSpace(
                income.DepositBatchId) &&
                !depositBatchIds.Contains(income.DepositBatchId))
            {
                missing.Add("deposit batch");
            }
            if (!statementCyclesLimited && !string.IsNullOrWhiteSpace(
                income.ReconciledBankStatementCycleId) &&
                !statementsById.ContainsKey(
                    income.ReconciledBankStatementCycleId))
            {
                missing.Add("reconciled statement");
            }
            if (missing.Count > 0)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Income record has missing reference data",
                    "An income record is missing or references an unavailable " +
                    string.Join(", ", missing) + ".",
                    $"IncomeId={income.IncomeId}; date={income.DonationDate:d}; amount={income.Amount:C}",
                    "Open Income, locate this record, and select valid reference values or delete the whole transaction.",
                    income.OrganizationId);
            }
        }

        if (!incomesLimited)
        {
        foreach (var batch in depositBatches)
        {
            List<Data.Entities.DepositBatchAllocationEntity> allocations =
                depositAllocations.Where(allocation =>
                    allocation.DepositBatchId ==
                        batch.DepositBatchId).ToList();
            List<Data.Entities.IncomeEntity> linkedIncomes = incomes.Where(
                income => income.DepositBatchId ==
                        batch.DepositBatchId).ToList();
            int count = allocations.Count > 0
                ? allocations.Count : linkedIncomes.Count;
            decimal amount = allocations.Count > 0
                ? allocations.Sum(allocation => allocation.AmountSnapshot)
                : linkedIncomes.Sum(income => income.Amount);
            if (!depositAllocationsLimited || allocations.Count > 0)
            {
                if (count == 0 ||
                    Math.Abs(amount - batch.TotalAmount) > .01m)
                {
                    Add(issues, "Finance",
                        AdminDataIntegritySeverity.Critical,
                        "Deposit batch does not balance",
                        $"Deposit {batch.Reference ?? batch.DepositBatchId} records {batch.TotalAmount:C}, but its income allocations total {amount:C}.",
                        $"DepositBatchId={batch.DepositBatchId}; allocation count={count}; reversed={batch.IsReversed}",
                        "Open Account information and review the complete deposit before reconciling its statement.",
                        batch.OrganizationId);
                }
            }
            if (!batch.IsReversed && allocations.Count > 0)
            {
                decimal linkedAmount = linkedIncomes.Sum(income =>
                    income.Amount);
                if (linkedIncomes.Count != allocations.Count ||
                    Math.Abs(linkedAmount - batch.TotalAmount) > .01m)
                {
                    Add(issues, "Finance",
                        AdminDataIntegritySeverity.Critical,
                        "Active deposit links do not match its slip",
                        "An active deposit's income links no longer match the immutable allocation snapshot.",
                        $"DepositBatchId={batch.DepositBatchId}; snapshot count={allocations.Count}; live count={linkedIncomes.Count}; live total={linkedAmount:C}",
                        "Open Account information and reverse the deposit before correcting its transactions; do not edit deposited income in place.",
                        batch.OrganizationId);
                }
            }
        }
        }

        if (!depositBatchesLimited)
        {
            foreach (Data.Entities.DepositBatchAllocationEntity allocation in
                depositAllocations.Where(allocation =>
                    !depositBatchIds.Contains(allocation.DepositBatchId)))
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Deposit allocation has no batch",
                    "An immutable deposit allocation references a deposit batch that is not available.",
                    $"DepositBatchAllocationId={allocation.DepositBatchAllocationId}; DepositBatchId={allocation.DepositBatchId}; IncomeId={allocation.IncomeId}",
                    "Open Account information and review the deposit audit trail before making any correction.",
                    allocation.OrganizationId);
            }
        }

        foreach (var income in incomes.Where(item =>
            !string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId)))
        {
            if (statementsById.TryGetValue(
                income.ReconciledBankStatementCycleId!,
                out Data.Entities.BankStatementCycleEntity? cycle) &&
                !cycle.IsReconciled)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Income is linked to an open statement",
                    "An income record is marked reconciled while its statement is open.",
                    "IncomeId=" + income.IncomeId +
                    "; BankStatementCycleId=" + cycle.BankStatementCycleId,
                    "Open Account information and complete or reopen the statement workflow so both records agree.",
                    income.OrganizationId);
            }
        }

        foreach (var organization in missingAccountByOrganization)
        {
            List<Data.Entities.IncomeEntity> rows = organization.Value
                .OrderByDescending(row => row.DonationDate).ToList();
            Add(issues, "Finance",
                AdminDataIntegritySeverity.Warning,
                "Income records need bank account assignment",
                $"{rows.Count} historical income record{(rows.Count == 1 ? string.Empty : "s")} have no bank account assigned.",
                $"Date range={rows.Min(row => row.DonationDate):d} through {rows.Max(row => row.DonationDate):d}; sample IncomeIds={string.Join(",", rows.Take(12).Select(row => row.IncomeId))}",
                "Review the affected records in Income and assign the correct bank account when known. No records were changed by this scan.",
                organization.Key);
        }

        foreach (Data.Entities.IncomeSplitFundAllocationEntity split in splits)
        {
            bool firstExists = incomesById.TryGetValue(split.IncomeId1,
                out Data.Entities.IncomeEntity? first);
            Data.Entities.IncomeEntity? second = null;
            bool secondExists = string.IsNullOrWhiteSpace(split.IncomeId2) ||
                incomesById.TryGetValue(split.IncomeId2, out second);
            if (!firstExists || !secondExists)
            {
                if (!incomesLimited)
                {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Split transaction has a missing allocation",
                    "The split relationship references an income row that is no longer available.",
                    $"SplitId={split.IncomeSplitFundAllocationEntityId}; IncomeId1={split.IncomeId1}; IncomeId2={split.IncomeId2 ?? "none"}",
                    "Open Income and delete or rebuild the entire split transaction; do not repair only one allocation.",
                    split.OrganizationId);
                }
                continue;
            }
            if (!string.IsNullOrWhiteSpace(split.IncomeId2) &&
                string.Equals(split.IncomeId1,
                    split.IncomeId2, StringComparison.Ordinal))
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Critical,
                    "Split transaction references the same row twice",
                    "Both split allocations point to one income record.",
                    "SplitId=" + split.IncomeSplitFundAllocationEntityId +
                    "; IncomeId=" + split.IncomeId1,
                    "Open Income and rebuild the entire transaction from the original total.",
                    split.OrganizationId);
            }
            decimal allocationTotal = first!.Amount +
                (string.IsNullOrWhiteSpace(split.IncomeId2)
                    ? 0m : second!.Amount);
            decimal expectedTotal = split.OverrideTotalAmount ??
                split.OriginalTotalAmount;
            if (Math.Abs(allocationTotal - expectedTotal) > .01m)
            {
                Add(issues, "Finance",
                    AdminDataIntegritySeverity.Warning,
                    "Split transaction total does not balance",
                    $"The allocation rows total {allocationTotal:C}, but the split record expects {expectedTotal:C}.",
                    $"SplitId={split.IncomeSplitFundAllocationEntityId}; IncomeIds={split.IncomeId1},{split.IncomeId2}",
                    "Open Income and update the entire transaction so both allocations are recalculated together.",
                    split.OrganizationId);
            }
        }

        foreach (var overlap in splits
            .SelectMany(split => new[] { split.IncomeId1, split.IncomeId2 }
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => new { IncomeId = id!, split.IncomeSplitFundAllocationEntityId }))
            .GroupBy(item => item.IncomeId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Add(issues, "Finance",
                AdminDataIntegritySeverity.Critical,
                "Income allocation belongs to multiple split transactions",
                $"Income record {overlap.Key} is claimed by {overlap.Count()} split relationships.",
                "SplitIds=" + string.Join(",", overlap.Select(item =>
                    item.IncomeSplitFundAllocationEntityId)),
                "Open Income and retain only the valid complete transaction after creating a verified backup.");
        }

        HashSet<string> splitIncomeIds = splits
            .SelectMany(split => new[] { split.IncomeId1, split.IncomeId2 })
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var duplicate in incomes
            .GroupBy(income => new
            {
                income.OrganizationId,
                DonorId = income.DonorId ?? string.Empty,
                Date = income.DonationDate.Date,
                income.Amount,
                FundId = income.FundId ?? string.Empty,
                IncomeTypeId = income.IncomeTypeId ?? string.Empty
            })
            .Where(group => group.Count() > 1))
        {
            List<Data.Entities.IncomeEntity> rows = duplicate.ToList();
            if (rows.All(row => !string.IsNullOrWhiteSpace(
                row.IncomeGroupId)) &&
                rows.Select(row => row.IncomeGroupId).Distinct().Count() == 1)
            {
                continue;
            }
            if (rows.All(row => splitIncomeIds.Contains(row.IncomeId)) &&
                rows.Select(row => splits.FirstOrDefault(split =>
                    split.IncomeId1 == row.IncomeId ||
                    split.IncomeId2 == row.IncomeId)
                        ?.IncomeSplitFundAllocationEntityId)
                    .Distinct(StringComparer.Ordinal).Count() == 1)
            {
                continue;
            }
            Add(issues, "Finance",
                AdminDataIntegritySeverity.Warning,
                "Income records may be duplicates",
                $"{rows.Count} records share the same donor, date, amount, fund, and income type.",
                $"Date={duplicate.Key.Date:d}; amount={duplicate.Key.Amount:C}; IncomeIds={string.Join(",", rows.Select(row => row.IncomeId))}; methods={string.Join(",", rows.Select(row => row.PaymentMethodId).Distinct())}",
                "Review these records in Income. Delete only after confirming they represent the same transaction; split deletion removes every allocation.",
                duplicate.Key.OrganizationId);
        }
    }

    private static void Add(
        List<AdminDataIntegrityIssue> issues,
        string area,
        AdminDataIntegritySeverity severity,
        string title,
        string summary,
        string evidence,
        string action,
        string? organizationId = null)
    {
        if (issues.Count > MaximumIssues) return;
        issues.Add(new AdminDataIntegrityIssue(
            "integrity-" + (issues.Count + 1), area, severity,
            title, summary, evidence, action, organizationId));
    }

    private static async Task<BoundedRows<T>> BoundedAsync<T>(
        IQueryable<T> query,
        CancellationToken cancellationToken)
    {
        List<T> rows = await query.Take(MaximumRowsPerTable + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return new BoundedRows<T>(
            rows.Take(MaximumRowsPerTable).ToList(),
            rows.Count > MaximumRowsPerTable);
    }

    private sealed record BoundedRows<T>(
        IReadOnlyList<T> Rows, bool Limited);
}
