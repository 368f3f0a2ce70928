using System;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations
{
    public partial class AddOrganizationFinancialDefaults
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "9.0.11");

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

                    b.ToTable((string)null);

                    b.ToView("AccessRequestDataView", (string)null);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.AttendanceRecordEntity", b =>
                {
                    b.Property<string>("AttendanceRecordId")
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

                    b.Property<string>("MeetingId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MemberId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OrganizationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Present")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ServerUpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AttendanceRecordId");

                    b.HasIndex("MemberId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("AttendanceRecords", (string)null);
                });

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

                    b.HasIndex(new[] { "OrganizationId", "AccountName" }, "UX_BankAccounts_Org_AccountName")
                        .IsUnique();

                    b.ToTable("BankAccounts", (string)null);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.BankStatementCycleEntity", b =>
                {
                    b.Property<string>("BankStatementCycleId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BankAccountId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CycleDate")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("OrganizationId", "DateOccurred");

                    b.ToTable("BudgetExpenses", (string)null);
                });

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

                    b.HasIndex("OrganizationId", "Year");

                    b.ToTable("BudgetItems", (string)null);
                });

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

                    b.HasKey("DonorTypeId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("DonorTypes", (string)null);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.EmailAddressEntity", b =>
                {
                    b.Property<string>("EmailAddressId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DeletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("EmailAddress");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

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

            modelBuilder.Entity("CharitySync.Data.Entities.EventDefinitionEntity", b =>
                {
                    b.Property<string>("EventDefinitionId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CronExpression")
                        .HasColumnType("TEXT");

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

                    b.Property<int>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("EventInstanceId");

                    b.HasIndex("EventDefinitionId");

                    b.HasIndex("OrganizationId");

                    b.ToTable("EventInstances", (string)null);
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeEntity", b =>
                {
                    b.Property<string>("IncomeId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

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

                    b.Property<string>("TransactionId")
                        .HasColumnType("TEXT");

                    b.ToTable((string)null);

                    b.ToView("IncomeModelView", (string)null);
                });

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

                    b.HasIndex("IncomeId1");

                    b.HasIndex("IncomeId2");

                    b.HasIndex("OriginalFundId1");

                    b.HasIndex("OriginalFundId2");

                    b.HasIndex("OverrideFundId1");

                    b.HasIndex("OverrideFundId2");

                    b.HasIndex("SelectedFundId");

                    b.ToTable("IncomeSplitFundAllocation", (string)null);
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.MaintenanceTaskEntity", b =>
                {
                    b.Property<string>("MaintenanceTaskEntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comments")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("OrganizationId", "MeetingDate");

                    b.ToTable("Meetings", (string)null);
                });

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

                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("MembershipDefinitions", (string)null);
                });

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

                    b.HasIndex("OrganizationId")
                        .IsUnique();

                    b.ToTable("OrganizationFinancialDefaults", (string)null);
                });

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

                    b.HasIndex("OrganizationMembershipId", "RoleId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberRoles", (string)null);
                });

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

                    b.HasIndex("OrganizationId", "MemberId")
                        .IsUnique()
                        .HasFilter("IsDeleted = 0");

                    b.ToTable("OrganizationMemberships", (string)null);
                });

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

                    b.HasIndex("PackId", "ChecksumSha256");

                    b.ToTable("SeedPackImportHistory", (string)null);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.SyncOutboxMessageEntity", b =>
                {
                    b.Property<string>("SyncOutboxMessageId")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("ProcessedUtc", "TableName");

                    b.ToTable("SyncOutboxMessages", (string)null);
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.TrainingSessionEntity", b =>
                {
                    b.Property<string>("TrainingSessionId")
                        .HasColumnType("TEXT");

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

            modelBuilder.Entity("MemberEntityRoleEntity", b =>
                {
                    b.Property<string>("MembersMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesRoleId")
                        .HasColumnType("TEXT");

                    b.HasKey("MembersMemberId", "RolesRoleId");

                    b.HasIndex("RolesRoleId");

                    b.ToTable("MemberEntityRoleEntity");
                });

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
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.IncomeTypeEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.OwnsOne("CharitySync.Data.Entities.Address", "Address", b1 =>
                        {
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

                            b1.ToTable("Members");

                            b1.WithOwner()
                                .HasForeignKey("MemberEntityMemberId");
                        });

                    b.Navigation("Address");
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMemberRoleEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationMembershipEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationMembershipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CharitySync.Data.Entities.OrganizationMembershipEntity", b =>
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

            modelBuilder.Entity("CharitySync.Data.Entities.PaymentMethodEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.OrganizationEntity", null)
                        .WithMany()
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CharitySync.Data.Entities.PhoneNumberEntity", b =>
                {
                    b.HasOne("CharitySync.Data.Entities.MemberEntity", "Member")
                        .WithMany("PhoneNumbers")
                        .HasForeignKey("MemberId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Member");
                });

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

            modelBuilder.Entity("CharitySync.Data.Entities.MemberEntity", b =>
                {
                    b.Navigation("EmailAddresses");

                    b.Navigation("PhoneNumbers");
                });
#pragma warning restore 612, 618
        }
    }
}
