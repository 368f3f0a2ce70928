/*
 * Declares the whole EF Core model as it stands once this migration's Up has run, including the
 * nullable SourceView string on SyncOutboxMessages that Up adds. Entities are configured in two
 * passes: the first sets each one's columns, keys, indexes and table or view, and the second adds
 * foreign keys, delete rules and navigations after every target entity has been declared. Column
 * types follow the SQLite provider: strings, DateTime and decimal become TEXT, while bool, int and
 * long become INTEGER. Most tables repeat one block of sync columns; the view mappings and the
 * Sync*, ChangeHistory, LocalCleanupJobs and SeedPackImportHistory tables have different columns.
 */
using System;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations
{
    public partial class AddSyncSourceView : Migration
    {
        /// <summary>
        /// Builds a description only and runs no SQL. A change here alters what EF Core believes
        /// the schema to be without touching the database, so this model has to keep matching what
        /// Up and Down actually do.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Model-level annotation recording the EF Core product version; it is metadata and
            // creates no table, column or constraint.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.3");

            // Read model over the AccessRequestDataView database view. All eight columns are
            // required strings and no key is declared here, as with the other view mappings in
            // this model.
            modelBuilder.Entity("CharitySync.Data.Entities.AccessRequestDataViewEntity", b =>
                {
                    // On a view, IsRequired only shapes EF Core's model of the column: migrations
                    // never create the view, so no NOT NULL constraint comes from this line.
                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // MemberId, RoleId and ViewNameId are plain strings in the view; nothing in
                    // this model relates them to Members, Roles or ViewNames.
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

                    // ToTable(null) tells EF Core that this entity has no table, so migrations
                    // never create, alter or drop anything for it.
                    b.ToTable((string)null);

                    // Queries read from the view named here. Its SQL is not part of this model, so
                    // the view has to exist in the database by some other means before any query
                    // runs, and the null argument leaves the schema unset.
                    b.ToView("AccessRequestDataView", (string)null);
                });

            // Attendance row for a member at a meeting within an organization. This is the first
            // entity in the model that carries the shared sync columns (CreatedAtUtc,
            // DeletedAtUtc, IsDeleted, Lamport, LastModifiedBy*, ServerUpdatedAtUtc, UpdatedAtUtc,
            // Version), and the tables after it repeat those columns with the same types.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // A string primary key has no value generation by convention, so the caller
                    // must set the id before inserting; a second insert with the same id fails on
                    // the primary key.
                    b.Property<string>("AttendanceRecordId")
                        .HasColumnType("TEXT");

                    // Time values are nullable 64-bit integers rather than DateTime. Their unit
                    // and epoch are set by whichever code writes them, and the model puts no range
                    // on them.
                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Nothing in the model ties DeletedAtUtc to IsDeleted, so keeping the two in
                    // step is up to the code that writes them.
                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Soft-delete flag stored as 0 or 1. Several filtered unique indexes below
                    // test IsDeleted = 0, so a row flagged here stops counting toward those
                    // uniqueness rules while it stays in the table.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Lamport is a nullable int. The CLR type caps it at 2,147,483,647, although
                    // the SQLite INTEGER column itself could hold larger 64-bit values.
                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    // The ids of the last modifying device and user are free text with no foreign
                    // key, so they may name devices or users that have no row in this database.
                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // Required meeting id. The relationship pass below gives this entity foreign
                    // keys only for MemberId and OrganizationId, so the database accepts any
                    // string here.
                    b.Property<string>("MeetingId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MemberId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Present is an int rather than a bool, so the column can hold values other
                    // than 0 and 1; the model sets no range on it.
                    b.Property<int>("Present")
                        .HasColumnType("INTEGER");

                    // A second change time kept beside UpdatedAtUtc. The model treats the two as
                    // independent nullable columns and does not compare them.
                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Nullable int with the same type as SyncOutboxMessages.ExpectedVersion, so a
                    // value copied between the two keeps its range.
                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    // SQLite indexes a table's primary key, so lookups by AttendanceRecordId need
                    // no separate HasIndex.
                    b.HasKey("AttendanceRecordId");

                    // The indexes on MemberId and OrganizationId back the two cascading foreign
                    // keys declared for this entity below, so deleting a member or an organization
                    // finds that member's or organization's rows through an index rather than a
                    // full scan.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    // The null schema argument leaves the table in SQLite's default schema; every
                    // ToTable call that takes a second argument passes null in the same way.
                    b.ToTable("AttendanceRecords", (string)null);
                });

            // Bank accounts of an organization. An account name must be unique within its
            // organization, which the named unique index below enforces.
            modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
                {
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    // AccountName is part of UX_BankAccounts_Org_AccountName, so saving a new
                    // account or renaming one to a name that another account of the same
                    // organization already uses fails.
                    b.Property<string>("AccountName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // AccountType is free text with no lookup table or check, so any string is
                    // stored exactly as given.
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

                    // Unlike the primary email and phone flags, IsPrimary has no index limiting
                    // it, so the database accepts several accounts marked primary in one
                    // organization; any one-primary rule lives outside the model.
                    b.Property<bool>("IsPrimary")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // Required, with ValueGeneratedOnAdd and a fixed database default. When an
                    // insert leaves OrganizationId null, EF Core omits the column and SQLite
                    // stores the default string; a value the caller sets is written as given.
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
                    // soft-deleted account still holds its name. Example: organization X has a
                    // deleted account named Operating; a new Operating account in X fails, while
                    // Operating in organization Y succeeds.
                    b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                        .IsUnique();

                    b.ToTable("BankAccounts", (string)null);
                });

            // Bank statement cycle with a cycle date, a statement total and interest earned,
            // optionally tied to a bank account and always tied to an organization.
            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    b.Property<string>("BankStatementCycleId")
                        .HasColumnType("TEXT");

                    // Nullable, and its relationship below is optional. A cycle may exist without
                    // an account, but once BankAccountId is set, deleting that account deletes the
                    // cycle as well.
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // The SQLite provider stores DateTime as TEXT and keeps no DateTimeKind with
                    // it, so whether the value is local or UTC is up to the writer.
                    b.Property<DateTime>("CycleDate")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Decimal stored as TEXT by the SQLite provider, which keeps the exact decimal
                    // digits rather than rounding them through a floating-point REAL column.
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

                    // Same fixed default as BankAccounts; the Organizations relationship below
                    // still applies, so a supplied or defaulted value must match an existing
                    // organization whenever SQLite enforces foreign keys.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // A non-null decimal, so a cycle saved without setting a total stores 0.
                    b.Property<decimal>("StatementTotal")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("BankStatementCycleId");

                    // Indexes cover the two foreign-key columns, so a cascade from BankAccounts or
                    // Organizations finds the affected cycles by index.
                    b.HasIndex("BankAccountId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("BankStatementCycles", (string)null);
                });

            // Link row between a statement cycle and an income record. Both ids are required and
            // both relationships below cascade, so deleting either side removes the link.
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

                    // Carries the shared database default, but this entity gets no index on
                    // OrganizationId and no relationship to Organizations.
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

                    // Key on the link's own id rather than on the (BankStatementCycleId, IncomeId)
                    // pair.
                    b.HasKey("BankStatementIncomeXrefId");

                    // Plain indexes on each side serve lookups and cascades from either parent.
                    // With no unique index over the pair, the same cycle and income can be linked
                    // by more than one row.
                    b.HasIndex("BankStatementCycleId");

                    b.HasIndex("IncomeId");

                    b.ToTable("BankStatementIncomeXrefs", (string)null);
                });

            // Stand-alone table of responses with no organization column, no index other than the
            // key and no relationships.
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

                    // Required text, so the answer is stored as whatever string the writer
                    // provides; the model does not limit it to two values.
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

            // Budget categories per organization, keyed by a string id; deleting the organization
            // deletes them.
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

                    // HasColumnName repeats the property name, which pins the column to Name
                    // whatever naming convention might otherwise apply.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("Name");

                    // Required and without a database default, unlike OrganizationId on the bank
                    // and budget tables, so every insert has to supply it.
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

                    // Backs the cascading foreign key to Organizations declared below.
                    b.HasIndex("OrganizationId");

                    b.ToTable("BudgetCategories", (string)null);
                });

            // One expense, optionally tied to a bank account, a budget item and a budget category,
            // indexed for one organization's expenses by date.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
                {
                    b.Property<string>("BudgetExpenseId")
                        .HasColumnType("TEXT");

                    // Amount is a non-null decimal stored as TEXT; the model puts no sign or range
                    // on it.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // Optional. Deleting the bank account sets this column to null (SetNull
                    // below), so the expense stays.
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    // BudgetCategoryId and BudgetItemId have no relationship in this model, so
                    // neither value is checked, and deleting a category or item leaves them as
                    // they are.
                    b.Property<string>("BudgetCategoryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BudgetItemId")
                        .HasColumnType("TEXT");

                    // Database default false with ValueGeneratedOnAdd. When Cleared is false on
                    // insert, EF Core leaves the column out and SQLite applies the default, which
                    // is also false, so both paths store the same value.
                    b.Property<bool>("Cleared")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Required date of the expense; it is the second column of the composite index
                    // below.
                    b.Property<DateTime>("DateOccurred")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsDesignated is a plain flag with no default or index.
                    b.Property<bool>("IsDesignated")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // Memo, Description and Vendor are optional free text with no length limit in
                    // this model.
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

                    // Composite index with OrganizationId first. A query for one organization
                    // between two dates can seek on it, whereas a filter on DateOccurred alone
                    // cannot use it, because DateOccurred is not its leading column.
                    b.HasIndex(new[] { "OrganizationId", "DateOccurred" });

                    b.ToTable("BudgetExpenses", (string)null);
                });

            // Annual budget line with one decimal per calendar month, an annual amount, a
            // year-to-date expense and a Year. The month columns are listed here in alphabetical
            // rather than calendar order.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
                {
                    b.Property<string>("BudgetItemId")
                        .HasColumnType("TEXT");

                    // Each month is its own non-null decimal column. The model does not tie their
                    // sum to BudgetAnnualAmount; keeping that relation is left to the code that
                    // writes them.
                    b.Property<decimal>("Apr")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Aug")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("BudgetAnnualAmount")
                        .HasColumnType("TEXT");

                    // An optional BudgetCategoryId and a required free-text Category both exist on
                    // this entity, and neither is linked to BudgetCategories here.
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

                    // ExpenseYTD is a stored decimal; the model does not compute it from
                    // BudgetExpenses.
                    b.Property<decimal>("ExpenseYTD")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Feb")
                        .HasColumnType("TEXT");

                    // FrequencyPaid is optional free text with no lookup table.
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

                    // Year is a non-null int, so an item saved without a year stores 0.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("BudgetItemId");

                    // Serves one organization's items for a given year, for example the lookup
                    // (organization X, year Y); with Year as the second column, a range over
                    // several years of one organization can also use it.
                    b.HasIndex(new[] { "OrganizationId", "Year" });

                    b.ToTable("BudgetItems", (string)null);
                });

            // Change record for any entity, holding before and after JSON. It has none of the sync
            // columns and no relationships, so a hard delete of the row it describes leaves the
            // history in place.
            modelBuilder.Entity("CharitySync.Data.Entities.ChangeHistoryEntity", b =>
                {
                    b.Property<string>("ChangeHistoryId")
                        .HasColumnType("TEXT");

                    // Action is required text; the model does not restrict it to a fixed set of
                    // values.
                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // AfterJson and BeforeJson are both optional text, and nothing here parses or
                    // checks them as JSON.
                    b.Property<string>("AfterJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("BeforeJson")
                        .HasColumnType("TEXT");

                    // ChangedAtUtc is a non-null integer time, unlike the nullable time columns of
                    // the synced tables.
                    b.Property<long>("ChangedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChangedByMemberId")
                        .HasColumnType("TEXT");

                    // EntityType and EntityId together name the changed record; both are required
                    // and are not checked against any table.
                    b.Property<string>("EntityId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IsRestorable is a plain flag; RestoredAtUtc and RestoredByMemberId are
                    // optional and independent of it.
                    b.Property<bool>("IsRestorable")
                        .HasColumnType("INTEGER");

                    // OrganizationId is optional here; rows with null are still stored and
                    // indexed.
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

                    // Composite index with EntityType first: it serves the history of one record
                    // by type and id, but a query on EntityId alone cannot seek on it.
                    b.HasIndex("EntityType", "EntityId");

                    // Serves one organization's history in time order. SQLite indexes null
                    // OrganizationId values too, grouping them before all others.
                    b.HasIndex("OrganizationId", "ChangedAtUtc");

                    b.ToTable("ChangeHistory", (string)null);
                });

            // Read model over the DistinctPhoneNumbers view with three columns and no key declared
            // here.
            modelBuilder.Entity("CharitySync.Data.Entities.DistinctPhoneNumbersEntity", b =>
                {
                    b.Property<string>("PhoneNumber")
                        .HasColumnType("TEXT");

                    // SendNotification is a bool here, while EmailAddresses and PhoneNumbers map a
                    // column of the same name as an int.
                    b.Property<bool>("SendNotification")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TypeOfPhone")
                        .HasColumnType("TEXT");

                    // No table for this entity, so migrations leave the view alone and it must
                    // exist through other means.
                    b.ToTable((string)null);

                    b.ToView("DistinctPhoneNumbers", (string)null);
                });

            // Donor type lookup. OrganizationId is optional, and its relationship below cascades
            // only for rows where it is set.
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

                    // Nullable, so a donor type with null belongs to no organization and is
                    // untouched when any organization is deleted.
                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("DonorTypeId");

                    // Backs the optional cascading foreign key to Organizations.
                    b.HasIndex("OrganizationId");

                    b.ToTable("DonorTypes", (string)null);
                });

            // Email addresses of a member. The Email property is stored in a column named
            // EmailAddress and IsPrimary in IsPrimaryEmail, the name that the filtered index below
            // uses.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.Property<string>("EmailAddressId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // HasColumnName maps Email to the EmailAddress column, so raw SQL and index
                    // filters must use the column name rather than the property name.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("EmailAddress");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsPrimary is an int stored in IsPrimaryEmail. The unique filter below
                    // matches only the value 1, so any other value counts as not primary.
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

                    // SendNotification is an int here, not a bool, so values other than 0 and 1
                    // are stored as given.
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

                    // Unique on MemberId only among rows with IsPrimaryEmail = 1 and IsDeleted =
                    // 0, so each member has at most one live primary email. Example: member M has
                    // primary address A; saving a second primary B fails until A is unflagged or
                    // soft-deleted. Non-primary rows fall outside the index, so a member can have
                    // any number of them.
                    b.HasIndex("MemberId")
                        .IsUnique()
                        .HasDatabaseName("UX_EmailAddresses_OnePrimaryPerMember")
                        .HasFilter("\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");

                    b.ToTable("EmailAddresses", (string)null);
                });

            // Event template per organization with an optional cron expression, recurrence text
            // fields and an optional single EventDate; EventInstances refer to it through
            // EventDefinitionId.
            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    b.Property<string>("EventDefinitionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // CronExpression is optional free text; nothing in the model parses or checks
                    // it.
                    b.Property<string>("CronExpression")
                        .HasColumnType("TEXT");

                    // A non-null int, so a definition saved without a duration stores 0.
                    b.Property<int>("DefaultDurationMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // EventDate is an optional DateTime stored as TEXT.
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

                    // RecurrenceSummary and RecurrenceType are free text with no lookup table or
                    // constraint.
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

                    // Backs the cascading foreign key to Organizations, through which deleting an
                    // organization also reaches its instances by way of this table.
                    b.HasIndex("OrganizationId");

                    b.ToTable("EventDefinitions", (string)null);
                });

            // Concrete occurrence of an event definition with Start, End and Year. Deleting either
            // the definition or the organization deletes the instance.
            modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
                {
                    b.Property<string>("EventInstanceId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // End and Start are non-null DateTimes; the model has no rule that End follows
                    // Start.
                    b.Property<DateTime>("End")
                        .HasColumnType("TEXT");

                    // Required and backed by the index below, so deleting a definition finds its
                    // instances by index.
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

                    // Year is stored separately from Start, and the model neither derives nor
                    // checks it against Start.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("EventInstanceId");

                    b.HasIndex("EventDefinitionId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("EventInstances", (string)null);
                });

            // Named split of a selected fund into two converted funds, each with a percentage. All
            // three fund ids are required text with no relationship to Funds in this model.
            modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
                {
                    b.Property<string>("FundAllocationPercentageId")
                        .HasColumnType("TEXT");

                    // The two percentages are independent decimals; nothing here makes them add up
                    // to any total, so any such rule lives in the code that writes them.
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

                    // SelectedFundId is required but is neither indexed nor related here, unlike
                    // the fund ids of IncomeSplitFundAllocation.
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

            // Fund lookup per organization. IncomeSplitFundAllocation refers to funds with
            // Restrict, and OrganizationFinancialDefaults refers to them with SetNull.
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

                    // Required, with a cascading relationship to Organizations below.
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

            // Group with a required postal address and an optional organization. Deleting the
            // organization sets OrganizationId to null rather than deleting the group.
            modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
                {
                    b.Property<string>("GroupId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // GroupAddress1, GroupCity, GroupState, GroupZip, GroupDescription and
                    // GroupName are required, so a group cannot be saved with any of them null;
                    // GroupAddress2 is the only optional address line.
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

                    // No index limits how many groups have IsDefaultForMessaging set, so a rule of
                    // a single default lives outside the model.
                    b.Property<bool>("IsDefaultForMessaging")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // Nullable, which is what lets the SetNull rule below clear it when the
                    // organization is deleted.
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

            // Role held by a member within a group. Only the link to Members has a relationship,
            // so GroupId and RoleId are not checked against any table.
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

                    // The only index besides the key; it backs the cascade from Members.
                    b.HasIndex("MemberId");

                    b.ToTable("GroupMemberRoles", (string)null);
                });

            // Phone number of a group. Its only relationship is the cascade from Organizations,
            // and GroupId has neither an index nor a relationship.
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

                    // The property shares its name with the entity and holds the required number
                    // text.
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

                    // Backs the cascading foreign key to Organizations.
                    b.HasIndex("OrganizationId");

                    b.ToTable("GroupPhoneNumbers", (string)null);
                });

            // Member's place in a group. Deleting the member removes the link, while GroupId has
            // no relationship and no index.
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

                    // Backs the cascade from Members.
                    b.HasIndex("MemberId");

                    b.ToTable("GroupToMemberXrefs", (string)null);
                });

            // Households of an organization; the names of live households must be unique within
            // it.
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

                    // Required, with no database default and a cascading relationship to
                    // Organizations below.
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

                    // Unique over (OrganizationId, Name) only where IsDeleted = 0. Example:
                    // organization X has a soft-deleted household Oak and adds a new Oak, which is
                    // accepted; a second live Oak in X fails. Names compare with SQLite's default
                    // binary collation, so Oak and oak are distinct.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("Households", (string)null);
                });

            // Income record per organization with required bank account, donor type and payment
            // method ids and an optional link to a member as donor.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    b.Property<string>("IncomeId")
                        .HasColumnType("TEXT");

                    // Amount is a non-null decimal stored as TEXT, with no sign or range set in
                    // the model.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // Required, but this entity has no relationship to BankAccounts, so the id is
                    // not checked against that table.
                    b.Property<string>("BankAccountId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Same pattern as BudgetExpenses.Cleared: false is omitted on insert and the
                    // database default of false is stored in its place.
                    b.Property<bool>("Cleared")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // DepositDate is optional while DonationDate is required, so a row can carry a
                    // donation date with no deposit date.
                    b.Property<DateTime?>("DepositDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DonationDate")
                        .HasColumnType("TEXT");

                    // Optional. Deleting the member sets DonorId to null (SetNull below), so the
                    // income row and its amount stay.
                    b.Property<string>("DonorId")
                        .HasColumnType("TEXT");

                    // DonorTypeId and PaymentMethodId are required, but neither has a relationship
                    // here, so they are not checked against DonorTypes or PaymentMethods.
                    b.Property<string>("DonorTypeId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FundId")
                        .HasColumnType("TEXT");

                    // InKind is optional text, not a flag.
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

                    // Restriction defaults to false through the same omit-on-default path as
                    // Cleared.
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

                    // Backs the SetNull relationship from Members, so clearing DonorId on a member
                    // delete finds rows by index.
                    b.HasIndex("DonorId");

                    b.HasIndex("OrganizationId");

                    // The table name is the singular Income.
                    b.ToTable("Income", (string)null);
                });

            // Read model over the IncomeModelView view. It carries the income columns next to
            // display-name columns for bank account, donor, donor type, fund, income type and
            // payment method, plus split columns; how they are filled is up to the view's SQL.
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

                    // On a view, required columns such as DonorTypeId, IncomeId and
                    // PaymentMethodId only shape EF Core's model and add no constraint in the
                    // database.
                    b.Property<string>("DonorTypeId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DonorTypeName")
                        .HasColumnType("TEXT");

                    b.Property<string>("FundId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FundName")
                        .HasColumnType("TEXT");

                    // HasSplitDiscrepancy is a non-null bool, so the view must produce a value for
                    // every row.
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

                    b.Property<string>("SplitGroupId")
                        .HasColumnType("TEXT");

                    // SplitOriginalTotal is nullable, so rows outside a split can read it as null.
                    b.Property<decimal?>("SplitOriginalTotal")
                        .HasColumnType("TEXT");

                    // SplitPosition and SplitRowCount are non-null ints, so the view must yield a
                    // number for every row, including rows that are not part of a split; a null
                    // read into them fails materialization.
                    b.Property<int>("SplitPosition")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SplitRowCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TransactionId")
                        .HasColumnType("TEXT");

                    // No table for this entity, so migrations never touch the view.
                    b.ToTable((string)null);

                    b.ToView("IncomeModelView", (string)null);
                });

            // Allocation of up to two income rows across funds, with original, override and
            // selected fund ids and amounts. Every relationship below is Restrict, so the income
            // and fund rows it refers to cannot be deleted while a row points at them.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    // The key column keeps the Entity suffix in its name, unlike most keys in this
                    // model.
                    b.Property<string>("IncomeSplitFundAllocationEntityId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // IncomeId1 is required and IncomeId2 optional, and both refer to Income with
                    // Restrict.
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

                    // OriginalAmount1 is required while OriginalAmount2 is nullable, matching the
                    // optional second income.
                    b.Property<decimal>("OriginalAmount1")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("OriginalAmount2")
                        .HasColumnType("TEXT");

                    // OriginalFundId1 is required and OriginalFundId2 optional; both refer to
                    // Funds.
                    b.Property<string>("OriginalFundId1")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalFundId2")
                        .HasColumnType("TEXT");

                    // A non-null decimal that the model does not check against OriginalAmount1
                    // plus OriginalAmount2; given 100 and 50, the stored total is whatever the
                    // writer supplies.
                    b.Property<decimal>("OriginalTotalAmount")
                        .HasColumnType("TEXT");

                    // Every override column is nullable, so a row with no overrides stores nulls
                    // in all five.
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

                    // Required, with a Restrict relationship to Funds below.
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

                    // One index per foreign-key column. A Restrict check on deleting an Income or
                    // Fund row looks for referencing rows here, and each index lets that lookup
                    // seek instead of scanning.
                    b.HasIndex("IncomeId1");

                    b.HasIndex("IncomeId2");

                    b.HasIndex("OriginalFundId1");

                    b.HasIndex("OriginalFundId2");

                    b.HasIndex("OverrideFundId1");

                    b.HasIndex("OverrideFundId2");

                    b.HasIndex("SelectedFundId");

                    b.ToTable("IncomeSplitFundAllocation", (string)null);
                });

            // Income type lookup laid out like DonorTypes: an optional OrganizationId with a
            // cascading relationship, and a required name.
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

                    // Nullable, so income types with no organization are untouched by organization
                    // deletes.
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

            // Local job row for one member and organization with a text Status and an optional
            // processed time. It has no sync columns, no indexes besides the key and no
            // relationships.
            modelBuilder.Entity("CharitySync.Data.Entities.LocalCleanupJobEntity", b =>
                {
                    b.Property<string>("LocalCleanupJobId")
                        .HasColumnType("TEXT");

                    // CreatedUtc is a non-null integer time, unlike the nullable CreatedAtUtc of
                    // the synced tables.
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

                    // ProcessedUtc is nullable and is independent of Status in the model.
                    b.Property<long?>("ProcessedUtc")
                        .HasColumnType("INTEGER");

                    // Status is required free text with no fixed set of values in the model.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("LocalCleanupJobId");

                    b.ToTable("LocalCleanupJobs", (string)null);
                });

            // Maintenance area lookup. OrganizationId has the shared default but no index or
            // relationship on this entity.
            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceAreaEntity", b =>
                {
                    // Key column named with the Entity suffix, which MaintenanceTasks uses for its
                    // foreign key.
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

            // Assigns a member to a maintenance task; deleting either the task or the member
            // removes the assignment.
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

                    // Required and indexed for the cascade from MaintenanceTasks.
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

            // Maintenance task with an optional group, area, type and submitting member. Each of
            // those links is SetNull on delete, so the task outlives all of them.
            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    b.Property<string>("MaintenanceTaskEntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comments")
                        .HasColumnType("TEXT");

                    // Created is a DateTime stored as TEXT, separate from the integer
                    // CreatedAtUtc, and the model keeps the two independent.
                    b.Property<DateTime>("Created")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // DueDate is optional, and nothing here orders it against Created.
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

                    // Has the shared default but no relationship to Organizations on this entity.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    // Priority is a nullable int with no range set in the model.
                    b.Property<int?>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Scheduled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Status is a non-null int whose values are defined outside this model; a task
                    // saved without a status stores 0.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubmittedByMemberId")
                        .HasColumnType("TEXT");

                    // TaskNumber is optional text with no unique index, so duplicate numbers are
                    // accepted.
                    b.Property<string>("TaskNumber")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("MaintenanceTaskEntityId");

                    // Each optional foreign-key column has its own index, so the SetNull update on
                    // deleting a group, area, type or member finds the affected tasks without a
                    // scan.
                    b.HasIndex("GroupId");

                    b.HasIndex("MaintenanceAreaEntityId");

                    b.HasIndex("MaintenanceTypeEntityId");

                    b.HasIndex("SubmittedByMemberId");

                    b.ToTable("MaintenanceTasks", (string)null);
                });

            // Maintenance type lookup laid out like MaintenanceAreas: a required name, the shared
            // OrganizationId default and no relationships of its own.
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

            // Meeting of a group on a date within an organization, indexed for one organization's
            // meetings by date.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
                {
                    b.Property<string>("MeetingId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // GroupId is required but has no relationship here, neither to Groups nor to
                    // MeetingGroups.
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

                    // MeetingDate is a non-null DateTime stored as TEXT and is the second column
                    // of the index below.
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

                    // Composite index with OrganizationId first, serving date-ordered or
                    // date-range queries within one organization.
                    b.HasIndex("OrganizationId", "MeetingDate");

                    b.ToTable("Meetings", (string)null);
                });

            // Meeting group keyed by GroupId itself; the key shares its name with Groups.GroupId,
            // but no relationship links the two here.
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

                    // The (OrganizationId, Name) index is not unique, so two meeting groups in one
                    // organization may share a name.
                    b.HasIndex("OrganizationId", "Name");

                    b.ToTable("MeetingGroups", (string)null);
                });

            // Headcount for a meeting: a general count, additional attendees and an
            // IsHeadcountOnly flag.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingHeadcountEntity", b =>
                {
                    b.Property<string>("MeetingHeadcountId")
                        .HasColumnType("TEXT");

                    // AdditionalAttendees and GeneralCount are non-null ints with no range set, so
                    // negative values are stored as given.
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

                    // Required, but neither indexed nor related here.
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

            // One saved revision of a meeting's minutes as HTML, with an optional parent revision
            // id, counts of added and removed characters and an optional author.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
                {
                    b.Property<string>("MeetingMinutesRevisionEntityId")
                        .HasColumnType("TEXT");

                    // AddedChars and RemovedChars are non-null ints; the model does not derive
                    // them from HtmlContent.
                    b.Property<int>("AddedChars")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AuthorDisplayName")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorMemberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // CreatedUtc is a DateTime stored as TEXT, distinct from the integer
                    // CreatedAtUtc on the same row.
                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DiffSummary")
                        .HasColumnType("TEXT");

                    // HtmlContent is required and unbounded text; nothing here parses or checks
                    // the HTML.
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

                    // ParentRevisionId is plain text with no self-relationship, so a revision
                    // chain is followed by lookups on this id, and the database does not check
                    // that the parent exists.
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

                    // Backs the SetNull relationship to Members, so deleting an author clears
                    // AuthorMemberId on that member's revisions while keeping the revisions.
                    b.HasIndex("AuthorMemberId");

                    b.ToTable("MeetingMinutesRevisions", (string)null);
                });

            // HTML template for minutes per organization, optionally for one group. No index
            // restricts IsActive, so several templates may be active at once.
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

                    // GroupId is optional and has no relationship, so it is not checked against
                    // any table.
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

            // Member row. Besides these scalar columns, the relationship pass maps an owned
            // Address into this same Members table and gives the member collections of email
            // addresses and phone numbers.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Property<string>("MemberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // DateCreated is a DateTime stored as TEXT, separate from the integer
                    // CreatedAtUtc.
                    b.Property<DateTime>("DateCreated")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // FirstName and LastName are required, while every other member column is
                    // optional.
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

                    // MembershipDefinitionId has no relationship or index here, so it is not
                    // checked against MembershipDefinitions.
                    b.Property<string>("MembershipDefinitionId")
                        .HasColumnType("TEXT");

                    // A phone number column on Members itself, separate from the PhoneNumbers
                    // table; the model does not keep the two in step.
                    b.Property<string>("PhoneNumber")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("MemberId");

                    // Members has no OrganizationId, so a member's link to an organization is held
                    // in OrganizationMemberships.
                    b.ToTable("Members", (string)null);
                });

            // Read model over MembersPrimaryInformationView covering member, household, membership
            // definition, address, email and phone columns.
            modelBuilder.Entity("CharitySync.Data.Entities.MembersPrimaryInformationViewEntity", b =>
                {
                    // Every column except MemberId is nullable, so a view row may lack any of the
                    // address, email or phone values.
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

                    // IsLandLine, IsPrimaryEmail and IsPrimaryPhone are nullable ints here,
                    // matching the int columns of the same names in TypesOfPhoneLines,
                    // EmailAddresses and PhoneNumbers.
                    b.Property<int?>("IsLandLine")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("IsPrimaryEmail")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("IsPrimaryPhone")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastName")
                        .HasColumnType("TEXT");

                    // MemberId is the only required column of the view in this model, which only
                    // shapes EF Core's reading of it.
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

                    // No table for this entity, so migrations never create or drop the view.
                    b.ToTable((string)null);

                    b.ToView("MembersPrimaryInformationView", (string)null);
                });

            // Membership definition per organization with a name that is unique within the
            // organization.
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

                    // Shared default on insert, but no relationship to Organizations on this
                    // entity.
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

                    // Unlike the Households index, this unique (OrganizationId, Name) index has no
                    // IsDeleted filter, so a soft-deleted definition still reserves its name.
                    // Example: deleted definition Regular in organization X blocks a new Regular
                    // in X.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("MembershipDefinitions", (string)null);
                });

            // Log of a sent message or call within an organization, recording numbers, group,
            // member, success and failure reason.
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

                    // GroupId and GroupName are stored side by side with no relationship, so the
                    // name stays as written even if the group is later renamed or deleted.
                    b.Property<string>("GroupId")
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupName")
                        .HasColumnType("TEXT");

                    // IsCall and IsSuccess are plain flags; FailureReason is optional text that
                    // the model does not tie to IsSuccess.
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

                    // Optional; deleting the member sets it to null (SetNull below), so the log
                    // row stays.
                    b.Property<string>("MemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SentUtc is a non-null DateTime stored as TEXT.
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

                    // Indexes back the SetNull relationship from Members and the cascade from
                    // Organizations.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("MessageLogs", (string)null);
                });

            // Organization row. Every relationship to it cascades except the one from Groups,
            // which sets OrganizationId to null. A cascade that reaches an Income or Fund row
            // still referenced by IncomeSplitFundAllocation hits that table's Restrict rule, so
            // such allocation rows have to be removed before the organization can be deleted.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationEntity", b =>
                {
                    // Primary key supplied by the caller, the same value that the other tables
                    // store in their OrganizationId columns.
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

                    // Name is the only required text column; City, State and Description are
                    // optional.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("State")
                        .HasColumnType("TEXT");

                    // A non-null int; an organization saved without a value stores 0, and the
                    // model sets no lower bound.
                    b.Property<int>("SyncPollIntervalSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("OrganizationId");

                    b.ToTable("Organizations", (string)null);
                });

            // Default donor type, fund, income type and payment method for an organization. Each
            // default is cleared to null when the row it points at is deleted.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationFinancialDefaultsEntity", b =>
                {
                    b.Property<string>("OrganizationFinancialDefaultsId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Each of the four default ids is optional, which the SetNull rules below
                    // require.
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

                    // Indexes on the four default columns let a delete in DonorTypes, Funds,
                    // IncomeTypes or PaymentMethods find the rows to clear without a scan.
                    b.HasIndex("DefaultDonorTypeId");

                    b.HasIndex("DefaultFundId");

                    b.HasIndex("DefaultIncomeTypeId");

                    b.HasIndex("DefaultPaymentMethodId");

                    // Unique OrganizationId with no IsDeleted filter, so an organization has at
                    // most one defaults row, soft-deleted or not.
                    b.HasIndex("OrganizationId")
                        .IsUnique();

                    b.ToTable("OrganizationFinancialDefaults", (string)null);
                });

            // Role held by one organization membership; among live rows, each pair of membership
            // and role is unique.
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

                    // Required and the first column of the unique index below, which also serves
                    // the cascade from OrganizationMemberships.
                    b.Property<string>("OrganizationMembershipId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // RoleId is required but has no relationship here, so it is not checked
                    // against Roles.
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

                    // Unique over (OrganizationMembershipId, RoleId) where IsDeleted = 0. A role
                    // can therefore be revoked by soft delete and granted again with a new row,
                    // while two live rows for the same pair fail.
                    b.HasIndex("OrganizationMembershipId", "RoleId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberRoles", (string)null);
                });

            // Links a member to an organization with an optional household and an int Status; a
            // member has at most one live membership per organization.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
                {
                    b.Property<string>("OrganizationMembershipId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Optional; deleting the household sets it to null (SetNull below) and keeps
                    // the membership.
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

                    // Status is a non-null int defined outside this model; unset, it stores 0.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("OrganizationMembershipId");

                    b.HasIndex("HouseholdId");

                    // Separate MemberId index, because the unique index below starts with
                    // OrganizationId and so cannot serve a lookup or cascade by member alone.
                    b.HasIndex("MemberId");

                    // Unique over (OrganizationId, MemberId) where IsDeleted = 0. Example: member
                    // M leaves organization X by soft delete and later rejoins with a new row,
                    // which is allowed; two live rows for (X, M) fail.
                    b.HasIndex("OrganizationId", "MemberId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberships", (string)null);
                });

            // Payment method lookup laid out like DonorTypes: optional OrganizationId with a
            // cascading relationship and a required name.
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

                    // Nullable, so methods with no organization survive any organization delete.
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

            // Carrier lookup with a name, a domain, a popularity rating and an int type id. It has
            // no organization column, so its rows are shared by every organization.
            modelBuilder.Entity("CharitySync.Data.Entities.PhoneCarrierEntity", b =>
                {
                    b.Property<string>("PhoneCarrierId")
                        .HasColumnType("TEXT");

                    // CellCarrier and Domain are both required text.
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

                    // PopularityRating and TextTypeId are non-null ints with no range set in the
                    // model.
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

            // Phone numbers of a member. Number is stored in the PhoneNumber column and IsPrimary
            // in IsPrimaryPhone, the column the filtered unique index below tests.
            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    b.Property<string>("PhoneNumberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // DateCreated is a DateTime stored as TEXT, separate from the integer
                    // CreatedAtUtc.
                    b.Property<DateTime>("DateCreated")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsPrimary is an int stored in IsPrimaryPhone; only the value 1 counts as
                    // primary for the index below.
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

                    // NotificationType is optional free text.
                    b.Property<string>("NotificationType")
                        .HasColumnType("TEXT");

                    // Number maps to the PhoneNumber column, so raw SQL must use the column name
                    // rather than the property name.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("PhoneNumber");

                    // PhoneCarrierId is optional and TypeOfPhoneLineId required, but neither has a
                    // relationship here, so neither is checked against its lookup table.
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

                    // Same rule as on EmailAddresses: each member has at most one live primary
                    // phone, under its own index name. A second live primary fails until the first
                    // is unflagged or soft-deleted.
                    b.HasIndex("MemberId")
                        .IsUnique()
                        .HasDatabaseName("UX_PhoneNumbers_OnePrimaryPerMember")
                        .HasFilter("\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

                    b.ToTable("PhoneNumbers", (string)null);
                });

            // Role within an organization with a required name. No unique index covers the name,
            // so names can repeat within an organization.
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

                    // Required, but this entity has no relationship to Organizations, so deleting
                    // an organization leaves its roles in place.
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

                    // Three tables refer to this key: RoleToMemberXref, RoleToViewXref and the
                    // MemberEntityRoleEntity join table, and all three cascade on a role delete.
                    b.HasKey("RoleId");

                    b.ToTable("Roles", (string)null);
                });

            // Explicit link between a role and a member with sync columns. It is separate from the
            // MemberEntityRoleEntity join table below, and nothing keeps the two in step, so the
            // same pair may appear in either or both.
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

                    // The two indexes back the two cascading relationships, so deleting a member
                    // or a role finds its links by index.
                    b.HasIndex("MemberId");

                    b.HasIndex("RoleId");

                    b.ToTable("RoleToMemberXref", (string)null);
                });

            // Grants a role access to a named view at an integer AccessLevel.
            modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
                {
                    b.Property<string>("RoleToViewXrefId")
                        .HasColumnType("TEXT");

                    // Default 2 with ValueGeneratedOnAdd. EF Core omits the column on insert while
                    // the property holds 0, the CLR default, so the database stores 2. Example:
                    // inserting AccessLevel 0 reads back as 2, while 1 and 3 are stored as given.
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

                    // Required, and cascades from ViewNames below, so deleting a view name removes
                    // every grant for it.
                    b.Property<string>("ViewNameId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("RoleToViewXrefId");

                    b.HasIndex("RoleId");

                    b.HasIndex("ViewNameId");

                    b.ToTable("RoleToViewXref", (string)null);
                });

            // One row per pack import with its checksum, importing member and time. It has no sync
            // columns and no relationships.
            modelBuilder.Entity("CharitySync.Data.Entities.SeedPackImportHistoryEntity", b =>
                {
                    b.Property<string>("SeedPackImportHistoryId")
                        .HasColumnType("TEXT");

                    // Required text; nothing here checks its length or format.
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

                    // The (PackId, ChecksumSha256) index is not unique, so importing the same pack
                    // content again adds another row rather than failing.
                    b.HasIndex("PackId", "ChecksumSha256");

                    b.ToTable("SeedPackImportHistory", (string)null);
                });

            // Grant linking one record of a named table to a view within an organization.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncCacheGrantEntity", b =>
                {
                    b.Property<string>("SyncCacheGrantId")
                        .HasColumnType("TEXT");

                    // GrantedAtUtc is a non-null integer time.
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

                    // Serves lookups of one organization's grants for a view; the second index
                    // serves lookups by table and record. Neither is unique, so the same grant can
                    // be stored more than once.
                    b.HasIndex("OrganizationId", "ViewName");

                    b.HasIndex("TableName", "RecordId");

                    b.ToTable("SyncCacheGrants", (string)null);
                });

            // Conflict recorded for a record during sync, holding the local JSON, optionally the
            // server JSON, and the detection and resolution times.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncConflictEntity", b =>
                {
                    b.Property<string>("SyncConflictId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommandId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("DetectedUtc")
                        .HasColumnType("INTEGER");

                    // LocalRecordJson is required while ServerRecordJson is optional, and neither
                    // is parsed or checked as JSON here.
                    b.Property<string>("LocalRecordJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OrganizationId is optional and not indexed on this table.
                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ResolvedUtc is nullable, independent of DetectedUtc, which is always set.
                    b.Property<long?>("ResolvedUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ServerRecordJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("TableName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SyncConflictId");

                    // ResolvedUtc comes first, so a query for rows with null ResolvedUtc ordered
                    // by DetectedUtc can seek on the index; SQLite keeps null keys together and
                    // sorts them before all others.
                    b.HasIndex("ResolvedUtc", "DetectedUtc");

                    b.ToTable("SyncConflicts", (string)null);
                });

            // Sync position for one organization and view, with the last cursor, the last
            // integrity-check cursor, the last sync time and a RequiresSnapshot flag.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncCursorEntity", b =>
                {
                    b.Property<string>("SyncCursorId")
                        .HasColumnType("TEXT");

                    // Both cursor columns are optional text; nothing here gives them a format.
                    b.Property<string>("LastCursor")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastIntegrityCheckCursor")
                        .HasColumnType("TEXT");

                    // LastSyncedUtc is a non-null integer time, so a new cursor row stores 0
                    // unless the writer sets it.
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

                    // Unique with no filter, so each organization and view has at most one cursor
                    // row. A second insert for (X, V) fails, and the writer must update the
                    // existing row instead.
                    b.HasIndex("OrganizationId", "ViewName")
                        .IsUnique();

                    b.ToTable("SyncCursors", (string)null);
                });

            // Outbox row for one operation on a table and record, with attempt count, last error,
            // occurred and processed times and the SourceView column that this migration's Up
            // adds.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
                {
                    b.Property<string>("SyncOutboxMessageId")
                        .HasColumnType("TEXT");

                    // AttemptCount is a non-null int, so a new message stores 0 unless set; the
                    // model puts no upper bound on it.
                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    // ExpectedVersion is nullable and has the same type as the Version column of
                    // the synced tables.
                    b.Property<int?>("ExpectedVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredUtc")
                        .HasColumnType("INTEGER");

                    // Operation and TableName are required text; RecordId, PayloadJson and
                    // OrganizationId are optional.
                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .HasColumnType("TEXT");

                    // ProcessedUtc is nullable, and the index below starts with it.
                    b.Property<long?>("ProcessedUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RecordId")
                        .HasColumnType("TEXT");

                    // Nullable to match the column that Up adds, so rows written before that
                    // column existed read back null; Down drops the column, so this property and
                    // the database have to change together.
                    b.Property<string>("SourceView")
                        .HasColumnType("TEXT");

                    b.Property<string>("TableName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SyncOutboxMessageId");

                    // ProcessedUtc first, then TableName: a query for rows with null ProcessedUtc,
                    // for every table or for one, can seek on this index.
                    b.HasIndex("ProcessedUtc", "TableName");

                    b.ToTable("SyncOutboxMessages", (string)null);
                });

            // One row per table name, used as its own key, with created and updated times and an
            // optional UpdatedBy label.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncTableStateEntity", b =>
                {
                    b.Property<string>("TableName")
                        .HasColumnType("TEXT");

                    // CreatedUtc and UpdatedUtc are non-null integer times.
                    b.Property<long>("CreatedUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedUtc")
                        .HasColumnType("INTEGER");

                    // A text key, so the same table name can appear only once.
                    b.HasKey("TableName");

                    // ToTable is called here without a schema argument, which has the same effect
                    // as the null passed elsewhere.
                    b.ToTable("SyncTableStates");
                });

            // A member's attendance at a training session, with optional agency, county and
            // signature path; deleting the member or the session removes it.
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

                    // SignaturePath is optional text; the model does not check that it refers to
                    // anything.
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

                    // Indexes back the two cascading relationships, so member and session deletes
                    // find attendance rows by index.
                    b.HasIndex("MemberId");

                    b.HasIndex("TrainingSessionId");

                    b.ToTable("TrainingAttendances", (string)null);
                });

            // Training session with a date, course, instructor, location, certificate text and
            // total class hours.
            modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
                {
                    b.Property<string>("TrainingSessionId")
                        .HasColumnType("TEXT");

                    // HasMaxLength(10) is recorded in the model, but SQLite does not enforce a
                    // length on TEXT columns, so longer values are stored unless the writing code
                    // checks them.
                    b.Property<string>("CertIssued")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("Course")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Date is a non-null DateTime stored as TEXT.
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

                    // TotalClassHours is a non-null decimal stored as TEXT, so its decimal digits
                    // are kept exactly.
                    b.Property<decimal>("TotalClassHours")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("TrainingSessionId");

                    b.ToTable("TrainingSessions", (string)null);
                });

            // Phone line type lookup with an int IsLandLine and no organization column.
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

                    // IsLandLine is a non-null int rather than a bool, so values other than 0 and
                    // 1 are stored as given.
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

            // Named view through which roles are granted access by RoleToViewXref.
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

                    // ViewName is required text with no unique index, so two rows may carry the
                    // same name with different ids.
                    b.Property<string>("ViewName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("ViewNameId");

                    b.ToTable("ViewNames", (string)null);
                });

            // Join table for a many-to-many between members and roles that has no entity class of
            // its own, keyed on both member and role id.
            modelBuilder.Entity("MemberEntityRoleEntity", b =>
                {
                    b.Property<string>("MembersMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesRoleId")
                        .HasColumnType("TEXT");

                    // Composite key ordered (MembersMemberId, RolesRoleId). It serves lookups by
                    // member and prevents the same pair from being stored twice.
                    b.HasKey("MembersMemberId", "RolesRoleId");

                    // Separate index on RolesRoleId, because the key's leading column is the
                    // member id; without it, finding a role's members or cascading a role delete
                    // would scan the table.
                    b.HasIndex("RolesRoleId");

                    // The table name equals the entity name, and no schema argument is given.
                    b.ToTable("MemberEntityRoleEntity");
                });

            // Second pass: the same entities are configured again, now only with relationships,
            // because every principal above exists by this point. Both foreign keys here cascade,
            // so deleting a member or an organization deletes the matching attendance rows.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // A null navigation name means the relationship exists only in the model and
                    // database, with no property on either class to follow it.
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

            // Cascade from Organizations: deleting an organization deletes its bank accounts, and
            // through them the statement cycles that cascade from them.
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
                    // No IsRequired, so BankAccountId may be null; a null key points at nothing
                    // and is left alone by any delete.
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
                    // Both sides cascade, so a link row disappears when either its statement cycle
                    // or its income record is deleted.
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

            // Deleting an organization deletes its budget categories; BudgetExpenses and
            // BudgetItems that name a category are not affected, because they have no relationship
            // to it.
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
                    // SetNull: deleting a bank account clears BankAccountId on its expenses
                    // instead of deleting them.
                    b.HasOne("CharitySync.Data.Entities.BankAccountEntity", null)
                        .WithMany()
                        .HasForeignKey("BankAccountId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // The organization link still cascades, so deleting the organization removes
                    // the expenses regardless of their bank account.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
                {
                    // Deleting an organization deletes its budget items.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
                {
                    // Optional cascade: only donor types whose OrganizationId matches the deleted
                    // organization are removed, and rows with null are untouched.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    // Named navigations Member and EmailAddresses make this a two-way
                    // relationship; the collection side is listed again at the end of the model.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("EmailAddresses")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Registers Member as the navigation used to load an address's owning member.
                    b.Navigation("Member");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    // Deleting an organization deletes its event definitions, and their instances
                    // follow through the next relationship.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.EventInstanceEntity", b =>
                {
                    // An instance is reachable from two cascade paths, through its definition and
                    // directly from the organization; either one deletes it.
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
                    // Deleting an organization deletes its fund allocation percentages; the fund
                    // ids they hold are not related to Funds.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.FundEntity", b =>
                {
                    // Cascade from Organizations. A fund still referenced by
                    // IncomeSplitFundAllocation cannot be deleted this way, because those
                    // references are Restrict.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
                {
                    // SetNull instead of cascade: groups outlive their organization with
                    // OrganizationId cleared.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
                {
                    // Deleting a member deletes that member's group roles.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
                {
                    // Deleting an organization deletes its group phone numbers; deleting a group
                    // does not, because GroupId has no relationship.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupToMemberXrefEntity", b =>
                {
                    // Deleting a member removes that member's group memberships.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.HouseholdEntity", b =>
                {
                    // Deleting an organization deletes its households, and OrganizationMemberships
                    // then clears HouseholdId through its SetNull rule.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    // SetNull keeps the income when its donor member is deleted, clearing DonorId.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("DonorId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Cascade from Organizations; an income that IncomeSplitFundAllocation still
                    // refers to blocks this cascade through the Restrict rules below.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Seven relationships, all Restrict: every referenced income and fund row is protected
            // from deletion while an allocation row points at it.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    // Required and Restrict: deleting an income used as IncomeId1 fails until the
                    // allocation row is removed or changed.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId1")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Optional and Restrict: a null IncomeId2 refers to nothing, but a set value
                    // protects that income in the same way as IncomeId1.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId2")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The original, override and selected fund ids all refer to Funds with
                    // Restrict; only OriginalFundId1 and SelectedFundId are required.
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
                    // Optional cascade like DonorTypes: only income types that carry the deleted
                    // organization's id are removed.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
                {
                    // Deleting a maintenance task removes its assignments.
                    b.HasOne("CharitySync.Data.Entities.MaintenanceTaskEntity", null)
                        .WithMany()
                        .HasForeignKey("MaintenanceTaskEntityId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a member removes that member's task assignments as well.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    // All four links of a task are SetNull, so deleting a group, area, type or
                    // submitting member clears the matching column and keeps the task.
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
                    // Deleting an organization deletes its meetings; AttendanceRecords and
                    // MeetingHeadcounts that name a meeting are not reached by this cascade,
                    // because MeetingId has no relationship.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MeetingGroupEntity", b =>
                {
                    // Deleting an organization deletes its meeting groups.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
                {
                    // SetNull keeps a revision when its author is deleted, clearing
                    // AuthorMemberId.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("AuthorMemberId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesTemplateEntity", b =>
                {
                    // Deleting an organization deletes its minutes templates.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    // OwnsOne stores Address inside the Members table: its properties become
                    // columns of Members, and it has no table of its own.
                    b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                        {
                            // Shadow key of the owned type; because Address shares its owner's
                            // row, this key is the member's own key.
                            b1.Property<string>("MemberEntityMemberId")
                                .HasColumnType("TEXT");

                            // Explicit column names keep Address1, Address2, City, State and Zip
                            // without the owner-name prefix that EF Core otherwise gives owned
                            // properties.
                            b1.Property<string>("Address1")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address1");

                            b1.Property<string>("Address2")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address2");

                            b1.Property<string>("City")
                                .HasColumnType("TEXT")
                                .HasColumnName("City");

                            // AddressPresenceFlag is the only non-nullable column of Address, with
                            // default 1 and ValueGeneratedOnAdd. EF Core omits the value 0 on
                            // insert, so a PresenceFlag left at 0 is stored as 1.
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

                            // The owned type's key is its owner's key, so each member has at most
                            // one Address.
                            b1.HasKey("MemberEntityMemberId");

                            // ToTable names the owner's table, which is what places these columns
                            // in Members.
                            b1.ToTable("Members");

                            // The foreign key to the owner is the same shadow key, tying each
                            // Address to exactly one member row.
                            b1.WithOwner()
                                .HasForeignKey("MemberEntityMemberId");
                        });

                    // Registers Address as a navigation on the member, so loading a member reads
                    // its address columns from the same row.
                    b.Navigation("Address");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
                {
                    // SetNull keeps the message log when its member is deleted.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Deleting an organization deletes its message logs.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationFinancialDefaultsEntity", b =>
                {
                    // All four default links are SetNull, so deleting a donor type, fund, income
                    // type or payment method clears only that default and keeps the defaults row.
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

                    // The organization link cascades, so an organization's defaults row goes with
                    // it.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
                {
                    // Deleting a membership deletes the roles it held.
                    b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationMembershipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
                {
                    // SetNull keeps the membership when its household is deleted.
                    b.HasOne("CharitySync.Data.Entities.HouseholdEntity", null)
                        .WithMany()
                        .HasForeignKey("HouseholdId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Deleting a member deletes that member's memberships, and their roles follow
                    // through the cascade above.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting an organization also deletes its memberships, reaching their roles
                    // in turn.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
                {
                    // Optional cascade like DonorTypes and IncomeTypes.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    // Named navigations Member and PhoneNumbers make this a two-way relationship,
                    // with the collection side listed at the end of the model.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("PhoneNumbers")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Registers Member as the navigation from a phone number to its owner.
                    b.Navigation("Member");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
                {
                    // Both sides cascade and both navigations are named, so a link row can load
                    // its Member and Role directly.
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

                    // Registers the Member and Role navigations of the link row.
                    b.Navigation("Member");

                    b.Navigation("Role");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
                {
                    // Deleting a role or a ViewNames row deletes every access grant that uses it.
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

                    // Registers the Role and ViewName navigations; ViewName here is the related
                    // ViewNameEntity, not a text column.
                    b.Navigation("Role");

                    b.Navigation("ViewName");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.TrainingAttendanceEntity", b =>
                {
                    // Deleting either the member or the training session deletes the attendance
                    // row.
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
                    // Deleting either a member or a role removes that side's join rows, so a
                    // stored pair never points at a missing row.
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

            // Collection navigations on Member that form the inverse sides of the Member
            // references on EmailAddresses and PhoneNumbers; loading them follows the MemberId
            // foreign keys configured above.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Navigation("EmailAddresses");

                    b.Navigation("PhoneNumbers");
                });
        }
    }
}
