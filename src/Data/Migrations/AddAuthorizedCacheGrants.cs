/*
 * Describes to Entity Framework Core the full SQLite schema model that this migration targets. It
 * covers every entity type, each column's SQLite storage type and nullability, keys, indexes, view
 * mappings, one owned address type, and every foreign key with its delete rule. BuildTargetModel
 * works in two passes. The first run of Entity calls declares each entity's properties, key,
 * indexes and table or view. A later run reopens entities by the same names and adds only
 * relationships and navigations, so each foreign key refers to columns and keys already declared.
 * Most tables repeat one block of bookkeeping columns: integer timestamps, a soft-delete flag,
 * Lamport, Version and last-modifier ids.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations;

/// <inheritdoc />
public partial class AddAuthorizedCacheGrants : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Records the EF Core tooling version as a model annotation. It adds no table or column
        // and changes nothing in the database file.
        modelBuilder
            .HasAnnotation("ProductVersion", "9.0.11");

        // Keyless read model: no HasKey is declared, so EF Core can query these rows but cannot
        // track, insert, update or delete them. All eight string columns are marked required, and
        // none of them is indexed by this model.
        modelBuilder.Entity("CharitySync.Data.Entities.AccessRequestDataViewEntity", b =>
        {
            b.Property<string>("EmailAddress")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("FirstName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("LastName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("ViewName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("ViewNameId")
                .IsRequired()
                .HasColumnType("TEXT");

            // Mapping to no table and then to a view means migrations emit no CREATE TABLE for
            // this entity. Queries read from the database object named AccessRequestDataView,
            // which has to exist by the time the entity is queried.
            b.ToTable((string)null);

            b.ToView("AccessRequestDataView", (string)null);
        });

        // Links a member to a meeting within an organization. MemberId and OrganizationId get
        // foreign keys in the relationship pass below, but MeetingId gets none, so the database
        // accepts a MeetingId that matches no Meetings row.
        modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
        {
            // The primary key is a string stored as TEXT with no value generation configured, so
            // each row needs a unique id assigned before insert. The same holds for every string
            // key in this model.
            b.Property<string>("AttendanceRecordId")
                .HasColumnType("TEXT");

            // CreatedAtUtc, DeletedAtUtc, UpdatedAtUtc and ServerUpdatedAtUtc are nullable 64-bit
            // integers rather than DateTime, so SQLite compares and sorts them numerically. This
            // model does not fix their unit. The same shared block recurs on most entities below.
            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // SQLite has no boolean type, so bool flags are stored as INTEGER 0 or 1. The filtered
            // unique indexes further down test IsDeleted = 0 against exactly this storage. Setting
            // the flag removes nothing, so the delete rules in the relationship pass act only on
            // rows that are physically deleted.
            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            // Lamport and Version are nullable 32-bit integers with no default, index or
            // concurrency token in this model. Nothing here makes the database set, bump or
            // compare them.
            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            // The last-modifier device and user ids are free TEXT with no foreign key, so they
            // need not match any Members row. They stay as written after that member is deleted.
            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MeetingId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            // Present is an int, not a bool, so the column can hold any integer. The model sets no
            // range on it.
            b.Property<int>("Present")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("AttendanceRecordId");

            // Each foreign-key column here gets its own index, MemberId here and OrganizationId
            // next. Cascade deletes and per-member or per-organization lookups can then find rows
            // without scanning the table. MeetingId has no foreign key and no index.
            b.HasIndex("MemberId");

            b.HasIndex("OrganizationId");

            b.ToTable("AttendanceRecords", (string)null);
        });

        // A bank account belongs to one organization through a required, cascading foreign key.
        // Its name is unique within that organization, and its statement cycles and expenses point
        // back to it by BankAccountId.
        modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
        {
            b.Property<string>("BankAccountId")
                .HasColumnType("TEXT");

            b.Property<string>("AccountName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("AccountType")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("BankName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            // IsPrimary is a plain bool. No index or check stops several accounts in one
            // organization from all being marked primary.
            b.Property<bool>("IsPrimary")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // ValueGeneratedOnAdd with a database default means an insert whose OrganizationId is
            // left null omits the column, and SQLite fills in the fixed default string. An
            // explicitly set id is sent as is. The column is NOT NULL, so the default is what lets
            // such inserts succeed. The same pattern recurs on several tables below.
            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("BankAccountId");

            // Unique over (OrganizationId, AccountName) with no IsDeleted filter, so a
            // soft-deleted account keeps its name taken. With "Checking" soft-deleted in
            // organization A, inserting another "Checking" in A still violates the index, while
            // "Checking" in organization B is accepted. The index is created under the explicit
            // name given here.
            b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                .IsUnique();

            b.ToTable("BankAccounts", (string)null);
        });

        // A statement cycle belongs to an organization and optionally to a bank account.
        // BankAccountId is nullable but its relationship cascades. Hard-deleting an account
        // therefore deletes the cycles that point to it, and cycles whose BankAccountId is null
        // are not touched.
        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
        {
            b.Property<string>("BankStatementCycleId")
                .HasColumnType("TEXT");

            b.Property<string>("BankAccountId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            // The SQLite provider stores DateTime as TEXT in a fixed year-first format, so string
            // order in SQL follows time order. The text carries no time zone or DateTime kind, so
            // a value read back does not remember whether it was UTC or local.
            b.Property<DateTime>("CycleDate")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // SQLite has no exact decimal type, so decimal amounts are kept as TEXT to preserve
            // their digits. Any comparison or sort that SQLite itself performs on these columns is
            // textual: "10.00" sorts before "9.50" because '1' precedes '9'.
            b.Property<decimal>("InterestEarned")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<decimal>("StatementTotal")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("BankStatementCycleId");

            b.HasIndex("BankAccountId");

            b.HasIndex("OrganizationId");

            b.ToTable("BankStatementCycles", (string)null);
        });

        // Link rows tie one income row to one statement cycle. Both foreign keys are required and
        // cascade, so a link disappears when either side is hard-deleted. No unique index covers
        // the pair, so the same income can be linked to the same cycle twice.
        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementIncomeXrefEntity", b =>
        {
            b.Property<string>("BankStatementIncomeXrefId")
                .HasColumnType("TEXT");

            b.Property<string>("BankStatementCycleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("IncomeId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // OrganizationId carries the same database default as on BankAccounts, but this entity
            // gets no organization foreign key below. The value is not checked against
            // Organizations, and an organization delete reaches these rows only through the
            // cascades from their cycle or income.
            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("BankStatementIncomeXrefId");

            // Both link columns are indexed, so cascading deletes from either BankStatementCycles
            // or Income find the matching links without a full scan.
            b.HasIndex("BankStatementCycleId");

            b.HasIndex("IncomeId");

            b.ToTable("BankStatementIncomeXrefs", (string)null);
        });

        // Stores one response under ResponseId, with its value as required TEXT rather than a
        // bool, so the schema does not limit it to true and false. The table has no
        // OrganizationId, no index beyond the key and no relationships.
        modelBuilder.Entity("CharitySync.Data.Entities.BooleanResponseEntity", b =>
        {
            b.Property<string>("ResponseId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("ResponseValue")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("ResponseId");

            b.ToTable("BooleanResponses", (string)null);
        });

        // A named budget category that belongs to one organization through a required, cascading
        // foreign key. No unique index, so two categories in one organization may share a name.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetCategoryEntity", b =>
        {
            b.Property<string>("BudgetCategoryId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // HasColumnName repeats the property name, so the column is Name whether or not this
            // line is present.
            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("Name");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("BudgetCategoryId");

            b.HasIndex("OrganizationId");

            b.ToTable("BudgetCategories", (string)null);
        });

        // An expense may point at a bank account, a budget category and a budget item. Besides
        // OrganizationId, only BankAccountId has a foreign key, and it is set to null when its
        // account is hard-deleted. BudgetCategoryId and BudgetItemId are unchecked TEXT.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
        {
            b.Property<string>("BudgetExpenseId")
                .HasColumnType("TEXT");

            b.Property<decimal>("Amount")
                .HasColumnType("TEXT");

            b.Property<string>("BankAccountId")
                .HasColumnType("TEXT");

            b.Property<string>("BudgetCategoryId")
                .HasColumnType("TEXT");

            b.Property<string>("BudgetItemId")
                .HasColumnType("TEXT");

            // Cleared has a database default of false. With ValueGeneratedOnAdd, EF Core leaves a
            // bool holding its CLR default false out of the INSERT, and SQLite writes the default
            // false instead. Both paths store 0; only true is sent explicitly.
            b.Property<bool>("Cleared")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(false);

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("DateOccurred")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDesignated")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Memo")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Vendor")
                .HasColumnType("TEXT");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("BudgetExpenseId");

            b.HasIndex("BankAccountId");

            // The composite index on (OrganizationId, DateOccurred) serves queries that filter by
            // organization and then range or sort by date. The text date format keeps that range
            // in time order. A query on DateOccurred alone cannot seek with it, because
            // OrganizationId leads.
            b.HasIndex("OrganizationId", "DateOccurred");

            b.ToTable("BudgetExpenses", (string)null);
        });

        // A yearly budget line with twelve month amounts, Jan to Dec, plus BudgetAnnualAmount and
        // ExpenseYTD, all decimals kept as TEXT. The schema does not tie the annual amount to the
        // sum of the months. Category is required text, while BudgetCategoryId is optional and has
        // no foreign key.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
        {
            b.Property<string>("BudgetItemId")
                .HasColumnType("TEXT");

            b.Property<decimal>("Apr")
                .HasColumnType("TEXT");

            b.Property<decimal>("Aug")
                .HasColumnType("TEXT");

            b.Property<decimal>("BudgetAnnualAmount")
                .HasColumnType("TEXT");

            b.Property<string>("BudgetCategoryId")
                .HasColumnType("TEXT");

            b.Property<string>("Category")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<decimal>("Dec")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<decimal>("ExpenseYTD")
                .HasColumnType("TEXT");

            b.Property<decimal>("Feb")
                .HasColumnType("TEXT");

            b.Property<string>("FrequencyPaid")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<decimal>("Jan")
                .HasColumnType("TEXT");

            b.Property<decimal>("Jul")
                .HasColumnType("TEXT");

            b.Property<decimal>("Jun")
                .HasColumnType("TEXT");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<decimal>("Mar")
                .HasColumnType("TEXT");

            b.Property<decimal>("May")
                .HasColumnType("TEXT");

            b.Property<decimal>("Nov")
                .HasColumnType("TEXT");

            b.Property<decimal>("Oct")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<decimal>("Sep")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.Property<int>("Year")
                .HasColumnType("INTEGER");

            b.HasKey("BudgetItemId");

            // Serves lookups by organization and year. The index is not unique, so any number of
            // items can share an organization and year.
            b.HasIndex("OrganizationId", "Year");

            b.ToTable("BudgetItems", (string)null);
        });

        // Audit rows record an action on an entity, with an optional JSON snapshot before and
        // after and a required summary. The table has none of the shared bookkeeping columns and
        // no foreign keys, so entries remain when the entity, member or organization they name is
        // deleted.
        modelBuilder.Entity("CharitySync.Data.Entities.ChangeHistoryEntity", b =>
        {
            b.Property<string>("ChangeHistoryId")
                .HasColumnType("TEXT");

            b.Property<string>("Action")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("AfterJson")
                .HasColumnType("TEXT");

            b.Property<string>("BeforeJson")
                .HasColumnType("TEXT");

            // Unlike the shared timestamps, ChangedAtUtc is a non-nullable integer, so every entry
            // carries one. It is the second column of the (OrganizationId, ChangedAtUtc) index
            // below.
            b.Property<long>("ChangedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("ChangedByMemberId")
                .HasColumnType("TEXT");

            b.Property<string>("EntityId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("EntityType")
                .IsRequired()
                .HasColumnType("TEXT");

            // IsRestorable, RestoredAtUtc and RestoredByMemberId describe restoration. The
            // database enforces no relation among them, and RestoredByMemberId is not checked
            // against Members.
            b.Property<bool>("IsRestorable")
                .HasColumnType("INTEGER");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("RestoredAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("RestoredByMemberId")
                .HasColumnType("TEXT");

            b.Property<string>("Summary")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("ChangeHistoryId");

            // Fetches one entity's history by type and id. EntityType leads, so a query on
            // EntityId alone cannot seek with this index.
            b.HasIndex("EntityType", "EntityId");

            // Lists an organization's history in ChangedAtUtc order. Rows with a null
            // OrganizationId group together at the front, since SQLite sorts nulls first.
            b.HasIndex("OrganizationId", "ChangedAtUtc");

            b.ToTable("ChangeHistory", (string)null);
        });

        // Keyless, view-mapped read model with three columns. SendNotification here is a bool,
        // while the SendNotification columns on EmailAddresses and PhoneNumbers are ints.
        modelBuilder.Entity("CharitySync.Data.Entities.DistinctPhoneNumbersEntity", b =>
        {
            b.Property<string>("PhoneNumber")
                .HasColumnType("TEXT");

            b.Property<bool>("SendNotification")
                .HasColumnType("INTEGER");

            b.Property<string>("TypeOfPhone")
                .HasColumnType("TEXT");

            // No table mapping, so migrations create nothing for this entity, and queries read the
            // database view named DistinctPhoneNumbers.
            b.ToTable((string)null);

            b.ToView("DistinctPhoneNumbers", (string)null);
        });

        // A named donor type whose OrganizationId is optional. Rows with a value cascade away with
        // their organization, and rows left null belong to no organization and survive any
        // organization delete.
        modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
        {
            b.Property<string>("DonorTypeId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            // Income rows and financial defaults refer to donor types by id. Only
            // OrganizationFinancialDefaults declares a foreign key for this, while
            // Income.DonorTypeId stays unchecked text.
            b.HasKey("DonorTypeId");

            b.HasIndex("OrganizationId");

            b.ToTable("DonorTypes", (string)null);
        });

        // Email addresses belong to one member through a required, cascading foreign key, with
        // navigations on both sides declared in the relationship pass.
        modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
        {
            b.Property<string>("EmailAddressId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // The Email property maps to column EmailAddress, and IsPrimary below maps to
            // IsPrimaryEmail. Raw SQL and database views see those column names, not the property
            // names.
            b.Property<string>("Email")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("EmailAddress");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            // IsPrimary and SendNotification are ints rather than bools. The schema neither limits
            // them to 0 and 1 nor keeps a member to a single primary address.
            b.Property<int>("IsPrimary")
                .HasColumnType("INTEGER")
                .HasColumnName("IsPrimaryEmail");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<int>("SendNotification")
                .HasColumnType("INTEGER")
                .HasColumnName("SendNotification");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("EmailAddressId");

            b.HasIndex("MemberId");

            b.ToTable("EmailAddresses", (string)null);
        });

        // An event definition keeps its recurrence as free text fields (CronExpression,
        // RecurrenceType, RecurrenceSummary) plus an optional EventDate. The schema does not check
        // that a cron expression parses or that any of these is filled in.
        modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
        {
            b.Property<string>("EventDefinitionId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("CronExpression")
                .HasColumnType("TEXT");

            // DefaultDurationMinutes is a required int with no range rule. Zero and negative
            // durations are accepted by the database.
            b.Property<int>("DefaultDurationMinutes")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("EventDate")
                .HasColumnType("TEXT");

            b.Property<bool>("IsAllDay")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RecurrenceSummary")
                .HasColumnType("TEXT");

            b.Property<string>("RecurrenceType")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("EventDefinitionId");

            b.HasIndex("OrganizationId");

            b.ToTable("EventDefinitions", (string)null);
        });

        // Concrete occurrences of an event definition. Each instance must reference an
        // EventDefinitions row and is deleted with it or with its organization.
        modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
        {
            b.Property<string>("EventInstanceId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("End")
                .HasColumnType("TEXT");

            b.Property<string>("EventDefinitionId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsAllDay")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("Start")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            // Year is a separate int column, so nothing in the database keeps it equal to Start's
            // year or requires End to fall after Start.
            b.Property<int>("Year")
                .HasColumnType("INTEGER");

            b.HasKey("EventInstanceId");

            b.HasIndex("EventDefinitionId");

            b.HasIndex("OrganizationId");

            b.ToTable("EventInstances", (string)null);
        });

        // Names a selected fund and two converted fund ids, each with a decimal percentage. None
        // of the three fund ids has a foreign key, and no check makes the percentages add up: 60
        // and 40, or 60 and 60, are stored alike.
        modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
        {
            b.Property<string>("FundAllocationPercentageId")
                .HasColumnType("TEXT");

            b.Property<decimal>("ConvertedFund1Percentage")
                .HasColumnType("TEXT");

            b.Property<decimal>("ConvertedFund2Percentage")
                .HasColumnType("TEXT");

            b.Property<string>("ConvertedFundId1")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("ConvertedFundId2")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("SelectedFundId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("FundAllocationPercentageId");

            b.HasIndex("OrganizationId");

            b.ToTable("FundAllocationPercentages", (string)null);
        });

        // A fund belongs to exactly one organization through a required, cascading foreign key.
        // The Restrict rules from IncomeSplitFundAllocation below block hard-deleting any fund an
        // allocation row references.
        modelBuilder.Entity("CharitySync.Data.Entities.FundEntity", b =>
        {
            b.Property<string>("FundId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("FundId");

            b.HasIndex("OrganizationId");

            b.ToTable("Funds", (string)null);
        });

        // All address fields except GroupAddress2 are required. OrganizationId is nullable and,
        // per the relationship pass, is set to null rather than cascaded, so groups outlive a
        // hard-deleted organization.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
        {
            b.Property<string>("GroupId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupAddress1")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupAddress2")
                .HasColumnType("TEXT");

            b.Property<string>("GroupCity")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupDescription")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupState")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupZip")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupId");

            b.HasIndex("OrganizationId");

            b.ToTable("Groups", (string)null);
        });

        // Assigns a member a role within a group. Only MemberId has a foreign key and index, with
        // cascade. GroupId and RoleId are required text that the database does not check against
        // Groups or Roles.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
        {
            b.Property<string>("GroupMemberRoleId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupMemberRoleId");

            b.HasIndex("MemberId");

            b.ToTable("GroupMemberRoles", (string)null);
        });

        // Phone numbers for a group. GroupId is required but has no foreign key or index. The
        // indexed and constrained column is OrganizationId.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
        {
            b.Property<string>("GroupPhoneNumberId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("GroupPhoneNumber")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupPhoneNumberId");

            b.HasIndex("OrganizationId");

            b.ToTable("GroupPhoneNumbers", (string)null);
        });

        // Links a member to a group. Only MemberId is constrained and indexed, and no unique index
        // stops the same member from being linked to a group twice.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupToMemberXrefEntity", b =>
        {
            b.Property<string>("GroupToMemberXrefId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupToMemberXrefId");

            b.HasIndex("MemberId");

            b.ToTable("GroupToMemberXrefs", (string)null);
        });

        // Households belong to one organization, and their names are unique per organization among
        // live rows only.
        modelBuilder.Entity("CharitySync.Data.Entities.HouseholdEntity", b =>
        {
            b.Property<string>("HouseholdId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("HouseholdId");

            // Filtered unique index. While a live "Smith" household exists in an organization,
            // inserting another live "Smith" there violates the index. Once the first is
            // soft-deleted (IsDeleted = 1) it drops out of the index and a new "Smith" is
            // accepted. Restoring the old row while the new one is live would then violate the
            // index.
            b.HasIndex("OrganizationId", "Name")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("Households", (string)null);
        });

        // An income row records a donation's amount and dates plus references to bank account,
        // donor, donor type, fund, income type and payment method. Only DonorId and OrganizationId
        // get foreign keys. The other reference ids are text the database does not check.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
        {
            b.Property<string>("IncomeId")
                .HasColumnType("TEXT");

            b.Property<decimal>("Amount")
                .HasColumnType("TEXT");

            // BankAccountId is required here, unlike on BudgetExpenses, yet it has no foreign key.
            // A hard-deleted bank account leaves income rows pointing at a missing id.
            b.Property<string>("BankAccountId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("Cleared")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(false);

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // DepositDate is nullable while DonationDate is required. A donation can be recorded
            // before it is deposited, and no rule orders the two dates.
            b.Property<DateTime?>("DepositDate")
                .HasColumnType("TEXT");

            b.Property<DateTime>("DonationDate")
                .HasColumnType("TEXT");

            b.Property<string>("DonorId")
                .HasColumnType("TEXT");

            b.Property<string>("DonorTypeId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("FundId")
                .HasColumnType("TEXT");

            b.Property<string>("InKind")
                .HasColumnType("TEXT");

            b.Property<string>("IncomeTypeId")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("PaymentMethodId")
                .IsRequired()
                .HasColumnType("TEXT");

            // Restriction follows the same default-false pattern as Cleared: false is left out of
            // the INSERT and supplied by the database, and only true is sent.
            b.Property<bool>("Restriction")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(false);

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("TransactionId")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("IncomeId");

            // DonorId is indexed for per-donor lookups and for the SetNull step when a member is
            // hard-deleted.
            b.HasIndex("DonorId");

            b.HasIndex("OrganizationId");

            b.ToTable("Income", (string)null);
        });

        // Keyless read model exposing income columns next to name columns such as BankAccountName,
        // DonorFullName and FundName, plus split columns. Only IncomeId, DonorTypeId and
        // PaymentMethodId are required. With no key, rows are read-only to EF Core, and nothing in
        // the model requires IncomeId to be unique across rows.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeModelViewEntity", b =>
        {
            b.Property<decimal>("Amount")
                .HasColumnType("TEXT");

            b.Property<string>("BankAccountId")
                .HasColumnType("TEXT");

            b.Property<string>("BankAccountName")
                .HasColumnType("TEXT");

            b.Property<bool>("Cleared")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("DepositDate")
                .HasColumnType("TEXT");

            b.Property<DateTime>("DonationDate")
                .HasColumnType("TEXT");

            b.Property<string>("DonorFullName")
                .HasColumnType("TEXT");

            b.Property<string>("DonorId")
                .HasColumnType("TEXT");

            b.Property<string>("DonorTypeId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("DonorTypeName")
                .HasColumnType("TEXT");

            b.Property<string>("FundId")
                .HasColumnType("TEXT");

            b.Property<string>("FundName")
                .HasColumnType("TEXT");

            b.Property<bool>("HasSplitDiscrepancy")
                .HasColumnType("INTEGER");

            b.Property<string>("InKind")
                .HasColumnType("TEXT");

            b.Property<string>("IncomeId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("IncomeTypeId")
                .HasColumnType("TEXT");

            b.Property<string>("IncomeTypeName")
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("PaymentMethodId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("PaymentMethodName")
                .HasColumnType("TEXT");

            b.Property<bool>("Restriction")
                .HasColumnType("INTEGER");

            // SplitPosition and SplitRowCount below are non-nullable ints, so materializing a view
            // row where either is NULL throws. SplitGroupId and SplitOriginalTotal may be null.
            b.Property<string>("SplitGroupId")
                .HasColumnType("TEXT");

            b.Property<decimal?>("SplitOriginalTotal")
                .HasColumnType("TEXT");

            b.Property<int>("SplitPosition")
                .HasColumnType("INTEGER");

            b.Property<int>("SplitRowCount")
                .HasColumnType("INTEGER");

            b.Property<string>("TransactionId")
                .HasColumnType("TEXT");

            // No table mapping, so migrations leave IncomeModelView alone, and queries run against
            // the database view of that name.
            b.ToTable((string)null);

            b.ToView("IncomeModelView", (string)null);
        });

        // Records how one income (IncomeId1), and optionally a second (IncomeId2), is split across
        // funds. It holds original fund and amount pairs, optional override pairs and totals, and
        // a required selected fund. Every relationship on this entity uses Restrict.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
        {
            b.Property<string>("IncomeSplitFundAllocationEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("IncomeId1")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("IncomeId2")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // OrganizationId has the shared database default but no foreign key or index on this
            // table, so it is not checked against Organizations.
            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            // The schema does not check that OriginalAmount1 plus OriginalAmount2 equals
            // OriginalTotalAmount. For example, 70 + 30 against a total of 100 and 70 + 20 against
            // 100 are both stored. The override amounts and OverrideTotalAmount are likewise
            // unchecked.
            b.Property<decimal>("OriginalAmount1")
                .HasColumnType("TEXT");

            b.Property<decimal?>("OriginalAmount2")
                .HasColumnType("TEXT");

            b.Property<string>("OriginalFundId1")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OriginalFundId2")
                .HasColumnType("TEXT");

            b.Property<decimal>("OriginalTotalAmount")
                .HasColumnType("TEXT");

            b.Property<decimal?>("OverrideAmount1")
                .HasColumnType("TEXT");

            b.Property<decimal?>("OverrideAmount2")
                .HasColumnType("TEXT");

            b.Property<string>("OverrideFundId1")
                .HasColumnType("TEXT");

            b.Property<string>("OverrideFundId2")
                .HasColumnType("TEXT");

            b.Property<decimal?>("OverrideTotalAmount")
                .HasColumnType("TEXT");

            b.Property<string>("SelectedFundId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("IncomeSplitFundAllocationEntityId");

            // Each of the seven foreign-key columns has its own index, so the Restrict checks run
            // on deleting an income or fund can find referencing rows without a table scan.
            b.HasIndex("IncomeId1");

            b.HasIndex("IncomeId2");

            b.HasIndex("OriginalFundId1");

            b.HasIndex("OriginalFundId2");

            b.HasIndex("OverrideFundId1");

            b.HasIndex("OverrideFundId2");

            b.HasIndex("SelectedFundId");

            b.ToTable("IncomeSplitFundAllocation", (string)null);
        });

        // Income types follow the same shape as donor types: OrganizationId is optional, rows with
        // a value cascade with their organization, and rows left null belong to none.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
        {
            b.Property<string>("IncomeTypeId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("IncomeTypeId");

            b.HasIndex("OrganizationId");

            b.ToTable("IncomeTypes", (string)null);
        });

        // Job rows for a member in an organization, with a text Status, a required CreatedUtc and
        // an optional ProcessedUtc. There are no bookkeeping columns, foreign keys or secondary
        // indexes, so finding jobs by status or member scans the table.
        modelBuilder.Entity("CharitySync.Data.Entities.LocalCleanupJobEntity", b =>
        {
            b.Property<string>("LocalCleanupJobId")
                .HasColumnType("TEXT");

            b.Property<long>("CreatedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("Notes")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ProcessedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Status")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("LocalCleanupJobId");

            b.ToTable("LocalCleanupJobs", (string)null);
        });

        // Maintenance areas are keyed by MaintenanceAreaEntityId. OrganizationId has the shared
        // database default but no foreign key or index, and tasks refer here through a SetNull
        // relationship.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceAreaEntity", b =>
        {
            b.Property<string>("MaintenanceAreaEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MaintenanceAreaEntityId");

            b.ToTable("MaintenanceAreas", (string)null);
        });

        // Assigns a member to a maintenance task. Both foreign keys are required and cascade, so
        // the assignment goes when either the task or the member is hard-deleted. No unique index
        // stops duplicate assignments.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
        {
            b.Property<string>("MaintenanceTaskAssignmentEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MaintenanceTaskEntityId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MaintenanceTaskAssignmentEntityId");

            b.HasIndex("MaintenanceTaskEntityId");

            b.HasIndex("MemberId");

            b.ToTable("MaintenanceTaskAssignments", (string)null);
        });

        // A maintenance task may refer to a group, an area, a type and a submitting member. Each
        // of the four references is optional and set to null when its target is hard-deleted, so
        // the task itself remains.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
        {
            b.Property<string>("MaintenanceTaskEntityId")
                .HasColumnType("TEXT");

            b.Property<string>("Comments")
                .HasColumnType("TEXT");

            // Created is a text DateTime separate from the integer CreatedAtUtc. The schema does
            // not keep the two in step.
            b.Property<DateTime>("Created")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("DueDate")
                .HasColumnType("TEXT");

            b.Property<string>("GroupId")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MaintenanceAreaEntityId")
                .HasColumnType("TEXT");

            b.Property<string>("MaintenanceTypeEntityId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<int?>("Priority")
                .HasColumnType("INTEGER");

            b.Property<string>("Reason")
                .HasColumnType("TEXT");

            b.Property<bool>("Scheduled")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            // Status is a required int and Priority a nullable int. The model sets no range for
            // either. TaskNumber is free text with no unique index.
            b.Property<int>("Status")
                .HasColumnType("INTEGER");

            b.Property<string>("SubmittedByMemberId")
                .HasColumnType("TEXT");

            b.Property<string>("TaskNumber")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MaintenanceTaskEntityId");

            b.HasIndex("GroupId");

            b.HasIndex("MaintenanceAreaEntityId");

            b.HasIndex("MaintenanceTypeEntityId");

            b.HasIndex("SubmittedByMemberId");

            b.ToTable("MaintenanceTasks", (string)null);
        });

        // Maintenance types mirror maintenance areas: an OrganizationId with the shared default
        // but no foreign key or index, and a SetNull link from tasks.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTypeEntity", b =>
        {
            b.Property<string>("MaintenanceTypeEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MaintenanceTypeEntityId");

            b.ToTable("MaintenanceTypes", (string)null);
        });

        // Meetings belong to an organization (required, cascading). GroupId is required text with
        // no foreign key, so it is not checked against Groups or MeetingGroups.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
        {
            b.Property<string>("MeetingId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<DateTime>("MeetingDate")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MeetingId");

            // Serves listing an organization's meetings by date. Text date order follows time
            // order, so date ranges seek within one organization.
            b.HasIndex("OrganizationId", "MeetingDate");

            b.ToTable("Meetings", (string)null);
        });

        // The key column is named GroupId, but this table is separate from Groups. The database
        // treats a MeetingGroups row and a Groups row with the same id as unrelated.
        // (OrganizationId, Name) is indexed but not unique.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingGroupEntity", b =>
        {
            b.Property<string>("GroupId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupId");

            b.HasIndex("OrganizationId", "Name");

            b.ToTable("MeetingGroups", (string)null);
        });

        // MeetingId is required but has neither a foreign key nor an index, so headcounts are not
        // removed with their meeting, and lookups by meeting scan the table. GeneralCount and
        // AdditionalAttendees are non-nullable ints with no range rule.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingHeadcountEntity", b =>
        {
            b.Property<string>("MeetingHeadcountId")
                .HasColumnType("TEXT");

            b.Property<int>("AdditionalAttendees")
                .HasColumnType("INTEGER");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int>("GeneralCount")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsHeadcountOnly")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MeetingId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MeetingHeadcountId");

            b.ToTable("MeetingHeadcounts", (string)null);
        });

        // Each revision stores full HTML content with added and removed character counts.
        // ParentRevisionId is unchecked text, so the database does not enforce revision chains.
        // AuthorMemberId is cleared to null when the author is hard-deleted, while
        // AuthorDisplayName keeps its text.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
        {
            b.Property<string>("MeetingMinutesRevisionEntityId")
                .HasColumnType("TEXT");

            b.Property<int>("AddedChars")
                .HasColumnType("INTEGER");

            b.Property<string>("AuthorDisplayName")
                .HasColumnType("TEXT");

            b.Property<string>("AuthorMemberId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("CreatedUtc")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("DiffSummary")
                .HasColumnType("TEXT");

            b.Property<string>("HtmlContent")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // MeetingId is required but has no foreign key or index, so revisions are neither
            // checked against nor removed with Meetings rows.
            b.Property<string>("MeetingId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("ParentRevisionId")
                .HasColumnType("TEXT");

            b.Property<int>("RemovedChars")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MeetingMinutesRevisionEntityId");

            b.HasIndex("AuthorMemberId");

            b.ToTable("MeetingMinutesRevisions", (string)null);
        });

        // Templates belong to an organization (cascade). GroupId is optional text without a
        // foreign key, and IsActive is not covered by any unique index, so one organization may
        // hold several active templates.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesTemplateEntity", b =>
        {
            b.Property<string>("MeetingMinutesTemplateEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("CreatedUtc")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("GroupId")
                .HasColumnType("TEXT");

            b.Property<string>("HtmlTemplate")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsActive")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MeetingMinutesTemplateEntityId");

            b.HasIndex("OrganizationId");

            b.ToTable("MeetingMinutesTemplates", (string)null);
        });

        // Members have no OrganizationId. They join organizations through OrganizationMemberships.
        // Address columns also live in this table through the owned Address configured in the
        // relationship pass.
        modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
        {
            b.Property<string>("MemberId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("DateCreated")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("FirstName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("LastName")
                .IsRequired()
                .HasColumnType("TEXT");

            // MembershipDefinitionId is optional text with no foreign key. PhoneNumber below is a
            // single column on Members, separate from the PhoneNumbers table.
            b.Property<string>("MembershipDefinitionId")
                .HasColumnType("TEXT");

            b.Property<string>("PhoneNumber")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MemberId");

            b.ToTable("Members", (string)null);
        });

        // Keyless view-mapped read model in which every column except MemberId is nullable. Its
        // int? flag columns share names with int columns on EmailAddresses, PhoneNumbers and
        // TypesOfPhoneLines. Reading a NULL from the view gives null here rather than an error.
        modelBuilder.Entity("CharitySync.Data.Entities.MembersPrimaryInformationViewEntity", b =>
        {
            b.Property<string>("Address1")
                .HasColumnType("TEXT");

            b.Property<string>("Address2")
                .HasColumnType("TEXT");

            b.Property<string>("CellCarrier")
                .HasColumnType("TEXT");

            b.Property<string>("City")
                .HasColumnType("TEXT");

            b.Property<string>("Domain")
                .HasColumnType("TEXT");

            b.Property<string>("EmailAddress")
                .HasColumnType("TEXT");

            b.Property<string>("EmailAddressId")
                .HasColumnType("TEXT");

            b.Property<string>("FirstName")
                .HasColumnType("TEXT");

            b.Property<string>("FullAddress")
                .HasColumnType("TEXT");

            b.Property<string>("HouseholdId")
                .HasColumnType("TEXT");

            b.Property<string>("HouseholdName")
                .HasColumnType("TEXT");

            b.Property<int?>("IsLandLine")
                .HasColumnType("INTEGER");

            b.Property<int?>("IsPrimaryEmail")
                .HasColumnType("INTEGER");

            b.Property<int?>("IsPrimaryPhone")
                .HasColumnType("INTEGER");

            b.Property<string>("LastName")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("MembershipDefinitionId")
                .HasColumnType("TEXT");

            b.Property<string>("MembershipDefinitionName")
                .HasColumnType("TEXT");

            b.Property<string>("NotificationType")
                .HasColumnType("TEXT");

            b.Property<string>("PhoneCarrierId")
                .HasColumnType("TEXT");

            b.Property<string>("PhoneNumber")
                .HasColumnType("TEXT");

            b.Property<string>("PhoneNumberId")
                .HasColumnType("TEXT");

            b.Property<int?>("SendNotification")
                .HasColumnType("INTEGER");

            b.Property<string>("State")
                .HasColumnType("TEXT");

            b.Property<string>("TypeOfPhone")
                .HasColumnType("TEXT");

            b.Property<string>("TypeOfPhoneLineId")
                .HasColumnType("TEXT");

            b.Property<string>("Zip")
                .HasColumnType("TEXT");

            b.ToTable((string)null);

            // No table mapping, so migrations create nothing, and queries read the database view
            // named MembersPrimaryInformationView.
            b.ToView("MembersPrimaryInformationView", (string)null);
        });

        // Membership definitions belong to an organization and use the shared OrganizationId
        // default. No relationship in this model links them to Organizations or to
        // Members.MembershipDefinitionId.
        modelBuilder.Entity("CharitySync.Data.Entities.MembershipDefinitionEntity", b =>
        {
            b.Property<string>("MembershipDefinitionId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MembershipDefinitionId");

            // Unique over (OrganizationId, Name) with no IsDeleted filter, so a soft-deleted
            // definition still holds its name within the organization.
            b.HasIndex("OrganizationId", "Name")
                .IsUnique();

            b.ToTable("MembershipDefinitions", (string)null);
        });

        // One log row per message or call, with IsCall, IsSuccess and an optional FailureReason.
        // SentUtc is a text DateTime, unlike the integer timestamps. MemberId is optional and
        // cleared to null when the member is hard-deleted, so the log entry stays.
        modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
        {
            b.Property<string>("MessageLogId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("FailureReason")
                .HasColumnType("TEXT");

            b.Property<string>("FromPhoneNumber")
                .HasColumnType("TEXT");

            b.Property<string>("GroupId")
                .HasColumnType("TEXT");

            b.Property<string>("GroupName")
                .HasColumnType("TEXT");

            b.Property<bool>("IsCall")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsSuccess")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<DateTime>("SentUtc")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("ToPhoneNumber")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("MessageLogId");

            b.HasIndex("MemberId");

            b.HasIndex("OrganizationId");

            b.ToTable("MessageLogs", (string)null);
        });

        // Organizations are the root of most relationships in this model. Hard-deleting one
        // cascades to every table whose organization link uses Cascade below, and it clears
        // OrganizationId on Groups.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationEntity", b =>
        {
            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<string>("City")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("State")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationId");

            b.ToTable("Organizations", (string)null);
        });

        // Per-organization default references for donor type, fund, income type and payment
        // method, each optional.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationFinancialDefaultsEntity", b =>
        {
            b.Property<string>("OrganizationFinancialDefaultsId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("DefaultDonorTypeId")
                .HasColumnType("TEXT");

            b.Property<string>("DefaultFundId")
                .HasColumnType("TEXT");

            b.Property<string>("DefaultIncomeTypeId")
                .HasColumnType("TEXT");

            b.Property<string>("DefaultPaymentMethodId")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationFinancialDefaultsId");

            b.HasIndex("DefaultDonorTypeId");

            b.HasIndex("DefaultFundId");

            b.HasIndex("DefaultIncomeTypeId");

            b.HasIndex("DefaultPaymentMethodId");

            // Unique over OrganizationId with no filter, so each organization has at most one
            // defaults row, soft-deleted or not.
            b.HasIndex("OrganizationId")
                .IsUnique();

            b.ToTable("OrganizationFinancialDefaults", (string)null);
        });

        // Grants a role to an organization membership. The membership link cascades, while RoleId
        // is required text with no foreign key to Roles.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
        {
            b.Property<string>("OrganizationMemberRoleId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationMembershipId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationMemberRoleId");

            // Filtered unique index, so a membership can hold a given role only once among live
            // rows. After soft-deleting a grant, the same role can be granted again as a new row.
            b.HasIndex("OrganizationMembershipId", "RoleId")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("OrganizationMemberRoles", (string)null);
        });

        // Ties a member to an organization, with an int Status and an optional household. The
        // household link is set to null on delete, while the member and organization links
        // cascade.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
        {
            b.Property<string>("OrganizationMembershipId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("HouseholdId")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int>("Status")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationMembershipId");

            b.HasIndex("HouseholdId");

            b.HasIndex("MemberId");

            // Filtered unique index: each member has at most one live membership per organization.
            // Soft-deleted memberships do not count, so a member who left can rejoin with a new
            // row.
            b.HasIndex("OrganizationId", "MemberId")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("OrganizationMemberships", (string)null);
        });

        // Payment methods follow the donor-type shape: optional OrganizationId, cascade for rows
        // that have one, and no uniqueness on Name.
        modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
        {
            b.Property<string>("PaymentMethodId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Description")
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("PaymentMethodId");

            b.HasIndex("OrganizationId");

            b.ToTable("PaymentMethods", (string)null);
        });

        // A carrier row with required CellCarrier and Domain text and int PopularityRating and
        // TextTypeId. It has no organization, no secondary index and no relationship to
        // PhoneNumbers.PhoneCarrierId.
        modelBuilder.Entity("CharitySync.Data.Entities.PhoneCarrierEntity", b =>
        {
            b.Property<string>("PhoneCarrierId")
                .HasColumnType("TEXT");

            b.Property<string>("CellCarrier")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Domain")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<int>("PopularityRating")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int>("TextTypeId")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("PhoneCarrierId");

            b.ToTable("PhoneCarriers", (string)null);
        });

        // Phone numbers belong to one member through a required, cascading foreign key, with
        // navigations declared on both sides in the relationship pass.
        modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
        {
            b.Property<string>("PhoneNumberId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("DateCreated")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            // IsPrimary maps to column IsPrimaryPhone, Number to PhoneNumber and SendNotification
            // to itself, all as ints. The schema does not keep a member to one primary number.
            b.Property<int>("IsPrimary")
                .HasColumnType("INTEGER")
                .HasColumnName("IsPrimaryPhone");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("NotificationType")
                .HasColumnType("TEXT");

            b.Property<string>("Number")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("PhoneNumber");

            b.Property<string>("PhoneCarrierId")
                .HasColumnType("TEXT");

            b.Property<int>("SendNotification")
                .HasColumnType("INTEGER")
                .HasColumnName("SendNotification");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            // TypeOfPhoneLineId is required and PhoneCarrierId optional, but neither has a foreign
            // key, so they are not checked against TypesOfPhoneLines or PhoneCarriers.
            b.Property<string>("TypeOfPhoneLineId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("PhoneNumberId");

            b.HasIndex("MemberId");

            b.ToTable("PhoneNumbers", (string)null);
        });

        // Roles carry a required OrganizationId with no foreign key or index, and RoleName has no
        // unique index. Roles are linked to members and views through the xref tables and the join
        // table below.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleEntity", b =>
        {
            b.Property<string>("RoleId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleDescription")
                .HasColumnType("TEXT");

            b.Property<string>("RoleName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("RoleId");

            b.ToTable("Roles", (string)null);
        });

        // Links a role to a member. Both links are required and cascade, and both have navigations
        // on this side. No unique index covers the pair, so duplicate links are possible.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
        {
            b.Property<string>("RoleToMemberXrefId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RoleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("RoleToMemberXrefId");

            b.HasIndex("MemberId");

            b.HasIndex("RoleId");

            b.ToTable("RoleToMemberXref", (string)null);
        });

        // Links a role to a view name, cascading from both Roles and ViewNames. As with the member
        // xref, duplicate pairs are not prevented.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
        {
            b.Property<string>("RoleToViewXrefId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("RoleId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.Property<string>("ViewNameId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("RoleToViewXrefId");

            b.HasIndex("RoleId");

            b.HasIndex("ViewNameId");

            b.ToTable("RoleToViewXref", (string)null);
        });

        // Records pack imports by PackId and SHA-256 checksum text, with a required importer id
        // and a non-nullable ImportedUtc.
        modelBuilder.Entity("CharitySync.Data.Entities.SeedPackImportHistoryEntity", b =>
        {
            b.Property<string>("SeedPackImportHistoryId")
                .HasColumnType("TEXT");

            b.Property<string>("ChecksumSha256")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long>("ImportedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("ImporterMemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("PackId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SeedPackImportHistoryId");

            // The (PackId, ChecksumSha256) index is not unique, so the same pack and checksum can
            // be recorded more than once. It only speeds lookup of earlier imports.
            b.HasIndex("PackId", "ChecksumSha256");

            b.ToTable("SeedPackImportHistory", (string)null);
        });

        // Each grant names an organization, a view name, a table name and a record id, with a
        // non-nullable GrantedAtUtc. There are no foreign keys, so a grant can name a record or
        // organization that no longer exists.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncCacheGrantEntity", b =>
        {
            b.Property<string>("SyncCacheGrantId")
                .HasColumnType("TEXT");

            b.Property<long>("GrantedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("RecordId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("TableName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("ViewName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SyncCacheGrantId");

            // The (OrganizationId, ViewName) index finds every grant for an organization and view,
            // and the next one finds every grant for a given table and record. Neither is unique,
            // so duplicate grants for the same quadruple are allowed.
            b.HasIndex("OrganizationId", "ViewName");

            b.HasIndex("TableName", "RecordId");

            b.ToTable("SyncCacheGrants", (string)null);
        });

        // A conflict row keeps the local record as required JSON and the server record as optional
        // JSON, with the command id, table, record and detection time. ResolvedUtc stays null
        // until resolution.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncConflictEntity", b =>
        {
            b.Property<string>("SyncConflictId")
                .HasColumnType("TEXT");

            b.Property<string>("CommandId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long>("DetectedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("LocalRecordJson")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<string>("RecordId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ResolvedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("ServerRecordJson")
                .HasColumnType("TEXT");

            b.Property<string>("TableName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SyncConflictId");

            // SQLite orders nulls first, so unresolved conflicts (ResolvedUtc null) lead this
            // index, sorted by DetectedUtc. They can be read oldest first without a sort.
            b.HasIndex("ResolvedUtc", "DetectedUtc");

            b.ToTable("SyncConflicts", (string)null);
        });

        // Sync progress per organization and view: an optional LastCursor text, a required
        // LastSyncedUtc and a RequiresSnapshot flag.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncCursorEntity", b =>
        {
            b.Property<string>("SyncCursorId")
                .HasColumnType("TEXT");

            b.Property<string>("LastCursor")
                .HasColumnType("TEXT");

            b.Property<long>("LastSyncedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("RequiresSnapshot")
                .HasColumnType("INTEGER");

            b.Property<string>("ViewName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SyncCursorId");

            // Unique over (OrganizationId, ViewName), so there is at most one cursor per pair. A
            // second insert for the same pair violates the index, and an existing cursor has to be
            // updated instead.
            b.HasIndex("OrganizationId", "ViewName")
                .IsUnique();

            b.ToTable("SyncCursors", (string)null);
        });

        // Outbox rows hold an operation on a table and record with optional JSON payload, an
        // AttemptCount, an optional ExpectedVersion and LastError, and a ProcessedUtc that stays
        // null until processed.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
        {
            b.Property<string>("SyncOutboxMessageId")
                .HasColumnType("TEXT");

            b.Property<int>("AttemptCount")
                .HasColumnType("INTEGER");

            b.Property<int?>("ExpectedVersion")
                .HasColumnType("INTEGER");

            b.Property<string>("LastError")
                .HasColumnType("TEXT");

            b.Property<long>("OccurredUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Operation")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<string>("PayloadJson")
                .HasColumnType("TEXT");

            b.Property<long?>("ProcessedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("RecordId")
                .HasColumnType("TEXT");

            b.Property<string>("TableName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SyncOutboxMessageId");

            // Unprocessed messages (ProcessedUtc null) sort first in SQLite and are grouped by
            // TableName within that, so pending work per table can be read from the front of the
            // index.
            b.HasIndex("ProcessedUtc", "TableName");

            b.ToTable("SyncOutboxMessages", (string)null);
        });

        // One row per table name, since TableName is the primary key, with required created and
        // updated times and an optional UpdatedBy.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncTableStateEntity", b =>
        {
            b.Property<string>("TableName")
                .HasColumnType("TEXT");

            b.Property<long>("CreatedUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("UpdatedBy")
                .HasColumnType("TEXT");

            b.Property<long>("UpdatedUtc")
                .HasColumnType("INTEGER");

            b.HasKey("TableName");

            // Passes only the table name with no schema argument. SQLite has no schemas, so this
            // maps the same way as the (string)null form used elsewhere.
            b.ToTable("SyncTableStates");
        });

        // Records a member's attendance at a training session, with optional agency, county and
        // signature path text. Both links are required and cascade.
        modelBuilder.Entity("CharitySync.Data.Entities.TrainingAttendanceEntity", b =>
        {
            b.Property<string>("TrainingAttendanceId")
                .HasColumnType("TEXT");

            b.Property<string>("Agency")
                .HasColumnType("TEXT");

            b.Property<string>("County")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("SignaturePath")
                .HasColumnType("TEXT");

            b.Property<string>("TrainingSessionId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("TrainingAttendanceId");

            b.HasIndex("MemberId");

            b.HasIndex("TrainingSessionId");

            b.ToTable("TrainingAttendances", (string)null);
        });

        // A training session with required course, instructor, location and date text.
        // OrganizationId has the shared default but no foreign key or index.
        modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
        {
            b.Property<string>("TrainingSessionId")
                .HasColumnType("TEXT");

            // HasMaxLength(10) sits only in the model; the column type is plain TEXT, so SQLite
            // itself stores a longer string without error.
            b.Property<string>("CertIssued")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("TEXT");

            b.Property<string>("Course")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("Date")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Instructor")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<string>("Location")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<decimal>("TotalClassHours")
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("TrainingSessionId");

            b.ToTable("TrainingSessions", (string)null);
        });

        // Phone line types with a required TypeOfPhone text and an int IsLandLine that the schema
        // does not limit to 0 and 1.
        modelBuilder.Entity("CharitySync.Data.Entities.TypeOfPhoneLineEntity", b =>
        {
            b.Property<string>("TypeOfPhoneLineId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int>("IsLandLine")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("TypeOfPhone")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("TypeOfPhoneLineId");

            b.ToTable("TypesOfPhoneLines", (string)null);
        });

        // View names that RoleToViewXref rows point at. ViewName text is required but not unique.
        modelBuilder.Entity("CharitySync.Data.Entities.ViewNameEntity", b =>
        {
            b.Property<string>("ViewNameId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.Property<string>("ViewName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("ViewNameId");

            b.ToTable("ViewNames", (string)null);
        });

        // Shared-type join entity for a many-to-many between members and roles, with columns named
        // after the skip navigations Members and Roles. Its rows are separate from
        // RoleToMemberXref, so a link in one table does not appear in the other.
        modelBuilder.Entity("MemberEntityRoleEntity", b =>
        {
            b.Property<string>("MembersMemberId")
                .HasColumnType("TEXT");

            b.Property<string>("RolesRoleId")
                .HasColumnType("TEXT");

            // The composite key (MembersMemberId, RolesRoleId) stops duplicate pairs and covers
            // lookups by member. The extra RolesRoleId index covers lookups and cascades by role.
            b.HasKey("MembersMemberId", "RolesRoleId");

            b.HasIndex("RolesRoleId");

            b.ToTable("MemberEntityRoleEntity");
        });

        // Relationship pass: each Entity call from here reopens an entity declared above and adds
        // only foreign keys and navigations. HasOne(type, null).WithMany() declares a relationship
        // with no navigation on either side, so only the foreign-key column and its delete rule
        // exist.
        modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
        {
            // Required and cascading: hard-deleting a Members row deletes its attendance rows, and
            // IsRequired keeps MemberId NOT NULL.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
        {
            // Hard-deleting an organization cascades to its bank accounts, then to those accounts'
            // statement cycles and on to the cycles' income links. Expenses on those accounts
            // stay, with BankAccountId set to null.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
        {
            // The link is optional, since it has no IsRequired, yet it cascades: deleting an
            // account removes cycles that name it, and cycles with a null BankAccountId are left
            // alone.
            b.HasOne("CharitySync.Data.Entities.BankAccountEntity", null)
                .WithMany()
                .HasForeignKey("BankAccountId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementIncomeXrefEntity", b =>
        {
            // Deleting either a cycle or an income removes its links. Both sides are required, so
            // a link always names both.
            b.HasOne("CharitySync.Data.Entities.BankStatementCycleEntity", null)
                .WithMany()
                .HasForeignKey("BankStatementCycleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                .WithMany()
                .HasForeignKey("IncomeId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BudgetCategoryEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
        {
            // SetNull works because BankAccountId is nullable. After its account is hard-deleted,
            // an expense keeps its amount, date and organization with no bank account.
            b.HasOne("CharitySync.Data.Entities.BankAccountEntity", null)
                .WithMany()
                .HasForeignKey("BankAccountId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
        {
            // Optional cascade: donor types that name an organization go with it, and those with a
            // null OrganizationId remain.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
        {
            // Unlike most relationships here, this one names navigations on both sides,
            // EmailAddress.Member and MemberEntity.EmailAddresses, so a member's addresses can be
            // loaded through the collection.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                .WithMany("EmailAddresses")
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Member");
        });

        modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
        {
            // Required cascade from the definition: deleting an event definition removes all of
            // its instances.
            b.HasOne("CharitySync.Data.Entities.EventDefinitionEntity", null)
                .WithMany()
                .HasForeignKey("EventDefinitionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.FundEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
        {
            // SetNull rather than Cascade: groups survive a hard delete of their organization with
            // OrganizationId cleared to null.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.GroupToMemberXrefEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.HouseholdEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
        {
            // Income survives a hard delete of its donor member with DonorId cleared to null. The
            // amount and organization stay.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("DonorId")
                .OnDelete(DeleteBehavior.SetNull);

            // Organization deletes cascade to income rows. The Restrict rules on
            // IncomeSplitFundAllocation below then make the whole delete fail with a foreign-key
            // error if any allocation row references one of those income rows or the
            // organization's funds.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
        {
            // Restrict is enforced by SQLite as soon as the offending delete runs, not deferred to
            // commit. EF Core also neither cascades nor nulls these rows itself. Any referenced
            // income or fund has to lose its allocation rows before it can be deleted.
            b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                .WithMany()
                .HasForeignKey("IncomeId1")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // IncomeId2 is optional, so a row with null IncomeId2 references only one income, but
            // a non-null value restricts deletes exactly like IncomeId1.
            b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                .WithMany()
                .HasForeignKey("IncomeId2")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("OriginalFundId1")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("OriginalFundId2")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("OverrideFundId1")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("OverrideFundId2")
                .OnDelete(DeleteBehavior.Restrict);

            // SelectedFundId is required and restricted, so every allocation row pins one fund
            // against deletion even when all override fund ids are null.
            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("SelectedFundId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
        {
            // Both sides cascade, so deleting a task or a member removes the assignments that
            // point at it.
            b.HasOne("CharitySync.Data.Entities.MaintenanceTaskEntity", null)
                .WithMany()
                .HasForeignKey("MaintenanceTaskEntityId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
        {
            // All four task references are optional SetNull links. Deleting a group, area, type or
            // submitting member clears only that column on each task.
            b.HasOne("CharitySync.Data.Entities.GroupEntity", null)
                .WithMany()
                .HasForeignKey("GroupId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.MaintenanceAreaEntity", null)
                .WithMany()
                .HasForeignKey("MaintenanceAreaEntityId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.MaintenanceTypeEntity", null)
                .WithMany()
                .HasForeignKey("MaintenanceTypeEntityId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("SubmittedByMemberId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MeetingGroupEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
        {
            // Revisions keep their content when the author member is hard-deleted. Only
            // AuthorMemberId becomes null.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("AuthorMemberId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesTemplateEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
        {
            // Address is an owned type stored in the Members table itself through table splitting.
            // Its columns sit beside the member's own, and its key MemberEntityMemberId is the
            // member's key, tied by WithOwner below.
            b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                {
                    // Shadow key for the owned Address. It maps onto the Members primary key, so
                    // each member has at most one address.
                    b1.Property<string>("MemberEntityMemberId")
                        .HasColumnType("TEXT");

                    // The explicit column names replace EF Core's default Address_ prefix for
                    // owned-type columns, so the columns are plainly Address1, Address2, City,
                    // State and Zip.
                    b1.Property<string>("Address1")
                        .HasColumnType("TEXT")
                        .HasColumnName("Address1");

                    b1.Property<string>("Address2")
                        .HasColumnType("TEXT")
                        .HasColumnName("Address2");

                    b1.Property<string>("City")
                        .HasColumnType("TEXT")
                        .HasColumnName("City");

                    // PresenceFlag maps to a non-nullable AddressPresenceFlag column with database
                    // default 1. With ValueGeneratedOnAdd, EF Core leaves an int holding its CLR
                    // default 0 out of the INSERT, so an address saved with flag 0 is stored as 1.
                    // Any nonzero value is sent as set.
                    b1.Property<int>("PresenceFlag")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1)
                        .HasColumnName("AddressPresenceFlag");

                    b1.Property<string>("State")
                        .HasColumnType("TEXT")
                        .HasColumnName("State");

                    b1.Property<string>("Zip")
                        .HasColumnType("TEXT")
                        .HasColumnName("Zip");

                    b1.HasKey("MemberEntityMemberId");

                    // Same table as the owner, which is what makes this table splitting rather
                    // than a separate address table.
                    b1.ToTable("Members");

                    // The owner link uses the shadow key as its foreign key, so each address row
                    // is the member row itself.
                    b1.WithOwner()
                        .HasForeignKey("MemberEntityMemberId");
                });

            b.Navigation("Address");
        });

        modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
        {
            // Message logs keep their history when the member is hard-deleted, with MemberId set
            // to null, and are removed with their organization.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationFinancialDefaultsEntity", b =>
        {
            // Hard-deleting a referenced donor type, fund, income type or payment method clears
            // just that default column, and the defaults row stays.
            b.HasOne("CharitySync.Data.Entities.DonorTypeEntity", null)
                .WithMany()
                .HasForeignKey("DefaultDonorTypeId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("DefaultFundId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.IncomeTypeEntity", null)
                .WithMany()
                .HasForeignKey("DefaultIncomeTypeId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.PaymentMethodEntity", null)
                .WithMany()
                .HasForeignKey("DefaultPaymentMethodId")
                .OnDelete(DeleteBehavior.SetNull);

            // The defaults row cascades with its organization; together with the unique index this
            // makes it a one-to-one companion row.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
        {
            // Role grants go with their membership. Deleting an OrganizationMemberships row
            // removes every OrganizationMemberRoles row for it.
            b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationMembershipId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
        {
            // Deleting a household clears HouseholdId on memberships. Deleting the member or the
            // organization removes the membership and, through the rule above, its role grants.
            b.HasOne("CharitySync.Data.Entities.HouseholdEntity", null)
                .WithMany()
                .HasForeignKey("HouseholdId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
        {
            // Optional cascade as for donor and income types: payment methods with a null
            // OrganizationId are untouched by organization deletes.
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
        {
            // PhoneNumber.Member pairs with MemberEntity.PhoneNumbers, the second collection
            // declared at the end of this method.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                .WithMany("PhoneNumbers")
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Member");
        });

        modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
        {
            // Navigations exist only on the xref side (Member and Role), with no inverse
            // collection on MemberEntity or RoleEntity.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.RoleEntity", "Role")
                .WithMany()
                .HasForeignKey("RoleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Member");

            b.Navigation("Role");
        });

        modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
        {
            // Same one-sided shape: Role and ViewName navigations on the xref, cascading from both
            // principals.
            b.HasOne("CharitySync.Data.Entities.RoleEntity", "Role")
                .WithMany()
                .HasForeignKey("RoleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.ViewNameEntity", "ViewName")
                .WithMany()
                .HasForeignKey("ViewNameId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Role");

            b.Navigation("ViewName");
        });

        modelBuilder.Entity("CharitySync.Data.Entities.TrainingAttendanceEntity", b =>
        {
            // Attendance rows go when either the member or the training session is hard-deleted.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.TrainingSessionEntity", null)
                .WithMany()
                .HasForeignKey("TrainingSessionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("MemberEntityRoleEntity", b =>
        {
            // Both join columns are required and cascade, so deleting a member or a role removes
            // their join rows.
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MembersMemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CharitySync.Data.Entities.RoleEntity", null)
                .WithMany()
                .HasForeignKey("RolesRoleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Declares the collection side of the two named relationships: EmailAddresses and
        // PhoneNumbers are the inverses of EmailAddress.Member and PhoneNumber.Member configured
        // above.
        modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
        {
            b.Navigation("EmailAddresses");

            b.Navigation("PhoneNumbers");
        });
#pragma warning restore 612, 618
    }
}
