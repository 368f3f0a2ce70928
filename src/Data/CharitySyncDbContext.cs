/*
 * Maps the app's entity classes onto a local database and wraps saving with sync and audit
 * bookkeeping. OnModelCreating sets table and view names, keys, defaults, foreign keys and
 * filtered unique indexes. It then adds a global filter that hides rows whose bool IsDeleted is
 * true. SaveChangesAsync validates income types and command rows, then ApplyAuditInfo records
 * change history, stamps timestamps and counters, turns deletes into soft deletes and queues
 * outbox messages before the real save. Afterwards a messenger notification announces new outbox
 * rows, and reflection helpers read and write audit properties by name so each entity only gets
 * the stamps it has properties for.
 */
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.Data
{
    public partial class CharitySyncDbContext : DbContext
    {
        /// <summary>
        /// Per-instance cache for SupportsRecordSyncOutbox: null until the first probe, then the
        /// probed answer for the rest of this context's life.
        /// </summary>
        private bool? _supportsRecordSyncOutbox;
        /// <summary>
        /// Set once HasFinancialGroupQueueSchema has found the FinancialGroupCommands table; a
        /// false answer is not stored, so the check runs again on each call until the table shows
        /// up.
        /// </summary>
        private bool _hasFinancialGroupQueueSchema;
        /// <summary>
        /// Used only as the database default for OrganizationId on many financial, meeting,
        /// maintenance and training tables, so a row inserted with a null OrganizationId takes this
        /// value from the database.
        /// </summary>
        private const string OrganizationIdFenrelor = "01J8Y0Z1A2B3C4D5E6F7G8H9JK";
        /// <summary>
        /// When true, SaveChangesAsync skips validation, change history, audit stamping, outbox
        /// queuing and the period-close guard, and saves the tracked changes as they are; the
        /// outbox-changed message is still sent if outbox rows were added directly.
        /// </summary>
        public bool SuppressAuditInfo { get; set; }
        public CharitySyncDbContext(DbContextOptions<CharitySyncDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each set property calls Set&lt;T&gt;() on every access and holds no state of its own;
        /// all of them share this context's change tracker.
        /// </summary>
        public DbSet<MemberEntity> Members => Set<MemberEntity>();
        public DbSet<PhoneNumberEntity> PhoneNumbers => Set<PhoneNumberEntity>();
        public DbSet<EmailAddressEntity> EmailAddresses => Set<EmailAddressEntity>();
        public DbSet<RoleEntity> Roles => Set<RoleEntity>();
        public DbSet<RoleToMemberXrefEntity> RoleToMemberXrefs => Set<RoleToMemberXrefEntity>();
        public DbSet<ViewNameEntity> ViewNames => Set<ViewNameEntity>();
        public DbSet<RoleToViewXrefEntity> RoleToViewXrefs => Set<RoleToViewXrefEntity>();
        public DbSet<MembershipDefinitionEntity> MembershipDefinitions => Set<MembershipDefinitionEntity>();
        public DbSet<OrganizationEntity> Organizations => Set<OrganizationEntity>();
        public DbSet<OrganizationMembershipEntity> OrganizationMemberships => Set<OrganizationMembershipEntity>();
        public DbSet<OrganizationMemberRoleEntity> OrganizationMemberRoles => Set<OrganizationMemberRoleEntity>();
        public DbSet<HouseholdEntity> Households => Set<HouseholdEntity>();
        public DbSet<BudgetExpenseEntity> BudgetExpenses => Set<BudgetExpenseEntity>();
        public DbSet<ExpenseTransactionEntity> ExpenseTransactions => Set<ExpenseTransactionEntity>();
        public DbSet<ExpenseVendorEntity> ExpenseVendors => Set<ExpenseVendorEntity>();
        public DbSet<FinancialPeriodCloseEntity> FinancialPeriodCloses => Set<FinancialPeriodCloseEntity>();
        public DbSet<FinancialAdjustmentEntity> FinancialAdjustments => Set<FinancialAdjustmentEntity>();
        public DbSet<BudgetItemEntity> BudgetItems => Set<BudgetItemEntity>();
        public DbSet<BudgetCategoryEntity> BudgetCategories => Set<BudgetCategoryEntity>();
        public DbSet<GroupEntity> Groups => Set<GroupEntity>();
        public DbSet<MeetingGroupEntity> MeetingGroups => Set<MeetingGroupEntity>();
        public DbSet<GroupPhoneNumberEntity> GroupPhoneNumbers => Set<GroupPhoneNumberEntity>();
        public DbSet<GroupToMemberXrefEntity> GroupToMemberXrefs => Set<GroupToMemberXrefEntity>();
        public DbSet<GroupMemberRoleEntity> GroupMemberRoles => Set<GroupMemberRoleEntity>();
        public DbSet<MeetingMinutesRevisionEntity> MeetingMinutesRevisions => Set<MeetingMinutesRevisionEntity>();
        public DbSet<MeetingMinutesTemplateEntity> MeetingMinutesTemplates => Set<MeetingMinutesTemplateEntity>();

        public DbSet<PhoneCarrierEntity> PhoneCarriers => Set<PhoneCarrierEntity>();
        public DbSet<TypeOfPhoneLineEntity> TypesOfPhoneLines => Set<TypeOfPhoneLineEntity>();
        public DbSet<EventDefinitionEntity> EventDefinitions => Set<EventDefinitionEntity>();
        public DbSet<EventInstanceEntity> EventInstances => Set<EventInstanceEntity>();
        public DbSet<BooleanResponseEntity> BooleanResponses => Set<BooleanResponseEntity>();
        public DbSet<AttendanceRecordEntity> AttendanceRecords => Set<AttendanceRecordEntity>();
        public DbSet<MeetingEntity> Meetings => Set<MeetingEntity>();
        public DbSet<MeetingHeadcountEntity> MeetingHeadcounts => Set<MeetingHeadcountEntity>();
        /// <summary>
        /// These four sets read database views that are mapped keyless in OnModelCreating, so they
        /// serve queries only and cannot be tracked for insert, update or delete.
        /// </summary>
        public DbSet<MembersPrimaryInformationViewEntity> MembersPrimaryInformationView => Set<MembersPrimaryInformationViewEntity>();
        public DbSet<DistinctPhoneNumbersEntity> DistinctPhoneNumbers => Set<DistinctPhoneNumbersEntity>();
        public DbSet<AccessRequestDataViewEntity> AccessRequestDataView => Set<AccessRequestDataViewEntity>();
        public DbSet<MessageLogEntity> MessageLogs => Set<MessageLogEntity>();
        public DbSet<IncomeModelViewEntity> IncomeModelView => Set<IncomeModelViewEntity>();
        public DbSet<BankAccountEntity> BankAccounts => Set<BankAccountEntity>();
        public DbSet<BankStatementCycleEntity> BankStatementCycles => Set<BankStatementCycleEntity>();
        public DbSet<BankStatementImportSessionEntity> BankStatementImportSessions => Set<BankStatementImportSessionEntity>();
        public DbSet<DepositBatchEntity> DepositBatches => Set<DepositBatchEntity>();
        public DbSet<DepositBatchAllocationEntity> DepositBatchAllocations => Set<DepositBatchAllocationEntity>();

        // Treasurer budget module
        public DbSet<IncomeEntity> Incomes => Set<IncomeEntity>();
        public DbSet<FundEntity> Funds => Set<FundEntity>();
        public DbSet<DonorTypeEntity> DonorTypes => Set<DonorTypeEntity>();
        public DbSet<FundAllocationPercentageEntity> FundAllocationPercentages => Set<FundAllocationPercentageEntity>();
        public DbSet<PaymentMethodEntity> PaymentMethods => Set<PaymentMethodEntity>();
        public DbSet<IncomeTypeEntity> IncomeTypes => Set<IncomeTypeEntity>();
        public DbSet<BankStatementIncomeXrefEntity> BankStatementIncomeXrefs => Set<BankStatementIncomeXrefEntity>();
        public DbSet<IncomeSplitFundAllocationEntity> IncomeSplitFundAllocations => Set<IncomeSplitFundAllocationEntity>();
        public DbSet<TrainingSessionEntity> TrainingSessions => Set<TrainingSessionEntity>();
        public DbSet<TrainingAttendanceEntity> TrainingAttendances => Set<TrainingAttendanceEntity>();
        public DbSet<MaintenanceTypeEntity> MaintenanceTypes => Set<MaintenanceTypeEntity>();
        public DbSet<MaintenanceAreaEntity> MaintenanceAreas => Set<MaintenanceAreaEntity>();
        public DbSet<MaintenanceTaskEntity> MaintenanceTasks => Set<MaintenanceTaskEntity>();
        public DbSet<MaintenanceTaskAssignmentEntity> MaintenanceTaskAssignments => Set<MaintenanceTaskAssignmentEntity>();
        /// <summary>
        /// ApplyAuditInfo writes SyncTableStates and SyncOutboxMessages itself; these two,
        /// ChangeHistory, SyncServerBaselines and the four command sets below are skipped by audit
        /// stamping and outbox queuing, so writing them never queues further messages. Cursors,
        /// conflicts and cache grants are not on that skip list and go through the normal path.
        /// </summary>
        public DbSet<SyncTableStateEntity> SyncTableStates => Set<SyncTableStateEntity>();
        public DbSet<SyncOutboxMessageEntity> SyncOutboxMessages => Set<SyncOutboxMessageEntity>();
        public DbSet<LocalCleanupJobEntity> LocalCleanupJobs => Set<LocalCleanupJobEntity>();
        public DbSet<SeedPackImportHistoryEntity> SeedPackImportHistory => Set<SeedPackImportHistoryEntity>();
        public DbSet<OrganizationFinancialDefaultsEntity> OrganizationFinancialDefaults => Set<OrganizationFinancialDefaultsEntity>();
        public DbSet<ChangeHistoryEntity> ChangeHistory => Set<ChangeHistoryEntity>();
        public DbSet<SyncCursorEntity> SyncCursors => Set<SyncCursorEntity>();
        public DbSet<SyncConflictEntity> SyncConflicts => Set<SyncConflictEntity>();
        public DbSet<SyncCacheGrantEntity> SyncCacheGrants => Set<SyncCacheGrantEntity>();
        public DbSet<SyncServerBaselineEntity> SyncServerBaselines => Set<SyncServerBaselineEntity>();
        public DbSet<FinancialGroupCommandEntity> FinancialGroupCommands => Set<FinancialGroupCommandEntity>();
        public DbSet<OrganizationLicenseCommandEntity> OrganizationLicenseCommands => Set<OrganizationLicenseCommandEntity>();
        public DbSet<CommerceSetupCommandEntity> CommerceSetupCommands => Set<CommerceSetupCommandEntity>();
        public DbSet<PeopleIntakeCommandEntity> PeopleIntakeCommands => Set<PeopleIntakeCommandEntity>();

        /// <summary>
        /// Runs once when the model is built. Calls on the same entity add to earlier ones, and
        /// ApplySoftDeleteQueryFilters comes last so it sees every entity type registered before
        /// it.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // History rows are read per organization in time order and per record (EntityType plus
            // EntityId), which is what the two indexes serve.
            modelBuilder.Entity<ChangeHistoryEntity>().ToTable("ChangeHistory").HasKey(history => history.ChangeHistoryId);
            modelBuilder.Entity<ChangeHistoryEntity>().HasIndex(history => new { history.OrganizationId, history.ChangedAtUtc });
            modelBuilder.Entity<ChangeHistoryEntity>().HasIndex(history => new { history.EntityType, history.EntityId });
            modelBuilder.Entity<SyncOutboxMessageEntity>().ToTable("SyncOutboxMessages");
            // The outbox indexes serve three reads: pending rows (ProcessedUtc) by table, the
            // pending state of one record within an organization and table, and pending rows of
            // one organization and table in id order.
            modelBuilder.Entity<SyncOutboxMessageEntity>().HasIndex(message => new { message.ProcessedUtc, message.TableName });
            modelBuilder.Entity<SyncOutboxMessageEntity>().HasIndex(message => new { message.OrganizationId, message.TableName, message.RecordId, message.ProcessedUtc });
            // The third index gets a fixed database name instead of the generated one.
            modelBuilder.Entity<SyncOutboxMessageEntity>().HasIndex(message => new { message.OrganizationId, message.TableName, message.ProcessedUtc, message.SyncOutboxMessageId }).HasDatabaseName("IX_SyncOutbox_Org_Table_Pending_Id");
            modelBuilder.Entity<SyncCursorEntity>().ToTable("SyncCursors").HasKey(cursor => cursor.SyncCursorId);
            // One cursor per organization and view name; saving a second cursor for the same pair
            // fails.
            modelBuilder.Entity<SyncCursorEntity>().HasIndex(cursor => new { cursor.OrganizationId, cursor.ViewName }).IsUnique();
            modelBuilder.Entity<SyncConflictEntity>().ToTable("SyncConflicts").HasKey(conflict => conflict.SyncConflictId);
            modelBuilder.Entity<SyncConflictEntity>().HasIndex(conflict => new { conflict.ResolvedUtc, conflict.DetectedUtc });
            modelBuilder.Entity<SyncConflictEntity>().HasIndex(conflict => new { conflict.OrganizationId, conflict.TableName, conflict.ResolvedUtc, conflict.SyncConflictId }).HasDatabaseName("IX_SyncConflicts_Org_Table_Unresolved_Id");
            // The composite key allows at most one baseline per organization, table and record.
            modelBuilder.Entity<SyncServerBaselineEntity>().ToTable("SyncServerBaselines").HasKey(baseline => new { baseline.OrganizationId, baseline.TableName, baseline.RecordId });
            modelBuilder.Entity<FinancialGroupCommandEntity>().ToTable("FinancialGroupCommands").HasKey(command => command.CommandId);
            // Filtered unique index: while CompletedUtc is null, only one command may exist per
            // organization, member, kind and group. Completed commands drop out of the index, so
            // any number of finished ones may repeat the same four values.
            modelBuilder.Entity<FinancialGroupCommandEntity>().HasIndex(command => new { command.OrganizationId, command.MemberId, command.Kind, command.GroupId })
                .HasFilter("\"CompletedUtc\" IS NULL").IsUnique();
            modelBuilder.Entity<FinancialGroupCommandEntity>().HasIndex(command => new { command.OrganizationId, command.MemberId, command.CompletedUtc });
            modelBuilder.Entity<OrganizationLicenseCommandEntity>().ToTable("OrganizationLicenseCommands").HasKey(command => command.CommandId);
            // Same pattern keyed on Outcome: one Pending license command per organization, member
            // and actor; once Outcome leaves 'Pending' the row no longer counts.
            modelBuilder.Entity<OrganizationLicenseCommandEntity>().HasIndex(command => new { command.OrganizationId, command.MemberId, command.ActorUid })
                .HasFilter("\"Outcome\" = 'Pending'").IsUnique();
            modelBuilder.Entity<OrganizationLicenseCommandEntity>().HasIndex(command => new { command.OrganizationId, command.MemberId, command.CompletedUtc });
            modelBuilder.Entity<CommerceSetupCommandEntity>().ToTable("CommerceSetupCommands").HasKey(command => command.CommandId);
            // One Pending commerce setup command per actor and kind, across all organizations,
            // since OrganizationId is not part of this index.
            modelBuilder.Entity<CommerceSetupCommandEntity>().HasIndex(command => new { command.ActorUid, command.Kind })
                .HasFilter("\"Outcome\" = 'Pending'").IsUnique();
            modelBuilder.Entity<CommerceSetupCommandEntity>().HasIndex(command => new { command.ActorUid, command.Kind, command.CreatedUtc });
            modelBuilder.Entity<PeopleIntakeCommandEntity>().ToTable("PeopleIntakeCommands").HasKey(command => command.CommandId);
            // One open intake command (CompletedUtc null) per actor, actor member and
            // organization.
            modelBuilder.Entity<PeopleIntakeCommandEntity>()
                .HasIndex(command => new { command.ActorUid, command.ActorMemberId, command.OrganizationId })
                .HasDatabaseName("IX_PeopleIntake_Actor_Organization_Pending")
                .HasFilter("\"CompletedUtc\" IS NULL").IsUnique();
            // Membership rows inserted with a null DirectoryActivityStatus get "Active" from the
            // database default, because EF leaves the column out of the INSERT when the property
            // holds its CLR default.
            modelBuilder.Entity<OrganizationMembershipEntity>()
                .Property(membership => membership.DirectoryActivityStatus)
                .HasDefaultValue("Active");
            // Grants are found by organization and view, and by the record they cover (TableName
            // plus RecordId).
            modelBuilder.Entity<SyncCacheGrantEntity>().ToTable("SyncCacheGrants").HasKey(grant => grant.SyncCacheGrantId);
            modelBuilder.Entity<SyncCacheGrantEntity>().HasIndex(grant => new { grant.OrganizationId, grant.ViewName });
            modelBuilder.Entity<SyncCacheGrantEntity>().HasIndex(grant => new { grant.TableName, grant.RecordId });
            modelBuilder.Entity<SeedPackImportHistoryEntity>().ToTable("SeedPackImportHistory");
            // Imports are looked up by pack and checksum; the index is not unique, so repeating a
            // pack and checksum is not blocked at this level.
            modelBuilder.Entity<SeedPackImportHistoryEntity>().HasIndex(history => new { history.PackId, history.ChecksumSha256 });
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().ToTable("OrganizationFinancialDefaults").HasKey(defaults => defaults.OrganizationFinancialDefaultsId);
            // At most one defaults row per organization, removed with its organization. Deleting a
            // referenced donor type, payment method, income type or fund sets that default to null
            // instead.
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasIndex(defaults => defaults.OrganizationId).IsUnique();
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(defaults => defaults.OrganizationId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasOne<DonorTypeEntity>().WithMany().HasForeignKey(defaults => defaults.DefaultDonorTypeId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasOne<PaymentMethodEntity>().WithMany().HasForeignKey(defaults => defaults.DefaultPaymentMethodId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasOne<IncomeTypeEntity>().WithMany().HasForeignKey(defaults => defaults.DefaultIncomeTypeId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<OrganizationFinancialDefaultsEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(defaults => defaults.DefaultFundId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MemberEntity>().ToTable("Members").HasKey(m => m.MemberId);
            // Address is an owned type stored in the Members table itself. The explicit column
            // names keep the columns unprefixed instead of EF's owner-prefixed default names such
            // as Address_City.
            modelBuilder.Entity<MemberEntity>().OwnsOne(m => m.Address, owned =>
            {
                owned.Property(a => a.Address1).HasColumnName("Address1");
                owned.Property(a => a.Address2).HasColumnName("Address2");
                owned.Property(a => a.City).HasColumnName("City");
                owned.Property(a => a.State).HasColumnName("State");
                owned.Property(a => a.Zip).HasColumnName("Zip");
                // PresenceFlag is required and takes 1 from the database default when inserted at
                // its CLR default.
                owned.Property(a => a.PresenceFlag)
                    .HasColumnName("AddressPresenceFlag")
                    .HasDefaultValue(1)
                    .IsRequired();
            });
            modelBuilder.Entity<MembershipDefinitionEntity>().ToTable("MembershipDefinitions").HasKey(md => md.MembershipDefinitionId);
            // Membership definitions default to the fixed organization, and names are unique
            // within an organization.
            modelBuilder.Entity<MembershipDefinitionEntity>().Property(md => md.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<MembershipDefinitionEntity>().HasIndex(md => new { md.OrganizationId, md.Name }).IsUnique();

            modelBuilder.Entity<PhoneNumberEntity>().ToTable("PhoneNumbers").HasKey(p => p.PhoneNumberId);
            // Number and IsPrimary map to differently named columns. The booleans are stored as
            // integers 0 and 1, which is what the filter on UX_PhoneNumbers_OnePrimaryPerMember
            // compares against.
            modelBuilder.Entity<PhoneNumberEntity>().Property(p => p.Number).HasColumnName("PhoneNumber");
            modelBuilder.Entity<PhoneNumberEntity>().Property(p => p.IsPrimary).HasColumnName("IsPrimaryPhone").HasConversion<int>();
            modelBuilder.Entity<PhoneNumberEntity>().Property(p => p.SendNotification).HasColumnName("SendNotification").HasConversion<int>();
            modelBuilder.Entity<PhoneNumberEntity>()
                .HasOne(p => p.Member)
                .WithMany(m => m.PhoneNumbers)
                .HasForeignKey(p => p.MemberId);
            // At most one primary phone per member among rows that are not soft-deleted;
            // non-primary and soft-deleted rows are outside the index.
            modelBuilder.Entity<PhoneNumberEntity>()
                .HasIndex(p => p.MemberId)
                .HasDatabaseName("UX_PhoneNumbers_OnePrimaryPerMember")
                .IsUnique()
                .HasFilter("\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

            modelBuilder.Entity<EmailAddressEntity>().ToTable("EmailAddresses").HasKey(e => e.EmailAddressId);
            modelBuilder.Entity<EmailAddressEntity>().Property(e => e.Email).HasColumnName("EmailAddress");
            modelBuilder.Entity<EmailAddressEntity>().Property(e => e.IsPrimary).HasColumnName("IsPrimaryEmail").HasConversion<int>();
            modelBuilder.Entity<EmailAddressEntity>().Property(e => e.SendNotification).HasColumnName("SendNotification").HasConversion<int>();
            modelBuilder.Entity<EmailAddressEntity>()
                .HasOne(e => e.Member)
                .WithMany(m => m.EmailAddresses)
                .HasForeignKey(e => e.MemberId);
            // Same rule for e-mail addresses: one live primary address per member, with the flags
            // stored as integers.
            modelBuilder.Entity<EmailAddressEntity>()
                .HasIndex(e => e.MemberId)
                .HasDatabaseName("UX_EmailAddresses_OnePrimaryPerMember")
                .IsUnique()
                .HasFilter("\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");

            modelBuilder.Entity<RoleEntity>().ToTable("Roles").HasKey(r => r.RoleId);

            // The xref points at a Member and a Role, and neither side gets a back-collection.
            modelBuilder.Entity<RoleToMemberXrefEntity>().ToTable("RoleToMemberXref").HasKey(x => x.RoleToMemberXrefId);
            modelBuilder.Entity<RoleToMemberXrefEntity>()
                .HasOne(x => x.Member)
                .WithMany()
                .HasForeignKey(x => x.MemberId);
            modelBuilder.Entity<RoleToMemberXrefEntity>()
                .HasOne(x => x.Role)
                .WithMany()
                .HasForeignKey(x => x.RoleId);

            modelBuilder.Entity<ViewNameEntity>().ToTable("ViewNames").HasKey(v => v.ViewNameId);

            modelBuilder.Entity<RoleToViewXrefEntity>().ToTable("RoleToViewXref").HasKey(x => x.RoleToViewXrefId);
            // AccessLevel is stored as an int. A row inserted with AccessLevel equal to the enum's
            // zero value is sent without the column and gets Edit from the database default.
            modelBuilder.Entity<RoleToViewXrefEntity>()
                .Property(x => x.AccessLevel)
                .HasConversion<int>()
                .HasDefaultValue(ViewAccessLevel.Edit);
            modelBuilder.Entity<RoleToViewXrefEntity>()
                .HasOne(x => x.Role)
                .WithMany()
                .HasForeignKey(x => x.RoleId);
            modelBuilder.Entity<OrganizationEntity>().ToTable("Organizations").HasKey(o => o.OrganizationId);
            modelBuilder.Entity<HouseholdEntity>().ToTable("Households").HasKey(h => h.HouseholdId);
            // Household names are unique within an organization among rows with IsDeleted = 0, so
            // a soft-deleted household's name can be used again.
            modelBuilder.Entity<HouseholdEntity>()
                .HasIndex(h => new { h.OrganizationId, h.Name })
                .HasFilter("IsDeleted = 0")
                .IsUnique();
            // Households are removed with their organization.
            modelBuilder.Entity<HouseholdEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(h => h.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<OrganizationMembershipEntity>().ToTable("OrganizationMemberships").HasKey(o => o.OrganizationMembershipId);
            // Status, HouseholdRelationship and HouseholdGivingAccess are stored as enum numbers,
            // so renumbering those enums changes the meaning of stored rows.
            modelBuilder.Entity<OrganizationMembershipEntity>().Property(o => o.Status).HasConversion<int>();
            modelBuilder.Entity<OrganizationMembershipEntity>().Property(o => o.HouseholdRelationship).HasConversion<int>();
            modelBuilder.Entity<OrganizationMembershipEntity>().Property(o => o.HouseholdGivingAccess).HasConversion<int>();
            // At most one live membership per member and organization; a soft-deleted membership
            // does not block joining again.
            modelBuilder.Entity<OrganizationMembershipEntity>()
                .HasIndex(o => new { o.OrganizationId, o.MemberId })
                .HasFilter("IsDeleted = 0")
                .IsUnique();
            modelBuilder.Entity<OrganizationMembershipEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(o => o.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            // A membership is removed with its organization or its member, while deleting a
            // household only clears HouseholdId on its memberships.
            modelBuilder.Entity<OrganizationMembershipEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(o => o.MemberId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<OrganizationMembershipEntity>()
                .HasOne<HouseholdEntity>()
                .WithMany()
                .HasForeignKey(o => o.HouseholdId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<OrganizationMemberRoleEntity>().ToTable("OrganizationMemberRoles").HasKey(o => o.OrganizationMemberRoleId);
            // A role can be assigned once per live membership, and assignments are removed with
            // their membership.
            modelBuilder.Entity<OrganizationMemberRoleEntity>()
                .HasIndex(o => new { o.OrganizationMembershipId, o.RoleId })
                .HasFilter("IsDeleted = 0")
                .IsUnique();
            modelBuilder.Entity<OrganizationMemberRoleEntity>()
                .HasOne<OrganizationMembershipEntity>()
                .WithMany()
                .HasForeignKey(o => o.OrganizationMembershipId)
                .OnDelete(DeleteBehavior.Cascade);

            // Financial entities
            modelBuilder.Entity<BudgetExpenseEntity>().ToTable("BudgetExpenses").HasKey(b => b.BudgetExpenseId);
            // Cleared defaults to false. The indexes serve lookups by reconciled statement cycle,
            // by expense transaction, and live expenses by organization, bank account and date.
            modelBuilder.Entity<BudgetExpenseEntity>().Property(b => b.Cleared).HasDefaultValue(false);
            modelBuilder.Entity<BudgetExpenseEntity>().HasIndex(b => b.ReconciledBankStatementCycleId);
            modelBuilder.Entity<BudgetExpenseEntity>().HasIndex(b => b.ExpenseTransactionId);
            modelBuilder.Entity<BudgetExpenseEntity>().HasIndex(b => new { b.OrganizationId, b.IsDeleted, b.BankAccountId, b.DateOccurred });
            modelBuilder.Entity<ExpenseTransactionEntity>().ToTable("ExpenseTransactions").HasKey(item => item.ExpenseTransactionId);
            // Expense transactions default to the fixed organization and, when inserted with a
            // null ApprovalStatus, to "Draft".
            modelBuilder.Entity<ExpenseTransactionEntity>().Property(item => item.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<ExpenseTransactionEntity>().HasIndex(item => new { item.OrganizationId, item.TransactionDate });
            modelBuilder.Entity<ExpenseTransactionEntity>().HasIndex(item => item.ReconciledBankStatementCycleId);
            modelBuilder.Entity<ExpenseTransactionEntity>().Property(item => item.ApprovalStatus).HasDefaultValue("Draft");
            modelBuilder.Entity<ExpenseVendorEntity>().ToTable("ExpenseVendors").HasKey(item => item.ExpenseVendorId);
            modelBuilder.Entity<ExpenseVendorEntity>().Property(item => item.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // Vendor names are unique per organization among live rows.
            modelBuilder.Entity<ExpenseVendorEntity>()
                .HasIndex(item => new { item.OrganizationId, item.Name })
                .HasFilter("IsDeleted = 0")
                .IsUnique();
            modelBuilder.Entity<FinancialPeriodCloseEntity>().ToTable("FinancialPeriodCloses").HasKey(item => item.FinancialPeriodCloseId);
            modelBuilder.Entity<FinancialPeriodCloseEntity>().Property(item => item.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // JournalSchemaVersion takes 1 from the database when inserted as 0.
            modelBuilder.Entity<FinancialPeriodCloseEntity>().Property(item => item.JournalSchemaVersion).HasDefaultValue(1);
            modelBuilder.Entity<FinancialPeriodCloseEntity>().HasIndex(item => new { item.OrganizationId, item.PeriodStart, item.PeriodEnd });
            modelBuilder.Entity<FinancialAdjustmentEntity>().ToTable("FinancialAdjustments").HasKey(item => item.FinancialAdjustmentId);
            modelBuilder.Entity<FinancialAdjustmentEntity>().Property(item => item.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<FinancialAdjustmentEntity>().HasIndex(item => new { item.OrganizationId, item.EffectiveDate });
            modelBuilder.Entity<FinancialAdjustmentEntity>().HasIndex(item => item.SourceRecordId);
            // An adjustment can be reversed by at most one other adjustment. In a SQLite unique
            // index NULLs never collide, so any number of adjustments that reverse nothing can
            // coexist.
            modelBuilder.Entity<FinancialAdjustmentEntity>().HasIndex(item => item.ReversesFinancialAdjustmentId).IsUnique();
            modelBuilder.Entity<FinancialAdjustmentEntity>().HasIndex(item => item.SourceReconciledBankStatementCycleId);
            modelBuilder.Entity<FinancialAdjustmentEntity>().HasIndex(item => item.DestinationReconciledBankStatementCycleId);
            // Expenses are removed with their organization; deleting a bank account or fund clears
            // the reference instead.
            modelBuilder.Entity<BudgetExpenseEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(b => b.OrganizationId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<BudgetExpenseEntity>().HasOne<BankAccountEntity>().WithMany().HasForeignKey(b => b.BankAccountId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<BudgetExpenseEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(b => b.FundId).OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<BudgetItemEntity>().ToTable("BudgetItems").HasKey(b => b.BudgetItemId);
            modelBuilder.Entity<BudgetItemEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(b => b.OrganizationId).OnDelete(DeleteBehavior.Cascade);


            modelBuilder.Entity<BudgetCategoryEntity>().ToTable("BudgetCategories").HasKey(b => b.BudgetCategoryId);
            modelBuilder.Entity<BudgetCategoryEntity>().Property(c => c.Name).HasColumnName("Name");
            // The foreign key is named by string, so it binds to a property called OrganizationId,
            // or to a shadow property of that name if the class has none.
            modelBuilder.Entity<BudgetCategoryEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<GroupEntity>().ToTable("Groups").HasKey(g => g.GroupId);
            // Deleting an organization leaves its groups with a null OrganizationId instead of
            // removing them, unlike most other organization-owned rows here.
            modelBuilder.Entity<GroupEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(g => g.OrganizationId)
                .OnDelete(DeleteBehavior.SetNull);
            // Only one group per organization may be flagged primary for attendance. The filter
            // limits the rule to flagged rows that have an organization, so unflagged groups and
            // groups without one are unrestricted.
            modelBuilder.Entity<GroupEntity>()
                .HasIndex(g => new { g.OrganizationId, g.IsPrimaryForAttendance })
                .HasDatabaseName("UX_Groups_OnePrimaryAttendanceGroupPerOrganization")
                .IsUnique()
                .HasFilter("\"IsPrimaryForAttendance\" = 1 AND \"OrganizationId\" IS NOT NULL");
            modelBuilder.Entity<GroupEntity>()
                .HasIndex(g => g.OrganizationId)
                .HasDatabaseName("IX_Groups_OrganizationId");
            modelBuilder.Entity<GroupMemberRoleEntity>().ToTable("GroupMemberRoles").HasKey(g => g.GroupMemberRoleId);
            // Group role rows are removed with their member.
            modelBuilder.Entity<GroupMemberRoleEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(g => g.MemberId)
                .OnDelete(DeleteBehavior.Cascade);

            // MeetingGroups use GroupId as key like Groups, but map to their own table and are
            // removed with their organization.
            modelBuilder.Entity<MeetingGroupEntity>().ToTable("MeetingGroups").HasKey(g => g.GroupId);
            modelBuilder.Entity<MeetingGroupEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(g => g.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<GroupPhoneNumberEntity>().ToTable("GroupPhoneNumbers").HasKey(g => g.GroupPhoneNumberId);
            modelBuilder.Entity<GroupPhoneNumberEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<GroupToMemberXrefEntity>().ToTable("GroupToMemberXrefs").HasKey(g => g.GroupToMemberXrefId);
            modelBuilder.Entity<GroupToMemberXrefEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(g => g.MemberId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<PhoneCarrierEntity>().ToTable("PhoneCarriers").HasKey(p => p.PhoneCarrierId);
            modelBuilder.Entity<TypeOfPhoneLineEntity>().ToTable("TypesOfPhoneLines").HasKey(t => t.TypeOfPhoneLineId);
            // IsLandLine is stored as an integer 0 or 1.
            modelBuilder.Entity<TypeOfPhoneLineEntity>().Property(t => t.IsLandLine).HasConversion<int>();

            // Background local-cleanup durability.
            modelBuilder.Entity<LocalCleanupJobEntity>().ToTable("LocalCleanupJobs").HasKey(j => j.LocalCleanupJobId);
            // Job Status is stored as the enum member's name, so renaming a member breaks reading
            // existing rows, while reordering members does not.
            modelBuilder.Entity<LocalCleanupJobEntity>().Property(j => j.Status).HasConversion<string>();

            modelBuilder.Entity<EventDefinitionEntity>().ToTable("EventDefinitions").HasKey(e => e.EventDefinitionId);
            modelBuilder.Entity<EventDefinitionEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(e => e.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<EventInstanceEntity>().ToTable("EventInstances").HasKey(e => e.EventInstanceId);
            // Instances point at their definition, with no delete behavior set, and are removed
            // with their organization.
            modelBuilder.Entity<EventInstanceEntity>()
                .HasOne<EventDefinitionEntity>()
                .WithMany()
                .HasForeignKey(e => e.EventDefinitionId);
            modelBuilder.Entity<EventInstanceEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(e => e.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<BooleanResponseEntity>().ToTable("BooleanResponses").HasKey(b => b.ResponseId);
            // ResponseId is never generated by EF or the database, so callers must set it before
            // insert.
            modelBuilder.Entity<BooleanResponseEntity>().Property(b => b.ResponseId).ValueGeneratedNever();
            modelBuilder.Entity<AttendanceRecordEntity>().ToTable("AttendanceRecords").HasKey(a => a.AttendanceRecordId);
            // Present is stored as an integer; attendance rows are removed with either their
            // member or their organization.
            modelBuilder.Entity<AttendanceRecordEntity>().Property(a => a.Present).HasConversion<int>();
            modelBuilder.Entity<AttendanceRecordEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(a => a.MemberId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<AttendanceRecordEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(a => a.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            // Message Log
            modelBuilder.Entity<MessageLogEntity>().ToTable("MessageLogs").HasKey(m => m.MessageLogId);
            // Deleting a member keeps its message logs and clears MemberId; logs are removed with
            // their organization.
            modelBuilder.Entity<MessageLogEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(m => m.MemberId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MessageLogEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);

            // Meeting / Meeting Minutes entities
            modelBuilder.Entity<MeetingEntity>().ToTable("Meetings").HasKey(m => m.MeetingId);
            modelBuilder.Entity<MeetingEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(m => m.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<MeetingHeadcountEntity>().ToTable("MeetingHeadcounts").HasKey(m => m.MeetingHeadcountId);
            modelBuilder.Entity<MeetingMinutesRevisionEntity>().ToTable("MeetingMinutesRevisions").HasKey(r => r.MeetingMinutesRevisionEntityId);
            // Revisions stay when their author member is deleted; AuthorMemberId becomes null.
            modelBuilder.Entity<MeetingMinutesRevisionEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(r => r.AuthorMemberId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MeetingMinutesTemplateEntity>().ToTable("MeetingMinutesTemplates").HasKey(t => t.MeetingMinutesTemplateEntityId);
            modelBuilder.Entity<MeetingMinutesTemplateEntity>()
                .HasOne<OrganizationEntity>()
                .WithMany()
                .HasForeignKey(t => t.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);

            // Treasurer budget module entity mappings
            modelBuilder.Entity<IncomeEntity>().ToTable("Income").HasKey(i => i.IncomeId);
            // Cleared and Restriction take false from the database when inserted at their CLR
            // default.
            modelBuilder.Entity<IncomeEntity>().Property(i => i.Cleared).HasDefaultValue(false);
            modelBuilder.Entity<IncomeEntity>().Property(i => i.Restriction).HasDefaultValue(false);
            // Indexes serve deposit batch lookups, income grouped by IncomeGroupId within an
            // organization, reconciliation by statement cycle, and date-ordered listing of live
            // income.
            modelBuilder.Entity<IncomeEntity>().HasIndex(i => i.DepositBatchId);
            modelBuilder.Entity<IncomeEntity>().HasIndex(i => new { i.OrganizationId, i.IncomeGroupId });
            modelBuilder.Entity<IncomeEntity>().HasIndex(i => i.ReconciledBankStatementCycleId);
            modelBuilder.Entity<IncomeEntity>().HasIndex(i => new { i.OrganizationId, i.IsDeleted, i.DonationDate });
            modelBuilder.Entity<IncomeEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(i => i.OrganizationId).OnDelete(DeleteBehavior.Cascade);
            // Income is removed with its organization, but deleting a donor member keeps the
            // income and nulls DonorId.
            modelBuilder.Entity<IncomeEntity>().HasOne<MemberEntity>().WithMany().HasForeignKey(i => i.DonorId).OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<FundEntity>().ToTable("Funds").HasKey(f => f.FundId);
            modelBuilder.Entity<FundEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<DonorTypeEntity>().ToTable("DonorTypes").HasKey(d => d.DonorTypeId);
            // SelectMembers is mapped as an optional (nullable) column.
            modelBuilder.Entity<DonorTypeEntity>().Property(d => d.SelectMembers).IsRequired(false);
            modelBuilder.Entity<DonorTypeEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<FundAllocationPercentageEntity>().ToTable("FundAllocationPercentages").HasKey(f => f.FundAllocationPercentageId);
            modelBuilder.Entity<FundAllocationPercentageEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<PaymentMethodEntity>().ToTable("PaymentMethods").HasKey(p => p.PaymentMethodId);
            modelBuilder.Entity<PaymentMethodEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<IncomeTypeEntity>().ToTable("IncomeTypes").HasKey(i => i.IncomeTypeId);
            modelBuilder.Entity<IncomeTypeEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey("OrganizationId").OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<BankStatementIncomeXrefEntity>().ToTable("BankStatementIncomeXrefs").HasKey(x => x.BankStatementIncomeXrefId);
            modelBuilder.Entity<BankStatementIncomeXrefEntity>().Property(x => x.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // A statement-income link is removed with either its statement cycle or its income
            // row.
            modelBuilder.Entity<BankStatementIncomeXrefEntity>()
                .HasOne<BankStatementCycleEntity>()
                .WithMany()
                .HasForeignKey(x => x.BankStatementCycleId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<BankStatementIncomeXrefEntity>()
                .HasOne<IncomeEntity>()
                .WithMany()
                .HasForeignKey(x => x.IncomeId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().ToTable("IncomeSplitFundAllocation").HasKey(s => s.IncomeSplitFundAllocationEntityId);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().Property(s => s.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // All seven foreign keys on a split allocation use Restrict, so an income or fund
            // still referenced by any of them cannot be deleted in the database until the
            // allocation is gone.
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<IncomeEntity>().WithMany().HasForeignKey(s => s.IncomeId1).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<IncomeEntity>().WithMany().HasForeignKey(s => s.IncomeId2).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(s => s.SelectedFundId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(s => s.OriginalFundId1).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(s => s.OriginalFundId2).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(s => s.OverrideFundId1).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<IncomeSplitFundAllocationEntity>().HasOne<FundEntity>().WithMany().HasForeignKey(s => s.OverrideFundId2).OnDelete(DeleteBehavior.Restrict);

            // Training
            modelBuilder.Entity<TrainingSessionEntity>().ToTable("TrainingSessions").HasKey(t => t.TrainingSessionId);
            modelBuilder.Entity<TrainingSessionEntity>().Property(t => t.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // CertIssued is limited to 10 characters in the model; SQLite itself does not enforce
            // text length.
            modelBuilder.Entity<TrainingSessionEntity>().Property(t => t.CertIssued).HasMaxLength(10);
            modelBuilder.Entity<TrainingAttendanceEntity>().ToTable("TrainingAttendances").HasKey(a => a.TrainingAttendanceId);
            modelBuilder.Entity<TrainingAttendanceEntity>()
                .HasOne<TrainingSessionEntity>()
                .WithMany()
                .HasForeignKey(a => a.TrainingSessionId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<TrainingAttendanceEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(a => a.MemberId)
                .OnDelete(DeleteBehavior.Cascade);

            // These settings add organization defaults and date or year lookup indexes to
            // expenses, budget items, meeting groups and meetings.
            modelBuilder.Entity<BudgetExpenseEntity>().Property(e => e.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<BudgetExpenseEntity>().HasIndex(e => new { e.OrganizationId, e.DateOccurred });
            modelBuilder.Entity<BudgetItemEntity>().Property(e => e.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // StartMonth takes 1 from the database when inserted as 0.
            modelBuilder.Entity<BudgetItemEntity>().Property(e => e.StartMonth).HasDefaultValue(1);
            modelBuilder.Entity<BudgetItemEntity>().HasIndex(e => new { e.OrganizationId, e.Year });
            modelBuilder.Entity<MeetingGroupEntity>().Property(e => e.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<MeetingGroupEntity>().HasIndex(e => new { e.OrganizationId, e.Name });
            modelBuilder.Entity<MeetingEntity>().Property(e => e.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<MeetingEntity>().HasIndex(e => new { e.OrganizationId, e.MeetingDate });
            modelBuilder.Entity<BankAccountEntity>().ToTable("BankAccounts").HasKey(b => b.BankAccountId);
            modelBuilder.Entity<BankAccountEntity>().Property(b => b.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<BankAccountEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(b => b.OrganizationId).OnDelete(DeleteBehavior.Cascade);
            // Account names are unique per organization with no deleted-row filter, so a
            // soft-deleted account's name still blocks reuse.
            modelBuilder.Entity<BankAccountEntity>().HasIndex(b => new { b.OrganizationId, b.AccountName }).IsUnique().HasDatabaseName("UX_BankAccounts_Org_AccountName");

            modelBuilder.Entity<BankStatementCycleEntity>().ToTable("BankStatementCycles").HasKey(s => s.BankStatementCycleId);
            modelBuilder.Entity<BankStatementCycleEntity>().Property(s => s.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // Statement cycles are removed with their bank account or their organization; the
            // index serves listing an account's live cycles by date.
            modelBuilder.Entity<BankStatementCycleEntity>().HasOne<BankAccountEntity>().WithMany().HasForeignKey(s => s.BankAccountId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<BankStatementCycleEntity>().HasOne<OrganizationEntity>().WithMany().HasForeignKey(s => s.OrganizationId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<BankStatementCycleEntity>().HasIndex(s => new { s.OrganizationId, s.IsDeleted, s.BankAccountId, s.CycleDate });

            // Views are keyless and read-only; EF only queries the named view and does not create
            // it through migrations.
            modelBuilder.Entity<MembersPrimaryInformationViewEntity>().ToView("MembersPrimaryInformationView").HasNoKey();
            // Distinct phone numbers view
            modelBuilder.Entity<DistinctPhoneNumbersEntity>().ToView("DistinctPhoneNumbers").HasNoKey();
            // Access Request Data View
            modelBuilder.Entity<AccessRequestDataViewEntity>().ToView("AccessRequestDataView").HasNoKey();
            modelBuilder.Entity<IncomeModelViewEntity>().ToView("IncomeModelView").HasNoKey();

            // Maintenance module
            modelBuilder.Entity<MaintenanceTypeEntity>().ToTable("MaintenanceTypes").HasKey(x => x.MaintenanceTypeEntityId);
            // Maintenance types, areas and tasks default to the fixed organization when inserted
            // without one.
            modelBuilder.Entity<MaintenanceTypeEntity>().Property(x => x.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);

            modelBuilder.Entity<MaintenanceAreaEntity>().ToTable("MaintenanceAreas").HasKey(x => x.MaintenanceAreaEntityId);
            modelBuilder.Entity<MaintenanceAreaEntity>().Property(x => x.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);

            modelBuilder.Entity<MaintenanceTaskEntity>().ToTable("MaintenanceTasks").HasKey(x => x.MaintenanceTaskEntityId);
            modelBuilder.Entity<MaintenanceTaskEntity>().Property(x => x.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // Task Status is stored as an enum number. Deleting a group, type, area or submitting
            // member keeps the task and nulls that link.
            modelBuilder.Entity<MaintenanceTaskEntity>().Property(x => x.Status).HasConversion<int>();
            modelBuilder.Entity<MaintenanceTaskEntity>()
                .HasOne<GroupEntity>()
                .WithMany()
                .HasForeignKey(x => x.GroupId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MaintenanceTaskEntity>()
                .HasOne<MaintenanceTypeEntity>()
                .WithMany()
                .HasForeignKey(x => x.MaintenanceTypeEntityId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MaintenanceTaskEntity>()
                .HasOne<MaintenanceAreaEntity>()
                .WithMany()
                .HasForeignKey(x => x.MaintenanceAreaEntityId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<MaintenanceTaskEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(x => x.SubmittedByMemberId)
                .OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<MaintenanceTaskAssignmentEntity>().ToTable("MaintenanceTaskAssignments").HasKey(x => x.MaintenanceTaskAssignmentEntityId);
            // Assignments are removed with their task or their member.
            modelBuilder.Entity<MaintenanceTaskAssignmentEntity>()
                .HasOne<MaintenanceTaskEntity>()
                .WithMany()
                .HasForeignKey(x => x.MaintenanceTaskEntityId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<MaintenanceTaskAssignmentEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(x => x.MemberId)
                .OnDelete(DeleteBehavior.Cascade);

            // Training module
            modelBuilder.Entity<TrainingSessionEntity>().ToTable("TrainingSessions").HasKey(t => t.TrainingSessionId);
            modelBuilder.Entity<TrainingSessionEntity>().Property(t => t.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            modelBuilder.Entity<TrainingSessionEntity>().Property(t => t.CertIssued).HasMaxLength(10);
            modelBuilder.Entity<TrainingAttendanceEntity>().ToTable("TrainingAttendances").HasKey(a => a.TrainingAttendanceId);
            modelBuilder.Entity<TrainingAttendanceEntity>()
                .HasOne<TrainingSessionEntity>()
                .WithMany()
                .HasForeignKey(a => a.TrainingSessionId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<TrainingAttendanceEntity>()
                .HasOne<MemberEntity>()
                .WithMany()
                .HasForeignKey(a => a.MemberId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deposit batch entity mappings
            modelBuilder.Entity<DepositBatchEntity>().ToTable("DepositBatches").HasKey(batch => batch.DepositBatchId);
            modelBuilder.Entity<DepositBatchEntity>().Property(batch => batch.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // Indexes serve listing deposit batches by organization or by bank account in date
            // order.
            modelBuilder.Entity<DepositBatchEntity>().HasIndex(batch => new { batch.OrganizationId, batch.DepositDate });
            modelBuilder.Entity<DepositBatchEntity>().HasIndex(batch => new { batch.BankAccountId, batch.DepositDate });

            modelBuilder.Entity<DepositBatchAllocationEntity>().ToTable("DepositBatchAllocations").HasKey(allocation => allocation.DepositBatchAllocationId);
            modelBuilder.Entity<DepositBatchAllocationEntity>().Property(allocation => allocation.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // Allocations are found per batch within an organization, and per income row.
            modelBuilder.Entity<DepositBatchAllocationEntity>().HasIndex(allocation => new { allocation.OrganizationId, allocation.DepositBatchId });
            modelBuilder.Entity<DepositBatchAllocationEntity>().HasIndex(allocation => allocation.IncomeId);

            modelBuilder.Entity<BankStatementImportSessionEntity>().ToTable("BankStatementImportSessions").HasKey(session => session.BankStatementImportSessionId);
            modelBuilder.Entity<BankStatementImportSessionEntity>().Property(session => session.OrganizationId).HasDefaultValue(OrganizationIdFenrelor);
            // A file fingerprint can be imported once per organization and bank account among live
            // sessions; soft-deleting a session allows the same file again.
            modelBuilder.Entity<BankStatementImportSessionEntity>()
                .HasIndex(session => new { session.OrganizationId, session.BankAccountId, session.FileFingerprint })
                .HasFilter("IsDeleted = 0")
                .IsUnique();

            // Runs after every entity above is configured, since it only adds filters to types
            // already in the model.
            ApplySoftDeleteQueryFilters(modelBuilder);
        }

        /// <summary>
        /// Adds the filter "not IsDeleted" to each non-owned entity type that has an IsDeleted
        /// property of exact type bool; types with bool? or no such property stay unfiltered. Every
        /// query on a filtered type then hides soft-deleted rows unless it calls
        /// IgnoreQueryFilters, as GetLinkedOrganizationId does.
        /// </summary>
        private static void ApplySoftDeleteQueryFilters(ModelBuilder modelBuilder)
        {
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(type => !type.IsOwned()).ToList())
            {
                var isDeletedProperty = entityType.FindProperty("IsDeleted");
                if (isDeletedProperty?.ClrType != typeof(bool))
                {
                    continue;
                }

                // Builds entity => !EF.Property<bool>(entity, "IsDeleted") as an expression tree,
                // because the CLR type is only known at run time and no typed lambda can be
                // written for it.
                var parameter = System.Linq.Expressions.Expression.Parameter(entityType.ClrType, "entity");
                var filter = System.Linq.Expressions.Expression.Lambda(
                    System.Linq.Expressions.Expression.Not(
                        System.Linq.Expressions.Expression.Call(
                            typeof(EF),
                            nameof(EF.Property),
                            new[] { typeof(bool) },
                            parameter,
                            System.Linq.Expressions.Expression.Constant(isDeletedProperty.Name))),
                    parameter);

                // Keyless view types that have a bool IsDeleted receive the same filter.
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(filter);
            }
        }


        /// <summary>
        /// DbContext forwards SaveChangesAsync(CancellationToken) to this overload with
        /// acceptAllChangesOnSuccess true. Order matters: validations throw before any history or
        /// outbox row exists, ApplyAuditInfo then stamps and queues, and the period guard runs on
        /// the final tracked changes, deletes already turned into soft-delete updates.
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {

            if (!SuppressAuditInfo)
            {
                ValidateIncomeTypeClassifications();
                ValidateFinancialGroupCommands();
                ApplyAuditInfo();
                // The period guard runs only when some change is synchronizable or the sync queue
                // has pending changes, and only when PendingPeriodMutationScopes returns a
                // non-null array.
                if (HasPendingSynchronizableChanges() || HasPendingSyncQueueChanges())
                {
                    var scopes = PendingPeriodMutationScopes();
                    if (scopes != null)
                    {
                        // The store is built on this same context; if GuardMutation throws, the
                        // exception leaves before base.SaveChangesAsync, so nothing is written.
                        new SqliteFinancialPeriodCloseStore(this).GuardMutation(scopes);
                    }
                }
            }
            // Checked before the base save, because with acceptAllChangesOnSuccess the added
            // outbox entries are Unchanged afterwards and could no longer be picked out.
            var queued = ChangeTracker.Entries<SyncOutboxMessageEntity>().Any(entry => entry.State == EntityState.Added);
            var affected = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken).ConfigureAwait(false);
            // The notification goes out only after a successful save. Send runs recipients
            // synchronously, and after ConfigureAwait(false) that can be a thread-pool thread
            // rather than the UI thread.
            if (queued)
                WeakReferenceMessenger.Default.Send(new LocalSyncOutboxChangedMessage(DateTimeOffset.UtcNow));
            return affected;
        }

        /// <summary>
        /// Non-SQLite providers are taken as having the table without a query. On SQLite it counts
        /// sqlite_master rows for that table name; SqlQueryRaw&lt;int&gt; needs the scalar column
        /// aliased as Value.
        /// </summary>
        private bool HasFinancialGroupQueueSchema()
        {
            if (_hasFinancialGroupQueueSchema || Database.ProviderName != "Microsoft.EntityFrameworkCore.Sqlite")
            {
                return true;
            }
            // Only a true result persists in the field; a false result is returned but the next
            // call queries again.
            _hasFinancialGroupQueueSchema = Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'FinancialGroupCommands'").Single() == 1;
            return _hasFinancialGroupQueueSchema;
        }

        /// <summary>
        /// Rejects a save that moves an existing income type's Name across the in-kind/monetary
        /// line, as judged by FinancialGeneralLedgerBuilder.IsInKindIncomeType on the original and
        /// current names. Renames that stay on the same side pass; added and deleted types are not
        /// checked. It runs before ApplyAuditInfo, so the exception leaves no history or outbox
        /// rows behind.
        /// </summary>
        private void ValidateIncomeTypeClassifications()
        {
            if (SuppressAuditInfo)
            {
                return;
            }
            foreach (var entry in ChangeTracker.Entries<IncomeTypeEntity>().Where(entry => entry.State == EntityState.Modified))
            {
                if (FinancialGeneralLedgerBuilder.IsInKindIncomeType(entry.Property(item => item.Name).OriginalValue) != FinancialGeneralLedgerBuilder.IsInKindIncomeType(entry.Entity.Name))
                {
                    throw new InvalidOperationException("An existing income type cannot change between monetary and in-kind income because that would change the accounting for historical entries. Create a new income type with the desired classification, then use it for future entries. No changes were saved or queued.");
                }
            }
        }

        /// <summary>
        /// Collects the organizations whose financial data this save touches, for the period-close
        /// guard. It returns null when none is found, so the guard is skipped, and otherwise an
        /// array of distinct ids. As soon as an income type without a real organization is
        /// involved, it returns an empty array instead.
        /// </summary>
        private string[]? PendingPeriodMutationScopes()
        {
            if (SuppressAuditInfo)
            {
                return null;
            }
            // Table names as given to ToTable in OnModelCreating, such as "Income" rather than
            // "Incomes"; a renamed table must be renamed here too or its changes escape the guard.
            string[] sourceTables =
            [
                "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses",
                "FinancialAdjustments", "DepositBatches", "DepositBatchAllocations", "BankStatementCycles",
                "BankStatementIncomeXrefs", "BankStatementImportSessions", "FinancialPeriodCloses",
                "BankAccounts", "Funds", "BudgetCategories", "IncomeTypes"
            ];
            var scopes = new HashSet<string>(StringComparer.Ordinal);
            // Keyless views have no table name, so the "" fallback never matches the list.
            foreach (var entry in ChangeTracker.Entries().Where(entry =>
                (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                && sourceTables.Contains(entry.Metadata.GetTableName() ?? "")))
            {
                // Both the current and the original organization are added, so moving income from
                // organization A to B yields scopes {B, A}. An added row has no original, so its
                // current value stands in.
                var currentOrganization = entry.CurrentValues["OrganizationId"] as string;
                var originalOrganization = entry.State == EntityState.Added ? currentOrganization : entry.OriginalValues["OrganizationId"] as string;
                // An income type whose organization is blank or "__global__" before or after the
                // change ends the scan with an empty array, dropping scopes already gathered; the
                // caller still calls GuardMutation, with no organizations.
                if (entry.Metadata.GetTableName() == "IncomeTypes"
                    && (string.IsNullOrWhiteSpace(currentOrganization) || currentOrganization == "__global__"
                        || string.IsNullOrWhiteSpace(originalOrganization) || originalOrganization == "__global__"))
                {
                    return [];
                }
                if (!string.IsNullOrWhiteSpace(currentOrganization)) scopes.Add(currentOrganization);
                if (!string.IsNullOrWhiteSpace(originalOrganization)) scopes.Add(originalOrganization);
            }
            // The spread copies the set into a new array; its order follows the HashSet and
            // carries no meaning.
            return scopes.Count == 0 ? null : [.. scopes];
        }

        /// <summary>
        /// Passes every tracked entry of the four command types to its store's ValidateMutation,
        /// whatever its state, Unchanged included; any of them can throw to stop the save before
        /// audit work starts.
        /// </summary>
        private void ValidateFinancialGroupCommands()
        {
            foreach (var entry in ChangeTracker.Entries<FinancialGroupCommandEntity>())
            {
                FinancialGroupCommandStore.ValidateMutation(entry);
            }
            foreach (var entry in ChangeTracker.Entries<OrganizationLicenseCommandEntity>())
            {
                SqliteOrganizationLicenseCommandStore.ValidateMutation(entry);
            }
            foreach (var entry in ChangeTracker.Entries<CommerceSetupCommandEntity>())
            {
                SqliteCommerceSetupCommandStore.ValidateMutation(entry);
            }
            foreach (var entry in ChangeTracker.Entries<PeopleIntakeCommandEntity>())
            {
                PeopleIntakeCommandStore.ValidateMutation(entry);
            }
        }

        /// <summary>
        /// True when at least one non-owned entry outside the sync bookkeeping and command types is
        /// added, modified or deleted and its table passes SyncSecurityPolicy.CanSynchronize,
        /// checked under the CLR type name when there is no table. It runs after ApplyAuditInfo, so
        /// the history and outbox rows that method added are excluded by the type tests.
        /// </summary>
        private bool HasPendingSynchronizableChanges()
        {
            return ChangeTracker.Entries().Any(entry =>
                entry.Entity is not SyncTableStateEntity
                && entry.Entity is not SyncOutboxMessageEntity
                && entry.Entity is not ChangeHistoryEntity
                && entry.Entity is not SyncServerBaselineEntity
                && entry.Entity is not FinancialGroupCommandEntity
                && entry.Entity is not OrganizationLicenseCommandEntity
                && entry.Entity is not CommerceSetupCommandEntity
                && entry.Entity is not PeopleIntakeCommandEntity
                && !entry.Metadata.IsOwned()
                && (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                && SyncSecurityPolicy.CanSynchronize(entry.Metadata.GetTableName() ?? entry.Entity.GetType().Name));
        }

        /// <summary>
        /// Both clocks are read once so every row in this save shares them: now in Unix seconds for
        /// record stamps and history, revision in Unix milliseconds for table states. History is
        /// captured first, while deleted entries still show Deleted and before any audit field
        /// changes.
        /// </summary>
        private void ApplyAuditInfo()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Maps each touched synchronizable table to an updater; keys compare
            // case-insensitively, so "Members" and "members" share one entry.
            var touchedTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CaptureChangeHistory(now);

            // ToList takes a snapshot because the loop adds outbox entries to the tracker it is
            // walking.
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                // Bookkeeping and command rows, owned parts and untouched entries are skipped, so
                // writing outbox or history rows never queues further messages.
                if (entry.Entity is SyncTableStateEntity
                    || entry.Entity is SyncOutboxMessageEntity
                    || entry.Entity is ChangeHistoryEntity
                    || entry.Entity is SyncServerBaselineEntity
                    || entry.Entity is FinancialGroupCommandEntity
                    || entry.Entity is OrganizationLicenseCommandEntity
                    || entry.Entity is CommerceSetupCommandEntity
                    || entry.Entity is PeopleIntakeCommandEntity
                    || entry.Metadata.IsOwned()
                    || entry.State == EntityState.Unchanged
                    || entry.State == EntityState.Detached)
                {
                    continue;
                }

                var tableName = entry.Metadata.GetTableName() ?? entry.Entity.GetType().Name;
                // Only tables accepted by SyncSecurityPolicy.CanSynchronize are recorded for table
                // state and queued to the outbox.
                var owner = SyncSecurityPolicy.CanSynchronize(tableName);
                if (owner)
                    touchedTables[tableName] = GetUpdatedBy(entry.Entity) ?? touchedTables.GetValueOrDefault(tableName);
                // Entities without an UpdatedAtUtc property get no stamps and no outbox message,
                // though their table was already recorded above; a deleted entity of that kind
                // stays a real delete.
                if (!TryGetProperty(entry.Entity, "UpdatedAtUtc", out _))
                {
                    continue;
                }

                switch (entry.State)
                {
                    // New rows keep a non-zero CreatedAtUtc already set, get fresh UpdatedAtUtc
                    // and ServerUpdatedAtUtc, and have Version and Lamport raised by one, usually
                    // from 0 to 1. IsDeleted is only filled when it is a null bool?; a plain bool
                    // always holds a value and is left as set.
                    case EntityState.Added:
                        SetLongProperty(entry.Entity, "CreatedAtUtc", now, false);
                        SetLongProperty(entry.Entity, "UpdatedAtUtc", now, true);
                        SetLongProperty(entry.Entity, "ServerUpdatedAtUtc", now, true);
                        IncrementIntProperty(entry.Entity, "Version");
                        IncrementIntProperty(entry.Entity, "Lamport");
                        SetBoolProperty(entry.Entity, "IsDeleted", false, false);
                        break;
                    // Updates refresh both update stamps and raise Version and Lamport: a row
                    // stored with Version 4 leaves this save with Version 5.
                    case EntityState.Modified:
                        SetLongProperty(entry.Entity, "UpdatedAtUtc", now, true);
                        SetLongProperty(entry.Entity, "ServerUpdatedAtUtc", now, true);
                        IncrementIntProperty(entry.Entity, "Version");
                        IncrementIntProperty(entry.Entity, "Lamport");
                        break;
                    // Deletes become soft deletes: the row is flagged IsDeleted, given
                    // DeletedAtUtc, stamped, versioned and switched to Modified, so it stays in
                    // the table and the global query filter hides it. Setting the state to
                    // Modified marks every property as modified.
                    case EntityState.Deleted:
                        SetBoolProperty(entry.Entity, "IsDeleted", true, true);
                        SetLongProperty(entry.Entity, "DeletedAtUtc", now, true);
                        SetLongProperty(entry.Entity, "UpdatedAtUtc", now, true);
                        SetLongProperty(entry.Entity, "ServerUpdatedAtUtc", now, true);
                        IncrementIntProperty(entry.Entity, "Version");
                        IncrementIntProperty(entry.Entity, "Lamport");
                        entry.State = EntityState.Modified;
                        break;
                }

                // A message is queued only for synchronizable tables, and only while the
                // SyncOutboxMessages table has both the PayloadJson and SourceView columns.
                if (owner && SupportsRecordSyncOutbox())
                {
                    // Only a single-property primary key yields a record id, so keyless entries
                    // are not queued; the current key value is used, with the original one as
                    // fallback.
                    var key = entry.Metadata.FindPrimaryKey()?.Properties.SingleOrDefault();
                    var recordId = key is null ? null : entry.Property(key.Name).CurrentValue ?? entry.Property(key.Name).OriginalValue;
                    if (recordId != null)
                    {
                        var versionProperty = entry.Metadata.FindProperty("Version");
                        // ExpectedVersion is the stored version before this save's increment, 4 in
                        // the example above; added rows send 0. Deleted rows arrive here as
                        // Modified, so they carry their stored version too.
                        int? expectedVersion = versionProperty is null ? null : Convert.ToInt32(entry.Property(versionProperty.Name).OriginalValue ?? 0);
                        // Operation is "Delete" whenever the current IsDeleted is true, including
                        // edits to a row already soft-deleted. OrganizationId falls back from the
                        // current value to the original, then to
                        // SyncMutationContext.CurrentOrganizationId for the three tables in
                        // CanInheritMutationOrganization, then to a linked row's organization.
                        // PayloadJson is serialized after stamping, so it carries the new
                        // timestamps and Version.
                        var baselineMessage = new SyncOutboxMessageEntity
                        {
                            TableName = tableName,
                            Operation = GetBoolProperty(entry, "IsDeleted", false) ? "Delete" : "UpsertTable",
                            OrganizationId = GetStringProperty(entry, "OrganizationId", false)
                                ?? GetStringProperty(entry, "OrganizationId", true)
                                ?? (CanInheritMutationOrganization(tableName) ? SyncMutationContext.CurrentOrganizationId : null)
                                ?? GetLinkedOrganizationId(entry),
                            SourceView = SyncMutationContext.CurrentView,
                            RecordId = recordId.ToString()!,
                            PayloadJson = SerializeSyncRecord(entry),
                            ExpectedVersion = entry.State == EntityState.Added ? 0 : expectedVersion,
                            OccurredUtc = now
                        };
                        // The baseline capture is handed the message before it joins the outbox,
                        // and new rows also record their creation through
                        // FinancialQueueProvenance.
                        SyncServerBaselineStore.CaptureForNewCommand(this, baselineMessage);
                        SyncOutboxMessages.Add(baselineMessage);
                        if (entry.State == EntityState.Added)
                        {
                            FinancialQueueProvenance.RecordNewCreation(this, baselineMessage);
                        }
                    }
                }
            }

            // Table states are updated once per touched table after the loop, not once per row.
            if (touchedTables.Count > 0)
            {
                UpdateSyncTableStates(touchedTables, revision);
            }
        }

        /// <summary>
        /// Only these three tables may take the mutation context's organization when the row has
        /// none of its own.
        /// </summary>
        private static bool CanInheritMutationOrganization(string tableName) =>
            tableName == "Members" || tableName == "EmailAddresses" || tableName == "PhoneNumbers";

        /// <summary>
        /// A row that links a role, group, meeting, training session or maintenance task and has no
        /// organization of its own (a role's page access, a member's role or override, an
        /// organization role assignment, a group member, a meeting headcount or minutes revision, a
        /// training attendee, a task assignment) belongs to the organization of the row it links.
        /// </summary>
        private string? GetLinkedOrganizationId(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
        {
            // Link columns are tried in a fixed order and the first hit wins: a row with both a
            // RoleId and a GroupId gets the role's organization. A blank result becomes null.
            var organizationId = GetLinkedOrganizationId(entry, Roles, "RoleId")
                ?? GetLinkedOrganizationId(entry, Groups, "GroupId")
                ?? GetLinkedOrganizationId(entry, Meetings, "MeetingId")
                ?? GetLinkedOrganizationId(entry, TrainingSessions, "TrainingSessionId")
                ?? GetLinkedOrganizationId(entry, MaintenanceTasks, "MaintenanceTaskEntityId");
            return string.IsNullOrWhiteSpace(organizationId) ? null : organizationId;
        }

        /// <summary>
        /// Reads the link column from the entry as a string; an entry without that property yields
        /// null and the caller tries the next link. Tracked rows are checked first, so a parent
        /// added in the same save is found before it reaches the database. Otherwise one query
        /// reads the parent's OrganizationId untracked and past the soft-delete filter, so
        /// soft-deleted parents still resolve and no new entity joins the save.
        /// </summary>
        private string? GetLinkedOrganizationId<TLinked>(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, DbSet<TLinked> linked, string key)
            where TLinked : class
        {
            var id = GetStringProperty(entry, key, false);
            if (id is null) return null;
            // Equals compares against the string id, so a tracked parent matches only when its key
            // value is that same string.
            var local = linked.Local.FirstOrDefault(row => Equals(Entry(row).Property(key).CurrentValue, id));
            return local is not null ? GetStringProperty(Entry(local), "OrganizationId", false)
                : linked.AsNoTracking().IgnoreQueryFilters().Where(row => EF.Property<string>(row, key) == id).Select(row => EF.Property<string?>(row, "OrganizationId")).FirstOrDefault();
        }

        /// <summary>
        /// Adds one ChangeHistory row per added, modified or deleted record of the types in
        /// IsHistoryTracked. It runs before audit stamping, so snapshots show the values the caller
        /// set, and audit fields are left out of them anyway.
        /// </summary>
        private void CaptureChangeHistory(long now)
        {
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                if (!IsHistoryTracked(entry) || entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                {
                    continue;
                }

                // Records without a single-property key or without a key value get no history.
                var primaryKey = entry.Metadata.FindPrimaryKey()?.Properties.SingleOrDefault();
                var recordId = primaryKey is null
                    ? null
                    : entry.Property(primaryKey.Name).CurrentValue ?? entry.Property(primaryKey.Name).OriginalValue;
                if (recordId is null)
                {
                    continue;
                }
                // The member comes from the row's LastModifiedByUserId, else from the
                // "AuthMemberId" preference, which is empty when unset; if reading preferences
                // throws, it is null.
                var changedByMemberId = GetStringProperty(entry, "LastModifiedByUserId", false);
                if (string.IsNullOrWhiteSpace(changedByMemberId))
                {
                    try { changedByMemberId = Microsoft.Maui.Storage.Preferences.Default.Get("AuthMemberId", string.Empty); }
                    catch { changedByMemberId = null; }
                }
                // New rows with no known member get no history; updates and deletes are recorded
                // even without one.
                if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(changedByMemberId))
                {
                    continue;
                }

                // isDeletedAfter reads the original IsDeleted and isDeletedBefore the current one,
                // or true for a Deleted entry. Traced: original false and current true gives
                // "Deleted"; original true and current false gives "Restored"; an unchanged flag
                // gives "Updated".
                var isDeletedAfter = GetBoolProperty(entry, "IsDeleted", true);
                var isDeletedBefore = entry.State == EntityState.Deleted || GetBoolProperty(entry, "IsDeleted", false);
                var action = entry.State switch
                {
                    EntityState.Added => "Created",
                    EntityState.Deleted => "Deleted",
                    EntityState.Modified when isDeletedAfter && !isDeletedBefore => "Restored",
                    EntityState.Modified when !isDeletedAfter && isDeletedBefore => "Deleted",
                    _ => "Updated"
                };
                // The before snapshot holds original values and is null for new rows; the after
                // snapshot holds current values and is null for deletes.
                var before = entry.State == EntityState.Added ? null : SerializeSnapshot(entry, true);
                var after = entry.State == EntityState.Deleted ? null : SerializeSnapshot(entry, false);
                // At most six changed property names, audit fields excluded; added and deleted
                // rows list none.
                var changedProperties = entry.State == EntityState.Modified
                    ? entry.Properties
                        .Where(property => property.IsModified && !IsAuditMetadata(property.Metadata.Name))
                        .Select(property => property.Metadata.Name)
                        .Take(6)
                        .ToArray()
                    : [];
                // Removes "Entity" from the type name for the summary: an EmailAddressEntity
                // update of Email reads "Updated EmailAddress: Email", a creation just "Created
                // EmailAddress". EntityType keeps the full CLR name.
                var entityName = entry.Metadata.ClrType.Name.Replace("Entity", string.Empty, StringComparison.Ordinal);
                var summary = changedProperties.Length == 0
                    ? $"{action} {entityName}"
                    : $"{action} {entityName}: {string.Join(", ", changedProperties)}";

                // OrganizationId falls back from the current value to the original, so a row whose
                // organization was cleared is filed under the old one. Only "Updated" and
                // "Deleted" entries are marked restorable; creations and restorations are not.
                ChangeHistory.Add(new ChangeHistoryEntity
                {
                    OrganizationId = GetStringProperty(entry, "OrganizationId", false) ?? GetStringProperty(entry, "OrganizationId", true),
                    EntityType = entry.Metadata.ClrType.Name,
                    EntityId = recordId.ToString() ?? string.Empty,
                    Action = action,
                    Summary = summary,
                    BeforeJson = before,
                    AfterJson = after,
                    ChangedAtUtc = now,
                    ChangedByMemberId = changedByMemberId,
                    IsRestorable = action is "Updated" or "Deleted"
                });
            }
        }

        /// <summary>
        /// Member contact, membership and financial record types; other entities get no change
        /// history.
        /// </summary>
        private static bool IsHistoryTracked(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry) =>
            entry.Entity is MemberEntity
            or EmailAddressEntity
            or PhoneNumberEntity
            or OrganizationMembershipEntity
            or IncomeEntity
            or IncomeSplitFundAllocationEntity
            or BudgetExpenseEntity
            or ExpenseTransactionEntity
            or ExpenseVendorEntity
            or FinancialPeriodCloseEntity
            or FinancialAdjustmentEntity
            or BudgetItemEntity
            or BankAccountEntity
            or BankStatementCycleEntity
            or BankStatementImportSessionEntity
            or DepositBatchEntity
            or DepositBatchAllocationEntity;

        /// <summary>
        /// Serializes a name-to-value map of either original or current values, audit fields left
        /// out, as one JSON object.
        /// </summary>
        private static string SerializeSnapshot(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, bool useOriginal)
        {
            var values = entry.Properties
                .Where(property => !IsAuditMetadata(property.Metadata.Name))
                .ToDictionary(
                    property => property.Metadata.Name,
                    property => useOriginal ? property.OriginalValue : property.CurrentValue,
                    StringComparer.Ordinal);
            return System.Text.Json.JsonSerializer.Serialize(values);
        }

        /// <summary>
        /// Unlike the history snapshot, the sync payload keeps every mapped property, audit fields
        /// included, and always uses current values.
        /// </summary>
        private static string SerializeSyncRecord(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
        {
            var values = entry.Properties.ToDictionary(
                property => property.Metadata.Name,
                property => property.CurrentValue,
                StringComparer.Ordinal);
            return System.Text.Json.JsonSerializer.Serialize(values);
        }

        // SQLite EF test contexts may be connected to empty databases or the
        // pre-SyncOutbox baseline schema. Normal updates only write the queue
        // once the PayloadJson and SourceView columns are present.
        private bool SupportsRecordSyncOutbox()
        {
            // Probed once per context and then cached. Non-relational providers skip the probe and
            // always report true.
            if (_supportsRecordSyncOutbox is not null)
            {
                return _supportsRecordSyncOutbox.Value;
            }
            if (!Database.IsRelational())
            {
                _supportsRecordSyncOutbox = true;
                return true;
            }
            var connection = Database.GetDbConnection();
            var closeConnection = connection.State != System.Data.ConnectionState.Open;
            try
            {
                if (closeConnection)
                {
                    connection.Open();
                }
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('SyncOutboxMessages') WHERE name IN ('PayloadJson', 'SourceView')";
                _supportsRecordSyncOutbox = Convert.ToInt32(command.ExecuteScalar() ?? 0) == 2;
            }
            catch
            {
                _supportsRecordSyncOutbox = false;
            }
            finally
            {
                if (closeConnection)
                {
                    connection.Close();
                }
            }
            return _supportsRecordSyncOutbox.Value;
        }

        /// <summary>
        /// Audit field names kept out of history snapshots and changed-property lists.
        /// </summary>
        private static bool IsAuditMetadata(string name) =>
            name is "CreatedAtUtc" or "UpdatedAtUtc" or "DeletedAtUtc" or "ServerUpdatedAtUtc" or "Version" or "Lamport" or "LastModifiedByDeviceId" or "LastModifiedByUserId";

        /// <summary>
        /// Null when the entity type has no such property or its value is null; otherwise the
        /// value's ToString().
        /// </summary>
        private static string? GetStringProperty(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, string name, bool useOriginal)
        {
            var property = entry.Metadata.FindProperty(name);
            if (property is null)
            {
                return null;
            }
            var value = useOriginal ? entry.Property(name).OriginalValue : entry.Property(name).CurrentValue;
            return value?.ToString();
        }

        /// <summary>
        /// False when the property is missing, null or not a bool.
        /// </summary>
        private static bool GetBoolProperty(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, string name, bool useOriginal)
        {
            var property = entry.Metadata.FindProperty(name);
            if (property is null)
            {
                return false;
            }

            var value = useOriginal ? entry.Property(name).OriginalValue : entry.Property(name).CurrentValue;
            return value is bool boolValue && boolValue;
        }

        /// <summary>
        /// Creates or updates one SyncTableState per touched table, skipping blank names.
        /// </summary>
        private void UpdateSyncTableStates(IReadOnlyDictionary<string, string> touchedTables, long revision)
        {
            foreach (var (tableName, updatedBy) in touchedTables)
            {
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    continue;
                }

                // The tracked copy is searched first, case-insensitively, then Find by table name,
                // which checks the tracker and then the database.
                var state = SyncTableStates.Local.FirstOrDefault(s => s.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                    ?? SyncTableStates.Find(tableName);
                if (state is null)
                {
                    state = new SyncTableStateEntity { TableName = tableName, CreatedUtc = revision };
                    SyncTableStates.Add(state);
                }

                // A state row stored with CreatedUtc 0 takes the first revision that touches it.
                if (state.CreatedUtc == 0)
                {
                    state.CreatedUtc = revision;
                }
                // UpdatedUtc always moves forward: stored 1000 with revision 900 gives 1001, so
                // two saves in the same millisecond or a clock set back still give rising,
                // distinct values.
                state.UpdatedUtc = Math.Max(revision, state.UpdatedUtc + 1);
                // The updater is written only when known, so an unknown one keeps the previous
                // value.
                if (!string.IsNullOrWhiteSpace(updatedBy))
                {
                    state.UpdatedBy = updatedBy;
                }
            }
        }

        /// <summary>
        /// Tries LastModifiedByUserId, then LastModifiedByDeviceId, then UpdatedBy. The first
        /// property that exists decides: if it holds null or a non-string, null is returned without
        /// trying the next.
        /// </summary>
        private static string? GetUpdatedBy(object entity)
        {
            if (TryGetProperty(entity, "LastModifiedByUserId", out var lastMemberProperty)
                && lastMemberProperty is not null)
            {
                return lastMemberProperty.GetValue(entity) as string;
            }

            if (TryGetProperty(entity, "LastModifiedByDeviceId", out var lastModifiedProperty)
                && lastModifiedProperty is not null)
            {
                return lastModifiedProperty.GetValue(entity) as string;
            }

            if (TryGetProperty(entity, "UpdatedBy", out var updatedByProperty) && updatedByProperty is not null)
            {
                return updatedByProperty.GetValue(entity) as string;
            }

            return null;
        }

        /// <summary>
        /// Lookup is case-insensitive over public instance properties, so the audit names match
        /// properties whatever their casing.
        /// </summary>
        private static bool TryGetProperty(object entity, string name, out System.Reflection.PropertyInfo? propertyInfo)
        {
            propertyInfo = entity.GetType().GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return propertyInfo is not null;
        }

        /// <summary>
        /// Long properties take the value as is, int properties take it cast to int, and other
        /// types are left alone.
        /// </summary>
        private static void SetLongProperty(object entity, string name, long value, bool allowOverwrite)
        {
            if (!TryGetProperty(entity, name, out var propertyInfo) || propertyInfo is null)
            {
                return;
            }

            // Both zero checks are needed because a boxed long 0 does not equal a boxed int 0;
            // with allowOverwrite false, only null or zero is overwritten.
            var current = propertyInfo.GetValue(entity);
            if (!allowOverwrite && current is not null && !Equals(current, 0L) && !Equals(current, 0))
            {
                return;
            }

            if (propertyInfo.PropertyType == typeof(long) || propertyInfo.PropertyType == typeof(long?))
            {
                propertyInfo.SetValue(entity, value);
            }
            else if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
            {
                propertyInfo.SetValue(entity, (int)value);
            }
        }

        /// <summary>
        /// Only bool and bool? properties are written.
        /// </summary>
        private static void SetBoolProperty(object entity, string name, bool value, bool allowOverwrite)
        {
            if (!TryGetProperty(entity, name, out var propertyInfo) || propertyInfo is null)
            {
                return;
            }

            var current = propertyInfo.GetValue(entity);
            // With allowOverwrite false only a null bool? is filled, since a plain bool is never
            // null.
            if (!allowOverwrite && current is not null)
            {
                return;
            }

            if (propertyInfo.PropertyType == typeof(bool) || propertyInfo.PropertyType == typeof(bool?))
            {
                propertyInfo.SetValue(entity, value);
            }
        }

        /// <summary>
        /// Adds one to an int or long value and writes it back converted to the property's type;
        /// properties of other types are left unchanged.
        /// </summary>
        private static void IncrementIntProperty(object entity, string name)
        {
            if (!TryGetProperty(entity, name, out var propertyInfo) || propertyInfo is null)
            {
                return;
            }

            var current = propertyInfo.GetValue(entity);
            // An int 4 becomes 5; a null int? or a value of any other type becomes 1.
            var next = current switch
            {
                int current32 => current32 + 1,
                long current64 => current64 + 1L,
                _ => 1L
            };

            if (propertyInfo.PropertyType == typeof(long) || propertyInfo.PropertyType == typeof(long?))
            {
                propertyInfo.SetValue(entity, Convert.ToInt64(next));
            }
            else if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
            {
                propertyInfo.SetValue(entity, Convert.ToInt32(next));
            }
        }
    }
}
