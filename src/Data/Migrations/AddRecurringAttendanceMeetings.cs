/*
 * Describes the complete EF Core entity model, mapped to SQLite, that the database is expected to
 * match once the AddRecurringAttendanceMeetings migration has been applied. BuildTargetModel works
 * in two passes over entity types named by string. The first pass declares each type's columns,
 * SQLite storage types, keys, indexes and table or view mapping. The second pass revisits the
 * types to add foreign keys with their delete behavior, the owned Address on members, and finally
 * the member collection navigations. Most tables carry the same set of sync and soft-delete
 * columns next to their own data. The four view-mapped types get no table and are only read
 * through their views.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data.Migrations;

public partial class AddRecurringAttendanceMeetings : Migration
{
    /// <summary>
    /// EF Core calls this to build the migration's target model, the shape the schema has after
    /// this migration runs. Entity types are named by string rather than by CLR type, so the method
    /// stays valid even if the entity classes later change. Every entity type is declared with its
    /// properties before any HasOne refers to it, so each relationship names a type that is already
    /// in the model. Changing anything here changes what the migration infrastructure believes the
    /// schema looks like, not the database itself.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Records the product version string as a model annotation. It has no effect on columns,
        // keys or relationships.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.3");

        // Read model for access requests, flattening member, role and view names into one row.
        // Every column is a required string. No key is declared in this block, and rows are only
        // read through the view named below.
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

            // Passing null as the table name unmaps the type from any table, so migrations create,
            // alter or drop no table for it.
            b.ToTable((string)null);

            // Queries for this type read from the AccessRequestDataView view. This model does not
            // create or define the view, so its SQL must keep producing columns with these names
            // and types.
            b.ToView("AccessRequestDataView", (string)null);
        });

        // Attendance rows tie a member to a meeting within an organization. The block also shows
        // the shared column set used by most tables below: nullable INTEGER timestamps
        // (CreatedAtUtc, UpdatedAtUtc, ServerUpdatedAtUtc, DeletedAtUtc), an IsDeleted flag,
        // Lamport, Version, and the last modifying device and user ids.
        modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
        {
            // String primary keys are stored as TEXT with no value generation configured, so each
            // insert must supply its own id.
            b.Property<string>("AttendanceRecordId")
                .HasColumnType("TEXT");

            // The nullable long timestamps use INTEGER storage. A null means the value was never
            // set, which is different from zero.
            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // IsDeleted is a bool stored as INTEGER 0 or 1. The filtered unique indexes further
            // down compare it against 0 and 1 directly in SQL.
            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // MeetingId is a required TEXT value, but no relationship to Meetings is declared for
            // it. The database therefore does not check that the meeting exists, and deleting a
            // meeting leaves these rows in place.
            b.Property<string>("MeetingId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("MemberId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .HasColumnType("TEXT");

            // Present is a non-nullable int rather than a bool, so the column always holds an
            // integer.
            b.Property<int>("Present")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            // The key is the single AttendanceRecordId column, so a member can have more than one
            // row for the same meeting unless other code prevents it.
            b.HasKey("AttendanceRecordId");

            // These two indexes back the MemberId and OrganizationId foreign keys declared in the
            // relationship pass. They speed up the cascading deletes from Members and
            // Organizations.
            b.HasIndex("MemberId");

            b.HasIndex("OrganizationId");

            b.ToTable("AttendanceRecords", (string)null);
        });

        // Bank accounts belong to an organization. AccountName must be unique within that
        // organization through the named index below.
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

            b.Property<bool>("IsPrimary")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // OrganizationId has a fixed text literal as its database default and is marked
            // ValueGeneratedOnAdd. When an insert leaves the property null (the CLR default), EF
            // omits the column and the database writes the literal. An explicit id is stored as
            // given. The same pattern repeats on several entities below.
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

            // The unique index has no filter, so it counts soft-deleted rows too. For example, if
            // an organization has a deleted "Checking" account, a new live account named
            // "Checking" in that organization is still rejected.
            b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                .IsUnique();

            b.ToTable("BankAccounts", (string)null);
        });

        // Statement cycles record a dated statement total and interest for an optional bank
        // account within an organization.
        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
        {
            b.Property<string>("BankStatementCycleId")
                .HasColumnType("TEXT");

            // BankAccountId is nullable. A cycle may exist without an account, and the
            // relationship pass cascades deletes only to cycles that do reference one.
            b.Property<string>("BankAccountId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            // DateTime values are stored as TEXT by the SQLite provider. EF converts them on read
            // and write, and indexes on such columns order by that stored text.
            b.Property<DateTime>("CycleDate")
                .HasColumnType("TEXT");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // Decimal values are stored as TEXT, and EF converts them to and from decimal. The
            // same mapping applies to every decimal column in this model.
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

        // Cross-reference rows linking one statement cycle to one income row. Both ids are
        // required and indexed. Both relationships cascade, so deleting either side removes the
        // link rows.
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

            b.HasIndex("BankStatementCycleId");

            b.HasIndex("IncomeId");

            b.ToTable("BankStatementIncomeXrefs", (string)null);
        });

        // Boolean responses hold their value as a required string, not as an INTEGER flag. This
        // table has no organization column, no index beyond the key, and no relationships.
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

        // Budget categories are scoped to an organization by a required OrganizationId, which
        // cascades on organization delete.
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

            // HasColumnName pins the column name to Name. Renaming the CLR property then keeps the
            // existing column instead of producing a rename.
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

        // Budget expenses reference an organization, and optionally a bank account, category and
        // budget item. Only the bank account and organization are declared as foreign keys.
        // BudgetCategoryId and BudgetItemId are plain TEXT that the database does not check.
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

            // Cleared has a database default of false and is ValueGeneratedOnAdd. Inserting with
            // false, the CLR default, lets the database supply the value. Both paths store 0, so
            // the result is the same.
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

            // This composite index helps queries that filter by organization and then filter or
            // order by DateOccurred. It does not help a query that filters on DateOccurred alone,
            // because OrganizationId is the leading column.
            b.HasIndex("OrganizationId", "DateOccurred");

            b.ToTable("BudgetExpenses", (string)null);
        });

        // A budget line per organization and year, with twelve monthly decimal columns, an annual
        // amount and ExpenseYTD. All of them are non-nullable, so every row stores a value for
        // each month.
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

            // Category is a required string kept alongside the optional BudgetCategoryId. A row
            // can carry category text with no linked category record, and no foreign key is
            // declared for BudgetCategoryId.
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

            // The (OrganizationId, Year) index serves lookups of one organization's budget for a
            // given year. It is not unique, so several items can share the same organization and
            // year.
            b.HasIndex("OrganizationId", "Year");

            b.ToTable("BudgetItems", (string)null);
        });

        // An audit trail of entity changes, holding before and after JSON, who changed and
        // restored the record, and when. It has none of the shared sync columns, and
        // OrganizationId is nullable with no relationship, so entries outlive deleted
        // organizations.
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

            // ChangedAtUtc is a non-nullable long, unlike the nullable timestamps elsewhere, so
            // every history row must record when it happened.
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

            // IsRestorable is a required flag. RestoredAtUtc and RestoredByMemberId stay null
            // until a restore is recorded.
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

            // The first index finds every change for one entity, by type and id. The second lists
            // an organization's changes in ChangedAtUtc order.
            b.HasIndex("EntityType", "EntityId");

            b.HasIndex("OrganizationId", "ChangedAtUtc");

            b.ToTable("ChangeHistory", (string)null);
        });

        // Read-only view type listing phone numbers with their notification flag and phone type.
        // Like the other view types it maps to no table, and its columns must match the view's
        // output.
        modelBuilder.Entity("CharitySync.Data.Entities.DistinctPhoneNumbersEntity", b =>
        {
            b.Property<string>("PhoneNumber")
                .HasColumnType("TEXT");

            b.Property<bool>("SendNotification")
                .HasColumnType("INTEGER");

            b.Property<string>("TypeOfPhone")
                .HasColumnType("TEXT");

            b.ToTable((string)null);

            b.ToView("DistinctPhoneNumbers", (string)null);
        });

        // Donor types belong optionally to an organization. OrganizationId is nullable, so rows
        // without one are not tied to any organization and are not removed when an organization is
        // deleted.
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

            // SelectMembers is a nullable bool, so the column can hold null as well as 0 or 1.
            b.Property<bool?>("SelectMembers")
                .HasColumnType("INTEGER");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("DonorTypeId");

            b.HasIndex("OrganizationId");

            b.ToTable("DonorTypes", (string)null);
        });

        // Member email addresses. The unique filtered index below limits each member to one live
        // primary address.
        modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
        {
            b.Property<string>("EmailAddressId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // The CLR property Email maps to a column named EmailAddress. The raw SQL filter and
            // any views must use the column name, not the property name.
            b.Property<string>("Email")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("EmailAddress");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            // IsPrimary is an int property stored in the IsPrimaryEmail column. The index filter
            // tests this column for the value 1, so a primary flag stored as any other non-zero
            // integer escapes the uniqueness check.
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

            // A unique index on MemberId, filtered to rows where IsPrimaryEmail = 1 and IsDeleted
            // = 0. For example, a member may have one live primary address, any number of
            // non-primary ones, and soft-deleted former primaries. A second live primary row is
            // rejected. The filter is raw SQL with quoted column names.
            b.HasIndex("MemberId")
                .IsUnique()
                .HasDatabaseName("UX_EmailAddresses_OnePrimaryPerMember")
                .HasFilter("\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");

            b.ToTable("EmailAddresses", (string)null);
        });

        // Event definitions describe a named event for an organization, with an optional single
        // date or a recurrence (cron expression, type, end mode, end date or occurrence count) and
        // a default duration.
        modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
        {
            b.Property<string>("EventDefinitionId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("CronExpression")
                .HasColumnType("TEXT");

            // DefaultDurationMinutes is a required int, so every definition stores a duration even
            // when IsAllDay is set.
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

            // The recurrence end fields are all nullable. Which ones a definition uses is decided
            // by code outside this model, because the schema enforces no combination.
            b.Property<DateTime?>("RecurrenceEndDate")
                .HasColumnType("TEXT");

            b.Property<string>("RecurrenceEndMode")
                .HasColumnType("TEXT");

            b.Property<int?>("RecurrenceOccurrenceCount")
                .HasColumnType("INTEGER");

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

        // Event instances are concrete occurrences of a definition. They carry their own Start,
        // End, all-day flag, notes and a Year column, and are indexed by definition and by
        // organization.
        modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
        {
            b.Property<string>("EventInstanceId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // End and Start are required DateTime values stored as TEXT. The schema does not check
            // that End comes after Start.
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

            // Year is stored separately from Start as a required int. The schema does not keep the
            // two in step.
            b.Property<int>("Year")
                .HasColumnType("INTEGER");

            b.HasKey("EventInstanceId");

            b.HasIndex("EventDefinitionId");

            b.HasIndex("OrganizationId");

            b.ToTable("EventInstances", (string)null);
        });

        // Named fund allocation rules holding two converted fund ids with a decimal percentage for
        // each, plus a selected fund. None of the three fund ids has a declared relationship, so
        // they are unchecked TEXT.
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

        // Funds belong to an organization through a required, cascading OrganizationId. Income
        // split allocations reference funds with Restrict, which can block fund deletion.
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

        // Groups carry a required address and description, a messaging-default flag and a
        // primary-attendance flag. OrganizationId is optional, and the relationship pass sets it
        // to null when the organization is deleted.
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

            b.Property<bool>("IsDefaultForMessaging")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsDeleted")
                .HasColumnType("INTEGER");

            b.Property<bool>("IsPrimaryForAttendance")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            // The nullable OrganizationId is what SetNull writes on organization delete. It is
            // also what exempts such groups from the primary-attendance uniqueness filter.
            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("GroupId");

            // HasDatabaseName fixes this index's name as IX_Groups_OrganizationId instead of
            // deriving it, so the name stays stable if the property or table is renamed.
            b.HasIndex("OrganizationId")
                .HasDatabaseName("IX_Groups_OrganizationId");

            // A unique index on (OrganizationId, IsPrimaryForAttendance), filtered to rows where
            // the flag is 1 and OrganizationId is not null. This allows at most one primary
            // attendance group per organization. The filter does not check IsDeleted, so a
            // soft-deleted group still holding the flag keeps another group from taking it.
            b.HasIndex("OrganizationId", "IsPrimaryForAttendance")
                .IsUnique()
                .HasDatabaseName("UX_Groups_OnePrimaryAttendanceGroupPerOrganization")
                .HasFilter("\"IsPrimaryForAttendance\" = 1 AND \"OrganizationId\" IS NOT NULL");

            b.ToTable("Groups", (string)null);
        });

        // Group member roles link a member to a group and a role. Only MemberId is declared as a
        // foreign key and cascades on member delete. GroupId and RoleId are unchecked TEXT.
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

        // Phone numbers attached to groups, scoped by a required, cascading OrganizationId.
        // GroupId is required but has no declared relationship.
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

        // Group membership cross-references. MemberId cascades on member delete, while GroupId has
        // no relationship and is not indexed.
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

        // Households are named per organization.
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

            // Name is unique within an organization among live rows only. The unquoted filter
            // IsDeleted = 0 lets a soft-deleted household's name be reused by a new household.
            b.HasIndex("OrganizationId", "Name")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("Households", (string)null);
        });

        // Income rows record a donation amount, dates, donor, fund, type and payment method for an
        // organization and bank account. Only DonorId and OrganizationId are declared as foreign
        // keys. BankAccountId, DonorTypeId, PaymentMethodId, FundId and IncomeTypeId are unchecked
        // TEXT.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
        {
            b.Property<string>("IncomeId")
                .HasColumnType("TEXT");

            b.Property<decimal>("Amount")
                .HasColumnType("TEXT");

            b.Property<string>("BankAccountId")
                .IsRequired()
                .HasColumnType("TEXT");

            // Cleared and Restriction both default to false in the database. Inserting either at
            // its CLR default of false leaves the value to the database, with the same result of
            // 0.
            b.Property<bool>("Cleared")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(false);

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // DepositDate is nullable while DonationDate is required, so an income can be recorded
            // before it is deposited.
            b.Property<DateTime?>("DepositDate")
                .HasColumnType("TEXT");

            b.Property<DateTime>("DonationDate")
                .HasColumnType("TEXT");

            b.Property<string>("DonorId")
                .HasColumnType("TEXT");

            // DonorTypeId and PaymentMethodId are required strings. BankAccountId is required as
            // well, even though no relationship to BankAccounts is declared for it here.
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

            b.HasIndex("DonorId");

            b.HasIndex("OrganizationId");

            b.ToTable("Income", (string)null);
        });

        // Read-only view type that joins income with display names and computed flags. It maps to
        // no table, so the IncomeModelView view must produce every column below with a compatible
        // type.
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

            // HasMissingReferenceData and HasSplitDiscrepancy are computed by the view as booleans
            // stored as INTEGER. MissingReferenceDataMessage is declared required, so the view
            // must never return null for it.
            b.Property<bool>("HasMissingReferenceData")
                .HasColumnType("INTEGER");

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

            b.Property<string>("MissingReferenceDataMessage")
                .IsRequired()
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

            // The split columns describe where a row sits within a split group: its position, the
            // row count, the original total and the selected fund. SplitPosition and SplitRowCount
            // are non-nullable ints, so the view must return a number for them even on rows that
            // are not split.
            b.Property<string>("SplitGroupId")
                .HasColumnType("TEXT");

            b.Property<decimal?>("SplitOriginalTotal")
                .HasColumnType("TEXT");

            b.Property<int>("SplitPosition")
                .HasColumnType("INTEGER");

            b.Property<int>("SplitRowCount")
                .HasColumnType("INTEGER");

            b.Property<string>("SplitSelectedFundId")
                .HasColumnType("TEXT");

            b.Property<string>("TransactionId")
                .HasColumnType("TEXT");

            b.ToTable((string)null);

            b.ToView("IncomeModelView", (string)null);
        });

        // Records how one income, or a pair of incomes, was split across funds: the original
        // amounts and funds, optional overrides, and a selected fund. Every link uses Restrict.
        // Where foreign keys are enforced, an income or fund still referenced here cannot be
        // deleted, including through an organization's cascade.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
        {
            b.Property<string>("IncomeSplitFundAllocationEntityId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            // IncomeId1 is required and IncomeId2 is optional, so a row may describe a single
            // income or a pair. The same one/two pattern holds for the original amounts and funds,
            // where only the first is required.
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

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            // OriginalAmount1 and OriginalTotalAmount are required decimals. The second amount and
            // all override amounts are nullable, so a null override means no override was
            // recorded. The schema does not check that the amounts add up to the total.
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

            // Each of the seven foreign key columns has its own index. These let a Restrict check
            // on deleting an income or fund find the referencing rows without scanning the table.
            b.HasIndex("IncomeId1");

            b.HasIndex("IncomeId2");

            b.HasIndex("OriginalFundId1");

            b.HasIndex("OriginalFundId2");

            b.HasIndex("OverrideFundId1");

            b.HasIndex("OverrideFundId2");

            b.HasIndex("SelectedFundId");

            b.ToTable("IncomeSplitFundAllocation", (string)null);
        });

        // Income types, with an optional organization like donor types and payment methods. Rows
        // without an organization survive organization deletes.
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

        // Queued local cleanup work per member and organization, with a required Status string and
        // a ProcessedUtc that stays null until the job is handled. It has no sync columns, indexes
        // or relationships.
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

        // Maintenance areas. The key column is named MaintenanceAreaEntityId. OrganizationId
        // carries the shared literal default, but no organization relationship is declared.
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

        // Assigns members to maintenance tasks. Both links cascade, so deleting the task or the
        // member removes the assignment.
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

        // Maintenance tasks, with an optional group, area, type and submitting member. Each of
        // those links is SetNull, so the task survives its deletion with that column cleared.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
        {
            b.Property<string>("MaintenanceTaskEntityId")
                .HasColumnType("TEXT");

            b.Property<string>("Comments")
                .HasColumnType("TEXT");

            // Created is a required DateTime stored as TEXT and is separate from the nullable long
            // CreatedAtUtc. The two are not kept in step by the schema.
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

            // Status is a non-nullable int and Priority is a nullable int. The schema puts no
            // range on either.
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

        // Maintenance types. Like maintenance areas, they carry the default OrganizationId literal
        // with no declared organization relationship.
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

        // Meetings belong to an organization and require a GroupId, a name and a date. The
        // recurrence columns let one row describe a repeating meeting.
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

            // IsRecurring is a required flag. The recurrence columns below are nullable, except
            // RecurrenceIntervalWeeks, which every row must store even when the meeting does not
            // recur.
            b.Property<bool>("IsRecurring")
                .HasColumnType("INTEGER");

            b.Property<int?>("Lamport")
                .HasColumnType("INTEGER");

            b.Property<string>("LastModifiedByDeviceId")
                .HasColumnType("TEXT");

            b.Property<string>("LastModifiedByUserId")
                .HasColumnType("TEXT");

            b.Property<DateTime>("MeetingDate")
                .HasColumnType("TEXT");

            b.Property<string>("MeetingName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("OrganizationId")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT")
                .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

            // RecurrenceEndsOn, RecurrenceSeriesId and RecurrenceTimeZoneId are nullable, and the
            // schema does not check them against IsRecurring. RecurrenceSeriesId is plain TEXT
            // with no index or relationship.
            b.Property<DateTime?>("RecurrenceEndsOn")
                .HasColumnType("TEXT");

            b.Property<int>("RecurrenceIntervalWeeks")
                .HasColumnType("INTEGER");

            b.Property<string>("RecurrenceSeriesId")
                .HasColumnType("TEXT");

            b.Property<string>("RecurrenceTimeZoneId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            // GroupId is required on meetings but has no declared relationship, so the database
            // does not check it against Groups or MeetingGroups.
            b.HasKey("MeetingId");

            // The (OrganizationId, MeetingDate) index serves date-ordered or date-ranged meeting
            // lists per organization.
            b.HasIndex("OrganizationId", "MeetingDate");

            b.ToTable("Meetings", (string)null);
        });

        // Meeting groups use a primary key column named GroupId and a required name per
        // organization. The (OrganizationId, Name) index is not unique.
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

        // Headcounts per meeting, with general and additional attendee counts and a headcount-only
        // flag. MeetingId is required, but there is no index or relationship for it, so lookups by
        // meeting scan the table.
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

        // Revisions of meeting minutes, holding the HTML content, a parent revision id, added and
        // removed character counts, and an optional author. Deleting the author member clears
        // AuthorMemberId rather than removing the revision.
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

            // CreatedUtc is a DateTime stored as TEXT and is separate from the nullable long
            // CreatedAtUtc sync column.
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

            b.Property<string>("MeetingId")
                .IsRequired()
                .HasColumnType("TEXT");

            // ParentRevisionId is plain TEXT with no relationship, so the database does not check
            // the revision chain.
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

        // Minutes templates per organization, with required HTML and an IsActive flag. GroupId is
        // optional and has no relationship.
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

        // Members are the hub for emails, phones, memberships, roles and assignments, most of
        // which cascade when a member is deleted. The member's address lives in this same table
        // through the owned type configured in the second pass.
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

            b.Property<string>("MembershipDefinitionId")
                .HasColumnType("TEXT");

            // Member has its own nullable PhoneNumber column, separate from the PhoneNumbers
            // table. The schema does not keep the two consistent.
            b.Property<string>("PhoneNumber")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            // MemberId is also the key of the owned Address, which shares these rows.
            b.HasKey("MemberId");

            b.ToTable("Members", (string)null);
        });

        // Read-only view combining a member with primary address, email and phone details. Every
        // column except MemberId is nullable, so the view can return members that have no email,
        // phone or household.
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

            b.ToView("MembersPrimaryInformationView", (string)null);
        });

        // Membership definitions are named per organization. Their OrganizationId uses the shared
        // literal default but has no declared relationship.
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

            // The unique (OrganizationId, Name) index has no filter, so even a soft-deleted
            // definition keeps its name reserved in that organization.
            b.HasIndex("OrganizationId", "Name")
                .IsUnique();

            b.ToTable("MembershipDefinitions", (string)null);
        });

        // A log of sent messages and calls, recording the channel, success flag, failure reason,
        // addresses or numbers, and group. Deleting the member clears MemberId, so the log entry
        // stays, while deleting the organization removes it.
        modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
        {
            b.Property<string>("MessageLogId")
                .HasColumnType("TEXT");

            b.Property<long?>("CreatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<long?>("DeletedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("DeliveryChannel")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("FailureReason")
                .HasColumnType("TEXT");

            b.Property<string>("FromAddress")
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

            // SentUtc is a required DateTime stored as TEXT, separate from the long sync
            // timestamps.
            b.Property<DateTime>("SentUtc")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("Subject")
                .HasColumnType("TEXT");

            b.Property<string>("ToAddress")
                .HasColumnType("TEXT");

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

        // Organizations are the root that most scoped tables cascade from. The archive and restore
        // columns record who acted and when.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationEntity", b =>
        {
            b.Property<string>("OrganizationId")
                .HasColumnType("TEXT");

            b.Property<long?>("ArchivedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("ArchivedByMemberId")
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

            // LifecycleStatus is a required string. The schema does not restrict which values it
            // may hold.
            b.Property<string>("LifecycleStatus")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("PeopleListColumnsJson")
                .HasColumnType("TEXT");

            b.Property<long?>("RestoredAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("RestoredByMemberId")
                .HasColumnType("TEXT");

            b.Property<long?>("ServerUpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<string>("State")
                .HasColumnType("TEXT");

            // SyncPollIntervalSeconds is a required int with no default configured here, so every
            // insert must supply it.
            b.Property<int>("SyncPollIntervalSeconds")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationId");

            b.ToTable("Organizations", (string)null);
        });

        // Per-organization default donor type, fund, income type and payment method. Each default
        // is SetNull, so deleting a referenced record clears that default rather than deleting the
        // row.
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

            // OrganizationId is unique, so an organization has at most one defaults row. The index
            // has no filter, so a soft-deleted row still blocks a second one.
            b.HasIndex("OrganizationId")
                .IsUnique();

            b.ToTable("OrganizationFinancialDefaults", (string)null);
        });

        // Roles held within an organization membership. Only the membership link is declared.
        // RoleId has no relationship here.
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

            // A membership cannot hold the same role twice while both rows are live. The filter
            // IsDeleted = 0 lets a removed role be granted again.
            b.HasIndex("OrganizationMembershipId", "RoleId")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("OrganizationMemberRoles", (string)null);
        });

        // Links a member to an organization, with an optional household and an int Status.
        // Membership rows cascade from both member and organization, and they lose their household
        // link through SetNull.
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

            // Status is a non-nullable int with no default or range configured here.
            b.Property<int>("Status")
                .HasColumnType("INTEGER");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("OrganizationMembershipId");

            b.HasIndex("HouseholdId");

            b.HasIndex("MemberId");

            // At most one live membership exists per organization and member. Soft-deleted
            // memberships are excluded by the filter, so a member can rejoin.
            b.HasIndex("OrganizationId", "MemberId")
                .IsUnique()
                .HasFilter("IsDeleted = 0");

            b.ToTable("OrganizationMemberships", (string)null);
        });

        // Payment methods, with an optional organization that cascades when present. Organization
        // financial defaults point here with SetNull.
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

        // Phone carriers have a required name and domain, a PopularityRating and a TextTypeId.
        // They are not scoped to any organization.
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

        // Member phone numbers. Number maps to the PhoneNumber column and IsPrimary maps to
        // IsPrimaryPhone.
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

            // IsPrimary is an int. The unique filter below treats only the value 1 as primary.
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

            // The CLR property Number is stored in a column named PhoneNumber. SQL filters and
            // views must use the column name.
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

            // TypeOfPhoneLineId is required but has no relationship to TypesOfPhoneLines, and
            // PhoneCarrierId is optional with none either.
            b.Property<string>("TypeOfPhoneLineId")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<long?>("UpdatedAtUtc")
                .HasColumnType("INTEGER");

            b.Property<int?>("Version")
                .HasColumnType("INTEGER");

            b.HasKey("PhoneNumberId");

            // Like the email index, this unique index on MemberId is filtered to rows where
            // IsPrimaryPhone = 1 and IsDeleted = 0. It allows one live primary phone per member.
            b.HasIndex("MemberId")
                .IsUnique()
                .HasDatabaseName("UX_PhoneNumbers_OnePrimaryPerMember")
                .HasFilter("\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

            b.ToTable("PhoneNumbers", (string)null);
        });

        // Roles per organization. OrganizationId is required but has no declared relationship, so
        // roles are not removed when an organization is deleted.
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

        // Member-to-role cross-references with Member and Role navigations. Both sides cascade, so
        // deleting either side removes the link.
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

        // Grants a role access to a named view at an AccessLevel. Deleting the role or the view
        // name removes the grant.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
        {
            b.Property<string>("RoleToViewXrefId")
                .HasColumnType("TEXT");

            // AccessLevel has a database default of 2 and is ValueGeneratedOnAdd. EF treats the
            // CLR default 0 as unset, so inserting a row with AccessLevel = 0 stores 2. Any other
            // value, such as 1 or 3, is stored as given.
            b.Property<int>("AccessLevel")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(2);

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

        // Records seed pack imports by pack id, SHA-256 checksum, importing member and time. It
        // has no sync columns or relationships.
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

            // The (PackId, ChecksumSha256) index is not unique, so importing the same pack with
            // the same checksum twice adds a second history row. Code can use the index to check
            // for an earlier import first.
            b.HasIndex("PackId", "ChecksumSha256");

            b.ToTable("SeedPackImportHistory", (string)null);
        });

        // Sync cache grants record which record of which table was granted for an organization and
        // view, and when.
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

            // One index serves lookups by organization and view, and the other serves lookups of
            // grants for a specific table and record.
            b.HasIndex("OrganizationId", "ViewName");

            b.HasIndex("TableName", "RecordId");

            b.ToTable("SyncCacheGrants", (string)null);
        });

        // Sync conflicts keep the local record JSON, the optional server record JSON, the command
        // id, and the detection and resolution times.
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

            // ResolvedUtc leads the index, so a query filtering on a null ResolvedUtc (unresolved
            // conflicts) can read them in DetectedUtc order from the index.
            b.HasIndex("ResolvedUtc", "DetectedUtc");

            b.ToTable("SyncConflicts", (string)null);
        });

        // Sync cursors hold the last cursor, integrity-check cursor, last sync time and a
        // RequiresSnapshot flag per organization and view.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncCursorEntity", b =>
        {
            b.Property<string>("SyncCursorId")
                .HasColumnType("TEXT");

            b.Property<string>("LastCursor")
                .HasColumnType("TEXT");

            b.Property<string>("LastIntegrityCheckCursor")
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

            // The unique (OrganizationId, ViewName) index allows only one cursor row per
            // organization and view, so code must update the existing row rather than insert
            // another.
            b.HasIndex("OrganizationId", "ViewName")
                .IsUnique();

            b.ToTable("SyncCursors", (string)null);
        });

        // Outbox messages queue local operations for sync, with a table name, operation, payload,
        // attempt count, last error and processed time. OrganizationId has no relationship, so
        // messages outlive organization deletes.
        modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
        {
            b.Property<string>("SyncOutboxMessageId")
                .HasColumnType("TEXT");

            b.Property<int>("AttemptCount")
                .HasColumnType("INTEGER");

            // ExpectedVersion is a nullable int, so a message can be queued without naming a
            // version.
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

            b.Property<string>("SourceView")
                .HasColumnType("TEXT");

            b.Property<string>("TableName")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("SyncOutboxMessageId");

            // ProcessedUtc leads the index, so unprocessed messages (null ProcessedUtc) can be
            // found per table without a scan.
            b.HasIndex("ProcessedUtc", "TableName");

            b.ToTable("SyncOutboxMessages", (string)null);
        });

        // One state row per table name, which also serves as the primary key. It holds created and
        // updated times as required longs and an optional UpdatedBy.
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

            // ToTable here omits the schema argument that the other tables pass as null. On SQLite
            // this maps to the same table either way.
            b.ToTable("SyncTableStates");
        });

        // Training attendance links a member to a training session, with optional agency, county
        // and signature path. Both links cascade.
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

        // Training sessions hold a course, instructor, location, date, certificate text and total
        // class hours. OrganizationId has the shared literal default but no declared relationship.
        modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
        {
            b.Property<string>("TrainingSessionId")
                .HasColumnType("TEXT");

            // MaxLength 10 is recorded in the model, but the column type remains TEXT, which
            // SQLite does not cap by length.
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

        // Phone line types have a required name and an int IsLandLine flag.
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

        // Named views that role grants point at. Deleting one cascades to its RoleToViewXref rows.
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

        // The implicit join table for the many-to-many between members and roles. It is named
        // MemberEntityRoleEntity and has only the two foreign key columns.
        modelBuilder.Entity("MemberEntityRoleEntity", b =>
        {
            b.Property<string>("MembersMemberId")
                .HasColumnType("TEXT");

            b.Property<string>("RolesRoleId")
                .HasColumnType("TEXT");

            // The composite key on the member and role ids blocks duplicate pairs.
            b.HasKey("MembersMemberId", "RolesRoleId");

            // Only RolesRoleId gets its own index, because MembersMemberId already leads the
            // composite key and serves lookups by member.
            b.HasIndex("RolesRoleId");

            b.ToTable("MemberEntityRoleEntity");
        });

        // The relationship pass starts here. Attendance rows require an existing member and
        // organization, and deleting either one removes them.
        modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
        {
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

        // Deleting an organization removes its bank accounts, which cascades further to their
        // statement cycles and then to those cycles' income cross-references.
        modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // The bank account link is optional but cascades. Cycles with a null BankAccountId are
        // unaffected by account deletes, while the organization link removes them with their
        // organization.
        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
        {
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

        // Deleting either a statement cycle or an income removes the cross-reference rows that
        // point to it.
        modelBuilder.Entity("CharitySync.Data.Entities.BankStatementIncomeXrefEntity", b =>
        {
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

        // Budget categories cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetCategoryEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // SetNull on the optional BankAccountId keeps expenses when their bank account is deleted,
        // with the column cleared. The organization link still removes them with their
        // organization.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
        {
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

        // Budget items cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // An optional link with cascade. Donor types with an OrganizationId are removed with that
        // organization, and those with null remain.
        modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Binds EmailAddress.Member to the member's EmailAddresses collection. Deleting a member
        // removes its addresses.
        modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                .WithMany("EmailAddresses")
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Registers the Member reference navigation so EF can load or fix up the owning member
            // from an email address.
            b.Navigation("Member");
        });

        // Event definitions cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Deleting a definition removes its instances. Instances also cascade from the
        // organization, so an organization delete reaches them by two paths.
        modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
        {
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

        // Fund allocation percentage rows cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Funds cascade from their organization. Where a fund is still referenced by an income
        // split allocation, Restrict refuses the delete.
        modelBuilder.Entity("CharitySync.Data.Entities.FundEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Groups keep existing when their organization is deleted, with OrganizationId set to
        // null. This also takes them out of the primary-attendance uniqueness filter.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        // Group member roles cascade from the member.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Group phone numbers cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Group-to-member links cascade from the member.
        modelBuilder.Entity("CharitySync.Data.Entities.GroupToMemberXrefEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Households cascade from their organization, and memberships pointing at a deleted
        // household get a null HouseholdId.
        modelBuilder.Entity("CharitySync.Data.Entities.HouseholdEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Deleting a donor member keeps the income and clears DonorId. Deleting the organization
        // removes its income rows, which cascades to statement cross-references but is refused
        // where split allocations still reference them.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("DonorId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Restrict on all split allocation links means the referenced income or fund cannot be
        // deleted while an allocation points at it. Allocation rows must be removed first,
        // including before an organization delete that would cascade to those incomes or funds.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                .WithMany()
                .HasForeignKey("IncomeId1")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // The optional second income uses Restrict as well, so a null IncomeId2 references
            // nothing, while a set one blocks that income's deletion.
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

            b.HasOne("CharitySync.Data.Entities.FundEntity", null)
                .WithMany()
                .HasForeignKey("SelectedFundId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        // Income types with an organization cascade from it. Financial defaults pointing at a
        // deleted income type are set to null.
        modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Maintenance assignments cascade from both the task and the assigned member.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
        {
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

        // All four task links are SetNull, so deleting a group, area, type or submitting member
        // clears that column on tasks without deleting them.
        modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
        {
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

        // Meetings cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Meeting groups cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingGroupEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Minutes revisions keep their content when the author member is deleted, with
        // AuthorMemberId set to null. AuthorDisplayName stays as stored.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                .WithMany()
                .HasForeignKey("AuthorMemberId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        // Minutes templates cascade from their organization.
        modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesTemplateEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Address is an owned type stored in the Members table itself. Each member row carries its
        // address columns, and the address has no table or id of its own.
        modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
        {
            b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                {
                    // The owned address's key property shares the owner's MemberId, so each member
                    // has at most one address.
                    b1.Property<string>("MemberEntityMemberId")
                        .HasColumnType("TEXT");

                    b1.Property<string>("Address1")
                        .HasColumnType("TEXT")
                        .HasColumnName("Address1");

                    b1.Property<string>("Address2")
                        .HasColumnType("TEXT")
                        .HasColumnName("Address2");

                    b1.Property<string>("City")
                        .HasColumnType("TEXT")
                        .HasColumnName("City");

                    // PresenceFlag maps to AddressPresenceFlag with a database default of 1 and is
                    // ValueGeneratedOnAdd. Inserting a member with PresenceFlag 0, the CLR
                    // default, therefore stores 1. Any other value is stored as given.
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

                    // Keying the address on the owner's id makes it a one-to-one part of the
                    // member row.
                    b1.HasKey("MemberEntityMemberId");

                    // ToTable("Members") places the owned columns in the owner's table rather than
                    // a separate one.
                    b1.ToTable("Members");

                    // The ownership foreign key is the same shared key, so deleting a member
                    // removes its address along with the row.
                    b1.WithOwner()
                        .HasForeignKey("MemberEntityMemberId");
                });

            b.Navigation("Address");
        });

        // Deleting a member keeps its message logs with MemberId cleared. Deleting the
        // organization removes them.
        modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
        {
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

        // Each default is an optional SetNull link, so deleting a donor type, fund, income type or
        // payment method clears just that default. The row itself cascades only from its
        // organization.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationFinancialDefaultsEntity", b =>
        {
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

            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Membership roles are removed with their membership, so a member or organization delete
        // reaches them through the membership cascade.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationMembershipId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Memberships lose their household through SetNull but are removed when their member or
        // organization is deleted. That in turn removes their roles.
        modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
        {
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

        // Payment methods with an OrganizationId cascade from it, while those with null remain.
        modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                .WithMany()
                .HasForeignKey("OrganizationId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Binds PhoneNumber.Member to the member's PhoneNumbers collection. Deleting a member
        // removes its phone numbers.
        modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
        {
            b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                .WithMany("PhoneNumbers")
                .HasForeignKey("MemberId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Member");
        });

        // Both cross-reference links are required, cascade, and expose Member and Role navigations
        // for loading the related rows.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
        {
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

        // Role-to-view grants require both a role and a view name, and deleting either removes the
        // grant.
        modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
        {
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

        // Training attendance is removed when either the member or the training session is
        // deleted.
        modelBuilder.Entity("CharitySync.Data.Entities.TrainingAttendanceEntity", b =>
        {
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

        // Both sides of the member-role join cascade, so deleting a member or a role removes its
        // join rows.
        modelBuilder.Entity("MemberEntityRoleEntity", b =>
        {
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

        // Registers the two collection navigations on MemberEntity, which pair with the Member
        // references configured on email addresses and phone numbers above.
        modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
        {
            b.Navigation("EmailAddresses");

            b.Navigation("PhoneNumbers");
        });
    }
}
