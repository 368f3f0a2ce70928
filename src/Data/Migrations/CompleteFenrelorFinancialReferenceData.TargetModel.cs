/*
 * Builds the EF Core model that the CharitySync SQLite database matches once this migration has
 * run, giving every table, column type, key, index, view mapping and relationship.
 * BuildTargetModel makes three passes over the same entity types, each time reopening a type by
 * its name. The first pass sets columns, keys, indexes and the table or view each entity maps to.
 * The second adds foreign keys with their delete actions and the owned Address stored in Members,
 * and the last adds the collection navigations that those foreign keys named. Four entities map to
 * database views instead of tables.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable 612, 618

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class CompleteFenrelorFinancialReferenceData : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version, 9.0.11, that this model was built with. It is metadata
            // only and adds no table, column or index to the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.11");

            // Query shape for the AccessRequestDataView view, with eight text columns covering
            // member, role and view-name fields. No key is declared for it, so EF Core cannot tell
            // two rows apart by identity. The IsRequired marks change nothing in the database,
            // because migrations never create the columns of a view; they only record that the
            // model expects a value in each one.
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

                    // A null table name takes this entity out of table mapping, so migrations
                    // neither create nor drop anything for it. The view must therefore already
                    // exist in the database before queries against this entity can run.
                    b.ToTable((string)null);

                    // Reads for this entity go to the view named here. The null second argument
                    // means no schema is given for the view.
                    b.ToView("AccessRequestDataView", (string)null);
                });

            // First of the synced tables. Besides its own data, it carries the column set that
            // most tables below repeat: Created, Updated, Deleted and ServerUpdated times as
            // nullable INTEGER, an IsDeleted flag, Lamport and Version counters, and the ids of
            // the last device and user to modify the row. Tables without this set, such as
            // LocalCleanupJobs, SeedPackImportHistory, SyncOutboxMessages and SyncTableStates, are
            // noted where they appear.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // String primary key with no value generation configured, so the code that
                    // inserts a row has to supply the id itself. EF Core leaves string keys
                    // ungenerated unless told otherwise.
                    b.Property<string>("AttendanceRecordId")
                        .HasColumnType("TEXT");

                    // Times are stored as nullable 64-bit integers rather than DateTime text, so
                    // the database compares and orders them as numbers. NULL means no time was
                    // written, and there is no database default.
                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // The schema keeps this column and IsDeleted independent of each other. Either
                    // one can be set without the other, and neither is checked against the other.
                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Soft-delete flag, stored as INTEGER 0 or 1. A row marked deleted stays in
                    // the table. The cascade and set-null actions declared later act only on a
                    // real SQL DELETE, and only when SQLite is enforcing foreign keys; they never
                    // act on this flag.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Nullable integer counter with no database default. A new row holds NULL here
                    // until code writes a value.
                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    // Free-text ids with no foreign key behind them, so the database does not
                    // check them against Members or any other table.
                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // Required, but no relationship is declared for MeetingId in this model. The
                    // database only checks that a value is present, not that the meeting exists,
                    // and deleting a meeting does not remove attendance rows.
                    b.Property<string>("MeetingId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MemberId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Stored as a plain integer, not a bool. Code reads and writes numbers here,
                    // and the schema accepts any int value.
                    b.Property<int>("Present")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AttendanceRecordId");

                    // The indexes on MemberId and OrganizationId back the two required cascading
                    // foreign keys declared later. A member or organization delete can then find
                    // its attendance rows without scanning the whole table.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    // A null schema argument means no schema is set for the table. The same
                    // applies to each ToTable call below that passes (string)null.
                    b.ToTable("AttendanceRecords", (string)null);
                });

            // Bank accounts, one set per organization. OrganizationId falls back to a fixed
            // database default when not given, and account names must be unique within one
            // organization.
            modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
                {
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    // AccountName, AccountType and BankName are required, so a null in any of them
                    // is rejected. An empty string is accepted.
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

                    // A bool here, unlike the int IsPrimary on email and phone rows. The schema
                    // puts no limit on how many accounts in one organization have it set.
                    b.Property<bool>("IsPrimary")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // ValueGeneratedOnAdd together with HasDefaultValue means that when an
                    // inserted entity's OrganizationId is null, EF Core leaves the column out of
                    // the INSERT and SQLite writes the fixed default literal. A non-null value is
                    // stored as given. The required foreign key to Organizations still checks the
                    // result, so an insert that relies on the default fails under enforced foreign
                    // keys unless an organization row with that id exists.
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
                    // soft-deleted account keeps holding its name. Adding "Checking" again in the
                    // same organization fails until the old row is physically removed, while
                    // "Checking" in another organization is accepted. SQLite's default binary
                    // collation treats "checking" and "Checking" as different names. Because the
                    // index leads with OrganizationId, it also serves the organization foreign
                    // key, and no separate index is declared for it.
                    b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                        .IsUnique();

                    b.ToTable("BankAccounts", (string)null);
                });

            // A statement period for a bank account, with a date, a statement total and interest
            // earned. Income rows attach to a cycle through BankStatementIncomeXrefs rather than
            // through a column on Income.
            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    b.Property<string>("BankStatementCycleId")
                        .HasColumnType("TEXT");

                    // Nullable, so a cycle can be saved without any account.
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // The SQLite provider stores DateTime values as TEXT in one fixed format.
                    // Ordering and range tests on this column in SQL therefore work on those
                    // strings, and they give the right order only while every value is written by
                    // EF Core in that format.
                    b.Property<DateTime>("CycleDate")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Decimals are stored as TEXT so that no digits are lost. SQLite's own
                    // comparison of a TEXT column is textual, though, so "10.5" sorts before
                    // "9.0".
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

                    // The same fixed default as on BankAccounts, checked by its own required
                    // foreign key declared later.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Stored as entered. No constraint ties this total to the amounts of the
                    // income rows linked to the cycle.
                    b.Property<decimal>("StatementTotal")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("BankStatementCycleId");

                    // The indexes on BankAccountId and OrganizationId back the two cascading
                    // foreign keys declared later. Deleting either parent can then locate its
                    // child cycles directly.
                    b.HasIndex("BankAccountId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("BankStatementCycles", (string)null);
                });

            // Link rows that pair one statement cycle with one income row, each link having its
            // own id. No unique index spans the pair, so the same income can be linked to the same
            // cycle more than once.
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

                    // Each side of the link has its own index, so a cascade from either a cycle or
                    // an income row can find the links that point at it.
                    b.HasIndex("BankStatementCycleId");

                    b.HasIndex("IncomeId");

                    b.ToTable("BankStatementIncomeXrefs", (string)null);
                });

            // A stand-alone table keyed by ResponseId with a required ResponseValue that is text,
            // not an integer flag. No organization column, index or relationship is declared for
            // it, so no cascade ever removes its rows.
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

            // Budget categories for an organization, each with a required name.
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

                    // The column name is set explicitly to the property's own name. If the
                    // property is renamed, the column keeps the name Name.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("Name");

                    // Required with no database default, unlike the financial tables around it.
                    // Every insert therefore has to carry an organization id.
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

            // One expense, with an amount, a date, vendor, memo and description text, plus
            // optional bank account, budget category and budget item ids. Only the bank account id
            // is a foreign key; the category and item ids are not checked against their tables.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
                {
                    b.Property<string>("BudgetExpenseId")
                        .HasColumnType("TEXT");

                    // A decimal stored as TEXT, like every decimal in this model.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BudgetCategoryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BudgetItemId")
                        .HasColumnType("TEXT");

                    // Database default false, combined with ValueGeneratedOnAdd. When the value is
                    // false, the CLR default, EF Core omits the column on insert and SQLite writes
                    // false, so the stored result is the same either way. A true value is sent in
                    // the INSERT.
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

                    // Backs the set-null foreign key to BankAccounts, which has to find every
                    // expense pointing at a deleted account.
                    b.HasIndex("BankAccountId");

                    // The composite index (OrganizationId, DateOccurred) serves queries that
                    // filter one organization by a date range, such as WHERE OrganizationId = @org
                    // AND DateOccurred >= @from. Its leading column also covers the organization
                    // foreign key. DateOccurred is TEXT, so the range test is a string comparison.
                    b.HasIndex("OrganizationId", "DateOccurred");

                    b.ToTable("BudgetExpenses", (string)null);
                });

            // A yearly budget line with twelve monthly decimal columns, an annual amount and a
            // year-to-date expense figure. The model does not tie the monthly amounts to the
            // annual one, so each is stored exactly as written.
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

                    // Optional and not a foreign key, so it is not checked against
                    // BudgetCategories. The required Category text column below is stored
                    // independently of it.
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

                    // Non-null integer with no default, so an unset Year reaches the database as
                    // 0.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("BudgetItemId");

                    // The index (OrganizationId, Year) fits loading one organization's budget for
                    // a single year, and its leading column also covers the organization foreign
                    // key.
                    b.HasIndex("OrganizationId", "Year");

                    b.ToTable("BudgetItems", (string)null);
                });

            // Read through the DistinctPhoneNumbers view. None of its three columns is marked
            // required, so any field can come back null, and no key is declared.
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

            // Donor type lookup. Its OrganizationId is optional, and how deletes treat it is set
            // by the relationship declared later.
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

                    // A required Name, with an optional free-text description beside it.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Nullable and without a database default, so a donor type may exist with no
                    // organization at all.
                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("DonorTypeId");

                    // The OrganizationId index also serves the cascade from Organizations declared
                    // later.
                    b.HasIndex("OrganizationId");

                    b.ToTable("DonorTypes", (string)null);
                });

            // Email addresses belonging to members. Some properties map to column names that
            // differ from the property names, and a navigation pair connects these rows to
            // MemberEntity.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.Property<string>("EmailAddressId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // The Email property is stored in a column named EmailAddress. LINQ queries
                    // use Email, while raw SQL has to use EmailAddress.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("EmailAddress");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // An int, not a bool, stored in the column IsPrimaryEmail. No unique index
                    // limits it, so two rows for one member can both hold 1.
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

                    // The explicit column name equals the property name, and the value is an int
                    // rather than a bool, like IsPrimary above.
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

                    // Backs the required member foreign key. Deleting a member removes all of that
                    // member's email rows through the cascade declared later.
                    b.HasIndex("MemberId");

                    b.ToTable("EmailAddresses", (string)null);
                });

            // Defines an event. CronExpression, RecurrenceType, RecurrenceSummary, EventDate and
            // Notes are all optional, so the schema accepts a definition that has none of them.
            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    b.Property<string>("EventDefinitionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CronExpression")
                        .HasColumnType("TEXT");

                    // Whole minutes, non-null, with no database default, so a duration that is
                    // never set reaches the database as 0.
                    b.Property<int>("DefaultDurationMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Nullable DateTime stored as TEXT. NULL is allowed here, while Start and End
                    // on event instances are required.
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

            // One dated occurrence of an event definition. Start and End are required TEXT
            // datetimes and Year is a separate integer; the schema checks neither that End comes
            // after Start nor that Year matches Start.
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

                    // Required reference to the definition this instance belongs to. The cascade
                    // declared later removes the instance when its definition is hard-deleted.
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

                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("EventInstanceId");

                    // Backs the cascade from EventDefinitions: deleting a definition deletes every
                    // instance that points at it.
                    b.HasIndex("EventDefinitionId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("EventInstances", (string)null);
                });

            // A named allocation from one selected fund into two converted funds by percentage.
            // The three fund ids are required text, but no relationship is declared for them, so
            // the database does not check that those funds exist.
            modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
                {
                    b.Property<string>("FundAllocationPercentageId")
                        .HasColumnType("TEXT");

                    // Both percentages are decimals stored as TEXT, with no range or sum
                    // constraint. A row holding 60 and 50 is stored as given.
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

            // Fund lookup for an organization. Here OrganizationId is required, unlike on
            // DonorTypes, IncomeTypes and PaymentMethods. Funds are referenced from split
            // allocations and from organization defaults, each with a different delete action.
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

                    // Required, with no default, and backed by a cascading foreign key declared
                    // later. Deleting an organization therefore tries to delete its funds as well.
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

            // A group with a postal address and a description. OrganizationId is optional, and the
            // relationship declared later sets it to NULL rather than deleting the group when its
            // organization is deleted.
            modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
                {
                    b.Property<string>("GroupId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Address1, City, State, Zip, Name and Description are all required, so a
                    // group cannot be saved with any of them null. Address2 is the only optional
                    // part of the address, and an empty string passes every one of these checks.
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

            // Assigns a role to a member within a group. GroupId and RoleId are required but are
            // not foreign keys, so only a member delete cascades into this table.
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

                    // Only MemberId is indexed, matching the only foreign key. Lookups by GroupId
                    // or RoleId have no index to use.
                    b.HasIndex("MemberId");

                    b.ToTable("GroupMemberRoles", (string)null);
                });

            // Phone numbers stored for groups. The relationship declared later cascades these rows
            // from the organization, not from the group, because GroupId has no relationship in
            // this model.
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

                    // A required phone string. No unique index covers it, so one group can hold
                    // the same number twice.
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

            // Group membership link. As with GroupMemberRoles, only the member side is a foreign
            // key, and no unique index spans GroupId and MemberId, so the same pair can be stored
            // twice.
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

            // One income record. It carries a donor member, a bank account, a donor type, a
            // payment method, a fund and an income type. Of these references, only DonorId and
            // OrganizationId are foreign keys in this model.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    b.Property<string>("IncomeId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // BankAccountId, DonorTypeId and PaymentMethodId are required, so they must be
                    // non-null on insert. The database does not check them against their tables.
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

                    // DepositDate may be NULL, while DonationDate below is required.
                    b.Property<DateTime?>("DepositDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DonationDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("DonorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DonorTypeId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Optional fund id, not a foreign key here. A Fund delete therefore does not
                    // touch this column, whereas split allocations that reference the fund do
                    // block the delete.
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

                    // Follows the same false-default pattern as Cleared: a false value is left to
                    // the database default, and true is written explicitly.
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

                    // Backs the set-null relationship to Members. When a member is deleted, the
                    // rows with that DonorId are found through this index and their donor is
                    // cleared while the income stays.
                    b.HasIndex("DonorId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("Income", (string)null);
                });

            // A flattened read model over the IncomeModelView view. It holds the income columns
            // plus display names for the bank account, donor, donor type, fund, income type and
            // payment method.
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

                    // Supplied by the view's definition. No table in this model has a column by
                    // this name.
                    b.Property<bool>("HasSplitDiscrepancy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InKind")
                        .HasColumnType("TEXT");

                    // Required in the model, but since the entity is mapped only to a view, this
                    // mark has no effect on any database column.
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

                    b.Property<string>("TransactionId")
                        .HasColumnType("TEXT");

                    b.ToTable((string)null);

                    b.ToView("IncomeModelView", (string)null);
                });

            // Records how up to two income rows are split across funds. It holds the original
            // amounts and funds, optional override amounts and funds, and a required selected
            // fund. Every income and fund reference here uses Restrict, so these rows block
            // deletion of whatever they point to.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    // The primary key column keeps the Entity suffix in its name, as the
                    // maintenance and meeting-minutes tables also do.
                    b.Property<string>("IncomeSplitFundAllocationEntityId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // IncomeId1 is required and IncomeId2 is optional. A row that uses only one
                    // slot leaves the second income, fund and amount columns NULL.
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

                    // Uses the same fixed default literal as the other financial tables. Here,
                    // though, no organization relationship is declared, so the value is not
                    // checked against Organizations.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    // OriginalAmount1 and OriginalTotalAmount are required. The schema does not
                    // check that the parts add up to the total, so amounts of 60 and 30 against a
                    // total of 100 are stored as given.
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

                    // The override amounts, funds and total are all nullable. They hold NULL until
                    // a value is written, and nothing requires them to be filled together.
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

                    // Each of the seven reference columns has its own index. A Restrict check on
                    // deleting an Income or a Fund can then look up referencing rows directly
                    // instead of scanning the table.
                    b.HasIndex("IncomeId1");

                    b.HasIndex("IncomeId2");

                    b.HasIndex("OriginalFundId1");

                    b.HasIndex("OriginalFundId2");

                    b.HasIndex("OverrideFundId1");

                    b.HasIndex("OverrideFundId2");

                    b.HasIndex("SelectedFundId");

                    b.ToTable("IncomeSplitFundAllocation", (string)null);
                });

            // Income type lookup. It has the same optional OrganizationId, and the same cascade
            // from Organizations, as DonorTypes.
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

            // A local job record for one member within one organization, with a text Status and a
            // processed time. It has none of the sync columns and no foreign keys or indexes, so
            // member and organization deletes leave its rows untouched.
            modelBuilder.Entity("CharitySync.Data.Entities.LocalCleanupJobEntity", b =>
                {
                    b.Property<string>("LocalCleanupJobId")
                        .HasColumnType("TEXT");

                    // Non-nullable, unlike the nullable CreatedAtUtc used by the synced tables, so
                    // a value that is never set is stored as 0.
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

                    // Nullable, so rows with no processing time written can be told apart from
                    // rows that have one by testing for NULL.
                    b.Property<long?>("ProcessedUtc")
                        .HasColumnType("INTEGER");

                    // Status is required text with no allowed-value check. Any string, including
                    // an empty one, is accepted.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("LocalCleanupJobId");

                    b.ToTable("LocalCleanupJobs", (string)null);
                });

            // A named maintenance area. OrganizationId is required and carries the shared fixed
            // default, but no relationship or index is declared for it.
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

            // Links a member to a maintenance task. The relationships declared later delete the
            // assignment when either the task or the member is hard-deleted.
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

                    // Both foreign key columns are indexed, so either parent's cascade can find
                    // the assignments that point at it.
                    b.HasIndex("MaintenanceTaskEntityId");

                    b.HasIndex("MemberId");

                    b.ToTable("MaintenanceTaskAssignments", (string)null);
                });

            // A maintenance request with an optional group, area, type and submitting member. Each
            // of those references is set to NULL when its target is deleted, so the task itself
            // survives.
            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    b.Property<string>("MaintenanceTaskEntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comments")
                        .HasColumnType("TEXT");

                    // A required DateTime text column, separate from CreatedAtUtc. The schema does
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

                    // Nullable integer priority. NULL is a valid stored state, distinct from 0.
                    b.Property<int?>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Scheduled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Integer status with no default or check, so a value that is never set is
                    // stored as 0.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubmittedByMemberId")
                        .HasColumnType("TEXT");

                    // Optional text with no unique index, so two tasks may share the same number.
                    b.Property<string>("TaskNumber")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("MaintenanceTaskEntityId");

                    // The four indexes match the four set-null foreign keys declared later,
                    // letting each parent delete find the tasks it has to clear.
                    b.HasIndex("GroupId");

                    b.HasIndex("MaintenanceAreaEntityId");

                    b.HasIndex("MaintenanceTypeEntityId");

                    b.HasIndex("SubmittedByMemberId");

                    b.ToTable("MaintenanceTasks", (string)null);
                });

            // Same shape as MaintenanceAreas: a required name plus an OrganizationId with the
            // shared default and no declared relationship.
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

            // A meeting on a date for a group. GroupId is required but is not a foreign key, so it
            // is checked against neither Groups nor MeetingGroups.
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

                    // The index (OrganizationId, MeetingDate) fits listing one organization's
                    // meetings in date order, and its leading column covers the organization
                    // foreign key.
                    b.HasIndex("OrganizationId", "MeetingDate");

                    b.ToTable("Meetings", (string)null);
                });

            // A separate table, MeetingGroups, whose key column is named GroupId. No relationship
            // connects it to Groups, so rows with equal ids in the two tables are not linked by
            // the database.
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

                    // Non-unique index on (OrganizationId, Name), so two meeting groups in one
                    // organization may share a name.
                    b.HasIndex("OrganizationId", "Name");

                    b.ToTable("MeetingGroups", (string)null);
                });

            // Headcount figures for a meeting: a general count, additional attendees and a
            // headcount-only flag. MeetingId is required but neither indexed nor related, so a
            // meeting delete does not cascade here.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingHeadcountEntity", b =>
                {
                    b.Property<string>("MeetingHeadcountId")
                        .HasColumnType("TEXT");

                    // Non-null integers with no default, so counts that are never set are stored
                    // as 0.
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

            // One saved version of a meeting's minutes as HTML, with counts of characters added
            // and removed. ParentRevisionId is optional text and not a foreign key, so the chain
            // of revisions is not enforced by the database.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
                {
                    b.Property<string>("MeetingMinutesRevisionEntityId")
                        .HasColumnType("TEXT");

                    b.Property<int>("AddedChars")
                        .HasColumnType("INTEGER");

                    // AuthorDisplayName is stored on the row itself. When a member delete clears
                    // AuthorMemberId, the name stays.
                    b.Property<string>("AuthorDisplayName")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorMemberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // A DateTime text column in addition to the integer CreatedAtUtc. The two are
                    // separate columns with different types.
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

                    // Backs the set-null author relationship declared later.
                    b.HasIndex("AuthorMemberId");

                    b.ToTable("MeetingMinutesRevisions", (string)null);
                });

            // An HTML template for minutes, optionally tied to a group id, with an IsActive flag.
            // Nothing unique limits how many templates are active for one organization or group.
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

            // The core person record. Address columns are added to this same table by the owned
            // type declared later, and email and phone rows connect to it through navigations.
            // Most member-linked tables cascade from it on a hard delete.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Property<string>("MemberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // A required DateTime stored as TEXT, separate from CreatedAtUtc.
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

                    // Optional and not a foreign key, so it is not checked against
                    // MembershipDefinitions.
                    b.Property<string>("MembershipDefinitionId")
                        .HasColumnType("TEXT");

                    // A phone text column on the member row itself, separate from the PhoneNumbers
                    // table. The schema does not keep the two in step.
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

            // A read model over the MembersPrimaryInformationView view that combines member,
            // address, email, phone, carrier, phone-line and membership columns. Only MemberId is
            // required. The flag columns are int?, while the matching columns on the tables are
            // non-null int.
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

            // A named membership type for an organization, carrying the shared OrganizationId
            // default.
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

                    // Unique on (OrganizationId, Name) with no IsDeleted filter, so a soft-deleted
                    // definition keeps its name taken within that organization.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("MembershipDefinitions", (string)null);
                });

            // A log of a sent message or call, with from and to numbers, a group id and name, a
            // success flag and a failure reason. MemberId is optional and is cleared when the
            // member is deleted, while the log row is kept.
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

                    // Stored on the row itself, so the name does not depend on the Groups table,
                    // with which GroupId has no relationship.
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

                    // A required DateTime stored as TEXT, kept apart from the integer sync times.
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

                    // Both foreign key columns are indexed, so a member delete can clear its log
                    // rows and an organization delete can remove them without scanning the table.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("MessageLogs", (string)null);
                });

            // Organizations sit at the root of most cascades in this model. A hard delete of an
            // organization removes the rows of every table whose OrganizationId foreign key
            // cascades, sets Groups.OrganizationId to NULL, and removes the DonorTypes,
            // IncomeTypes and PaymentMethods rows that point at it.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationEntity", b =>
                {
                    // Funds and Income both cascade from here, but IncomeSplitFundAllocation
                    // references both of them with Restrict. Deleting an organization whose funds
                    // or income appear in any split row is therefore refused when foreign keys are
                    // enforced.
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

            // Default donor type, fund, income type and payment method for an organization. Each
            // default is optional and is reset to NULL when the referenced row is deleted, leaving
            // the defaults row in place.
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

                    // The four default columns are indexed to match their set-null foreign keys
                    // declared later.
                    b.HasIndex("DefaultDonorTypeId");

                    b.HasIndex("DefaultFundId");

                    b.HasIndex("DefaultIncomeTypeId");

                    b.HasIndex("DefaultPaymentMethodId");

                    // Unique on OrganizationId without an IsDeleted filter, so an organization can
                    // have at most one defaults row. A second insert for the same organization
                    // fails even when the first row is soft-deleted.
                    b.HasIndex("OrganizationId")
                        .IsUnique();

                    b.ToTable("OrganizationFinancialDefaults", (string)null);
                });

            // Grants a role within one organization membership. RoleId is required but is not a
            // foreign key here, so deleting a role does not touch these rows.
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

                    // Unique on (OrganizationMembershipId, RoleId) among live rows only. The
                    // filter IsDeleted = 0 leaves soft-deleted rows out of the index, so a role
                    // removed by soft delete can be granted again with a new row, while a second
                    // live row for the same pair fails.
                    b.HasIndex("OrganizationMembershipId", "RoleId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberRoles", (string)null);
                });

            // Ties a member to an organization, with an integer Status.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
                {
                    b.Property<string>("OrganizationMembershipId")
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

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Integer status with no default, so a status that is never set is stored as
                    // 0.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("OrganizationMembershipId");

                    // A separate MemberId index is needed because the unique index below leads
                    // with OrganizationId and cannot serve lookups or cascades by member alone.
                    b.HasIndex("MemberId");

                    // The same live-rows-only uniqueness: one live membership per organization and
                    // member, and a soft-deleted membership does not block re-joining.
                    b.HasIndex("OrganizationId", "MemberId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberships", (string)null);
                });

            // Payment method lookup. It has the same optional OrganizationId, and the same
            // cascade, as DonorTypes and IncomeTypes.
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

            // Carrier lookup with required carrier and Domain text plus the integers TextTypeId
            // and PopularityRating. It has no organization column, and no relationship from
            // PhoneNumbers.PhoneCarrierId is declared.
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

                    // Non-null integers with no default, so values that are never set are stored
                    // as 0.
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

            // Phone numbers belonging to members. As with email rows, column names differ from
            // some property names and a navigation pair links these rows to MemberEntity.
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

                    // An int stored in the column IsPrimaryPhone. No unique index limits how many
                    // of one member's numbers hold 1.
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

                    // The Number property maps to the column PhoneNumber. LINQ queries use Number
                    // and raw SQL uses PhoneNumber.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("PhoneNumber");

                    // PhoneCarrierId is optional and TypeOfPhoneLineId is required, and neither is
                    // a foreign key, so neither is checked against its lookup table.
                    b.Property<string>("PhoneCarrierId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SendNotification")
                        .HasColumnType("INTEGER")
                        .HasColumnName("SendNotification");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TypeOfPhoneLineId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("PhoneNumberId");

                    // Backs the cascade from Members declared later.
                    b.HasIndex("MemberId");

                    b.ToTable("PhoneNumbers", (string)null);
                });

            // A role within an organization, with a required name. OrganizationId is required but
            // is not a foreign key. Roles are linked to members in two separate ways:
            // RoleToMemberXref rows and the MemberEntityRoleEntity join table.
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

            // An explicit member-role link with its own key and reference navigations to both
            // ends. No unique index spans the pair, so duplicates can be stored.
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

                    // Both sides are indexed, so a member or role delete can find the links it has
                    // to remove.
                    b.HasIndex("MemberId");

                    b.HasIndex("RoleId");

                    b.ToTable("RoleToMemberXref", (string)null);
                });

            // Links a role to a view name. Deleting either side deletes the link.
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

            // A record of an imported pack: pack id, SHA-256 checksum text, import time and
            // importing member. It has no sync columns and no foreign keys, so ImporterMemberId is
            // not checked against Members.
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

                    // A non-unique index on (PackId, ChecksumSha256). It fits checking whether a
                    // pack with a given checksum was imported before, but repeated rows are still
                    // accepted.
                    b.HasIndex("PackId", "ChecksumSha256");

                    b.ToTable("SeedPackImportHistory", (string)null);
                });

            // An outbox row that names a table and an operation, with an attempt count, the last
            // error text and a processed time. It has no sync columns of its own.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
                {
                    b.Property<string>("SyncOutboxMessageId")
                        .HasColumnType("TEXT");

                    // A non-null integer with no default, so a row inserted without a value starts
                    // at 0.
                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ProcessedUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TableName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SyncOutboxMessageId");

                    // The index (ProcessedUtc, TableName) serves a query such as WHERE
                    // ProcessedUtc IS NULL AND TableName = @t, which uses both columns. Rows that
                    // have a processed time sort after the NULL ones.
                    b.HasIndex("ProcessedUtc", "TableName");

                    b.ToTable("SyncOutboxMessages", (string)null);
                });

            // One row per table name, with the name itself as the key. Inserting a second row with
            // the same TableName fails, so later changes have to update the existing row.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncTableStateEntity", b =>
                {
                    b.Property<string>("TableName")
                        .HasColumnType("TEXT");

                    // Non-nullable integers, so unset times are stored as 0 rather than NULL.
                    b.Property<long>("CreatedUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("TableName");

                    b.ToTable("SyncTableStates");
                });

            // Records a member's attendance at a training session, with optional agency, county
            // and signature path text. Deleting either the member or the session deletes the
            // record.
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

                    // Both foreign key columns are indexed for their cascades.
                    b.HasIndex("MemberId");

                    b.HasIndex("TrainingSessionId");

                    b.ToTable("TrainingAttendances", (string)null);
                });

            // A training session with required course, instructor, location, date and certificate
            // text, plus total class hours as a decimal stored as TEXT.
            modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
                {
                    b.Property<string>("TrainingSessionId")
                        .HasColumnType("TEXT");

                    // The maximum length of 10 lives in the model only. The column type stays
                    // TEXT, which carries no length, so SQLite stores longer strings without
                    // complaint.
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

                    // Carries the shared fixed default, but no relationship is declared, so the
                    // value is not checked against Organizations.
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

            // Phone line type lookup with a required TypeOfPhone text and an integer IsLandLine
            // flag.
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

                    // An int rather than a bool. The view exposes the same name as int?, so a NULL
                    // can appear there even though the table column is non-null.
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

            // View name lookup. Role links to it through RoleToViewXref, which cascades when a
            // view name is deleted.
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

            // A join table for a many-to-many between members and roles, identified by name
            // because it has no entity class of its own. The composite key (MembersMemberId,
            // RolesRoleId) makes each pair unique.
            modelBuilder.Entity("MemberEntityRoleEntity", b =>
                {
                    b.Property<string>("MembersMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesRoleId")
                        .HasColumnType("TEXT");

                    b.HasKey("MembersMemberId", "RolesRoleId");

                    // The primary key already leads with MembersMemberId, so only RolesRoleId gets
                    // its own index, for lookups and cascades from the role side.
                    b.HasIndex("RolesRoleId");

                    b.ToTable("MemberEntityRoleEntity");
                });

            // Relationships start here, each Entity call reopening a type configured above.
            // Passing null as the navigation name means the foreign key exists in the model and
            // the database, but neither class has a property for it, so queries have to join on
            // the id columns.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // Required cascade: deleting a member removes that member's attendance
                    // records, and an inserted MemberId must match an existing member.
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
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    // No IsRequired here, matching the nullable column, yet the action is Cascade.
                    // When BankAccountId is set, deleting that account deletes the cycle and,
                    // through the next relationship block, its income links; a cycle with NULL
                    // BankAccountId is never reached by it.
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
                    // Both sides cascade, so a link row disappears when either its cycle or its
                    // income row is hard-deleted.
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
                    // Set-null: deleting a bank account keeps its expenses and clears their
                    // BankAccountId. Three expenses on account A remain, with no account, after A
                    // is deleted.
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
                    // Optional cascade: donor types with a NULL OrganizationId belong to no
                    // organization and survive every organization delete, while those pointing at
                    // the deleted organization are removed.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    // Unlike most relationships here, this one names navigations on both ends,
                    // EmailAddressEntity.Member and MemberEntity.EmailAddresses. EF Core can
                    // therefore load a member's emails with Include.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("EmailAddresses")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Marks Member as a navigation of this entity. It relies on the HasOne call
                    // above having already created it.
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
                    // Two cascade paths reach an event instance: directly from its organization,
                    // and through its event definition, which itself cascades from the
                    // organization.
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
                    // Set-null on an optional key: deleting an organization keeps its groups and
                    // clears their OrganizationId.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
                {
                    // Only the member side is related, so deleting a member removes its group-role
                    // rows, while group or role deletes leave them in place.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
                {
                    // Cascades group phone numbers from the organization, the only foreign key on
                    // that table.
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

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    // An optional foreign key: a NULL DonorId is accepted on insert, and a
                    // non-null value must match an existing MemberId when foreign keys are
                    // enforced.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("DonorId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // An organization delete cascades to its income rows and from there to their
                    // BankStatementIncomeXrefs rows. The delete is blocked while an
                    // IncomeSplitFundAllocation row references any of that income.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    // Restrict on the required IncomeId1: deleting an income row that a split uses
                    // in its first slot fails instead of cascading, so the split row has to be
                    // removed first.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId1")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The same block applies to the optional second slot. A NULL IncomeId2 blocks
                    // nothing.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId2")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every fund reference on this table uses Restrict as well. A fund used here
                    // as an original, override or selected fund cannot be deleted until those
                    // split rows are gone, whereas OrganizationFinancialDefaults.DefaultFundId
                    // pointing at the same fund would only be cleared.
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

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
                {
                    // Optional cascade from Organizations, as with donor types: rows with a NULL
                    // OrganizationId are left alone.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
                {
                    // Two required cascades: removing either the task or the member removes the
                    // assignment row.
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
                    // All four task references use set-null: deleting a group, area, type or the
                    // submitting member clears that one column and keeps the task with its other
                    // references intact.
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
                    // Set-null on the author: deleting a member clears AuthorMemberId on that
                    // member's revisions and leaves the HTML and the display name in place.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("AuthorMemberId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesTemplateEntity", b =>
                {
                    // Templates are removed with their organization. GroupId has no relationship,
                    // so a group delete leaves templates as they are.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    // Address is an owned type stored in the Members table itself rather than in
                    // its own table. It has no DbSet and is saved and loaded together with its
                    // member.
                    b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                        {
                            // The owned part's key is the owner's key, so each member has at most
                            // one Address.
                            b1.Property<string>("MemberEntityMemberId")
                                .HasColumnType("TEXT");

                            // Each address property has an explicit column name, so the Members
                            // columns are Address1, Address2, City, State and Zip instead of the
                            // Address_Address1 style that EF Core gives owned properties by
                            // default.
                            b1.Property<string>("Address1")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address1");

                            b1.Property<string>("Address2")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address2");

                            b1.Property<string>("City")
                                .HasColumnType("TEXT")
                                .HasColumnName("City");

                            // All the other Address columns are nullable text. This non-null int,
                            // with a database default of 1, gives EF Core a column that marks an
                            // Address as present even when all of its parts are NULL. Because 0 is
                            // the CLR default, an Address inserted with PresenceFlag 0 has the
                            // column omitted and is stored as 1.
                            b1.Property<int>("PresenceFlag")
                                .ValueGeneratedOnAdd()
                                .HasColumnType("INTEGER")
                                .HasColumnName("AddressPresenceFlag")
                                .HasDefaultValue(1);

                            b1.Property<string>("State")
                                .HasColumnType("TEXT")
                                .HasColumnName("State");

                            b1.Property<string>("Zip")
                                .HasColumnType("TEXT")
                                .HasColumnName("Zip");

                            b1.HasKey("MemberEntityMemberId");

                            // Naming the owner's table is what places these columns in Members.
                            b1.ToTable("Members");

                            // The owned key doubles as the reference back to the member.
                            b1.WithOwner()
                                .HasForeignKey("MemberEntityMemberId");
                        });

                    b.Navigation("Address");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
                {
                    // Set-null on the optional member, so log rows outlive the member. The
                    // organization side below cascades, so the log rows do not outlive the
                    // organization.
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
                    // Deleting the default donor type clears only DefaultDonorTypeId and keeps the
                    // other three defaults. The fund, income type and payment method defaults
                    // behave the same way.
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

                    // Required cascade: the single defaults row goes with its organization.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
                {
                    // A two-step cascade: deleting a member deletes its OrganizationMemberships,
                    // which in turn deletes their OrganizationMemberRoles rows.
                    b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationMembershipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
                {
                    // Memberships cascade from both the member and the organization, so either
                    // hard delete removes them and the role grants beneath them.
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
                    // Optional cascade from Organizations, the same pattern as donor and income
                    // types.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    // A named navigation pair, PhoneNumberEntity.Member and
                    // MemberEntity.PhoneNumbers. A member delete removes all of that member's
                    // phone rows.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("PhoneNumbers")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Member");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
                {
                    // Reference navigations on the link row only. Member and Role have no
                    // collection leading back to these rows, so reaching them from a member
                    // requires a query on this table.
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
                    // Both ends cascade and both are exposed as navigations on the link, so
                    // Include can load the role and the view name with each row.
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
                    // Required cascades from both the member and the session.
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
                    // Deleting a member or a role removes its pairs from the join table.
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

            // The final pass adds the collection navigations on MemberEntity. They exist only once
            // the EmailAddress and PhoneNumber relationships above have named them through
            // WithMany, which is why this block has to come last.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Navigation("EmailAddresses");

                    b.Navigation("PhoneNumbers");
                });
#pragma warning restore 612, 618
        }
    }
}
