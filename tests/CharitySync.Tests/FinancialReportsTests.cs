using CharitySync.Data;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Tests;

/// <summary>The Financial reports page's view model on saved gifts: each report loads and exports.</summary>
public class FinancialReportsTests
{
    [Fact]
    public async Task IncomeSummaryAndMemberDonationReportsLoadForTheOrganizationAndExport()
    {
        var (factory, organizationId) = await ReportsTests.SeedGiftsAsync();
        var vm = new FinancialReportsViewModel(new DatabaseContext(factory), new ApplicationDataSessionFactory(factory),
            new HouseholdDonationReportService(factory))
        {
            IncomeReportStartDate = new DateTime(2025, 1, 1), IncomeReportEndDate = new DateTime(2025, 12, 31),
            StartDate = new DateTime(2025, 1, 1), EndDate = new DateTime(2025, 12, 31), SelectedIncomeCategory = "Donations only"
        };
        vm.Receive(new SelectedOrganizationChangedMessage(organizationId));
        await vm.ActivateAsync();

        await vm.SelectTabAsync(FinancialReportTab.Income);
        await vm.LoadAsync();
        Assert.Equal(150m, vm.IncomeReportTotal);
        await vm.SelectTabAsync(FinancialReportTab.Summary);
        await vm.LoadAsync();
        Assert.Equal(150m, vm.TotalRevenuePeriod);
        await vm.SelectTabAsync(FinancialReportTab.MemberDonations);
        await vm.LoadAsync();
        Assert.Equal(150m, vm.MemberDonationGrandTotal);
        ReportsTests.AssertPdfRenders(await new FinancialReportExportService().ExportPdfAsync(vm.BuildActiveExportDocument(), "Members"));
    }
}
