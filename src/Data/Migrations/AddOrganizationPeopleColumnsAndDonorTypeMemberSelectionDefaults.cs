/*
 * Describes the complete EF Core model that the database is expected to match once this migration
 * has run. For every entity it records the tables and views, the columns and their SQLite storage
 * types, the keys, indexes and database defaults, and the foreign keys with their delete behavior.
 * EF Core exposes this description as the migration's TargetModel: the state its operations are
 * meant to produce. Hand edits therefore change what EF believes the schema is without touching
 * the database. The method works in two passes. First it declares each entity's scalar columns,
 * keys and indexes. It then reopens entities by name to add relationships, the owned Address type
 * and navigations, so every type referenced by a relationship already exists.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    public partial class AddOrganizationPeopleColumnsAndDonorTypeMemberSelectionDefaults : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which EF Core release the model was described with. This is metadata for the
            // tooling and creates no table or column.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.3");

            // Maps to the AccessRequestDataView database view rather than a table, with eight
            // required text columns and no key declared. Migrations never create, alter or drop
            // anything for it. Querying it only works if a view with exactly these column names
            // exists in the database.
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

                    // ToTable(null) removes the table mapping, so ToView is the only place this
                    // type lives and the migration differ ignores it. The second argument of both
                    // calls is a schema, left unset because SQLite has none.
                    b.ToTable((string)null);

                    b.ToView("AccessRequestDataView", (string)null);
                });

            // AttendanceRecords ties a meeting, a member and an organization together. Only
            // MemberId and OrganizationId get relationships later in the method. MeetingId is
            // required but has neither a foreign key nor an index, so looking up one meeting's
            // records scans the table.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // Every key in this model is a string stored as TEXT with no value generation
                    // configured. The application must assign AttendanceRecordId before inserting.
                    // A null key or a key that already exists makes the insert fail.
                    b.Property<string>("AttendanceRecordId")
                        .HasColumnType("TEXT");

                    // CreatedAtUtc, UpdatedAtUtc, DeletedAtUtc and ServerUpdatedAtUtc are nullable
                    // 64-bit integers rather than DateTime, so raw SQL sees plain numbers. The
                    // unit is fixed by the code that writes them, not by this model.
                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // IsDeleted is a soft-delete flag stored as INTEGER 0 or 1, and deleted rows
                    // stay in the table. Several unique indexes below filter on IsDeleted = 0 for
                    // exactly this reason. Cascading deletes fire only on real DELETE statements,
                    // never when this flag is set.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Lamport and Version are nullable ints. Together with the nullable
                    // LastModifiedByDeviceId and LastModifiedByUserId text columns and the
                    // timestamps above, this group of columns recurs with the same types on most
                    // entities below.
                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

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

                    // Present is a non-nullable int, not a bool, so the column can hold values
                    // other than 0 and 1. What each value means is settled by the code that writes
                    // it.
                    b.Property<int>("Present")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AttendanceRecordId");

                    // These are two separate single-column indexes. A query that filters on both
                    // MemberId and OrganizationId normally uses only one of them in SQLite, then
                    // checks the other condition row by row.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("AttendanceRecords", (string)null);
                });

            // BankAccounts belong to an organization through a required OrganizationId that has a
            // database default. Account names are kept unique per organization by the named index
            // further down.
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

                    // ValueGeneratedOnAdd combined with a database default makes EF leave
                    // OrganizationId out of the INSERT whenever the entity's value is null, so
                    // SQLite fills in the fixed literal. A non-null value is sent as given. The
                    // column is also the foreign key to Organizations, so the default satisfies
                    // that relationship only if an Organizations row with exactly that id exists.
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

                    // The unique index has no IsDeleted filter, so a soft-deleted account still
                    // holds its name. For example, a second account named Checking in the same
                    // organization fails to insert even when the first one is marked deleted. The
                    // same name in two different organizations is allowed.
                    b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                        .IsUnique();

                    b.ToTable("BankAccounts", (string)null);
                });

            // BankStatementCycles records one statement date per row, with its total and interest,
            // optionally tied to a bank account. It also carries OrganizationId with the same
            // literal default as BankAccounts.
            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    b.Property<string>("BankStatementCycleId")
                        .HasColumnType("TEXT");

                    // BankAccountId is nullable, so a cycle with no account is allowed. A cycle
                    // that does reference an account is deleted together with that account by the
                    // cascade declared in the relationship pass.
                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // DateTime values are stored as TEXT throughout this model. With SQLite,
                    // sorting and range filters on such a column are correct only while every
                    // stored value uses the same text format.
                    b.Property<DateTime>("CycleDate")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Money amounts are decimal properties stored as TEXT, which keeps exact
                    // digits. SQLite itself compares TEXT values as text, so in raw SQL '10.00'
                    // sorts before '9.00'. Numeric ordering or summing has to happen where the
                    // values are read back as decimals.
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

                    // Both foreign-key columns are indexed. SQLite must search this table by
                    // BankAccountId whenever a bank account is deleted to apply the cascade, and
                    // the index keeps that search from scanning every cycle.
                    b.HasIndex("BankAccountId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("BankStatementCycles", (string)null);
                });

            // BankStatementIncomeXrefs links statement cycles to Income rows. Both ids are
            // required and both relationships cascade. No index makes the pair
            // (BankStatementCycleId, IncomeId) unique, so the database does not prevent linking
            // the same income to the same cycle twice.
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

            // BooleanResponses keeps ResponseValue as required text rather than an INTEGER
            // boolean. It has no OrganizationId and no index beyond its key, so any lookup other
            // than by ResponseId scans the table.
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

            // BudgetCategories is a per-organization list of category names. Its OrganizationId is
            // required with no database default, so the caller must always supply it.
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

                    // The explicit column name equals the property name. Renaming the C# property
                    // later would therefore keep the column called Name instead of letting it
                    // follow the new property name.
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

            // BudgetExpenses records individual spending entries. Bank account, budget category
            // and budget item links are all optional. Only the bank account link has a
            // relationship, and that relationship nulls the column instead of deleting the
            // expense.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetExpenseEntity", b =>
                {
                    b.Property<string>("BudgetExpenseId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    // BudgetCategoryId and BudgetItemId have no relationships in this model.
                    // Deleting a category or budget item neither cascades to nor blocks these
                    // expenses, and a stale id simply remains.
                    b.Property<string>("BudgetCategoryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BudgetItemId")
                        .HasColumnType("TEXT");

                    // Cleared has a database default of false and is generated on add. EF omits it
                    // from the INSERT when the value is false, so the row ends up 0 either way.
                    // The value true is always written explicitly.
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

                    // In this composite index OrganizationId comes first. It serves a filter on
                    // OrganizationId alone, and also one organization's expenses within a
                    // DateOccurred range such as a single month. It does not help a filter on
                    // DateOccurred alone across all organizations.
                    b.HasIndex("OrganizationId", "DateOccurred");

                    b.ToTable("BudgetExpenses", (string)null);
                });

            // BudgetItems stores one budget line per organization and year. Each month has its own
            // non-nullable decimal column rather than a child row, so all twelve amounts are read
            // and written together with the annual figure.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
                {
                    b.Property<string>("BudgetItemId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Apr")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Aug")
                        .HasColumnType("TEXT");

                    // No rule in the model ties BudgetAnnualAmount to the sum of the month columns
                    // or to ExpenseYTD. For example, monthly amounts of 100 each and an annual
                    // amount of 1000 can coexist, so any reconciliation is left to the
                    // application.
                    b.Property<decimal>("BudgetAnnualAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("BudgetCategoryId")
                        .HasColumnType("TEXT");

                    // Category is required text, while BudgetCategoryId is optional and has no
                    // relationship. A budget item therefore always carries a category string, even
                    // when it is not linked to any BudgetCategories row.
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

                    // This composite index serves lookups of one organization's budget for a given
                    // year, as well as lookups by organization alone. It is not unique, so several
                    // lines may share the same organization and year.
                    b.HasIndex("OrganizationId", "Year");

                    b.ToTable("BudgetItems", (string)null);
                });

            // ChangeHistory keeps audit entries with before and after JSON snapshots. Unlike most
            // tables here it has no soft-delete, Lamport or Version columns, and ChangedAtUtc is a
            // non-nullable integer.
            modelBuilder.Entity("CharitySync.Data.Entities.ChangeHistoryEntity", b =>
                {
                    b.Property<string>("ChangeHistoryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // BeforeJson and AfterJson are both optional, so an entry can record only one
                    // side of a change. The model does not say which Action values leave which
                    // side empty.
                    b.Property<string>("AfterJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("BeforeJson")
                        .HasColumnType("TEXT");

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

                    b.Property<bool>("IsRestorable")
                        .HasColumnType("INTEGER");

                    // OrganizationId here is optional and has no relationship to Organizations.
                    // History rows therefore survive an organization's deletion and may belong to
                    // no organization at all.
                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

                    // RestoredAtUtc and RestoredByMemberId are nullable and carry no foreign key.
                    // A member id recorded here stays in place even if that member row is later
                    // deleted.
                    b.Property<long?>("RestoredAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RestoredByMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("ChangeHistoryId");

                    // The (EntityType, EntityId) index serves fetching one record's history. The
                    // (OrganizationId, ChangedAtUtc) index serves an organization's timeline in
                    // time order, including range filters on ChangedAtUtc within one organization.
                    b.HasIndex("EntityType", "EntityId");

                    b.HasIndex("OrganizationId", "ChangedAtUtc");

                    b.ToTable("ChangeHistory", (string)null);
                });

            // DistinctPhoneNumbers is a keyless-by-declaration view with three columns and, like
            // the other views, no migration operations. Its SendNotification is read as bool,
            // while the PhoneNumbers table maps SendNotification as int.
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

            // DonorTypes is a named list that may belong to an organization. This migration's
            // model includes the nullable SelectMembers flag on it.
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

                    // SelectMembers is nullable, so a donor type has three states: true, false, or
                    // null when never set. Code that reads it has to decide how null is treated,
                    // because no database default turns null into false.
                    b.Property<bool?>("SelectMembers")
                        .HasColumnType("INTEGER");

                    // OrganizationId is optional, but the relationship declared later cascades. A
                    // donor type with an organization is deleted along with it, while one with a
                    // null OrganizationId is untouched by any organization delete.
                    b.Property<string>("OrganizationId")
                        .HasColumnType("TEXT");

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

            // EmailAddresses holds any number of addresses per member. The filtered unique index
            // below allows at most one live primary address per member.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.Property<string>("EmailAddressId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // The property is Email but the column is EmailAddress. Raw SQL, database
                    // views and index filters must use the column name, while LINQ uses the
                    // property name.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("EmailAddress");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsPrimary is an int stored in a column named IsPrimaryEmail. The unique
                    // index tests it against 1, so only the value 1 counts as primary for that
                    // rule; a row holding 2 or -1 is not checked.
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

                    // SendNotification is an int rather than a bool, with its column name pinned
                    // to match the property. The view that reads the matching PhoneNumbers column
                    // maps it as bool.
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

                    // The index contains only rows where IsPrimaryEmail = 1 and IsDeleted = 0, and
                    // it is unique on MemberId, so each member has at most one live primary
                    // address. Soft-deleting the primary frees the slot. SQLite checks uniqueness
                    // per statement, so moving the primary flag must clear the old row before
                    // setting the new one; setting the new one first fails with a constraint
                    // error.
                    b.HasIndex("MemberId")
                        .IsUnique()
                        .HasDatabaseName("UX_EmailAddresses_OnePrimaryPerMember")
                        .HasFilter("\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");

                    b.ToTable("EmailAddresses", (string)null);
                });

            // EventDefinitions holds both a one-off EventDate and recurrence fields
            // (CronExpression, RecurrenceType, RecurrenceSummary), all optional. The model
            // enforces no rule about which combination must be present.
            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    b.Property<string>("EventDefinitionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CronExpression")
                        .HasColumnType("TEXT");

                    // DefaultDurationMinutes is non-nullable with no database default, so an
                    // insert always writes the entity's value. A definition created without
                    // setting it is stored with 0.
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

            // EventInstances are concrete occurrences that each require an EventDefinition. They
            // are deleted by cascade when their definition or organization is deleted.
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

                    // Year is its own column rather than being derived from Start, so it keeps
                    // whatever value was written. Keeping it consistent with Start, for example
                    // 2024 for a Start in that year, is up to the writer.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("EventInstanceId");

                    b.HasIndex("EventDefinitionId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("EventInstances", (string)null);
                });

            // FundAllocationPercentages names a selected fund and two converted funds with a
            // percentage for each.
            modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
                {
                    b.Property<string>("FundAllocationPercentageId")
                        .HasColumnType("TEXT");

                    // The two percentages are independent decimal columns stored as TEXT. No
                    // constraint makes them sum to 100 or keeps them within any range.
                    b.Property<decimal>("ConvertedFund1Percentage")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ConvertedFund2Percentage")
                        .HasColumnType("TEXT");

                    // ConvertedFundId1, ConvertedFundId2 and SelectedFundId are required text, but
                    // no relationship to Funds is declared. Deleting a Fund neither cascades to
                    // these rows nor is blocked by them.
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

            // Funds is a per-organization list with a required OrganizationId and no database
            // default. Its rows are the targets of the Restrict and SetNull relationships from the
            // income split and financial defaults tables.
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

            // Groups store a required postal address split into separate columns. Unlike most
            // tables here the OrganizationId is optional, and its relationship nulls the column
            // rather than deleting the group.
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

                    // IsDefaultForMessaging has no unique or filtered index, so several groups,
                    // even in one organization, can have it set to true at once.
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

            // GroupMemberRoles assigns a role to a member within a group. Only MemberId is indexed
            // and tied to a relationship, which cascades from Members. GroupId and RoleId carry no
            // foreign key, so deleting a group or role leaves these rows in place.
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

            // GroupPhoneNumbers stores numbers for a group. GroupId is required but has no
            // relationship, while OrganizationId cascades, so these rows are removed with their
            // organization rather than with their group.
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

            // GroupToMemberXrefs links members to groups. Only the member side has an index and a
            // cascading relationship. There is no unique index on the pair, so the database does
            // not reject a member being linked to the same group twice.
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

            // Households group members within an organization. A household is deleted with its
            // organization, and memberships pointing at it are set to null rather than deleted.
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

                    // Household names are unique per organization among live rows only. A
                    // soft-deleted household named Smith does not block creating a new Smith in
                    // the same organization, but restoring the old one while the new one is live
                    // violates the index.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("Households", (string)null);
                });

            // Income records donations. Donor, fund and income type are optional, while bank
            // account, donor type and payment method ids are required. Only the donor and
            // organization get relationships here.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    b.Property<string>("IncomeId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // BankAccountId, DonorTypeId and PaymentMethodId are required text without
                    // foreign keys. Deleting a bank account, donor type or payment method leaves
                    // income rows that still reference its id.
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

                    // DepositDate is nullable while DonationDate is required, so an income can be
                    // recorded before it is deposited.
                    b.Property<DateTime?>("DepositDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DonationDate")
                        .HasColumnType("TEXT");

                    // DonorId is optional and its relationship nulls it when the member is
                    // deleted. The income row and its amount are kept, but the donor link is lost.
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

                    // Restriction works like Cleared: the database default is false, EF omits
                    // false from inserts, and true is written explicitly.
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

                    // DonorId is indexed so a donor's giving can be found without a scan. SQLite
                    // also uses this index when a member delete has to null the matching rows.
                    b.HasIndex("DonorId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("Income", (string)null);
                });

            // IncomeModelView is a read-only view that joins an income with the names of its bank
            // account, donor, donor type, fund, income type and payment method, plus split
            // details. Migrations create nothing for it.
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

                    // The split columns exist only in the view. SplitPosition and SplitRowCount
                    // are non-nullable ints, so EF raises an error when reading any view row where
                    // they come back NULL; the view's SQL has to produce a number even for incomes
                    // that are not split.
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

                    // SplitGroupId and SplitOriginalTotal are nullable, so an unsplit income can
                    // return NULL for both.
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

                    b.ToTable((string)null);

                    b.ToView("IncomeModelView", (string)null);
                });

            // IncomeSplitFundAllocation describes how one or two income rows are divided across
            // funds, with original and optional override values. Slot 1 (IncomeId1,
            // OriginalFundId1, OriginalAmount1) is mandatory, while slot 2 and every Override
            // column are optional.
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

                    // This table has an OrganizationId with the shared literal default, but no
                    // relationship to Organizations is declared. Deleting an organization never
                    // reaches these rows directly.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    b.Property<decimal>("OriginalAmount1")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("OriginalAmount2")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalFundId1")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalFundId2")
                        .HasColumnType("TEXT");

                    // OriginalTotalAmount is stored independently of OriginalAmount1 and
                    // OriginalAmount2. A total of 100 split as 60 and 40 is three separate values
                    // that nothing in the database keeps consistent.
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

                    // OverrideTotalAmount and the two override amounts are nullable decimals. A
                    // null here leaves the corresponding original value as the only one recorded
                    // for that slot.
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

                    // There is one index per foreign-key column, so allocations can be found by
                    // any income or fund id without a scan. SQLite also uses these indexes for the
                    // Restrict check it runs when an Income or Fund row is deleted.
                    b.HasIndex("IncomeId1");

                    b.HasIndex("IncomeId2");

                    b.HasIndex("OriginalFundId1");

                    b.HasIndex("OriginalFundId2");

                    b.HasIndex("OverrideFundId1");

                    b.HasIndex("OverrideFundId2");

                    b.HasIndex("SelectedFundId");

                    b.ToTable("IncomeSplitFundAllocation", (string)null);
                });

            // IncomeTypes mirrors DonorTypes without the selection flag. The OrganizationId is
            // optional and cascades, so rows with no organization survive every organization
            // delete.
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

            // LocalCleanupJobs has no soft-delete, Lamport or Version columns and no index beyond
            // its key. Filtering by Status or ProcessedUtc scans the table. MemberId and
            // OrganizationId are required text with no relationships.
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

            // MaintenanceAreas uses a key property named MaintenanceAreaEntityId. It carries the
            // shared OrganizationId literal default, but no relationship to Organizations.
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

            // MaintenanceTaskAssignments links members to maintenance tasks. Both sides cascade,
            // so an assignment disappears when either its task or its member is deleted. Each
            // foreign-key column is indexed for those deletes.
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

            // MaintenanceTasks references a group, area, type and submitting member, each optional
            // and each set to null when its target is deleted. A task is never removed by those
            // deletes.
            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    b.Property<string>("MaintenanceTaskEntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comments")
                        .HasColumnType("TEXT");

                    // Created is a DateTime stored as TEXT, in addition to the integer
                    // CreatedAtUtc. They are separate columns and nothing keeps them equal.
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

                    // Priority is a nullable int and Status a non-nullable int. Status is written
                    // as 0 when never set, because no database default is configured.
                    b.Property<int?>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Scheduled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubmittedByMemberId")
                        .HasColumnType("TEXT");

                    // TaskNumber is optional text with no unique index, so duplicate or missing
                    // task numbers are not rejected by the database.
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

            // Meetings belong to an organization and carry a required GroupId. That GroupId is
            // declared as a foreign key to neither Groups nor MeetingGroups.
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

                    // This index serves an organization's meetings by date or date range. It also
                    // serves lookups by OrganizationId alone because that column comes first.
                    b.HasIndex("OrganizationId", "MeetingDate");

                    b.ToTable("Meetings", (string)null);
                });

            // MeetingGroups uses GroupId as its own primary key and keeps the shared
            // OrganizationId default with a cascading relationship.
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

                    // The (OrganizationId, Name) index speeds name lookups within an organization
                    // but is not unique. Two meeting groups in one organization may share a name.
                    b.HasIndex("OrganizationId", "Name");

                    b.ToTable("MeetingGroups", (string)null);
                });

            // MeetingHeadcounts stores counts for a meeting. MeetingId is required but has no
            // index or relationship, so fetching a meeting's headcount scans the table and nothing
            // prevents two headcount rows for the same meeting.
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

            // MeetingMinutesRevisions stores each revision of a meeting's minutes as full HTML,
            // along with character counts added and removed. There is no OrganizationId column.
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

                    // CreatedUtc is a DateTime stored as TEXT that exists alongside the integer
                    // CreatedAtUtc. The two columns are independent.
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

                    // ParentRevisionId is optional text with no relationship. Revisions refer to
                    // their parent by id only, so deleting a revision does not touch its children.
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

                    // AuthorMemberId is indexed and set to null when the member is deleted.
                    // AuthorDisplayName is a separate text column and keeps its value when that
                    // happens.
                    b.HasIndex("AuthorMemberId");

                    b.ToTable("MeetingMinutesRevisions", (string)null);
                });

            // MeetingMinutesTemplates holds reusable HTML per organization, optionally tied to a
            // group id that has no relationship.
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

                    // IsActive has no unique index, so several templates in one organization, or
                    // one group, can be active at the same time.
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

            // Members has no OrganizationId; a member joins organizations through
            // OrganizationMemberships. The address columns on this table come from the owned
            // Address type configured in the relationship pass.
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

                    // MembershipDefinitionId is optional with no relationship, so deleting a
                    // membership definition leaves members pointing at its id.
                    b.Property<string>("MembershipDefinitionId")
                        .HasColumnType("TEXT");

                    // Members carries its own optional PhoneNumber column, separate from the
                    // PhoneNumbers table. The model keeps no link between the two.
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

            // MembersPrimaryInformationView flattens a member's address, email, phone and
            // household into one row. Only MemberId is required.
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

                    // IsLandLine, IsPrimaryEmail, IsPrimaryPhone and SendNotification are nullable
                    // ints here, although the underlying tables declare them non-nullable. Each of
                    // them reads as null when the view supplies no matching row value.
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

            // MembershipDefinitions names the kinds of membership per organization and uses the
            // shared OrganizationId default with a cascading relationship.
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

                    // This unique index has no IsDeleted filter, unlike Households. A soft-deleted
                    // definition named Regular still blocks creating another Regular in the same
                    // organization.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("MembershipDefinitions", (string)null);
                });

            // MessageLogs records one sent message or call per row, with its outcome. MemberId is
            // set to null when the member is deleted, while the organization relationship
            // cascades.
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

                    // GroupName is its own column next to GroupId, which has no relationship.
                    // Renaming or deleting a group does not change existing log rows unless code
                    // updates them.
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

                    // SentUtc is a DateTime stored as TEXT, in addition to the integer timestamp
                    // columns. There is no index on it, so date-range queries over logs scan
                    // within the chosen index.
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

            // Organizations is the principal for most per-organization tables. Deleting a row here
            // cascades to the tables related with Cascade and nulls the columns related with
            // SetNull.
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

                    // PeopleListColumnsJson holds JSON as plain optional text, and SQLite does not
                    // validate it. A null value means nothing has been stored for the
                    // organization.
                    b.Property<string>("PeopleListColumnsJson")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("State")
                        .HasColumnType("TEXT");

                    // SyncPollIntervalSeconds is a non-nullable int with no database default, so
                    // an insert always writes the entity's value. That value is 0 for an
                    // organization created without setting it.
                    b.Property<int>("SyncPollIntervalSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("OrganizationId");

                    b.ToTable("Organizations", (string)null);
                });

            // OrganizationFinancialDefaults holds one set of default donor type, fund, income type
            // and payment method per organization. Each default is optional and is set to null
            // when its target is deleted.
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

                    // OrganizationId is unique without an IsDeleted filter, so an organization has
                    // at most one row here even after soft deletion. Soft-deleting the row and
                    // inserting a new one for the same organization fails, so the existing row has
                    // to be reused.
                    b.HasIndex("OrganizationId")
                        .IsUnique();

                    b.ToTable("OrganizationFinancialDefaults", (string)null);
                });

            // OrganizationMemberRoles assigns roles to an organization membership. It cascades
            // from the membership, while RoleId has no relationship.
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

                    // The same role can be assigned only once per live membership. A soft-deleted
                    // assignment does not block a new one, but restoring it while a live duplicate
                    // exists violates the index.
                    b.HasIndex("OrganizationMembershipId", "RoleId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberRoles", (string)null);
                });

            // OrganizationMemberships joins a member to an organization, optionally within a
            // household, with an integer Status. This table is how members reach organizations,
            // since Members has no OrganizationId.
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

                    // HouseholdId is nullable and set to null when its household is deleted, so
                    // the membership itself survives.
                    b.HasIndex("HouseholdId");

                    b.HasIndex("MemberId");

                    // A member can hold only one live membership per organization. The separate
                    // MemberId index exists because this composite leads with OrganizationId and
                    // cannot serve a lookup by MemberId alone.
                    b.HasIndex("OrganizationId", "MemberId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberships", (string)null);
                });

            // PaymentMethods follows the DonorTypes pattern: an optional OrganizationId whose
            // relationship cascades. Rows with a null OrganizationId survive every organization
            // delete.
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

            // PhoneCarriers has no OrganizationId, so carriers are shared across organizations.
            // PopularityRating and TextTypeId are non-nullable ints that are written as 0 when not
            // set.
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

            // PhoneNumbers mirrors EmailAddresses. Each member may have many numbers, and a
            // filtered unique index allows at most one live primary number per member.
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

                    // IsPrimary is an int stored in column IsPrimaryPhone. Only the value 1 is
                    // covered by the uniqueness rule below.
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

                    // The property is Number but the column is PhoneNumber, and raw SQL and views
                    // must use the column name.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("PhoneNumber");

                    // PhoneCarrierId is optional and TypeOfPhoneLineId is required, and neither
                    // has a relationship. Deleting a carrier or line type leaves numbers pointing
                    // at the old id.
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

                    // The index includes only rows with IsPrimaryPhone = 1 and IsDeleted = 0. The
                    // member's old primary must be cleared, or soft-deleted, before a new one is
                    // marked, because SQLite checks uniqueness statement by statement.
                    b.HasIndex("MemberId")
                        .IsUnique()
                        .HasDatabaseName("UX_PhoneNumbers_OnePrimaryPerMember")
                        .HasFilter("\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

                    b.ToTable("PhoneNumbers", (string)null);
                });

            // Roles has a required OrganizationId with no relationship and no unique index on
            // RoleName. Duplicate role names are therefore not rejected by the database.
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

            // RoleToMemberXref links members to roles. Both relationships cascade and are
            // reachable through the Member and Role navigations configured later. No unique index
            // on the pair prevents assigning the same role to a member twice.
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

            // RoleToViewXref grants a role access to a named view at an integer AccessLevel. Both
            // links cascade, so deleting a role or a view name removes its grants.
            modelBuilder.Entity("CharitySync.Data.Entities.RoleToViewXrefEntity", b =>
                {
                    b.Property<string>("RoleToViewXrefId")
                        .HasColumnType("TEXT");

                    // AccessLevel has a database default of 2 and is generated on add, so EF
                    // treats the CLR default 0 as unset. A new row created with AccessLevel = 0 is
                    // inserted without the column and stored as 2. A 0 can only be stored by
                    // updating the row after it exists.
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

            // SeedPackImportHistory records each import with its pack id, a SHA-256 checksum
            // stored as text, the importing member and the time. It has no soft-delete or Lamport
            // columns.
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

                    // The (PackId, ChecksumSha256) index is not unique. It speeds checking whether
                    // a pack with a given checksum was imported, but the database does not stop
                    // the same pair from being recorded twice.
                    b.HasIndex("PackId", "ChecksumSha256");

                    b.ToTable("SeedPackImportHistory", (string)null);
                });

            // SyncCacheGrants ties a record in a named table to a view name within an
            // organization, with a required integer GrantedAtUtc. It has no relationships.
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

                    // One index serves listing grants per organization and view. The other serves
                    // finding all grants for a given table and record, which a single composite
                    // index could not do because each leads with a different column.
                    b.HasIndex("OrganizationId", "ViewName");

                    b.HasIndex("TableName", "RecordId");

                    b.ToTable("SyncCacheGrants", (string)null);
                });

            // SyncConflicts stores the local record as required JSON text and the server record as
            // optional JSON text, so a conflict can be recorded without a server copy.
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

                    // ResolvedUtc leads this index, so rows with a null ResolvedUtc are grouped
                    // together and ordered by DetectedUtc. This makes listing open conflicts
                    // oldest-first an index lookup rather than a scan.
                    b.HasIndex("ResolvedUtc", "DetectedUtc");

                    b.ToTable("SyncConflicts", (string)null);
                });

            // SyncCursors keeps position data per organization and view name. LastCursor and
            // LastIntegrityCheckCursor are optional text, and LastSyncedUtc is a required integer.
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

                    // RequiresSnapshot is a non-nullable bool with no database default, so it is
                    // written as 0 unless the entity sets it.
                    b.Property<bool>("RequiresSnapshot")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ViewName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SyncCursorId");

                    // At most one cursor row exists per (OrganizationId, ViewName), including none
                    // at all. Inserting a second row for the same pair fails, so code must update
                    // the existing row.
                    b.HasIndex("OrganizationId", "ViewName")
                        .IsUnique();

                    b.ToTable("SyncCursors", (string)null);
                });

            // SyncOutboxMessages queues operations against a named table with an optional JSON
            // payload, an attempt counter and the last error. OrganizationId and RecordId are
            // optional.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
                {
                    b.Property<string>("SyncOutboxMessageId")
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    // ExpectedVersion is nullable, so a queued message can carry no expected
                    // version. AttemptCount is non-nullable and starts at 0 when not set.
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

                    // ProcessedUtc leads this index, so unprocessed messages (null ProcessedUtc)
                    // can be found per TableName without scanning the whole queue.
                    b.HasIndex("ProcessedUtc", "TableName");

                    b.ToTable("SyncOutboxMessages", (string)null);
                });

            // SyncTableStates is keyed by TableName itself, so each table name has exactly one
            // row. CreatedUtc and UpdatedUtc are required integers.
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

                    // ToTable is given only a name here, which has the same effect as passing a
                    // null schema in the other entities.
                    b.ToTable("SyncTableStates");
                });

            // TrainingAttendances links members to training sessions. Both sides cascade, and
            // SignaturePath, Agency and County are optional text.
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

            // TrainingSessions has required course, instructor, location and certificate fields.
            // It carries the shared OrganizationId default, but no relationship to Organizations.
            modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
                {
                    b.Property<string>("TrainingSessionId")
                        .HasColumnType("TEXT");

                    // HasMaxLength(10) is model metadata only. SQLite does not enforce lengths on
                    // TEXT columns and EF does not check the length on save, so an 11-character
                    // value is stored unless code elsewhere rejects it.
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

                    // TotalClassHours is a decimal stored as TEXT, so fractional hours such as 1.5
                    // keep their exact digits.
                    b.Property<decimal>("TotalClassHours")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("TrainingSessionId");

                    b.ToTable("TrainingSessions", (string)null);
                });

            // TypesOfPhoneLines has no OrganizationId, so line types are shared. IsLandLine is an
            // int rather than a bool.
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

            // ViewNames lists named views by id. The RoleToViewXref relationship cascades from
            // here, so deleting a view name removes every grant for it.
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

            // MemberEntityRoleEntity is the join table for a many-to-many link between members and
            // roles, named by entity and navigation. It has no class of its own in this model. Its
            // composite key makes each (member, role) pair unique.
            modelBuilder.Entity("MemberEntityRoleEntity", b =>
                {
                    b.Property<string>("MembersMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesRoleId")
                        .HasColumnType("TEXT");

                    b.HasKey("MembersMemberId", "RolesRoleId");

                    // The composite key starts with MembersMemberId, so it already serves lookups
                    // by member. This extra index serves lookups by role and the cascade when a
                    // role is deleted.
                    b.HasIndex("RolesRoleId");

                    b.ToTable("MemberEntityRoleEntity");
                });

            // Relationships start here. Reopening an entity by name adds to the configuration
            // given above rather than replacing it. HasOne with a null navigation and WithMany()
            // with no argument declare a foreign key with no navigation property on either side.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // IsRequired makes the foreign key mandatory, and Cascade deletes attendance
                    // rows with their member. These cascades run only on real deletes, not when
                    // IsDeleted is set.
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

            // An organization delete cascades to its bank accounts, which in turn cascades to
            // their statement cycles and from there to the cycles' income links. Deleting one
            // organization can therefore remove rows three levels down.
            modelBuilder.Entity("CharitySync.Data.Entities.BankAccountEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This bank account relationship has no IsRequired because BankAccountId is nullable.
            // Cycles without an account are unaffected, while those with one are deleted along
            // with it.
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

            // Both sides cascade, so a link row disappears when either its cycle or its income is
            // deleted.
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

            modelBuilder.Entity("CharitySync.Data.Entities.BudgetCategoryEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // SetNull keeps expenses when their bank account is deleted and clears the account id
            // instead. The expense is still deleted when its organization is, through the second
            // relationship.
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

            modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This relationship has Cascade without IsRequired, so it applies only to donor types
            // that have an OrganizationId. A row with a null OrganizationId has no parent to
            // follow.
            modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Member and EmailAddresses form a navigation pair, so an email row can reach its
            // member and a member can load its emails. Deleting a member cascades to its
            // addresses.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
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

            // Instances are deleted with either their definition or their organization. When an
            // organization is deleted, both paths can reach the same instance, and either one
            // removes it.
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

            // Groups use SetNull: deleting an organization keeps its groups with a null
            // OrganizationId. Their phone numbers, however, cascade from the same organization
            // through their own OrganizationId.
            modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
                {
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

            // Deleting a member clears DonorId on that member's income rows. Deleting an
            // organization deletes its income, which in turn cascades to BankStatementIncomeXrefs.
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

            // Every relationship from the split allocation table uses Restrict, so deleting an
            // Income or Fund still referenced here fails instead of cascading. For example,
            // deleting an organization whose Income rows are referenced by an allocation is
            // refused until those allocation rows are removed.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId1")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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

            // IncomeTypes cascade from their organization only when OrganizationId is set, as with
            // donor types.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Assignments are removed when either their task or their member is deleted.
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

            // All four task relationships are SetNull. Deleting a group, area, type or submitting
            // member clears that column, and the task itself is kept.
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

            // Deleting a member clears AuthorMemberId on that member's revisions, while the
            // revision content and AuthorDisplayName remain.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingMinutesRevisionEntity", b =>
                {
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

            // Address is an owned type stored in the Members table itself, so there is no separate
            // address table or join. Its columns are read and written together with the member
            // row.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                        {
                            // MemberEntityMemberId is the owned type's key and its link back to
                            // the owning member. Each Member row therefore has exactly one
                            // Address, which cannot exist on its own.
                            b1.Property<string>("MemberEntityMemberId")
                                .HasColumnType("TEXT");

                            // The column names are set explicitly. Without them EF would prefix
                            // each column with the navigation name, producing Address_Address1,
                            // Address_City and so on.
                            b1.Property<string>("Address1")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address1");

                            b1.Property<string>("Address2")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address2");

                            b1.Property<string>("City")
                                .HasColumnType("TEXT")
                                .HasColumnName("City");

                            // PresenceFlag is the only non-nullable Address column and defaults to
                            // 1 in the database. Because it is generated on add, a value of 0 on a
                            // new member is omitted from the INSERT and stored as 1; a 0 only
                            // sticks through a later update.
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

                            // Pointing the owned type at Members splits that one table between
                            // Member and Address, which is why both map to the same table name.
                            b1.ToTable("Members");

                            b1.WithOwner()
                                .HasForeignKey("MemberEntityMemberId");
                        });

                    b.Navigation("Address");
                });

            // Deleting a member keeps its message logs with a null MemberId. Deleting the
            // organization removes them entirely.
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

            // Each default id is cleared when its target row is deleted, so the defaults row
            // survives with fewer defaults set. The row itself goes only when its organization is
            // deleted.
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

            // Role assignments are deleted together with their organization membership. Their
            // RoleId has no relationship, so deleting a role leaves them in place.
            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationMembershipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // A membership is deleted when either its member or its organization is deleted, and
            // it loses its HouseholdId when the household is deleted.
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

            // PaymentMethods cascade from their organization only when OrganizationId is set.
            modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Member and PhoneNumbers form a navigation pair, mirroring emails. Deleting a member
            // cascades to its numbers.
            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("PhoneNumbers")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Member");
                });

            // Member and Role are reference navigations without inverse collections, so an xref
            // row can reach both ends, but neither members nor roles list their xrefs.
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

            // The Role and ViewName navigations let a grant load both its role and the view it
            // covers. Both cascade on delete.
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

            // Attendance rows are removed with either their member or their session.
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

            // The join rows cascade from both Members and Roles, so the link table never keeps
            // pairs whose member or role has been deleted.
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

            // EmailAddresses and PhoneNumbers are the only collection navigations declared on
            // MemberEntity here. Other member-related tables are reachable only by querying on
            // their MemberId columns.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Navigation("EmailAddresses");

                    b.Navigation("PhoneNumbers");
                });
#pragma warning restore 612, 618
        }
    }
}
