/*
 * Builds, through EF Core's ModelBuilder, the complete model the database should match once this
 * migration has run: every table and read-only view, each column's store type and nullability,
 * primary keys, indexes, store defaults, foreign keys with their delete rules, and one owned type.
 * Entities are referred to only by name strings, so the model is assembled without loading the
 * entity classes themselves. The method first declares each entity's properties, key, indexes and
 * table or view. It then calls Entity again for many of the same names to add relationships and
 * navigations. It ends by registering MemberEntity's two collection navigations. Nothing here
 * touches the database; EF Core obtains this model through the migration's TargetModel.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using CharitySync.Data.Contexts;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CharitySync.Data.Migrations
{
    public partial class BackfillFenrelorFinancialReferenceData : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version as a model annotation. It describes the tooling,
            // not any table or column, so it has no effect on the schema itself.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.11");

            // Read-only model over a database view. No HasKey call is made, so the entity is
            // keyless: EF Core can query it but does not track its rows or save changes to them.
            modelBuilder.Entity("CharitySync.Data.Entities.AccessRequestDataViewEntity", b =>
                {
                    // All eight view columns are marked required, which makes them non-nullable in
                    // the model. For a view this is metadata only, because the view's own SQL
                    // decides what each row contains.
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

                    // ToTable with null clears any table mapping, so migrations never create or
                    // alter a table for this entity. Migrations also do not create the view, so
                    // the view has to exist in the database before queries against this entity can
                    // run.
                    b.ToTable((string)null);

                    // Maps the entity onto the view AccessRequestDataView; the null second
                    // argument means the default schema.
                    b.ToView("AccessRequestDataView", (string)null);
                });

            // Attendance of one member at one meeting, with a Present value. As in most entities
            // here, the primary key is listed first and the remaining properties follow
            // alphabetically, so the listing order says nothing about how the columns are used.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // String primary key with no value generation configured, so the application
                    // has to assign the id before the row is added. EF Core cannot track a new row
                    // whose key is still null.
                    b.Property<string>("AttendanceRecordId")
                        .HasColumnType("TEXT");

                    // The ...AtUtc properties (CreatedAtUtc, DeletedAtUtc, UpdatedAtUtc,
                    // ServerUpdatedAtUtc) are nullable 64-bit integers in INTEGER columns, not
                    // DateTime values. This model fixes neither their unit nor their epoch, and
                    // null simply means no value was stored. The same set of columns recurs on
                    // most tables below.
                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // IsDeleted is a non-nullable bool stored as an INTEGER, so every row carries
                    // the flag. The filtered unique indexes further down test IsDeleted = 0, so
                    // this column decides which rows those constraints see.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Lamport and Version are both nullable ints. Neither is configured as a
                    // concurrency token anywhere in this model, so EF Core does not compare them
                    // when it saves an update.
                    b.Property<int?>("Lamport")
                        .HasColumnType("INTEGER");

                    // The two LastModifiedBy ids are optional text. This model declares no
                    // relationship or index for them on any entity, so they are not foreign keys,
                    // and nothing checks them against a member or device row.
                    b.Property<string>("LastModifiedByDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastModifiedByUserId")
                        .HasColumnType("TEXT");

                    // MeetingId is required, but no relationship to MeetingEntity is declared in
                    // the second pass. The database therefore does not check that the meeting
                    // exists. Only MemberId and OrganizationId get foreign keys below.
                    b.Property<string>("MeetingId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MemberId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Present is a non-nullable int rather than a bool, and the model sets no
                    // range on it, so any integer value is accepted.
                    b.Property<int>("Present")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AttendanceRecordId");

                    // Separate single-column indexes on MemberId and OrganizationId match the two
                    // cascading foreign keys declared later. No index is declared on MeetingId.
                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("AttendanceRecords");
                });

            // Bank accounts of an organization, each with a bank name, account type and IsPrimary
            // flag. The model sets no rule on how many accounts in one organization may have
            // IsPrimary set.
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

                    // Required, but with a store default. ValueGeneratedOnAdd together with
                    // HasDefaultValue makes EF Core leave the column out of the INSERT while the
                    // property still holds its CLR default, which is null for a string, so the
                    // database fills in the fixed literal. Example: adding an account with
                    // OrganizationId null stores the default id, while setting any other id sends
                    // that id. Because this is also a required foreign key to Organizations, the
                    // literal only satisfies that constraint if an organization row with that id
                    // exists.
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

                    // Named unique index: no two rows may share the same (OrganizationId,
                    // AccountName) pair. One organization cannot hold two accounts with the same
                    // name, while different organizations can. The index has no IsDeleted filter,
                    // so a row flagged as deleted still holds its name. Its leading OrganizationId
                    // column also serves lookups by organization alone, and no separate
                    // OrganizationId index is declared.
                    b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                        .IsUnique();

                    b.ToTable("BankAccounts");
                });

            // One statement cycle with a date and two decimal amounts. BankAccountId is optional,
            // so a cycle can exist without an account and still belong to its organization. Each
            // of the two ids gets its own index.
            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    b.Property<string>("BankStatementCycleId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Every DateTime property in this model is mapped to a TEXT column, as here.
                    // That is a different representation from the integer ...AtUtc columns, and
                    // the two kinds are never linked by the model.
                    b.Property<DateTime>("CycleDate")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // Decimal properties throughout the model, including InterestEarned and
                    // StatementTotal, are mapped to TEXT columns. Raw SQL against these columns
                    // therefore sees text values rather than numeric ones.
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

                    b.ToTable("BankStatementCycles");
                });

            // Link row between a statement cycle and an income record. Both ids are required and
            // each has its own index. No unique index covers the pair, so the schema allows the
            // same income to be linked to the same cycle more than once.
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

                    b.ToTable("BankStatementIncomeXrefs");
                });

            // Standalone row: it has no organization column, no foreign key and no index besides
            // the primary key. ResponseValue is required text rather than a bool column, so any
            // non-null string is accepted.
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

                    b.ToTable("BooleanResponses");
                });

            // Organization-scoped budget category with a required Name. Its OrganizationId index
            // also backs the cascading organization link declared later.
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

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("Name");

                    // Unlike BankAccounts, this OrganizationId has no store default. A new
                    // category must therefore carry a real organization id, or the insert fails on
                    // the NOT NULL column.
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

                    b.ToTable("BudgetCategories");
                });

            // An expense with amount, date and optional links to a bank account, a budget category
            // and a budget item. Only the bank-account link is a declared foreign key, and it is
            // cleared rather than cascaded when that account is deleted.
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

                    // Cleared has a store default of false. Since false is also the CLR default,
                    // EF Core omits the column when inserting a false value and the database
                    // writes false anyway. A new row therefore ends up false unless the code sets
                    // it to true.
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

                    // Composite index with OrganizationId first. It serves queries filtering by
                    // organization, or by organization plus a range or ordering on DateOccurred,
                    // but not queries on DateOccurred alone. It also covers the OrganizationId
                    // foreign key, so no single-column index is declared for it.
                    b.HasIndex("OrganizationId", "DateOccurred");

                    b.ToTable("BudgetExpenses");
                });

            // One budget line for a year, with twelve monthly decimal amounts (Jan to Dec), an
            // annual amount and ExpenseYTD. All of these are independent columns: nothing in the
            // model ties BudgetAnnualAmount to the sum of the months.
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

                    // Category is required text, while BudgetCategoryId is an optional id with no
                    // declared relationship. A row can therefore name a category in text without
                    // pointing at any BudgetCategories row.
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

                    // Year is a plain non-nullable int with no range. Together with OrganizationId
                    // it forms the index below, which suits lookups of one organization's items
                    // for a given year.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("BudgetItemId");

                    b.HasIndex("OrganizationId", "Year");

                    b.ToTable("BudgetItems");
                });

            // Keyless mapping over the DistinctPhoneNumbers view with three columns.
            // SendNotification is read here as a bool, while the PhoneNumbers table stores its
            // SendNotification as an int, so the view's values pass through the bool mapping when
            // read.
            modelBuilder.Entity("CharitySync.Data.Entities.DistinctPhoneNumbersEntity", b =>
                {
                    b.Property<string>("PhoneNumber")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SendNotification")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TypeOfPhone")
                        .HasColumnType("TEXT");

                    b.ToTable((string)null);

                    // As with the other views, migrations leave DistinctPhoneNumbers itself
                    // untouched; this mapping only lets queries read it.
                    b.ToView("DistinctPhoneNumbers", (string)null);
                });

            // Donor types, each with a required Name and an optional description.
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

                    // OrganizationId is optional here, so a donor type may belong to one
                    // organization or to none. The cascade declared later deletes only the rows
                    // that name the organization being deleted, and rows with a null
                    // OrganizationId are untouched.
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

                    b.ToTable("DonorTypes");
                });

            // An email address belonging to one member. Its relationship to MemberEntity is
            // declared with navigations on both sides, so the member's EmailAddresses collection
            // and this row's Member reference describe the same link.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.Property<string>("EmailAddressId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // The Email property is stored in a column named EmailAddress. Code uses the
                    // property name, while raw SQL and the MembersPrimaryInformationView entity
                    // use the column name.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("EmailAddress");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsPrimary is stored in a column named IsPrimaryEmail. Both it and
                    // SendNotification are non-nullable ints rather than bools, with no check
                    // limiting them to 0 or 1. The model also has no rule that a member has only
                    // one primary email.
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

                    b.ToTable("EmailAddresses");
                });

            // An event with optional scheduling data. CronExpression, RecurrenceType and
            // RecurrenceSummary are free text and EventDate is a nullable DateTime, so the schema
            // allows a definition with neither a date nor a recurrence. The model states no rule
            // linking these fields.
            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    b.Property<string>("EventDefinitionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CronExpression")
                        .HasColumnType("TEXT");

                    // DefaultDurationMinutes is a non-nullable int, so a definition saved without
                    // a value stores 0. No lower or upper bound is set.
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

                    b.ToTable("EventDefinitions");
                });

            // A dated occurrence of an event definition, with Start and End stored as DateTime
            // text and a separate int Year. The model does not require End to follow Start, or
            // Year to match the year of Start.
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

                    // Required link to the parent definition. The cascade declared later deletes
                    // every instance of a definition when that definition is deleted.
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

                    // Year is stored apart from Start, and no index includes it. Queries by year
                    // therefore rely on the OrganizationId or EventDefinitionId indexes, or on
                    // none.
                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("EventInstanceId");

                    b.HasIndex("EventDefinitionId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("EventInstances");
                });

            // Names a selected fund and two converted funds, each of the converted funds with a
            // decimal percentage. No rule ties the two percentages to a total; for example, 60 and
            // 50 are accepted just as 60 and 40 are.
            modelBuilder.Entity("CharitySync.Data.Entities.FundAllocationPercentageEntity", b =>
                {
                    b.Property<string>("FundAllocationPercentageId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ConvertedFund1Percentage")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ConvertedFund2Percentage")
                        .HasColumnType("TEXT");

                    // All three fund ids are required, but unlike the split-allocation table none
                    // of them is a declared foreign key. The database therefore accepts ids that
                    // match no Funds row, and deleting a fund leaves these rows as they are.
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

                    b.ToTable("FundAllocationPercentages");
                });

            // Organization-scoped fund with a required Name. Funds are named by
            // IncomeSplitFundAllocation through Restrict links and by
            // OrganizationFinancialDefaults through SetNull links, so whether a fund can be
            // deleted depends on which of those rows refer to it.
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

                    b.ToTable("Funds");
                });

            // A group with a postal address; Address2 is the only optional address field.
            // GroupAddress1, GroupCity, GroupState, GroupZip, GroupName and GroupDescription must
            // all be non-null on insert.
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

                    // OrganizationId is optional, and the relationship below is SetNull. When an
                    // organization is deleted, its groups stay in place with OrganizationId
                    // cleared.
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

                    b.ToTable("Groups");
                });

            // Assigns a role to a member within a group. Only MemberId is a declared foreign key
            // with an index. GroupId and RoleId are required ids with neither a relationship nor
            // an index, so the database does not check them, and lookups by them scan the table.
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

                    b.ToTable("GroupMemberRoles");
                });

            // A phone number for a group. GroupId is required but has no declared relationship.
            // The only foreign key is OrganizationId, with cascade, so deleting an organization
            // removes these rows while deleting a group does not.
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

                    b.ToTable("GroupPhoneNumbers");
                });

            // Link between a group and a member. Only MemberId has a foreign key and an index.
            // Because no unique index covers (GroupId, MemberId), the same member can be linked to
            // the same group more than once.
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

                    b.ToTable("GroupToMemberXrefs");
                });

            // One income or donation record. Of its many ids, only DonorId and OrganizationId are
            // declared foreign keys. BankAccountId, DonorTypeId and PaymentMethodId are required
            // ids, and FundId and IncomeTypeId are optional ids, all without relationships in this
            // model, so the database does not check them.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    b.Property<string>("IncomeId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // BankAccountId is required here, whereas BudgetExpenses allow a null account.
                    // Deleting a bank account does not clear or cascade to income rows, because no
                    // link is declared.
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

                    // DonationDate is required while DepositDate is nullable, so an income can be
                    // recorded before it has a deposit date.
                    b.Property<DateTime?>("DepositDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DonationDate")
                        .HasColumnType("TEXT");

                    // DonorId is an optional member id. When that member is deleted, the SetNull
                    // rule below clears DonorId and keeps the income row.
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

                    // Restriction, like Cleared, has a store default of false that matches the CLR
                    // default. An insert with false omits the column and still stores false, so
                    // only true has to be sent explicitly.
                    b.Property<bool>("Restriction")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // TransactionId is optional text with no index or uniqueness, so two incomes
                    // can carry the same transaction id.
                    b.Property<string>("TransactionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("IncomeId");

                    b.HasIndex("DonorId");

                    b.HasIndex("OrganizationId");

                    // The table name is the singular Income, unlike most table names here, and raw
                    // SQL has to use this name.
                    b.ToTable("Income");
                });

            // Keyless read model over IncomeModelView. It carries the Income columns plus display
            // names for bank account, donor, donor type, fund, income type and payment method,
            // along with a HasSplitDiscrepancy flag. Rows are read only and are not tracked.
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

                    // HasSplitDiscrepancy is produced by the view. EF Core only reads it as a
                    // bool, and nothing in this model writes it.
                    b.Property<bool>("HasSplitDiscrepancy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InKind")
                        .HasColumnType("TEXT");

                    // IncomeId is a required column here but not a key. Without a key, EF Core
                    // performs no identity resolution, so two rows with the same IncomeId come
                    // back as separate objects.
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

            // Records how an income is split across up to two funds. It holds a required first
            // income, fund and amount, an optional second income, fund and amount, a required
            // SelectedFundId, and optional override fund ids and amounts. OriginalTotalAmount is
            // stored separately, and the model does not tie it to the sum of the parts.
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

                    // Same store default as BankAccounts: an OrganizationId left null on insert is
                    // replaced by the fixed literal. Unlike the other tables with this default, no
                    // organization foreign key or OrganizationId index is declared for this
                    // entity.
                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("01J8Y0Z1A2B3C4D5E6F7G8H9JK");

                    // Worked reading of the columns: an income of 100 split 60 and 40 could be
                    // stored as OriginalTotalAmount 100, OriginalAmount1 60 with OriginalFundId1,
                    // and OriginalAmount2 40 with OriginalFundId2. With no second part,
                    // OriginalAmount2 and OriginalFundId2 are simply left null.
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

                    // Every override column is nullable, so a row with no override at all is
                    // valid. The model does not require an override amount to come with an
                    // override fund id, or the reverse.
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

                    // Seven single-column indexes, one for each of the seven foreign keys declared
                    // later. All seven links use Restrict.
                    b.HasIndex("IncomeId1");

                    b.HasIndex("IncomeId2");

                    b.HasIndex("OriginalFundId1");

                    b.HasIndex("OriginalFundId2");

                    b.HasIndex("OverrideFundId1");

                    b.HasIndex("OverrideFundId2");

                    b.HasIndex("SelectedFundId");

                    // Table name is the singular IncomeSplitFundAllocation; the null second
                    // argument means the default schema.
                    b.ToTable("IncomeSplitFundAllocation", (string)null);
                });

            // Same shape as DonorTypes: a required Name and an optional organization, with a
            // cascade that reaches only rows naming an organization. OrganizationFinancialDefaults
            // also refers to this table through a SetNull link.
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

                    b.ToTable("IncomeTypes");
                });

            // A job row without the shared sync columns. CreatedUtc is a required long and
            // ProcessedUtc a nullable one. MemberId and OrganizationId are required but have no
            // relationships or indexes, so deleting a member or an organization leaves these rows
            // in place.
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

                    // Status is required free text. The model fixes no set of allowed values, so
                    // any non-null string is accepted.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("LocalCleanupJobId");

                    b.ToTable("LocalCleanupJobs");
                });

            // Named maintenance area. OrganizationId has the store default but neither an index
            // nor a foreign key, so an id matching no organization is accepted. Tasks refer to
            // areas through a SetNull link.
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

                    b.ToTable("MaintenanceAreas");
                });

            // Assigns a member to a maintenance task. Both links cascade, so deleting either the
            // task or the member deletes the assignment. No unique index stops the same task and
            // member pair from being stored twice.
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

                    b.ToTable("MaintenanceTaskAssignments");
                });

            // A maintenance task with a status, an optional priority and due date, and a required
            // DateTime Created. Its four optional links (group, area, type and submitting member)
            // are all SetNull and each has its own index.
            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    b.Property<string>("MaintenanceTaskEntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comments")
                        .HasColumnType("TEXT");

                    // Created is a DateTime kept as text, separate from the integer CreatedAtUtc.
                    // The two are independent columns, and nothing in the model keeps them in
                    // step.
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

                    // Has the store default, but unlike most organization-scoped tables, no
                    // organization relationship or OrganizationId index is declared for tasks.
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

                    // Status is a non-nullable int, so a task saved without one stores 0.
                    // TaskNumber is optional text with no unique index, so two tasks may share a
                    // number.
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

                    b.ToTable("MaintenanceTasks");
                });

            // Same shape as MaintenanceAreas: a required Name and a defaulted OrganizationId with
            // no index or foreign key. Tasks pointing here are cleared rather than deleted when a
            // type is removed.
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

                    b.ToTable("MaintenanceTypes");
                });

            // A dated meeting for a group within an organization, indexed by organization and
            // date.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
                {
                    b.Property<string>("MeetingId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    // GroupId is required but is not a declared foreign key, so the schema checks
                    // it against neither MeetingGroups nor Groups.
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

                    // The composite index with OrganizationId first serves an organization's
                    // meetings in date order or within a date range. It also covers the
                    // organization foreign key, so no separate index is declared for it.
                    b.HasIndex("OrganizationId", "MeetingDate");

                    b.ToTable("Meetings");
                });

            // Keyed by GroupId, the same property name that GroupEntity uses for its key, but this
            // is a separate table with its own rows.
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
                    // organization can share a name. Unlike MembershipDefinitions, no rule
                    // prevents that.
                    b.HasIndex("OrganizationId", "Name");

                    b.ToTable("MeetingGroups");
                });

            // Headcount figures for one meeting: GeneralCount and AdditionalAttendees are
            // non-nullable ints with no range, plus an IsHeadcountOnly flag. MeetingId is required
            // but has neither an index nor a foreign key. Several headcount rows for one meeting
            // are therefore possible, and deleting a meeting leaves them in place.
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

                    b.ToTable("MeetingHeadcounts");
                });

            // A saved revision of meeting minutes as HTML, with counts of added and removed
            // characters and an optional DiffSummary. AuthorMemberId is cleared when the author is
            // deleted, while AuthorDisplayName is a separate text column that this rule does not
            // touch.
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

                    // CreatedUtc is a DateTime column kept as text, alongside the integer
                    // CreatedAtUtc. The two hold separate values, and the model does not relate
                    // them.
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

                    // ParentRevisionId has no declared relationship or index, so the database does
                    // not check the chain of revisions. A parent can be deleted while its children
                    // still name it.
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

                    b.ToTable("MeetingMinutesRevisions");
                });

            // Reusable HTML template for minutes, scoped to an organization and optionally to a
            // GroupId that has no relationship.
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

                    // IsActive is a plain flag with no filtered unique index, so an organization
                    // or group can have any number of active templates at once.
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

                    b.ToTable("MeetingMinutesTemplates");
                });

            // The core member row. It has no OrganizationId; members reach organizations through
            // OrganizationMemberships. Its Address is an owned type kept in extra columns of this
            // same Members table (configured in the second pass), and its emails and phone numbers
            // live in their own tables.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Property<string>("MemberId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // DateCreated is a required DateTime kept as text, and it is independent of
                    // the nullable integer CreatedAtUtc.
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

                    // MembershipDefinitionId is optional with no relationship declared, so the
                    // database does not check it against MembershipDefinitions, and deleting a
                    // definition leaves members pointing at it.
                    b.Property<string>("MembershipDefinitionId")
                        .HasColumnType("TEXT");

                    // Members has its own optional PhoneNumber column, separate from the
                    // PhoneNumbers rows linked to the member.
                    b.Property<string>("PhoneNumber")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("MemberId");

                    b.ToTable("Members");
                });

            // Keyless view that combines a member's name, address, membership definition, and one
            // email and phone with carrier and line-type details. Every column except MemberId is
            // optional in the model, so any of those fields may come back null.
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

                    // IsLandLine, IsPrimaryEmail, IsPrimaryPhone and SendNotification are nullable
                    // ints. They match the int columns of the underlying tables while still
                    // accepting nulls from the view.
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

            // A named membership level per organization. No relationship to Organizations is
            // declared, so deleting an organization leaves its definitions in place.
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

                    // Worked case with the unique index below: two inserts that both leave
                    // OrganizationId null and use the same Name both fall back to the default
                    // literal, so the second one violates the index.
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

                    // Unique and unfiltered. A second definition with the same name in the same
                    // organization is rejected even if the first is flagged as deleted.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("MembershipDefinitions");
                });

            // Log of sent messages or calls (IsCall), with a success flag and an optional failure
            // reason. Phone numbers and GroupName are kept as text, and GroupId has no
            // relationship, so a log row is unaffected when a group is deleted.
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

                    // SentUtc is a required DateTime kept as text, separate from the integer
                    // CreatedAtUtc used on the same row.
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

                    b.ToTable("MessageLogs");
                });

            // The organization row that most scoped tables point to. Its string key has no default
            // or value generation, so each organization's id has to be assigned when the row is
            // created.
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

                    b.ToTable("Organizations");
                });

            // Per-organization default choices for donor type, fund, income type and payment
            // method. Each default is optional, has its own index, and is cleared when the
            // referenced row is deleted. Deleting the organization deletes the whole defaults row.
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

                    // Unique and unfiltered, so there is at most one defaults row per
                    // organization. A second insert for the same organization fails even if the
                    // first row is flagged as deleted.
                    b.HasIndex("OrganizationId")
                        .IsUnique();

                    b.ToTable("OrganizationFinancialDefaults");
                });

            // Grants a role to an organization membership. RoleId is required but has no
            // relationship or single-column index; it appears only as the second column of the
            // unique index below.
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

                    // Unique only among rows with IsDeleted = 0. Example: membership M holds role
                    // R in a live row, so inserting another live (M, R) row fails. Once the first
                    // row's IsDeleted becomes 1, a new live (M, R) row is accepted, and any number
                    // of deleted copies can coexist. No separate index is declared for the
                    // OrganizationMembershipId foreign key.
                    b.HasIndex("OrganizationMembershipId", "RoleId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberRoles");
                });

            // Links a member to an organization, with an int Status. Deleting either the member or
            // the organization deletes the membership, and through the cascade on
            // OrganizationMemberRoles that also deletes its role grants.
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

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("OrganizationMembershipId");

                    b.HasIndex("MemberId");

                    // At most one live membership per member per organization. Rows flagged as
                    // deleted fall outside the filter, so a member can have a new live membership
                    // after the old one is flagged. The separate MemberId index serves lookups by
                    // member, which this index cannot, since MemberId is its second column.
                    b.HasIndex("OrganizationId", "MemberId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberships");
                });

            // Same shape as DonorTypes and IncomeTypes: a required Name, and an optional
            // organization whose cascade reaches only rows naming it.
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

                    b.ToTable("PaymentMethods");
                });

            // A list of carriers with required CellCarrier and Domain text, plus PopularityRating
            // and TextTypeId as non-nullable ints. There is no organization column and no index
            // besides the key.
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

                    b.ToTable("PhoneCarriers");
                });

            // A member's phone number. TypeOfPhoneLineId is required and PhoneCarrierId optional,
            // but neither is a declared foreign key, so the database does not check them against
            // TypesOfPhoneLines or PhoneCarriers.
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

                    // As with emails, the property names differ from the column names: IsPrimary
                    // is stored as IsPrimaryPhone and Number as PhoneNumber. Both flags here are
                    // non-nullable ints.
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

                    b.Property<int>("SendNotification")
                        .HasColumnType("INTEGER")
                        .HasColumnName("SendNotification");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("PhoneNumber");

                    b.Property<string>("PhoneCarrierId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // A phone number cannot be saved without a line-type id, but any non-null
                    // string passes, because the value is not checked against TypesOfPhoneLines.
                    b.Property<string>("TypeOfPhoneLineId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("PhoneNumberId");

                    b.HasIndex("MemberId");

                    b.ToTable("PhoneNumbers");
                });

            // A role with a required name and OrganizationId. Unlike most scoped tables, that
            // OrganizationId has no index or foreign key. Members reach roles through both
            // RoleToMemberXref and the MemberEntityRoleEntity join table.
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

                    b.ToTable("Roles");
                });

            // Explicit member–role link, with navigations to both ends. No unique index covers
            // (MemberId, RoleId), so repeated links are allowed; by contrast, the join table at
            // the end uses a composite key that rules duplicates out.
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

                    b.ToTable("RoleToMemberXref");
                });

            // Links a role to a ViewNames row. Both ids are required and indexed, and both links
            // cascade. As with the member links, nothing forbids duplicate pairs.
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

                    b.ToTable("RoleToViewXref");
                });

            // One row per import of a pack, with the importer's member id, the import time as a
            // required long, and a required checksum text.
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

                    // The (PackId, ChecksumSha256) index is not unique, so repeated imports of the
                    // same pack and checksum are all kept. A lookup of that pair through this
                    // index finds every earlier import.
                    b.HasIndex("PackId", "ChecksumSha256");

                    b.ToTable("SeedPackImportHistory");
                });

            // Outbox of sync operations: each row names a table and an operation, counts attempts
            // and keeps the last error. It has none of the shared sync columns. OccurredUtc is a
            // required long and ProcessedUtc a nullable one.
            modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
                {
                    b.Property<string>("SyncOutboxMessageId")
                        .HasColumnType("TEXT");

                    // AttemptCount is a non-nullable int with no upper bound in the model, and a
                    // new row stores 0 unless the code sets another value.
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

                    // ProcessedUtc leads the index, so a lookup by ProcessedUtc (including IS
                    // NULL), optionally narrowed by TableName, can use it. A lookup by TableName
                    // alone cannot.
                    b.HasIndex("ProcessedUtc", "TableName");

                    b.ToTable("SyncOutboxMessages");
                });

            // TableName is itself the primary key, so there is one row per table name, and saving
            // a second row with the same name fails on the key. CreatedUtc and UpdatedUtc are
            // required longs, and UpdatedBy is optional text.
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

                    b.ToTable("SyncTableStates");
                });

            // A member's attendance at a training session, with optional agency, county and
            // signature path. Deleting the member or the session deletes the attendance. No unique
            // index stops a member from being recorded twice for the same session.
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

                    b.ToTable("TrainingAttendances");
                });

            // A training session with a required course, instructor, location and date, plus a
            // decimal TotalClassHours kept as text. OrganizationId has the store default but no
            // relationship or index.
            modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
                {
                    b.Property<string>("TrainingSessionId")
                        .HasColumnType("TEXT");

                    // The maximum length of 10 is metadata on a TEXT column. EF Core does not
                    // check it before saving, so a longer value reaches the database, and whether
                    // it is rejected there depends on the database.
                    b.Property<string>("CertIssued")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10);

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

                    b.ToTable("TrainingSessions");
                });

            // Phone line types with required TypeOfPhone text and an int IsLandLine flag.
            // PhoneNumbers.TypeOfPhoneLineId refers here by value only, without a foreign key.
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

                    b.ToTable("TypesOfPhoneLines");
                });

            // Named entries that roles are linked to through RoleToViewXref. Deleting one cascades
            // to those links. ViewName is required text and has no unique index.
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

                    b.ToTable("ViewNames");
                });

            // A join table configured by name only, with no entity class behind it. It pairs
            // MembersMemberId with RolesRoleId and has none of the shared sync columns.
            modelBuilder.Entity("MemberEntityRoleEntity", b =>
                {
                    b.Property<string>("MembersMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesRoleId")
                        .HasColumnType("TEXT");

                    // The composite key forbids duplicate member–role pairs and, with
                    // MembersMemberId first, serves lookups by member. The extra RolesRoleId index
                    // serves lookups by role.
                    b.HasKey("MembersMemberId", "RolesRoleId");

                    b.HasIndex("RolesRoleId");

                    b.ToTable("MemberEntityRoleEntity");
                });

            // From here on is the second pass: calling Entity with a name already configured adds
            // to that entity instead of replacing it, so these blocks add only foreign keys,
            // delete rules and navigations. Each HasOne(..., null).WithMany() defines a
            // relationship with no navigation property on either side.
            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    // Both links cascade, so deleting a member or an organization deletes its
                    // attendance records. IsRequired keeps each foreign key non-nullable, matching
                    // the required properties declared earlier.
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
                    // Deleting an organization deletes its bank accounts. That delete then reaches
                    // statement cycles through their cascade and clears BankAccountId on budget
                    // expenses through their SetNull link.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    // An optional link (no IsRequired) that still cascades: deleting a bank
                    // account deletes its statement cycles, while cycles with a null BankAccountId
                    // are not affected.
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
                    // Both links cascade, so a link row is deleted when either its cycle or its
                    // income is deleted. Chained with the link above, deleting a bank account
                    // deletes its cycles and then their income links.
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

            // Deleting an organization deletes its budget categories. Budget expenses and items
            // that name a category keep the id, because BudgetCategoryId has no declared
            // relationship.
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
                    // SetNull keeps the expense when its bank account is deleted and clears
                    // BankAccountId. This works only because BankAccountId is nullable on
                    // expenses.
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

            // Deleting an organization deletes its budget items. Expenses that name an item keep
            // BudgetItemId, since that column has no declared relationship.
            modelBuilder.Entity("CharitySync.Data.Entities.BudgetItemEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // No IsRequired, so the foreign key is nullable and the cascade reaches only donor
            // types that name the deleted organization.
            modelBuilder.Entity("CharitySync.Data.Entities.DonorTypeEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // This relationship has navigations on both sides: EmailAddressEntity.Member and
            // MemberEntity.EmailAddresses. Deleting the member cascades to its emails.
            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("EmailAddresses")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Member");
                });

            // Deleting an organization deletes its event definitions, and through the next block
            // their instances too.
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
                    // Instances are deleted along with their definition. They are also deleted
                    // directly through their own OrganizationId link, so an instance has two
                    // cascade paths back to the same organization.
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
                    // Deleting an organization deletes its fund allocation rows. Their fund ids
                    // are not linked, so deleting a fund does not touch them.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.FundEntity", b =>
                {
                    // Deleting an organization cascades to its funds. A fund still named by a
                    // split-allocation row is held by a Restrict link, and that can cause the
                    // organization delete to be refused while foreign keys are enforced.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupEntity", b =>
                {
                    // SetNull on an optional key: deleting an organization keeps its groups and
                    // clears their OrganizationId. Maintenance tasks that name a group are
                    // likewise cleared, not deleted, when the group itself is removed.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupMemberRoleEntity", b =>
                {
                    // Deleting a member deletes that member's group role assignments. Deleting a
                    // group does not, since GroupId is not linked.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupPhoneNumberEntity", b =>
                {
                    // Deleting an organization deletes its group phone numbers.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.GroupToMemberXrefEntity", b =>
                {
                    // Deleting a member deletes that member's group links. A deleted group's links
                    // remain, since GroupId has no foreign key.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    // Optional donor link with SetNull: the income survives the donor's deletion
                    // with DonorId cleared.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", null)
                        .WithMany()
                        .HasForeignKey("DonorId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Deleting an organization deletes its income rows, and those deletes cascade
                    // on to their statement links. An income named by a split-allocation row is
                    // held by a Restrict link and can block that chain.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeSplitFundAllocationEntity", b =>
                {
                    // Restrict is used on all seven links, so deleting an income or fund that any
                    // split row names is refused rather than cascaded or cleared. Example: while a
                    // split row has IncomeId1 = A, income A cannot be deleted until that split row
                    // is removed or pointed elsewhere.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId1")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The second income link is optional, with no IsRequired, but Restrict still
                    // applies whenever it holds a value.
                    b.HasOne("CharitySync.Data.Entities.IncomeEntity", null)
                        .WithMany()
                        .HasForeignKey("IncomeId2")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Five separate relationships to FundEntity, one per fund id column. EF Core
                    // tells them apart by their foreign key names, since none has a navigation.
                    // OriginalFundId1 and SelectedFundId are required, and the other three are
                    // optional.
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

            // Optional organization link with cascade: only income types that name the deleted
            // organization are removed.
            modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskAssignmentEntity", b =>
                {
                    // Both links cascade, so an assignment is deleted with its task or with its
                    // member.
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
                    // Four optional links, each SetNull: deleting a group, area, type or
                    // submitting member clears just that column on the task and keeps the task
                    // itself.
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

            // Deleting an organization deletes its meetings. Attendance records, headcounts and
            // minutes revisions that name those meetings are not reached by this cascade, because
            // none of them has a declared link to MeetingEntity.
            modelBuilder.Entity("CharitySync.Data.Entities.MeetingEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Deleting an organization deletes its meeting groups. Meetings that name one of those
            // groups keep the id, since Meetings.GroupId has no declared link.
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
                    // The author link is optional with SetNull, so a revision survives its
                    // author's deletion with AuthorMemberId cleared.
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

            // Address is an owned type stored in the Members table itself. Its key is the owner's
            // key, so each member has at most one address, and the address is saved, loaded and
            // deleted together with the member row.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                        {
                            b1.Property<string>("MemberEntityMemberId")
                                .HasColumnType("TEXT");

                            // Each address property is given an explicit column name. The columns
                            // are therefore Address1, Address2, City, State and Zip, rather than
                            // EF Core's default owned-type names, which carry an Address_ prefix.
                            b1.Property<string>("Address1")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address1");

                            b1.Property<string>("Address2")
                                .HasColumnType("TEXT")
                                .HasColumnName("Address2");

                            b1.Property<string>("City")
                                .HasColumnType("TEXT")
                                .HasColumnName("City");

                            // PresenceFlag is stored as AddressPresenceFlag with a store default
                            // of 1. With ValueGeneratedOnAdd, EF Core omits it from an INSERT
                            // while it holds the CLR default 0, so the database writes 1. Worked
                            // case: a new member whose Address.PresenceFlag is 0 is stored with 1,
                            // while a value such as 2 is sent as is.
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

                            b1.ToTable("Members");

                            // The owner link uses that same key column, so the address shares the
                            // member's row, with no separate table or join.
                            b1.WithOwner()
                                .HasForeignKey("MemberEntityMemberId");
                        });

                    // Registers Address as the member's navigation to its owned address.
                    b.Navigation("Address");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.MessageLogEntity", b =>
                {
                    // The member link is optional with SetNull, so log rows outlive the member
                    // with MemberId cleared.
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
                    // Each default points to its lookup table with SetNull. Deleting a donor type,
                    // fund, income type or payment method clears only that default and keeps the
                    // row.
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

                    // Required organization link with cascade. Together with the unique
                    // OrganizationId index, each organization owns at most one defaults row, and
                    // that row is removed with the organization.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
                {
                    // Deleting a membership deletes all of its role grants, flagged as deleted or
                    // not.
                    b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationMembershipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
                {
                    // Both links cascade, so a membership is deleted with its member or with its
                    // organization, taking its role grants with it.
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
                    // An optional organization link with cascade, as for donor types and income
                    // types.
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    // Navigations on both sides: PhoneNumberEntity.Member and
                    // MemberEntity.PhoneNumbers. Deleting a member deletes its phone numbers.
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("PhoneNumbers")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Member");
                });

            modelBuilder.Entity("CharitySync.Data.Entities.RoleToMemberXrefEntity", b =>
                {
                    // Member and Role are navigations on the link row only; WithMany() is given no
                    // collection name, so neither MemberEntity nor RoleEntity gets a collection
                    // back to these rows. Both links cascade.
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
                    // Role and ViewName navigations exist on the link row only. Deleting either
                    // end cascades to the link.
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
                    // Both links cascade: attendance rows are deleted with the member or with the
                    // training session.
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
                    // Both sides of the join table cascade, so deleting a member or a role removes
                    // every pair row that names it.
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

            // Registers MemberEntity's two collection navigations, the inverse ends of the email
            // and phone relationships declared above. These names have to match the ones passed to
            // WithMany there.
            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Navigation("EmailAddresses");

                    b.Navigation("PhoneNumbers");
                });
#pragma warning restore 612, 618
        }
    }
}
