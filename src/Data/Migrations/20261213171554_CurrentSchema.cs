/*
 * Builds the local SQLite schema in one step. Up creates the tables with their keys and foreign
 * keys inline, then adds the indexes; Down drops the tables so that each table goes before the
 * tables it references. Tables with no outgoing foreign keys are created first, so each later
 * CreateTable can reference principals that already exist. Most entity tables end with the same
 * bookkeeping columns, including a required IsDeleted flag, and several uniqueness rules are
 * partial indexes that count only live or pending rows. Values follow the SQLite mapping: strings,
 * dates and decimals are TEXT, while bools, ints and long timestamps are INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class CurrentSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per imported bank statement file, with the account, file fingerprint,
            // profile, row count and number of applied matches. OrganizationId is nullable but has
            // a fixed default. An INSERT that leaves the column out gets that default, while an
            // explicit NULL stays NULL. There is no foreign key, so BankAccountId is not checked
            // against BankAccounts.
            migrationBuilder.CreateTable(
                name: "BankStatementImportSessions",
                columns: table => new
                {
                    BankStatementImportSessionId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    FileFingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    ProfileName = table.Column<string>(type: "TEXT", nullable: true),
                    RowCount = table.Column<int>(type: "INTEGER", nullable: false),
                    AppliedMatchCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ImportedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The string key is the only uniqueness this table creates itself. Duplicate
                    // imports of the same file are blocked by the partial fingerprint index
                    // created later, not by this key.
                    table.PrimaryKey("PK_BankStatementImportSessions", x => x.BankStatementImportSessionId);
                });

            // A small table of response values keyed by ResponseId, carrying the shared
            // bookkeeping columns. No foreign key in this migration points at it, so Down can drop
            // it at any point.
            migrationBuilder.CreateTable(
                name: "BooleanResponses",
                columns: table => new
                {
                    ResponseId = table.Column<string>(type: "TEXT", nullable: false),
                    ResponseValue = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BooleanResponses", x => x.ResponseId);
                });

            // An audit trail of entity changes, with JSON snapshots before and after each change.
            // Unlike most tables here it has no IsDeleted or sync bookkeeping columns and no
            // foreign keys, so history rows stay when the entity or member they name is deleted.
            // RestoredAtUtc and RestoredByMemberId are nullable, while IsRestorable and
            // ChangedAtUtc must always be set.
            migrationBuilder.CreateTable(
                name: "ChangeHistory",
                columns: table => new
                {
                    ChangeHistoryId = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<string>(type: "TEXT", nullable: true),
                    Action = table.Column<string>(type: "TEXT", nullable: true),
                    Summary = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    BeforeJson = table.Column<string>(type: "TEXT", nullable: true),
                    AfterJson = table.Column<string>(type: "TEXT", nullable: true),
                    ChangedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ChangedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    IsRestorable = table.Column<bool>(type: "INTEGER", nullable: false),
                    RestoredAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    RestoredByMemberId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The plain string key identifies each entry. Lookups by entity and by
                    // organization over time go through the two indexes created later.
                    table.PrimaryKey("PK_ChangeHistory", x => x.ChangeHistoryId);
                });

            // The table behind CommerceSetupCommandEntity. The columns the entity initializes to
            // strings, such as CommandId, ActorUid, Kind, PayloadJson and Outcome, are NOT NULL
            // here. ServerResponseJson, CompletedUtc and LastError are nullable to match the
            // entity's nullable properties. There are no bookkeeping or soft-delete columns, so a
            // row is either present or physically removed.
            migrationBuilder.CreateTable(
                name: "CommerceSetupCommands",
                columns: table => new
                {
                    CommandId = table.Column<string>(type: "TEXT", nullable: false),
                    ActorUid = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ServerResponseJson = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CommandId is the key. The entity starts it as an empty string, so two
                    // entities saved without an assigned id would collide on this key.
                    table.PrimaryKey("PK_CommerceSetupCommands", x => x.CommandId);
                });

            // Ties an Income row to a deposit batch. It keeps its own DonationDate,
            // DescriptionSnapshot and AmountSnapshot values rather than references, so later edits
            // to the Income row do not change them. Neither DepositBatchId nor IncomeId has a
            // foreign key; the indexes created later only speed up lookups.
            migrationBuilder.CreateTable(
                name: "DepositBatchAllocations",
                columns: table => new
                {
                    DepositBatchAllocationId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    DepositBatchId = table.Column<string>(type: "TEXT", nullable: true),
                    IncomeId = table.Column<string>(type: "TEXT", nullable: true),
                    DonationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DescriptionSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    AmountSnapshot = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DepositBatchAllocations", x => x.DepositBatchAllocationId);
                });

            // A deposit posted to a bank account, with a required TotalAmount stored as TEXT. The
            // row carries IsReversed plus the Reversed* columns, so a reversal can be recorded on
            // the batch itself rather than by deleting it. BankAccountId has no foreign key, so
            // deleting an account leaves its batches untouched.
            migrationBuilder.CreateTable(
                name: "DepositBatches",
                columns: table => new
                {
                    DepositBatchId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    DepositDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    TotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PostedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    PostedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    IsReversed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReversedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ReversedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ReversalReason = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DepositBatches", x => x.DepositBatchId);
                });

            // An expense header with vendor, receipt, approval, clearing and reconciliation
            // fields. OrganizationId is required with a fixed default, and ApprovalStatus defaults
            // to "Draft", so a raw INSERT that names neither column gets both defaults. Vendor is
            // free text next to an optional ExpenseVendorId that has no foreign key, so a
            // transaction can carry either one, both or neither.
            migrationBuilder.CreateTable(
                name: "ExpenseTransactions",
                columns: table => new
                {
                    ExpenseTransactionId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    Vendor = table.Column<string>(type: "TEXT", nullable: true),
                    ExpenseVendorId = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Memo = table.Column<string>(type: "TEXT", nullable: true),
                    ReceiptUri = table.Column<string>(type: "TEXT", nullable: true),
                    ReceiptDescription = table.Column<string>(type: "TEXT", nullable: true),
                    SubmittedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    SubmittedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovalStatus = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Draft"),
                    ApprovedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ApprovedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovalNote = table.Column<string>(type: "TEXT", nullable: true),
                    TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Cleared = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the only constraint here. The organization, bank account, vendor
                    // and reconciliation cycle links are all unchecked text.
                    table.PrimaryKey("PK_ExpenseTransactions", x => x.ExpenseTransactionId);
                });

            // Vendors per organization, with an optional email, a 1099 review flag and a short
            // TaxIdLastFour text. Name is required and, through the partial index created later,
            // unique per organization among rows with IsDeleted = 0.
            migrationBuilder.CreateTable(
                name: "ExpenseVendors",
                columns: table => new
                {
                    ExpenseVendorId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Requires1099Review = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxIdLastFour = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseVendors", x => x.ExpenseVendorId);
                });

            // A posted adjustment with source and destination bank account and fund columns, an
            // amount and an effective date. Each side has its own cleared flag and reconciliation
            // cycle, so the two sides can be reconciled on different statements. Description and
            // Reason are NOT NULL: an empty string is accepted, NULL is not.
            // ReversesFinancialAdjustmentId links a row to the adjustment it reverses without a
            // foreign key.
            migrationBuilder.CreateTable(
                name: "FinancialAdjustments",
                columns: table => new
                {
                    FinancialAdjustmentId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    AdjustmentType = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    EffectiveDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SourceBankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    DestinationBankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceRecordType = table.Column<string>(type: "TEXT", nullable: true),
                    SourceRecordId = table.Column<string>(type: "TEXT", nullable: true),
                    FundId = table.Column<string>(type: "TEXT", nullable: true),
                    FundAllocationsJson = table.Column<string>(type: "TEXT", nullable: true),
                    DestinationFundId = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    ReversesFinancialAdjustmentId = table.Column<string>(type: "TEXT", nullable: true),
                    PostedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    PostedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceCleared = table.Column<bool>(type: "INTEGER", nullable: false),
                    SourceReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    DestinationCleared = table.Column<bool>(type: "INTEGER", nullable: false),
                    DestinationReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    DestinationReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the only check made when a row is inserted. Whether the bank
                    // accounts, funds and source record named in the row exist is not verified.
                    table.PrimaryKey("PK_FinancialAdjustments", x => x.FinancialAdjustmentId);
                });

            // Rows of this table are one of the two kinds
            // CharitySyncDbContext.HasPendingSyncQueueChanges looks for among tracked changes. The
            // identifying columns, payload and LocalFingerprint are NOT NULL. A command counts as
            // open while CompletedUtc is NULL, which is what the partial unique index created
            // later relies on. RetryAttemptCount is required with no default, so an entity left at
            // zero is stored as 0.
            migrationBuilder.CreateTable(
                name: "FinancialGroupCommands",
                columns: table => new
                {
                    CommandId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    ConflictId = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    LocalFingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    ServerResponseJson = table.Column<string>(type: "TEXT", nullable: true),
                    RetryAttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CommitAttemptUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastAttemptUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ResultKind = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorCode = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the command id. Uniqueness of open commands per group is enforced
                    // separately by the filtered index created later.
                    table.PrimaryKey("PK_FinancialGroupCommands", x => x.CommandId);
                });

            // A closed accounting period. The row stores JournalLineCount, DebitTotal, CreditTotal
            // and JournalSha256 together with JournalSchemaVersion, which defaults to 1 when an
            // INSERT leaves it out. Reopening is recorded on the same row through IsReopened and
            // the Reopen* columns. The decimals are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "FinancialPeriodCloses",
                columns: table => new
                {
                    FinancialPeriodCloseId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClosedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ClosedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    JournalLineCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DebitTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    JournalSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    JournalSchemaVersion = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    IsReopened = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReopenedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ReopenedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ReopenReason = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinancialPeriodCloses", x => x.FinancialPeriodCloseId);
                });

            // Local job rows with a required member, organization, creation time and Status text,
            // plus a nullable ProcessedUtc and Notes. There are no bookkeeping, soft-delete or
            // foreign key columns, so these rows sit outside the sync and soft-delete pattern of
            // the entity tables.
            migrationBuilder.CreateTable(
                name: "LocalCleanupJobs",
                columns: table => new
                {
                    LocalCleanupJobId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ProcessedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalCleanupJobs", x => x.LocalCleanupJobId);
                });

            // Named maintenance areas per organization, with a required Name that may repeat
            // because no index makes it unique. MaintenanceTasks refers to an area through a
            // nullable column whose foreign key sets it to NULL when the area row is physically
            // deleted.
            migrationBuilder.CreateTable(
                name: "MaintenanceAreas",
                columns: table => new
                {
                    MaintenanceAreaEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceAreas", x => x.MaintenanceAreaEntityId);
                });

            // Has the same shape as MaintenanceAreas and is used by MaintenanceTasks in the same
            // way, through MaintenanceTypeEntityId with SET NULL on delete. Names are required but
            // may repeat.
            migrationBuilder.CreateTable(
                name: "MaintenanceTypes",
                columns: table => new
                {
                    MaintenanceTypeEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceTypes", x => x.MaintenanceTypeEntityId);
                });

            // Headcount figures for a meeting. MeetingId is required but has no foreign key to
            // Meetings, so deleting a meeting leaves its headcount rows in place, and no index
            // limits a meeting to one headcount. GeneralCount and AdditionalAttendees are separate
            // integers; nothing in the schema adds them together.
            migrationBuilder.CreateTable(
                name: "MeetingHeadcounts",
                columns: table => new
                {
                    MeetingHeadcountId = table.Column<string>(type: "TEXT", nullable: false),
                    MeetingId = table.Column<string>(type: "TEXT", nullable: false),
                    GeneralCount = table.Column<int>(type: "INTEGER", nullable: false),
                    AdditionalAttendees = table.Column<int>(type: "INTEGER", nullable: false),
                    IsHeadcountOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeetingHeadcounts", x => x.MeetingHeadcountId);
                });

            // The person table that most member-related foreign keys point at. FirstName and
            // LastName are NOT NULL, and RegisterMemberAsync turns a null first or last name into
            // an empty string to satisfy them. The PhoneNumber column here is the fallback the
            // member query shows when a member has no phone row. AddressPresenceFlag is nullable
            // and defaults to 1 for inserts that leave it out.
            migrationBuilder.CreateTable(
                name: "Members",
                columns: table => new
                {
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    AddressPresenceFlag = table.Column<int>(type: "INTEGER", nullable: true, defaultValue: 1),
                    Address1 = table.Column<string>(type: "TEXT", nullable: true),
                    Address2 = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: true),
                    Zip = table.Column<string>(type: "TEXT", nullable: true),
                    DateCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    MembershipDefinitionId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // MemberId is the principal column for the member foreign keys created below.
                    // These keys cascade, set to NULL, or have no delete action, depending on the
                    // table.
                    table.PrimaryKey("PK_Members", x => x.MemberId);
                });

            // Named membership kinds per organization. Members.MembershipDefinitionId refers to
            // them without a foreign key, and the member query looks them up by id, showing a NULL
            // name when no definition matches. Name is unique per organization through an index
            // with no IsDeleted filter, so a soft-deleted definition still blocks reuse of its
            // name.
            migrationBuilder.CreateTable(
                name: "MembershipDefinitions",
                columns: table => new
                {
                    MembershipDefinitionId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MembershipDefinitions", x => x.MembershipDefinitionId);
                });

            // License commands queued by an actor for a member of an organization, holding the
            // request and a review as JSON. Outcome is required free text with no default. The
            // unique index created later counts only rows whose Outcome is exactly "Pending", so
            // changing the outcome to any other string frees the slot for a new command.
            migrationBuilder.CreateTable(
                name: "OrganizationLicenseCommands",
                columns: table => new
                {
                    CommandId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    ActorUid = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    ReviewJson = table.Column<string>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ServerResponseJson = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationLicenseCommands", x => x.CommandId);
                });

            // The principal for most foreign keys in the schema. Tables that cascade from it lose
            // their rows when an organization row is physically deleted, while Groups only has its
            // OrganizationId set to NULL. LifecycleStatus is required text, archive and restore
            // details sit in nullable columns on the same row, and SyncPollIntervalSeconds is a
            // required integer with no default.
            migrationBuilder.CreateTable(
                name: "Organizations",
                columns: table => new
                {
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    LifecycleStatus = table.Column<string>(type: "TEXT", nullable: false),
                    ArchivedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ArchivedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    RestoredAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    RestoredByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    SyncPollIntervalSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    PeopleListColumnsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Every organization foreign key created in this migration points at this
                    // OrganizationId column.
                    table.PrimaryKey("PK_Organizations", x => x.OrganizationId);
                });

            // Queued people-intake requests with the request JSON, an outcome and completion
            // fields. The unique index created later counts only rows with CompletedUtc IS NULL.
            // An actor can therefore hold one uncompleted request per member and organization, and
            // setting CompletedUtc lets the next one be queued.
            migrationBuilder.CreateTable(
                name: "PeopleIntakeCommands",
                columns: table => new
                {
                    CommandId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    ActorMemberId = table.Column<string>(type: "TEXT", nullable: false),
                    ActorUid = table.Column<string>(type: "TEXT", nullable: false),
                    RequestJson = table.Column<string>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ServerResponseJson = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PeopleIntakeCommands", x => x.CommandId);
                });

            // Carrier rows with a carrier name, a Domain and two required integers. The member
            // query takes CellCarrier and Domain from the carrier whose id matches the chosen
            // phone's PhoneCarrierId. That column has no foreign key, so an id with no carrier row
            // just yields NULLs.
            migrationBuilder.CreateTable(
                name: "PhoneCarriers",
                columns: table => new
                {
                    PhoneCarrierId = table.Column<string>(type: "TEXT", nullable: false),
                    CellCarrier = table.Column<string>(type: "TEXT", nullable: false),
                    Domain = table.Column<string>(type: "TEXT", nullable: false),
                    TextTypeId = table.Column<int>(type: "INTEGER", nullable: false),
                    PopularityRating = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhoneCarriers", x => x.PhoneCarrierId);
                });

            // Roles belong to an organization through a required OrganizationId that has no
            // foreign key. Three tables reference a role with cascading delete:
            // MemberEntityRoleEntity, RoleToMemberXref and RoleToViewXref.
            // OrganizationMemberRoles.RoleId is not among them and is not checked.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleName = table.Column<string>(type: "TEXT", nullable: false),
                    RoleDescription = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting a role row through this key cascades to its member links and view
                    // grants in the three tables that reference it.
                    table.PrimaryKey("PK_Roles", x => x.RoleId);
                });

            // One row per seed pack import, with a SHA-256 checksum, the importing member and a
            // time. The PackId and ChecksumSha256 index created later is not unique, so importing
            // the same pack twice records two rows. Finding an earlier import means querying for
            // an existing pair.
            migrationBuilder.CreateTable(
                name: "SeedPackImportHistory",
                columns: table => new
                {
                    SeedPackImportHistoryId = table.Column<string>(type: "TEXT", nullable: false),
                    PackId = table.Column<string>(type: "TEXT", nullable: false),
                    ChecksumSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    ImporterMemberId = table.Column<string>(type: "TEXT", nullable: false),
                    ImportedUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeedPackImportHistory", x => x.SeedPackImportHistoryId);
                });

            // Rows naming a table record that a view made available in the local cache. TableName
            // and RecordId are plain text with no foreign key. The two indexes created later let
            // grants be found per organization and view, or per table and record.
            migrationBuilder.CreateTable(
                name: "SyncCacheGrants",
                columns: table => new
                {
                    SyncCacheGrantId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    ViewName = table.Column<string>(type: "TEXT", nullable: false),
                    TableName = table.Column<string>(type: "TEXT", nullable: false),
                    RecordId = table.Column<string>(type: "TEXT", nullable: false),
                    GrantedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncCacheGrants", x => x.SyncCacheGrantId);
                });

            // Conflicts tied to a CommandId, with the local record JSON, an optional server JSON,
            // and optional baseline fields. A conflict counts as open while ResolvedUtc is NULL,
            // and both indexes created later put ResolvedUtc in their key. OrganizationId is
            // nullable here even though most sync tables require it.
            migrationBuilder.CreateTable(
                name: "SyncConflicts",
                columns: table => new
                {
                    SyncConflictId = table.Column<string>(type: "TEXT", nullable: false),
                    CommandId = table.Column<string>(type: "TEXT", nullable: false),
                    TableName = table.Column<string>(type: "TEXT", nullable: false),
                    RecordId = table.Column<string>(type: "TEXT", nullable: false),
                    LocalRecordJson = table.Column<string>(type: "TEXT", nullable: false),
                    ServerRecordJson = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalServerRecordJson = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalServerVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    BaselineCapturedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    DetectedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ResolvedUtc = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The conflict id is the last column of the per-table index created later, so
                    // that index can return one table's rows in id order once the organization,
                    // table and ResolvedUtc are fixed.
                    table.PrimaryKey("PK_SyncConflicts", x => x.SyncConflictId);
                });

            // A per-organization, per-view sync position, holding a cursor, an integrity-check
            // cursor and the last sync time. The unique index created later allows one row per
            // organization and view. RequiresSnapshot and LastSyncedUtc are required with no
            // defaults, so each new cursor must carry both.
            migrationBuilder.CreateTable(
                name: "SyncCursors",
                columns: table => new
                {
                    SyncCursorId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    ViewName = table.Column<string>(type: "TEXT", nullable: false),
                    LastCursor = table.Column<string>(type: "TEXT", nullable: true),
                    LastIntegrityCheckCursor = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    RequiresSnapshot = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncCursors", x => x.SyncCursorId);
                });

            // The outbound change queue, the other row kind HasPendingSyncQueueChanges watches.
            // Each message names a table and an operation, and optionally a record, a payload, an
            // ExpectedVersion and baseline copies in the Original* columns. A message is pending
            // while ProcessedUtc is NULL. AttemptCount is required with no default, and LastError
            // holds the latest failure text.
            migrationBuilder.CreateTable(
                name: "SyncOutboxMessages",
                columns: table => new
                {
                    SyncOutboxMessageId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceView = table.Column<string>(type: "TEXT", nullable: true),
                    TableName = table.Column<string>(type: "TEXT", nullable: false),
                    RecordId = table.Column<string>(type: "TEXT", nullable: true),
                    Operation = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: true),
                    ExpectedVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    OriginalServerRecordJson = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalServerVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    BaselineCapturedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    OccurredUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ProcessedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The message id is also the last column of the pending index created later,
                    // so pending rows of one table come back in id order without a sort.
                    table.PrimaryKey("PK_SyncOutboxMessages", x => x.SyncOutboxMessageId);
                });

            // One stored server copy of a record, with its version and capture time. The composite
            // key created below allows one baseline per organization, table and record, so storing
            // a newer baseline means updating the existing row rather than inserting another.
            migrationBuilder.CreateTable(
                name: "SyncServerBaselines",
                columns: table => new
                {
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    TableName = table.Column<string>(type: "TEXT", nullable: false),
                    RecordId = table.Column<string>(type: "TEXT", nullable: false),
                    ServerRecordJson = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    CapturedUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key order is OrganizationId, TableName, RecordId. The key index
                    // therefore also serves lookups by organization alone, or by organization and
                    // table, but not by RecordId alone.
                    table.PrimaryKey("PK_SyncServerBaselines", x => new { x.OrganizationId, x.TableName, x.RecordId });
                });

            // One row per table name, keyed by the name itself, with created and updated times and
            // an optional UpdatedBy. A second insert for the same TableName fails on the key, so a
            // state that already exists has to be updated instead.
            migrationBuilder.CreateTable(
                name: "SyncTableStates",
                columns: table => new
                {
                    TableName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Because TableName is the key, two names that differ only in letter case are
                    // separate rows, since SQLite compares TEXT keys case-sensitively by default.
                    table.PrimaryKey("PK_SyncTableStates", x => x.TableName);
                });

            // Training classes with course, date, instructor, location and total hours. CertIssued
            // is required and declared with a 10-character maximum, but SQLite does not enforce
            // lengths on TEXT, so that limit holds only where the application checks it.
            // TotalClassHours is a decimal stored as TEXT. OrganizationId is required with a fixed
            // default.
            migrationBuilder.CreateTable(
                name: "TrainingSessions",
                columns: table => new
                {
                    TrainingSessionId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Course = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Instructor = table.Column<string>(type: "TEXT", nullable: false),
                    CertIssued = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: false),
                    TotalClassHours = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TrainingSessions", x => x.TrainingSessionId);
                });

            // Phone line kinds, with IsLandLine stored as an INTEGER column rather than a bool.
            // The member query shows TypeOfPhone and maps IsLandLine to 1 or 0, or NULL when the
            // chosen phone has no matching line row. PhoneNumbers refers here without a foreign
            // key.
            migrationBuilder.CreateTable(
                name: "TypesOfPhoneLines",
                columns: table => new
                {
                    TypeOfPhoneLineId = table.Column<string>(type: "TEXT", nullable: false),
                    TypeOfPhone = table.Column<string>(type: "TEXT", nullable: false),
                    IsLandLine = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TypesOfPhoneLines", x => x.TypeOfPhoneLineId);
                });

            // Names of views that roles can be granted. RoleToViewXref points here with cascading
            // delete, so physically removing a view row drops every role grant to that view.
            migrationBuilder.CreateTable(
                name: "ViewNames",
                columns: table => new
                {
                    ViewNameId = table.Column<string>(type: "TEXT", nullable: false),
                    ViewName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewNames", x => x.ViewNameId);
                });

            // Member email addresses, with IsPrimaryEmail and SendNotification stored as integers.
            // MemberId is nullable, so a row may belong to no member. The member query reads the
            // non-deleted email with the primary one first. The partial index created later allows
            // at most one live primary email per member.
            migrationBuilder.CreateTable(
                name: "EmailAddresses",
                columns: table => new
                {
                    EmailAddressId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: true),
                    EmailAddress = table.Column<string>(type: "TEXT", nullable: true),
                    IsPrimaryEmail = table.Column<int>(type: "INTEGER", nullable: false),
                    SendNotification = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailAddresses", x => x.EmailAddressId);
                    // This key sets no delete action, unlike the cascading key on PhoneNumbers.
                    // While foreign keys are enforced, physically deleting a member that still has
                    // email rows is refused rather than removing the emails.
                    table.ForeignKey(
                        name: "FK_EmailAddresses_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId");
                });

            // A member's role within a group. Only MemberId has a foreign key, which cascades from
            // Members. GroupId and RoleId are plain required text, so deleting a group or a role
            // leaves these rows in place.
            migrationBuilder.CreateTable(
                name: "GroupMemberRoles",
                columns: table => new
                {
                    GroupMemberRoleId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupMemberRoles", x => x.GroupMemberRoleId);
                    // Physically deleting a member removes its group role rows along with it.
                    table.ForeignKey(
                        name: "FK_GroupMemberRoles_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Group membership links. As in GroupMemberRoles, the only foreign key is to Members
            // and it cascades. No index makes a GroupId and MemberId pair unique, so the same
            // member can be linked to a group twice.
            migrationBuilder.CreateTable(
                name: "GroupToMemberXrefs",
                columns: table => new
                {
                    GroupToMemberXrefId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupToMemberXrefs", x => x.GroupToMemberXrefId);
                    // The cascade means a member's group links go when the member row is
                    // physically deleted, while setting IsDeleted on the member leaves them
                    // untouched.
                    table.ForeignKey(
                        name: "FK_GroupToMemberXrefs_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Revision history of meeting minutes, each row holding the full HTML plus counts of
            // added and removed characters. ParentRevisionId chains revisions without a foreign
            // key. CreatedUtc is a DateTime stored as TEXT, separate from the long CreatedAtUtc
            // bookkeeping column. MeetingId has no foreign key to Meetings.
            migrationBuilder.CreateTable(
                name: "MeetingMinutesRevisions",
                columns: table => new
                {
                    MeetingMinutesRevisionEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    MeetingId = table.Column<string>(type: "TEXT", nullable: false),
                    ParentRevisionId = table.Column<string>(type: "TEXT", nullable: true),
                    HtmlContent = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    AddedChars = table.Column<int>(type: "INTEGER", nullable: false),
                    RemovedChars = table.Column<int>(type: "INTEGER", nullable: false),
                    DiffSummary = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeetingMinutesRevisions", x => x.MeetingMinutesRevisionEntityId);
                    // Deleting the author's member row keeps the revision and sets AuthorMemberId
                    // to NULL. AuthorDisplayName is its own column and keeps whatever it held.
                    table.ForeignKey(
                        name: "FK_MeetingMinutesRevisions_Members_AuthorMemberId",
                        column: x => x.AuthorMemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.SetNull);
                });

            // Member phone numbers with number, line type, carrier and notification settings.
            // TypeOfPhoneLineId is required and PhoneCarrierId optional, and neither has a foreign
            // key. RegisterMemberAsync adds a row here only when the trimmed phone text is not
            // blank. The partial index created later allows at most one live primary phone per
            // member.
            migrationBuilder.CreateTable(
                name: "PhoneNumbers",
                columns: table => new
                {
                    PhoneNumberId = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: false),
                    IsPrimaryPhone = table.Column<int>(type: "INTEGER", nullable: false),
                    TypeOfPhoneLineId = table.Column<string>(type: "TEXT", nullable: false),
                    SendNotification = table.Column<int>(type: "INTEGER", nullable: false),
                    NotificationType = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneCarrierId = table.Column<string>(type: "TEXT", nullable: true),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhoneNumbers", x => x.PhoneNumberId);
                    // Unlike EmailAddresses, phone rows cascade, so physically deleting a member
                    // also deletes its phone numbers.
                    table.ForeignKey(
                        name: "FK_PhoneNumbers_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Whether a member was present at a meeting, with Present stored as an integer.
            // MeetingId has no foreign key, while MemberId and OrganizationId both have one. Both
            // are nullable, so a record may be tied to neither.
            migrationBuilder.CreateTable(
                name: "AttendanceRecords",
                columns: table => new
                {
                    AttendanceRecordId = table.Column<string>(type: "TEXT", nullable: false),
                    MeetingId = table.Column<string>(type: "TEXT", nullable: true),
                    MemberId = table.Column<string>(type: "TEXT", nullable: true),
                    Present = table.Column<int>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceRecords", x => x.AttendanceRecordId);
                    // Physically deleting a member removes its attendance rows.
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                    // Physically deleting an organization also removes its attendance rows. A row
                    // with a NULL OrganizationId is not affected.
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The table behind BankAccountEntity. OrganizationId is required with a fixed default
            // and cascades from Organizations. BankStatementCycles and BudgetExpenses reference
            // accounts through foreign keys created below, with different delete rules: cycles
            // cascade, expense lines are set to NULL.
            migrationBuilder.CreateTable(
                name: "BankAccounts",
                columns: table => new
                {
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: false),
                    AccountName = table.Column<string>(type: "TEXT", nullable: false),
                    AccountType = table.Column<string>(type: "TEXT", nullable: false),
                    BankName = table.Column<string>(type: "TEXT", nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankAccounts", x => x.BankAccountId);
                    // Because this cascades, deleting an organization removes its bank accounts,
                    // and through the cycle key also those accounts' statement cycles and
                    // cycle-to-income links.
                    table.ForeignKey(
                        name: "FK_BankAccounts_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Named budget categories. Name is nullable and not unique, so the schema alone allows
            // two categories with the same name. OrganizationId is nullable and, when set,
            // cascades from Organizations. BudgetItems and BudgetExpenses refer to categories by
            // BudgetCategoryId without a foreign key.
            migrationBuilder.CreateTable(
                name: "BudgetCategories",
                columns: table => new
                {
                    BudgetCategoryId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetCategories", x => x.BudgetCategoryId);
                    // A category whose OrganizationId is NULL is not reached by this cascade, so
                    // only categories tied to an organization go when that organization is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_BudgetCategories_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A budget line per year, with a free-text Category next to an optional
            // BudgetCategoryId that has no foreign key. The twelve month columns and
            // BudgetAnnualAmount are separate decimals, and nothing ties them together. For
            // example, twelve months of 100 with an annual amount of 1000 is accepted. StartMonth
            // defaults to 1 when an INSERT leaves it out.
            migrationBuilder.CreateTable(
                name: "BudgetItems",
                columns: table => new
                {
                    BudgetItemId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    BudgetCategoryId = table.Column<string>(type: "TEXT", nullable: true),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    FrequencyPaid = table.Column<string>(type: "TEXT", nullable: true),
                    StartMonth = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    Jan = table.Column<decimal>(type: "TEXT", nullable: false),
                    Feb = table.Column<decimal>(type: "TEXT", nullable: false),
                    Mar = table.Column<decimal>(type: "TEXT", nullable: false),
                    Apr = table.Column<decimal>(type: "TEXT", nullable: false),
                    May = table.Column<decimal>(type: "TEXT", nullable: false),
                    Jun = table.Column<decimal>(type: "TEXT", nullable: false),
                    Jul = table.Column<decimal>(type: "TEXT", nullable: false),
                    Aug = table.Column<decimal>(type: "TEXT", nullable: false),
                    Sep = table.Column<decimal>(type: "TEXT", nullable: false),
                    Oct = table.Column<decimal>(type: "TEXT", nullable: false),
                    Nov = table.Column<decimal>(type: "TEXT", nullable: false),
                    Dec = table.Column<decimal>(type: "TEXT", nullable: false),
                    BudgetAnnualAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ExpenseYTD = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetItems", x => x.BudgetItemId);
                    // Physically deleting an organization removes its budget items. Items whose
                    // OrganizationId was explicitly stored as NULL remain.
                    table.ForeignKey(
                        name: "FK_BudgetItems_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Donor kinds, with an optional organization. SelectMembers is a nullable bool stored
            // as an integer, so it has three states: NULL, 0 and 1. Income.DonorTypeId refers here
            // without a foreign key, while OrganizationFinancialDefaults has a checked reference
            // that is set to NULL on delete.
            migrationBuilder.CreateTable(
                name: "DonorTypes",
                columns: table => new
                {
                    DonorTypeId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    SelectMembers = table.Column<bool>(type: "INTEGER", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DonorTypes", x => x.DonorTypeId);
                    // Only donor types that have an OrganizationId are removed with their
                    // organization. Rows with NULL there are not linked to any organization by
                    // this key.
                    table.ForeignKey(
                        name: "FK_DonorTypes_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Event templates per organization, with a date, an all-day flag and recurrence
            // fields. RecurrenceEndDate, RecurrenceEndMode and RecurrenceOccurrenceCount are the
            // same three columns DatabaseMigrationGuard.EnsureEventRecurrenceColumnsAsync adds to
            // caches that lack them. On a database built by this migration, that method finds all
            // three and adds nothing.
            migrationBuilder.CreateTable(
                name: "EventDefinitions",
                columns: table => new
                {
                    EventDefinitionId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultDurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    EventDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsAllDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    RecurrenceType = table.Column<string>(type: "TEXT", nullable: true),
                    CronExpression = table.Column<string>(type: "TEXT", nullable: true),
                    RecurrenceSummary = table.Column<string>(type: "TEXT", nullable: true),
                    RecurrenceEndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RecurrenceEndMode = table.Column<string>(type: "TEXT", nullable: true),
                    RecurrenceOccurrenceCount = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventDefinitions", x => x.EventDefinitionId);
                    // OrganizationId is required here. Every event definition therefore goes when
                    // its organization is physically deleted, and its instances follow through
                    // their own cascade.
                    table.ForeignKey(
                        name: "FK_EventDefinitions_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A rule that splits a selected fund into two converted funds with a percentage each.
            // The three fund ids are required text without foreign keys, and no check ties the two
            // percentages together. For example, 60 and 50 are stored as readily as 60 and 40.
            migrationBuilder.CreateTable(
                name: "FundAllocationPercentages",
                columns: table => new
                {
                    FundAllocationPercentageId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SelectedFundId = table.Column<string>(type: "TEXT", nullable: false),
                    ConvertedFundId1 = table.Column<string>(type: "TEXT", nullable: false),
                    ConvertedFund1Percentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    ConvertedFundId2 = table.Column<string>(type: "TEXT", nullable: false),
                    ConvertedFund2Percentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FundAllocationPercentages", x => x.FundAllocationPercentageId);
                    // The organization link is the only reference this table has checked, and it
                    // cascades.
                    table.ForeignKey(
                        name: "FK_FundAllocationPercentages_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Funds per organization. Three tables reference funds, each with its own delete rule:
            // BudgetExpenses and OrganizationFinancialDefaults are set to NULL, while any
            // IncomeSplitFundAllocation row naming the fund blocks its deletion. Income.FundId and
            // EnteredFundId refer to funds without a foreign key.
            migrationBuilder.CreateTable(
                name: "Funds",
                columns: table => new
                {
                    FundId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultIncomeTypeId = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Funds", x => x.FundId);
                    // Deleting an organization cascades to its funds. That delete is refused if
                    // any of those funds is still named in IncomeSplitFundAllocation, whose keys
                    // use Restrict.
                    table.ForeignKey(
                        name: "FK_Funds_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Phone numbers attached to a group. Only the organization link is enforced, and it
            // cascades; GroupId has no foreign key.
            migrationBuilder.CreateTable(
                name: "GroupPhoneNumbers",
                columns: table => new
                {
                    GroupPhoneNumberId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupPhoneNumber = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupPhoneNumbers", x => x.GroupPhoneNumberId);
                    // Physically deleting an organization removes its group phone numbers, while
                    // deleting a group leaves them.
                    table.ForeignKey(
                        name: "FK_GroupPhoneNumbers_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Groups with a required address block, where only GroupAddress2 is optional.
            // OrganizationId is nullable. IsDefaultForMessaging has no uniqueness rule, while
            // IsPrimaryForAttendance is limited to one group per organization by the partial index
            // created later.
            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupName = table.Column<string>(type: "TEXT", nullable: false),
                    GroupDescription = table.Column<string>(type: "TEXT", nullable: false),
                    GroupAddress1 = table.Column<string>(type: "TEXT", nullable: false),
                    GroupAddress2 = table.Column<string>(type: "TEXT", nullable: true),
                    GroupCity = table.Column<string>(type: "TEXT", nullable: false),
                    GroupState = table.Column<string>(type: "TEXT", nullable: false),
                    GroupZip = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefaultForMessaging = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPrimaryForAttendance = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.GroupId);
                    // This key uses SET NULL rather than cascade. Physically deleting an
                    // organization keeps its groups, with OrganizationId cleared, and those groups
                    // then fall outside the one-primary-attendance-group index filter.
                    table.ForeignKey(
                        name: "FK_Groups_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.SetNull);
                });

            // Households per organization. Names are unique among live rows of an organization
            // through the partial index created later. The member query shows the name of the
            // household linked from the member's chosen approved membership.
            migrationBuilder.CreateTable(
                name: "Households",
                columns: table => new
                {
                    HouseholdId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Households", x => x.HouseholdId);
                    // Physically deleting an organization removes its households. Memberships that
                    // pointed at them keep their rows, with HouseholdId set to NULL through their
                    // own key.
                    table.ForeignKey(
                        name: "FK_Households_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Individual income lines. DonorTypeId, PaymentMethodId and BankAccountId are required
            // but have no foreign keys; only DonorId and OrganizationId are checked. The
            // IncomeGroup* columns let several rows share one group with a stored total and
            // allocation count, but the schema does not check that the row amounts add up to
            // IncomeGroupTotal. Restriction and Cleared default to false.
            migrationBuilder.CreateTable(
                name: "Income",
                columns: table => new
                {
                    IncomeId = table.Column<string>(type: "TEXT", nullable: false),
                    DonorId = table.Column<string>(type: "TEXT", nullable: true),
                    DonorTypeId = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMethodId = table.Column<string>(type: "TEXT", nullable: false),
                    TransactionId = table.Column<string>(type: "TEXT", nullable: true),
                    IncomeGroupId = table.Column<string>(type: "TEXT", nullable: true),
                    EnteredFundId = table.Column<string>(type: "TEXT", nullable: true),
                    IncomeGroupTotal = table.Column<decimal>(type: "TEXT", nullable: true),
                    IncomeGroupAllocationCount = table.Column<int>(type: "INTEGER", nullable: true),
                    FundId = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: false),
                    Restriction = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Cleared = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    InKind = table.Column<string>(type: "TEXT", nullable: true),
                    DonationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DepositDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DepositBatchId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    IncomeTypeId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Income", x => x.IncomeId);
                    // Deleting a donor's member row keeps the income and clears DonorId. Totals by
                    // date or fund are unchanged, while totals by donor lose that row.
                    table.ForeignKey(
                        name: "FK_Income_Members_DonorId",
                        column: x => x.DonorId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.SetNull);
                    // OrganizationId is required, so every income row goes with its organization.
                    // That delete is refused if an income row is still named in
                    // IncomeSplitFundAllocation.
                    table.ForeignKey(
                        name: "FK_Income_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Income kinds with an optional organization that cascades when set.
            // Funds.DefaultIncomeTypeId and Income.IncomeTypeId refer here without foreign keys.
            // OrganizationFinancialDefaults.DefaultIncomeTypeId is set to NULL when its type is
            // deleted.
            migrationBuilder.CreateTable(
                name: "IncomeTypes",
                columns: table => new
                {
                    IncomeTypeId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IncomeTypes", x => x.IncomeTypeId);
                    // Only income types tied to an organization are removed with it. Rows with a
                    // NULL OrganizationId are not linked to any organization by this key.
                    table.ForeignKey(
                        name: "FK_IncomeTypes_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Meeting groups keyed by GroupId, kept apart from the Groups table. OrganizationId is
            // required with a fixed default. The OrganizationId and Name index created later is
            // not unique, so names may repeat within an organization.
            migrationBuilder.CreateTable(
                name: "MeetingGroups",
                columns: table => new
                {
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeetingGroups", x => x.GroupId);
                    // Deleting an organization removes its meeting groups. Meetings that use those
                    // GroupIds keep their rows, because Meetings.GroupId has no foreign key.
                    table.ForeignKey(
                        name: "FK_MeetingGroups_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // HTML templates for meeting minutes, per organization and optionally per group.
            // IsActive has no default and no uniqueness rule, so several active templates can
            // exist for the same group.
            migrationBuilder.CreateTable(
                name: "MeetingMinutesTemplates",
                columns: table => new
                {
                    MeetingMinutesTemplateEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    HtmlTemplate = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeetingMinutesTemplates", x => x.MeetingMinutesTemplateEntityId);
                    // Templates cascade with their organization. GroupId has no key, so deleting a
                    // group leaves its templates.
                    table.ForeignKey(
                        name: "FK_MeetingMinutesTemplates_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Meetings of a group, with GroupId as required text and no foreign key. Recurrence is
            // held in IsRecurring, a required pattern string, a required interval in weeks, an
            // optional end date and an optional time zone id. No constraint ties together rows
            // that share a RecurrenceSeriesId.
            migrationBuilder.CreateTable(
                name: "Meetings",
                columns: table => new
                {
                    MeetingId = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    MeetingName = table.Column<string>(type: "TEXT", nullable: false),
                    MeetingDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RecurrenceSeriesId = table.Column<string>(type: "TEXT", nullable: true),
                    IsRecurring = table.Column<bool>(type: "INTEGER", nullable: false),
                    RecurrencePattern = table.Column<string>(type: "TEXT", nullable: false),
                    RecurrenceIntervalWeeks = table.Column<int>(type: "INTEGER", nullable: false),
                    RecurrenceEndsOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RecurrenceTimeZoneId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Meetings", x => x.MeetingId);
                    // Meetings cascade with their organization. Headcounts and minutes revisions
                    // refer to meetings without foreign keys, so they are not removed along with
                    // them.
                    table.ForeignKey(
                        name: "FK_Meetings_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A log of sent messages and calls, with channel, addresses, subject and success or
            // failure reason. GroupId and GroupName are plain columns of the row, so changing or
            // deleting a group does not alter logged entries. DeliveryChannel and OrganizationId
            // are required.
            migrationBuilder.CreateTable(
                name: "MessageLogs",
                columns: table => new
                {
                    MessageLogId = table.Column<string>(type: "TEXT", nullable: false),
                    FromPhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    GroupId = table.Column<string>(type: "TEXT", nullable: true),
                    GroupName = table.Column<string>(type: "TEXT", nullable: true),
                    ToPhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    MemberId = table.Column<string>(type: "TEXT", nullable: true),
                    IsSuccess = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailureReason = table.Column<string>(type: "TEXT", nullable: true),
                    IsCall = table.Column<bool>(type: "INTEGER", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    DeliveryChannel = table.Column<string>(type: "TEXT", nullable: false),
                    FromAddress = table.Column<string>(type: "TEXT", nullable: true),
                    ToAddress = table.Column<string>(type: "TEXT", nullable: true),
                    SentUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageLogs", x => x.MessageLogId);
                    // Deleting a member keeps its log entries and clears MemberId. The To and From
                    // columns are separate text and keep their values.
                    table.ForeignKey(
                        name: "FK_MessageLogs_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting an organization removes its message log.
                    table.ForeignKey(
                        name: "FK_MessageLogs_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payment methods with an optional organization that cascades when set.
            // Income.PaymentMethodId refers here without a foreign key, while
            // OrganizationFinancialDefaults.DefaultPaymentMethodId is cleared when its method is
            // deleted.
            migrationBuilder.CreateTable(
                name: "PaymentMethods",
                columns: table => new
                {
                    PaymentMethodId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentMethods", x => x.PaymentMethodId);
                    // Only payment methods tied to an organization are removed with it.
                    table.ForeignKey(
                        name: "FK_PaymentMethods_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A two-column join between Members and Roles, with no id, bookkeeping or soft-delete
            // columns. A pair is either present or physically removed.
            migrationBuilder.CreateTable(
                name: "MemberEntityRoleEntity",
                columns: table => new
                {
                    MembersMemberId = table.Column<string>(type: "TEXT", nullable: false),
                    RolesRoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same member and role pair from appearing twice.
                    // With MembersMemberId first, the key index serves lookups by member, and the
                    // separate RolesRoleId index created later serves lookups by role.
                    table.PrimaryKey("PK_MemberEntityRoleEntity", x => new { x.MembersMemberId, x.RolesRoleId });
                    // Deleting a member removes its role pairs here.
                    table.ForeignKey(
                        name: "FK_MemberEntityRoleEntity_Members_MembersMemberId",
                        column: x => x.MembersMemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a role removes its member pairs here as well, so neither side can
                    // leave dangling rows in this table.
                    table.ForeignKey(
                        name: "FK_MemberEntityRoleEntity_Roles_RolesRoleId",
                        column: x => x.RolesRoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A second member-to-role link table, with its own id and bookkeeping columns. Unlike
            // MemberEntityRoleEntity, nothing makes a role and member pair unique here, so a
            // member can hold the same role through two rows.
            migrationBuilder.CreateTable(
                name: "RoleToMemberXref",
                columns: table => new
                {
                    RoleToMemberXrefId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is a separate id, which is why duplicate role and member pairs are
                    // possible in this table.
                    table.PrimaryKey("PK_RoleToMemberXref", x => x.RoleToMemberXrefId);
                    // Links cascade from the member side.
                    table.ForeignKey(
                        name: "FK_RoleToMemberXref_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                    // Links also cascade from the role side, so deleting either end removes the
                    // link.
                    table.ForeignKey(
                        name: "FK_RoleToMemberXref_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Attendance at a training session, with agency, county and a signature path. No index
            // makes a session and member pair unique, so a member can be recorded twice for one
            // session.
            migrationBuilder.CreateTable(
                name: "TrainingAttendances",
                columns: table => new
                {
                    TrainingAttendanceId = table.Column<string>(type: "TEXT", nullable: false),
                    TrainingSessionId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    Agency = table.Column<string>(type: "TEXT", nullable: true),
                    County = table.Column<string>(type: "TEXT", nullable: true),
                    SignaturePath = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TrainingAttendances", x => x.TrainingAttendanceId);
                    // Deleting a member removes its training attendance.
                    table.ForeignKey(
                        name: "FK_TrainingAttendances_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a session removes all of its attendance rows.
                    table.ForeignKey(
                        name: "FK_TrainingAttendances_TrainingSessions_TrainingSessionId",
                        column: x => x.TrainingSessionId,
                        principalTable: "TrainingSessions",
                        principalColumn: "TrainingSessionId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Grants a role access to a view. AccessLevel is an integer that defaults to 2 when an
            // INSERT leaves it out. No index makes a role and view pair unique, so one role can
            // hold two grants to the same view with different levels.
            migrationBuilder.CreateTable(
                name: "RoleToViewXref",
                columns: table => new
                {
                    RoleToViewXrefId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    ViewNameId = table.Column<string>(type: "TEXT", nullable: false),
                    AccessLevel = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 2),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoleToViewXref", x => x.RoleToViewXrefId);
                    // Deleting a role removes its view grants.
                    table.ForeignKey(
                        name: "FK_RoleToViewXref_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a view name removes every grant to it.
                    table.ForeignKey(
                        name: "FK_RoleToViewXref_ViewNames_ViewNameId",
                        column: x => x.ViewNameId,
                        principalTable: "ViewNames",
                        principalColumn: "ViewNameId",
                        onDelete: ReferentialAction.Cascade);
                });

            // One bank statement period for an account, with cycle date, optional start date,
            // totals, interest and opening balance. Reconciling and reopening are tracked on the
            // same row. ReopenCount is required with no default, so a new cycle must be saved with
            // a count, and EF sends 0 when the property is unset. Decimals are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "BankStatementCycles",
                columns: table => new
                {
                    BankStatementCycleId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    CycleDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    StatementStartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StatementTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    InterestEarned = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsReconciled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ReconciledByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ReopenCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ReopenedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ReopenedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    ReopenReason = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankStatementCycles", x => x.BankStatementCycleId);
                    // Physically deleting a bank account removes its statement cycles, and through
                    // the cycle key on BankStatementIncomeXrefs also their links to income.
                    table.ForeignKey(
                        name: "FK_BankStatementCycles_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "BankAccountId",
                        onDelete: ReferentialAction.Cascade);
                    // Cycles also cascade from their organization when OrganizationId is set.
                    table.ForeignKey(
                        name: "FK_BankStatementCycles_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Concrete occurrences of an event definition, with Start and End stored as TEXT dates
            // and a separate Year integer. No check makes End later than Start, or Year match
            // Start.
            migrationBuilder.CreateTable(
                name: "EventInstances",
                columns: table => new
                {
                    EventInstanceId = table.Column<string>(type: "TEXT", nullable: false),
                    EventDefinitionId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Start = table.Column<DateTime>(type: "TEXT", nullable: false),
                    End = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsAllDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventInstances", x => x.EventInstanceId);
                    // Deleting an event definition removes all of its instances.
                    table.ForeignKey(
                        name: "FK_EventInstances_EventDefinitions_EventDefinitionId",
                        column: x => x.EventDefinitionId,
                        principalTable: "EventDefinitions",
                        principalColumn: "EventDefinitionId",
                        onDelete: ReferentialAction.Cascade);
                    // Instances also cascade from the organization, which their definition also
                    // cascades from, so either path removes them.
                    table.ForeignKey(
                        name: "FK_EventInstances_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Expense lines with category, item, fund, date, vendor, amount and clearing fields,
            // optionally under an ExpenseTransactionId that has no foreign key. Only
            // BankAccountId, FundId and OrganizationId are checked. BudgetCategoryId and
            // BudgetItemId are unchecked text.
            migrationBuilder.CreateTable(
                name: "BudgetExpenses",
                columns: table => new
                {
                    BudgetExpenseId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    ExpenseTransactionId = table.Column<string>(type: "TEXT", nullable: true),
                    BudgetCategoryId = table.Column<string>(type: "TEXT", nullable: true),
                    BudgetItemId = table.Column<string>(type: "TEXT", nullable: true),
                    FundId = table.Column<string>(type: "TEXT", nullable: true),
                    DateOccurred = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Vendor = table.Column<string>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Memo = table.Column<string>(type: "TEXT", nullable: true),
                    IsDesignated = table.Column<bool>(type: "INTEGER", nullable: false),
                    Cleared = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetExpenses", x => x.BudgetExpenseId);
                    // Deleting a bank account keeps its expense lines and clears BankAccountId.
                    table.ForeignKey(
                        name: "FK_BudgetExpenses_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "BankAccountId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a fund keeps its expense lines and clears FundId, so totals by fund
                    // no longer include them.
                    table.ForeignKey(
                        name: "FK_BudgetExpenses_Funds_FundId",
                        column: x => x.FundId,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting an organization removes its expense lines.
                    table.ForeignKey(
                        name: "FK_BudgetExpenses_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Maintenance work items with type, area, group, due date, a required integer Status
            // and an optional integer Priority. TaskNumber is optional text with no uniqueness
            // rule. OrganizationId is required with a fixed default but has no foreign key.
            migrationBuilder.CreateTable(
                name: "MaintenanceTasks",
                columns: table => new
                {
                    MaintenanceTaskEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    GroupId = table.Column<string>(type: "TEXT", nullable: true),
                    TaskNumber = table.Column<string>(type: "TEXT", nullable: true),
                    MaintenanceTypeEntityId = table.Column<string>(type: "TEXT", nullable: true),
                    MaintenanceAreaEntityId = table.Column<string>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Comments = table.Column<string>(type: "TEXT", nullable: true),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Scheduled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Created = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SubmittedByMemberId = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceTasks", x => x.MaintenanceTaskEntityId);
                    // Deleting a group keeps its tasks with GroupId cleared.
                    table.ForeignKey(
                        name: "FK_MaintenanceTasks_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "GroupId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting an area keeps tasks and clears MaintenanceAreaEntityId.
                    table.ForeignKey(
                        name: "FK_MaintenanceTasks_MaintenanceAreas_MaintenanceAreaEntityId",
                        column: x => x.MaintenanceAreaEntityId,
                        principalTable: "MaintenanceAreas",
                        principalColumn: "MaintenanceAreaEntityId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a type keeps tasks and clears MaintenanceTypeEntityId.
                    table.ForeignKey(
                        name: "FK_MaintenanceTasks_MaintenanceTypes_MaintenanceTypeEntityId",
                        column: x => x.MaintenanceTypeEntityId,
                        principalTable: "MaintenanceTypes",
                        principalColumn: "MaintenanceTypeEntityId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting the submitting member keeps the task and clears
                    // SubmittedByMemberId. Assignments cascade separately through
                    // MaintenanceTaskAssignments.
                    table.ForeignKey(
                        name: "FK_MaintenanceTasks_Members_SubmittedByMemberId",
                        column: x => x.SubmittedByMemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.SetNull);
                });

            // A member's standing in one organization, with household role, birth date, giving
            // access, check-in permission and a Status integer. The member query reads the
            // approved, non-deleted row with the lowest OrganizationId for each member.
            // DirectoryActivityStatus defaults to "Active", the same value the query shows when a
            // member has no such row.
            migrationBuilder.CreateTable(
                name: "OrganizationMemberships",
                columns: table => new
                {
                    OrganizationMembershipId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<string>(type: "TEXT", nullable: true),
                    HouseholdRelationship = table.Column<int>(type: "INTEGER", nullable: false),
                    DateOfBirth = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HouseholdGivingAccess = table.Column<int>(type: "INTEGER", nullable: false),
                    CanCheckInHouseholdMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DirectoryActivityStatus = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Active"),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationMemberships", x => x.OrganizationMembershipId);
                    // Deleting a household keeps the membership and clears HouseholdId. The member
                    // query then shows NULL household fields for that member.
                    table.ForeignKey(
                        name: "FK_OrganizationMemberships_Households_HouseholdId",
                        column: x => x.HouseholdId,
                        principalTable: "Households",
                        principalColumn: "HouseholdId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a member removes its memberships, and through
                    // OrganizationMemberRoles also the roles held under them.
                    table.ForeignKey(
                        name: "FK_OrganizationMemberships_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an organization removes every membership in it, and their role rows
                    // follow through the next cascade.
                    table.ForeignKey(
                        name: "FK_OrganizationMemberships_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records a split of one or two income rows across funds, keeping original and
            // override fund ids and amounts. The schema does not check that OriginalTotalAmount
            // equals OriginalAmount1 plus OriginalAmount2; for example, 30 and 70 with a total of
            // 90 are accepted. OrganizationId is required with a fixed default but has no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "IncomeSplitFundAllocation",
                columns: table => new
                {
                    IncomeSplitFundAllocationEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    IncomeId1 = table.Column<string>(type: "TEXT", nullable: false),
                    IncomeId2 = table.Column<string>(type: "TEXT", nullable: true),
                    SelectedFundId = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalFundId1 = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalFundId2 = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalAmount1 = table.Column<decimal>(type: "TEXT", nullable: false),
                    OriginalAmount2 = table.Column<decimal>(type: "TEXT", nullable: true),
                    OriginalTotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    OverrideFundId1 = table.Column<string>(type: "TEXT", nullable: true),
                    OverrideFundId2 = table.Column<string>(type: "TEXT", nullable: true),
                    OverrideAmount1 = table.Column<decimal>(type: "TEXT", nullable: true),
                    OverrideAmount2 = table.Column<decimal>(type: "TEXT", nullable: true),
                    OverrideTotalAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IncomeSplitFundAllocation", x => x.IncomeSplitFundAllocationEntityId);
                    // Every fund and income link in this table uses Restrict. A fund or income row
                    // named here cannot be deleted until the split row is removed or changed.
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Funds_OriginalFundId1",
                        column: x => x.OriginalFundId1,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Funds_OriginalFundId2",
                        column: x => x.OriginalFundId2,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Funds_OverrideFundId1",
                        column: x => x.OverrideFundId1,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Funds_OverrideFundId2",
                        column: x => x.OverrideFundId2,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.Restrict);
                    // The selected fund is held back by this key in the same way as the original
                    // and override funds.
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Funds_SelectedFundId",
                        column: x => x.SelectedFundId,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.Restrict);
                    // Income rows are held back too, which also blocks an organization delete
                    // whose cascade would reach such an income row.
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Income_IncomeId1",
                        column: x => x.IncomeId1,
                        principalTable: "Income",
                        principalColumn: "IncomeId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_IncomeSplitFundAllocation_Income_IncomeId2",
                        column: x => x.IncomeId2,
                        principalTable: "Income",
                        principalColumn: "IncomeId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Default donor type, payment method, income type and fund for an organization. The
            // unique OrganizationId index created later allows only one such row per organization.
            migrationBuilder.CreateTable(
                name: "OrganizationFinancialDefaults",
                columns: table => new
                {
                    OrganizationFinancialDefaultsId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultDonorTypeId = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultPaymentMethodId = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultIncomeTypeId = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultFundId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationFinancialDefaults", x => x.OrganizationFinancialDefaultsId);
                    // Deleting a donor type clears it as a default instead of removing the
                    // defaults row.
                    table.ForeignKey(
                        name: "FK_OrganizationFinancialDefaults_DonorTypes_DefaultDonorTypeId",
                        column: x => x.DefaultDonorTypeId,
                        principalTable: "DonorTypes",
                        principalColumn: "DonorTypeId",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_OrganizationFinancialDefaults_Funds_DefaultFundId",
                        column: x => x.DefaultFundId,
                        principalTable: "Funds",
                        principalColumn: "FundId",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_OrganizationFinancialDefaults_IncomeTypes_DefaultIncomeTypeId",
                        column: x => x.DefaultIncomeTypeId,
                        principalTable: "IncomeTypes",
                        principalColumn: "IncomeTypeId",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting the organization removes its defaults row. The other four links
                    // only clear their column.
                    table.ForeignKey(
                        name: "FK_OrganizationFinancialDefaults_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_OrganizationFinancialDefaults_PaymentMethods_DefaultPaymentMethodId",
                        column: x => x.DefaultPaymentMethodId,
                        principalTable: "PaymentMethods",
                        principalColumn: "PaymentMethodId",
                        onDelete: ReferentialAction.SetNull);
                });

            // Links an income row to a statement cycle. No index makes a cycle and income pair
            // unique, so the same income can be linked to one cycle twice.
            migrationBuilder.CreateTable(
                name: "BankStatementIncomeXrefs",
                columns: table => new
                {
                    BankStatementIncomeXrefId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: true, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    BankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    IncomeId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankStatementIncomeXrefs", x => x.BankStatementIncomeXrefId);
                    // Deleting a cycle, including through a bank account cascade, removes its
                    // income links.
                    table.ForeignKey(
                        name: "FK_BankStatementIncomeXrefs_BankStatementCycles_BankStatementCycleId",
                        column: x => x.BankStatementCycleId,
                        principalTable: "BankStatementCycles",
                        principalColumn: "BankStatementCycleId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an income row removes its cycle links, unless
                    // IncomeSplitFundAllocation blocks that delete first.
                    table.ForeignKey(
                        name: "FK_BankStatementIncomeXrefs_Income_IncomeId",
                        column: x => x.IncomeId,
                        principalTable: "Income",
                        principalColumn: "IncomeId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Assigns members to a maintenance task. No unique index covers the pair, so the same
            // member may be assigned to one task more than once.
            migrationBuilder.CreateTable(
                name: "MaintenanceTaskAssignments",
                columns: table => new
                {
                    MaintenanceTaskAssignmentEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    MaintenanceTaskEntityId = table.Column<string>(type: "TEXT", nullable: false),
                    MemberId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceTaskAssignments", x => x.MaintenanceTaskAssignmentEntityId);
                    // Deleting a task removes its assignments.
                    table.ForeignKey(
                        name: "FK_MaintenanceTaskAssignments_MaintenanceTasks_MaintenanceTaskEntityId",
                        column: x => x.MaintenanceTaskEntityId,
                        principalTable: "MaintenanceTasks",
                        principalColumn: "MaintenanceTaskEntityId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a member removes their assignments, while the tasks remain.
                    table.ForeignKey(
                        name: "FK_MaintenanceTaskAssignments_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "MemberId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Roles held under an organization membership. Only the membership link is a foreign
            // key. RoleId is not checked against Roles, while the partial unique index created
            // later keeps one live row per membership and role.
            migrationBuilder.CreateTable(
                name: "OrganizationMemberRoles",
                columns: table => new
                {
                    OrganizationMemberRoleId = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationMembershipId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerUpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    Lamport = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedByDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastModifiedByUserId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationMemberRoles", x => x.OrganizationMemberRoleId);
                    // Deleting a membership removes its role rows.
                    table.ForeignKey(
                        name: "FK_OrganizationMemberRoles_OrganizationMemberships_OrganizationMembershipId",
                        column: x => x.OrganizationMembershipId,
                        principalTable: "OrganizationMemberships",
                        principalColumn: "OrganizationMembershipId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The foreign-key columns get plain indexes like this one, so a cascade from Members
            // or Organizations can find dependent attendance rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_MemberId",
                table: "AttendanceRecords",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_OrganizationId",
                table: "AttendanceRecords",
                column: "OrganizationId");

            // Account names are unique per organization across all rows, soft-deleted ones
            // included, because this index has no IsDeleted filter. A soft-deleted account named
            // "Checking" still blocks a new account with that name.
            migrationBuilder.CreateIndex(
                name: "UX_BankAccounts_Org_AccountName",
                table: "BankAccounts",
                columns: new[] { "OrganizationId", "AccountName" },
                unique: true);

            // This single-column index backs the cascading cycle key. The four-column index below
            // starts with OrganizationId, so it cannot serve a lookup by BankAccountId alone.
            migrationBuilder.CreateIndex(
                name: "IX_BankStatementCycles_BankAccountId",
                table: "BankStatementCycles",
                column: "BankAccountId");

            // The column order OrganizationId, IsDeleted, BankAccountId, CycleDate lets a query
            // for one account's live cycles read them in date order straight from the index.
            migrationBuilder.CreateIndex(
                name: "IX_BankStatementCycles_OrganizationId_IsDeleted_BankAccountId_CycleDate",
                table: "BankStatementCycles",
                columns: new[] { "OrganizationId", "IsDeleted", "BankAccountId", "CycleDate" });

            // Blocks importing the same file fingerprint twice into the same account and
            // organization among rows with IsDeleted = 0. Once a session is soft-deleted, the file
            // can be imported again. SQLite treats NULLs as distinct, so sessions with a NULL in
            // any of the three columns are not checked against each other.
            migrationBuilder.CreateIndex(
                name: "IX_BankStatementImportSessions_OrganizationId_BankAccountId_FileFingerprint",
                table: "BankStatementImportSessions",
                columns: new[] { "OrganizationId", "BankAccountId", "FileFingerprint" },
                unique: true,
                filter: "IsDeleted = 0");

            // Supports the cascade from cycles and lists the income linked to a cycle. The next
            // index covers the income side.
            migrationBuilder.CreateIndex(
                name: "IX_BankStatementIncomeXrefs_BankStatementCycleId",
                table: "BankStatementIncomeXrefs",
                column: "BankStatementCycleId");

            migrationBuilder.CreateIndex(
                name: "IX_BankStatementIncomeXrefs_IncomeId",
                table: "BankStatementIncomeXrefs",
                column: "IncomeId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetCategories_OrganizationId",
                table: "BudgetCategories",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_BankAccountId",
                table: "BudgetExpenses",
                column: "BankAccountId");

            // ExpenseTransactionId has no foreign key, but this index lets all expense lines of
            // one transaction be found without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_ExpenseTransactionId",
                table: "BudgetExpenses",
                column: "ExpenseTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_FundId",
                table: "BudgetExpenses",
                column: "FundId");

            // This index serves organization and date scans over all rows, deleted or not. The
            // next one puts IsDeleted and BankAccountId ahead of the date for per-account lists of
            // live lines.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_OrganizationId_DateOccurred",
                table: "BudgetExpenses",
                columns: new[] { "OrganizationId", "DateOccurred" });

            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_OrganizationId_IsDeleted_BankAccountId_DateOccurred",
                table: "BudgetExpenses",
                columns: new[] { "OrganizationId", "IsDeleted", "BankAccountId", "DateOccurred" });

            // Finds the expense lines reconciled on one statement cycle. The column is unchecked
            // text.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_ReconciledBankStatementCycleId",
                table: "BudgetExpenses",
                column: "ReconciledBankStatementCycleId");

            // This index is not unique, so an organization can hold any number of budget items for
            // the same Year.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetItems_OrganizationId_Year",
                table: "BudgetItems",
                columns: new[] { "OrganizationId", "Year" });

            // Finds all history entries for one entity by type and id.
            migrationBuilder.CreateIndex(
                name: "IX_ChangeHistory_EntityType_EntityId",
                table: "ChangeHistory",
                columns: new[] { "EntityType", "EntityId" });

            // Lists an organization's history in ChangedAtUtc order.
            migrationBuilder.CreateIndex(
                name: "IX_ChangeHistory_OrganizationId_ChangedAtUtc",
                table: "ChangeHistory",
                columns: new[] { "OrganizationId", "ChangedAtUtc" });

            // Only rows whose Outcome is exactly "Pending" count, so an actor can have at most one
            // pending command of each Kind. For example, a Checkout and a Provision may both be
            // pending, but a second pending Checkout fails on insert. Once the first gets any
            // other outcome, a new one is accepted. The text comparison is case-sensitive, so
            // "pending" is not counted.
            migrationBuilder.CreateIndex(
                name: "IX_CommerceSetupCommands_ActorUid_Kind",
                table: "CommerceSetupCommands",
                columns: new[] { "ActorUid", "Kind" },
                unique: true,
                filter: "\"Outcome\" = 'Pending'");

            // This non-unique index covers every outcome, so one actor's commands of a given kind
            // can be read in CreatedUtc order, finished ones included.
            migrationBuilder.CreateIndex(
                name: "IX_CommerceSetupCommands_ActorUid_Kind_CreatedUtc",
                table: "CommerceSetupCommands",
                columns: new[] { "ActorUid", "Kind", "CreatedUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_DepositBatchAllocations_IncomeId",
                table: "DepositBatchAllocations",
                column: "IncomeId");

            // Finds the allocations of one deposit batch within an organization. The batch id is
            // unchecked text.
            migrationBuilder.CreateIndex(
                name: "IX_DepositBatchAllocations_OrganizationId_DepositBatchId",
                table: "DepositBatchAllocations",
                columns: new[] { "OrganizationId", "DepositBatchId" });

            // Lists an account's deposit batches by date.
            migrationBuilder.CreateIndex(
                name: "IX_DepositBatches_BankAccountId_DepositDate",
                table: "DepositBatches",
                columns: new[] { "BankAccountId", "DepositDate" });

            // Lists an organization's deposit batches by date.
            migrationBuilder.CreateIndex(
                name: "IX_DepositBatches_OrganizationId_DepositDate",
                table: "DepositBatches",
                columns: new[] { "OrganizationId", "DepositDate" });

            migrationBuilder.CreateIndex(
                name: "IX_DonorTypes_OrganizationId",
                table: "DonorTypes",
                column: "OrganizationId");

            // Allows at most one primary email with IsDeleted = 0 per member. A second live
            // primary for the same member fails on insert, so switching the primary means clearing
            // the old flag, or soft-deleting that row, before or in the same save. Deleted or
            // non-primary rows are not counted, and the member query relies on the single primary
            // sorting first.
            migrationBuilder.CreateIndex(
                name: "UX_EmailAddresses_OnePrimaryPerMember",
                table: "EmailAddresses",
                column: "MemberId",
                unique: true,
                filter: "\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");

            migrationBuilder.CreateIndex(
                name: "IX_EventDefinitions_OrganizationId",
                table: "EventDefinitions",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_EventInstances_EventDefinitionId",
                table: "EventInstances",
                column: "EventDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_EventInstances_OrganizationId",
                table: "EventInstances",
                column: "OrganizationId");

            // Lists an organization's expense transactions by date.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseTransactions_OrganizationId_TransactionDate",
                table: "ExpenseTransactions",
                columns: new[] { "OrganizationId", "TransactionDate" });

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseTransactions_ReconciledBankStatementCycleId",
                table: "ExpenseTransactions",
                column: "ReconciledBankStatementCycleId");

            // Vendor names are unique per organization among rows with IsDeleted = 0, so a
            // soft-deleted vendor's name can be reused.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVendors_OrganizationId_Name",
                table: "ExpenseVendors",
                columns: new[] { "OrganizationId", "Name" },
                unique: true,
                filter: "IsDeleted = 0");

            migrationBuilder.CreateIndex(
                name: "IX_FinancialAdjustments_DestinationReconciledBankStatementCycleId",
                table: "FinancialAdjustments",
                column: "DestinationReconciledBankStatementCycleId");

            migrationBuilder.CreateIndex(
                name: "IX_FinancialAdjustments_OrganizationId_EffectiveDate",
                table: "FinancialAdjustments",
                columns: new[] { "OrganizationId", "EffectiveDate" });

            // Each adjustment can be named as reversed by at most one other adjustment. SQLite
            // treats NULLs as distinct, so any number of ordinary adjustments with a NULL in this
            // column are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialAdjustments_ReversesFinancialAdjustmentId",
                table: "FinancialAdjustments",
                column: "ReversesFinancialAdjustmentId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FinancialAdjustments_SourceReconciledBankStatementCycleId",
                table: "FinancialAdjustments",
                column: "SourceReconciledBankStatementCycleId");

            // Finds the adjustments that came from one source record. SourceRecordType is not part
            // of the key, so equal ids of different types are returned together.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialAdjustments_SourceRecordId",
                table: "FinancialAdjustments",
                column: "SourceRecordId");

            // Lists one member's commands in an organization by completion, with open ones, whose
            // CompletedUtc is NULL, grouped together.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialGroupCommands_OrganizationId_MemberId_CompletedUtc",
                table: "FinancialGroupCommands",
                columns: new[] { "OrganizationId", "MemberId", "CompletedUtc" });

            // While CompletedUtc is NULL, only one command per organization, member, Kind and
            // GroupId may exist. For example, a second open command for the same group fails on
            // insert, and setting CompletedUtc on the first lets a new one be queued.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialGroupCommands_OrganizationId_MemberId_Kind_GroupId",
                table: "FinancialGroupCommands",
                columns: new[] { "OrganizationId", "MemberId", "Kind", "GroupId" },
                unique: true,
                filter: "\"CompletedUtc\" IS NULL");

            // This index is not unique, so two closes covering the same dates can both be stored.
            // Preventing overlap is left to whoever writes the rows.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialPeriodCloses_OrganizationId_PeriodStart_PeriodEnd",
                table: "FinancialPeriodCloses",
                columns: new[] { "OrganizationId", "PeriodStart", "PeriodEnd" });

            migrationBuilder.CreateIndex(
                name: "IX_FundAllocationPercentages_OrganizationId",
                table: "FundAllocationPercentages",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Funds_OrganizationId",
                table: "Funds",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupMemberRoles_MemberId",
                table: "GroupMemberRoles",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupPhoneNumbers_OrganizationId",
                table: "GroupPhoneNumbers",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Groups_OrganizationId",
                table: "Groups",
                column: "OrganizationId");

            // Allows one group per organization with IsPrimaryForAttendance = 1. Groups with a
            // NULL OrganizationId are left out by the filter. For example, marking a second group
            // as primary fails until the first is unmarked, while groups with the flag 0 are not
            // constrained.
            migrationBuilder.CreateIndex(
                name: "UX_Groups_OnePrimaryAttendanceGroupPerOrganization",
                table: "Groups",
                columns: new[] { "OrganizationId", "IsPrimaryForAttendance" },
                unique: true,
                filter: "\"IsPrimaryForAttendance\" = 1 AND \"OrganizationId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_GroupToMemberXrefs_MemberId",
                table: "GroupToMemberXrefs",
                column: "MemberId");

            // Household names are unique per organization among rows with IsDeleted = 0, so two
            // live households cannot share a name.
            migrationBuilder.CreateIndex(
                name: "IX_Households_OrganizationId_Name",
                table: "Households",
                columns: new[] { "OrganizationId", "Name" },
                unique: true,
                filter: "IsDeleted = 0");

            migrationBuilder.CreateIndex(
                name: "IX_Income_DepositBatchId",
                table: "Income",
                column: "DepositBatchId");

            migrationBuilder.CreateIndex(
                name: "IX_Income_DonorId",
                table: "Income",
                column: "DonorId");

            // Finds all income rows of one group within an organization.
            migrationBuilder.CreateIndex(
                name: "IX_Income_OrganizationId_IncomeGroupId",
                table: "Income",
                columns: new[] { "OrganizationId", "IncomeGroupId" });

            // With IsDeleted ahead of DonationDate, a date-range query over live income in one
            // organization reads the matching rows in date order.
            migrationBuilder.CreateIndex(
                name: "IX_Income_OrganizationId_IsDeleted_DonationDate",
                table: "Income",
                columns: new[] { "OrganizationId", "IsDeleted", "DonationDate" });

            migrationBuilder.CreateIndex(
                name: "IX_Income_ReconciledBankStatementCycleId",
                table: "Income",
                column: "ReconciledBankStatementCycleId");

            // Each of the seven split references gets its own index. With Restrict on every one,
            // deleting an Income or Fund row has to check these columns, and the indexes keep that
            // check from scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_IncomeId1",
                table: "IncomeSplitFundAllocation",
                column: "IncomeId1");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_IncomeId2",
                table: "IncomeSplitFundAllocation",
                column: "IncomeId2");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_OriginalFundId1",
                table: "IncomeSplitFundAllocation",
                column: "OriginalFundId1");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_OriginalFundId2",
                table: "IncomeSplitFundAllocation",
                column: "OriginalFundId2");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_OverrideFundId1",
                table: "IncomeSplitFundAllocation",
                column: "OverrideFundId1");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_OverrideFundId2",
                table: "IncomeSplitFundAllocation",
                column: "OverrideFundId2");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeSplitFundAllocation_SelectedFundId",
                table: "IncomeSplitFundAllocation",
                column: "SelectedFundId");

            migrationBuilder.CreateIndex(
                name: "IX_IncomeTypes_OrganizationId",
                table: "IncomeTypes",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTaskAssignments_MaintenanceTaskEntityId",
                table: "MaintenanceTaskAssignments",
                column: "MaintenanceTaskEntityId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTaskAssignments_MemberId",
                table: "MaintenanceTaskAssignments",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTasks_GroupId",
                table: "MaintenanceTasks",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTasks_MaintenanceAreaEntityId",
                table: "MaintenanceTasks",
                column: "MaintenanceAreaEntityId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTasks_MaintenanceTypeEntityId",
                table: "MaintenanceTasks",
                column: "MaintenanceTypeEntityId");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceTasks_SubmittedByMemberId",
                table: "MaintenanceTasks",
                column: "SubmittedByMemberId");

            // This index is not unique, so meeting group names may repeat within an organization.
            migrationBuilder.CreateIndex(
                name: "IX_MeetingGroups_OrganizationId_Name",
                table: "MeetingGroups",
                columns: new[] { "OrganizationId", "Name" });

            migrationBuilder.CreateIndex(
                name: "IX_MeetingMinutesRevisions_AuthorMemberId",
                table: "MeetingMinutesRevisions",
                column: "AuthorMemberId");

            migrationBuilder.CreateIndex(
                name: "IX_MeetingMinutesTemplates_OrganizationId",
                table: "MeetingMinutesTemplates",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Meetings_OrganizationId_MeetingDate",
                table: "Meetings",
                columns: new[] { "OrganizationId", "MeetingDate" });

            migrationBuilder.CreateIndex(
                name: "IX_MemberEntityRoleEntity_RolesRoleId",
                table: "MemberEntityRoleEntity",
                column: "RolesRoleId");

            // Definition names are unique per organization across all rows, deleted ones included,
            // because there is no IsDeleted filter.
            migrationBuilder.CreateIndex(
                name: "IX_MembershipDefinitions_OrganizationId_Name",
                table: "MembershipDefinitions",
                columns: new[] { "OrganizationId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MessageLogs_MemberId",
                table: "MessageLogs",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageLogs_OrganizationId",
                table: "MessageLogs",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationFinancialDefaults_DefaultDonorTypeId",
                table: "OrganizationFinancialDefaults",
                column: "DefaultDonorTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationFinancialDefaults_DefaultFundId",
                table: "OrganizationFinancialDefaults",
                column: "DefaultFundId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationFinancialDefaults_DefaultIncomeTypeId",
                table: "OrganizationFinancialDefaults",
                column: "DefaultIncomeTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationFinancialDefaults_DefaultPaymentMethodId",
                table: "OrganizationFinancialDefaults",
                column: "DefaultPaymentMethodId");

            // The unique index is what limits OrganizationFinancialDefaults to one row per
            // organization. A second insert for the same organization fails.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationFinancialDefaults_OrganizationId",
                table: "OrganizationFinancialDefaults",
                column: "OrganizationId",
                unique: true);

            // While Outcome is exactly "Pending", only one license command per organization,
            // member and actor may exist. A command with any other outcome string does not take
            // the slot.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationLicenseCommands_OrganizationId_MemberId_ActorUid",
                table: "OrganizationLicenseCommands",
                columns: new[] { "OrganizationId", "MemberId", "ActorUid" },
                unique: true,
                filter: "\"Outcome\" = 'Pending'");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationLicenseCommands_OrganizationId_MemberId_CompletedUtc",
                table: "OrganizationLicenseCommands",
                columns: new[] { "OrganizationId", "MemberId", "CompletedUtc" });

            // A membership can hold a given RoleId only once among live rows. A soft-deleted row
            // does not block adding the role again.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberRoles_OrganizationMembershipId_RoleId",
                table: "OrganizationMemberRoles",
                columns: new[] { "OrganizationMembershipId", "RoleId" },
                unique: true,
                filter: "IsDeleted = 0");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberships_HouseholdId",
                table: "OrganizationMemberships",
                column: "HouseholdId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberships_MemberId",
                table: "OrganizationMemberships",
                column: "MemberId");

            // Allows one live membership per member in each organization. A member can still have
            // approved memberships in several organizations, and the member query then picks the
            // lowest OrganizationId.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberships_OrganizationId_MemberId",
                table: "OrganizationMemberships",
                columns: new[] { "OrganizationId", "MemberId" },
                unique: true,
                filter: "IsDeleted = 0");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentMethods_OrganizationId",
                table: "PaymentMethods",
                column: "OrganizationId");

            // Among rows with CompletedUtc NULL, an actor uid, actor member and organization
            // combination can appear only once. A completed request no longer counts.
            migrationBuilder.CreateIndex(
                name: "IX_PeopleIntake_Actor_Organization_Pending",
                table: "PeopleIntakeCommands",
                columns: new[] { "ActorUid", "ActorMemberId", "OrganizationId" },
                unique: true,
                filter: "\"CompletedUtc\" IS NULL");

            // Allows at most one live primary phone per member. The member query orders phones
            // with the primary first, so a member with one primary phone always shows that phone.
            // Rows with IsPrimaryPhone = 0 or IsDeleted = 1 are not counted.
            migrationBuilder.CreateIndex(
                name: "UX_PhoneNumbers_OnePrimaryPerMember",
                table: "PhoneNumbers",
                column: "MemberId",
                unique: true,
                filter: "\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

            migrationBuilder.CreateIndex(
                name: "IX_RoleToMemberXref_MemberId",
                table: "RoleToMemberXref",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleToMemberXref_RoleId",
                table: "RoleToMemberXref",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleToViewXref_RoleId",
                table: "RoleToViewXref",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleToViewXref_ViewNameId",
                table: "RoleToViewXref",
                column: "ViewNameId");

            // This index is not unique, so repeated imports of one pack and checksum each add a
            // row that this index finds together.
            migrationBuilder.CreateIndex(
                name: "IX_SeedPackImportHistory_PackId_ChecksumSha256",
                table: "SeedPackImportHistory",
                columns: new[] { "PackId", "ChecksumSha256" });

            // Lists the cache grants per organization and view.
            migrationBuilder.CreateIndex(
                name: "IX_SyncCacheGrants_OrganizationId_ViewName",
                table: "SyncCacheGrants",
                columns: new[] { "OrganizationId", "ViewName" });

            // Finds the grants that cover one table record, across organizations and views.
            migrationBuilder.CreateIndex(
                name: "IX_SyncCacheGrants_TableName_RecordId",
                table: "SyncCacheGrants",
                columns: new[] { "TableName", "RecordId" });

            // With ResolvedUtc third, the open conflicts of one organization and table
            // (ResolvedUtc IS NULL) come back in SyncConflictId order from the index.
            migrationBuilder.CreateIndex(
                name: "IX_SyncConflicts_Org_Table_Unresolved_Id",
                table: "SyncConflicts",
                columns: new[] { "OrganizationId", "TableName", "ResolvedUtc", "SyncConflictId" });

            // Lists conflicts by resolution state and then detection time, across all
            // organizations.
            migrationBuilder.CreateIndex(
                name: "IX_SyncConflicts_ResolvedUtc_DetectedUtc",
                table: "SyncConflicts",
                columns: new[] { "ResolvedUtc", "DetectedUtc" });

            // Allows one cursor row per organization and view, so a second insert for the same
            // pair fails instead of adding a competing position.
            migrationBuilder.CreateIndex(
                name: "IX_SyncCursors_OrganizationId_ViewName",
                table: "SyncCursors",
                columns: new[] { "OrganizationId", "ViewName" },
                unique: true);

            // With ProcessedUtc third, the pending messages of one organization and table
            // (ProcessedUtc IS NULL) come back in SyncOutboxMessageId order.
            migrationBuilder.CreateIndex(
                name: "IX_SyncOutbox_Org_Table_Pending_Id",
                table: "SyncOutboxMessages",
                columns: new[] { "OrganizationId", "TableName", "ProcessedUtc", "SyncOutboxMessageId" });

            // Finds the messages for one record in an organization and table, split by whether
            // they have been processed.
            migrationBuilder.CreateIndex(
                name: "IX_SyncOutboxMessages_OrganizationId_TableName_RecordId_ProcessedUtc",
                table: "SyncOutboxMessages",
                columns: new[] { "OrganizationId", "TableName", "RecordId", "ProcessedUtc" });

            // Starting with ProcessedUtc lets all pending messages be found across organizations,
            // grouped by table.
            migrationBuilder.CreateIndex(
                name: "IX_SyncOutboxMessages_ProcessedUtc_TableName",
                table: "SyncOutboxMessages",
                columns: new[] { "ProcessedUtc", "TableName" });

            migrationBuilder.CreateIndex(
                name: "IX_TrainingAttendances_MemberId",
                table: "TrainingAttendances",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_TrainingAttendances_TrainingSessionId",
                table: "TrainingAttendances",
                column: "TrainingSessionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops link and leaf tables first, then the tables they referenced. Members and
            // Organizations, which the most tables point at, go last. Under foreign key
            // enforcement, SQLite's DROP TABLE deletes the rows first, so dropping a principal
            // while referencing rows remain could fail.
            migrationBuilder.DropTable(
                name: "AttendanceRecords");

            migrationBuilder.DropTable(
                name: "BankStatementImportSessions");

            migrationBuilder.DropTable(
                name: "BankStatementIncomeXrefs");

            migrationBuilder.DropTable(
                name: "BooleanResponses");

            migrationBuilder.DropTable(
                name: "BudgetCategories");

            migrationBuilder.DropTable(
                name: "BudgetExpenses");

            migrationBuilder.DropTable(
                name: "BudgetItems");

            migrationBuilder.DropTable(
                name: "ChangeHistory");

            migrationBuilder.DropTable(
                name: "CommerceSetupCommands");

            migrationBuilder.DropTable(
                name: "DepositBatchAllocations");

            migrationBuilder.DropTable(
                name: "DepositBatches");

            // Emails are dropped while Members still exists. Their key has no delete action, so
            // dropping Members first could be refused while email rows remained.
            migrationBuilder.DropTable(
                name: "EmailAddresses");

            migrationBuilder.DropTable(
                name: "EventInstances");

            migrationBuilder.DropTable(
                name: "ExpenseTransactions");

            migrationBuilder.DropTable(
                name: "ExpenseVendors");

            migrationBuilder.DropTable(
                name: "FinancialAdjustments");

            migrationBuilder.DropTable(
                name: "FinancialGroupCommands");

            migrationBuilder.DropTable(
                name: "FinancialPeriodCloses");

            migrationBuilder.DropTable(
                name: "FundAllocationPercentages");

            migrationBuilder.DropTable(
                name: "GroupMemberRoles");

            migrationBuilder.DropTable(
                name: "GroupPhoneNumbers");

            migrationBuilder.DropTable(
                name: "GroupToMemberXrefs");

            migrationBuilder.DropTable(
                name: "IncomeSplitFundAllocation");

            migrationBuilder.DropTable(
                name: "LocalCleanupJobs");

            migrationBuilder.DropTable(
                name: "MaintenanceTaskAssignments");

            migrationBuilder.DropTable(
                name: "MeetingGroups");

            migrationBuilder.DropTable(
                name: "MeetingHeadcounts");

            migrationBuilder.DropTable(
                name: "MeetingMinutesRevisions");

            migrationBuilder.DropTable(
                name: "MeetingMinutesTemplates");

            migrationBuilder.DropTable(
                name: "Meetings");

            migrationBuilder.DropTable(
                name: "MemberEntityRoleEntity");

            migrationBuilder.DropTable(
                name: "MembershipDefinitions");

            migrationBuilder.DropTable(
                name: "MessageLogs");

            migrationBuilder.DropTable(
                name: "OrganizationFinancialDefaults");

            migrationBuilder.DropTable(
                name: "OrganizationLicenseCommands");

            migrationBuilder.DropTable(
                name: "OrganizationMemberRoles");

            migrationBuilder.DropTable(
                name: "PeopleIntakeCommands");

            migrationBuilder.DropTable(
                name: "PhoneCarriers");

            // Phone numbers go before Members, although their cascade would also have removed
            // them.
            migrationBuilder.DropTable(
                name: "PhoneNumbers");

            // By this point MemberEntityRoleEntity is gone, and this drop plus the next remove the
            // last tables that reference Roles.
            migrationBuilder.DropTable(
                name: "RoleToMemberXref");

            migrationBuilder.DropTable(
                name: "RoleToViewXref");

            migrationBuilder.DropTable(
                name: "SeedPackImportHistory");

            migrationBuilder.DropTable(
                name: "SyncCacheGrants");

            migrationBuilder.DropTable(
                name: "SyncConflicts");

            migrationBuilder.DropTable(
                name: "SyncCursors");

            migrationBuilder.DropTable(
                name: "SyncOutboxMessages");

            migrationBuilder.DropTable(
                name: "SyncServerBaselines");

            migrationBuilder.DropTable(
                name: "SyncTableStates");

            migrationBuilder.DropTable(
                name: "TrainingAttendances");

            migrationBuilder.DropTable(
                name: "TypesOfPhoneLines");

            // Statement cycles are dropped only after BankStatementIncomeXrefs, which referenced
            // them, and before BankAccounts, which they reference.
            migrationBuilder.DropTable(
                name: "BankStatementCycles");

            // Event definitions are dropped after their instances.
            migrationBuilder.DropTable(
                name: "EventDefinitions");

            // Income is dropped after IncomeSplitFundAllocation and BankStatementIncomeXrefs,
            // whose Restrict and cascading keys pointed at it.
            migrationBuilder.DropTable(
                name: "Income");

            // Tasks are dropped after their assignments, and before the groups, areas and types
            // they referenced.
            migrationBuilder.DropTable(
                name: "MaintenanceTasks");

            migrationBuilder.DropTable(
                name: "DonorTypes");

            // Funds are dropped after BudgetExpenses, IncomeSplitFundAllocation and
            // OrganizationFinancialDefaults, the three tables that reference funds.
            migrationBuilder.DropTable(
                name: "Funds");

            migrationBuilder.DropTable(
                name: "IncomeTypes");

            migrationBuilder.DropTable(
                name: "PaymentMethods");

            // Memberships are dropped after OrganizationMemberRoles and before Households, Members
            // and Organizations, which they reference.
            migrationBuilder.DropTable(
                name: "OrganizationMemberships");

            // Roles are dropped once none of the three tables that reference them remains.
            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "ViewNames");

            migrationBuilder.DropTable(
                name: "TrainingSessions");

            // Bank accounts are dropped after statement cycles and budget expenses.
            migrationBuilder.DropTable(
                name: "BankAccounts");

            migrationBuilder.DropTable(
                name: "Groups");

            migrationBuilder.DropTable(
                name: "MaintenanceAreas");

            migrationBuilder.DropTable(
                name: "MaintenanceTypes");

            // Households are dropped after memberships and before Organizations.
            migrationBuilder.DropTable(
                name: "Households");

            // Members are dropped after every table with a key to it.
            migrationBuilder.DropTable(
                name: "Members");

            // Organizations are dropped last because the most foreign keys point at this table.
            migrationBuilder.DropTable(
                name: "Organizations");
        }
    }
}
