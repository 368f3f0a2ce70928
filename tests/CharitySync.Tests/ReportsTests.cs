/*
 * Seeds a small organization with gifts into a fresh encrypted database and checks report results
 * and exports against it. Each test calls SeedGiftsAsync for its own database and host folder,
 * builds a report through a service, and asserts totals that follow from the seeded amounts. It
 * then opens the written files with pdftoppm, ClosedXML and the Open XML SDK to show they are
 * readable.
 */
using System.Diagnostics;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Services;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Tests;

/// <summary>
/// The financial report jobs on a real encrypted database: statements and donation totals built from
/// saved gifts, and every export written as a file that opens.
/// </summary>
public class ReportsTests
{
    /// <summary>
    /// Two approved members of one household give three gifts to one fund. The gifts are 120 on 2
    /// March 2025, 30 at 18:00 on 31 December 2025 and 999 on 1 January 2026, so a 2025 total is
    /// 120 + 30 = 150.
    /// </summary>
    internal static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, string OrganizationId)> SeedGiftsAsync()
    {
        // Each call installs the host platform on its own temporary folder so seeded data do not
        // mix between tests.
        HostPlatform.Install(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N")));
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var organization = new OrganizationEntity { Name = "Test charity" };
        var household = new HouseholdEntity { Name = "Lovelace household", OrganizationId = organization.OrganizationId };
        var ada = new MemberEntity { FirstName = "Ada", LastName = "Lovelace" };
        var byron = new MemberEntity { FirstName = "Byron", LastName = "Lovelace" };
        var fund = new FundEntity { Name = "General", OrganizationId = organization.OrganizationId };
        var donation = new IncomeTypeEntity { Name = "Donation", OrganizationId = organization.OrganizationId };
        await using var db = await factory.CreateDbContextAsync();
        db.AddRange(organization, household, ada, byron, fund, donation);
        foreach (var (member, role) in new[] { (ada, HouseholdRelationshipType.HeadOfHousehold), (byron, HouseholdRelationshipType.SpouseOrPartner) })
            db.OrganizationMemberships.Add(new OrganizationMembershipEntity
            {
                OrganizationId = organization.OrganizationId, MemberId = member.MemberId, Status = OrganizationMembershipStatus.Approved,
                HouseholdId = household.HouseholdId, HouseholdRelationship = role
            });
        db.Incomes.AddRange(
            new IncomeEntity { OrganizationId = organization.OrganizationId, DonorId = ada.MemberId, Amount = 120m, FundId = fund.FundId, IncomeTypeId = donation.IncomeTypeId, DonationDate = new DateTime(2025, 3, 2) },
            new IncomeEntity { OrganizationId = organization.OrganizationId, DonorId = byron.MemberId, Amount = 30m, FundId = fund.FundId, IncomeTypeId = donation.IncomeTypeId, DonationDate = new DateTime(2025, 12, 31, 18, 0, 0) },
            new IncomeEntity { OrganizationId = organization.OrganizationId, DonorId = ada.MemberId, Amount = 999m, FundId = fund.FundId, IncomeTypeId = donation.IncomeTypeId, DonationDate = new DateTime(2026, 1, 1) });
        await db.SaveChangesAsync();
        return (factory, organization.OrganizationId);
    }

    /// <summary>
    /// Rasterizes the PDF at 30 dpi into PNG files next to it under a fresh name prefix, which
    /// needs pdftoppm on the path. Success is a zero exit code and at least one PNG with that
    /// prefix.
    /// </summary>
    internal static void AssertPdfRenders(string path)
    {
        var output = Path.Combine(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N"));
        using var render = Process.Start(new ProcessStartInfo("pdftoppm", ["-png", "-r", "30", path, output]) { RedirectStandardError = true })!;
        render.WaitForExit();
        Assert.Equal(0, render.ExitCode);
        Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(path)!, Path.GetFileName(output) + "*.png"));
    }

    [Fact]
    public async Task YearEndStatementsCombineTheHouseholdAndExportToPdfExcelAndWord()
    {
        var (factory, organizationId) = await SeedGiftsAsync();

        // Grouped by household, Ada's 120 and Byron's 30 land on one recipient, and the 999 gift
        // from 2026 is left out.
        var report = await new DonationStatementService(factory).BuildAsync(organizationId, 2025, groupByHousehold: true);

        var household = Assert.Single(report.Recipients);
        Assert.Equal(150m, household.NetRecordedMonetaryTotal);
        var exports = new DonationStatementExportService();
        AssertPdfRenders(await exports.ExportPdfAsync(report, "Statements"));
        using (var workbook = new XLWorkbook(await exports.ExportExcelAsync(report, "Statements")))
            Assert.Contains(workbook.Worksheets, sheet => sheet.CellsUsed().Any(cell => cell.GetString().Contains("Lovelace")));
        using var word = WordprocessingDocument.Open(await exports.ExportWordAsync(report, "Statements"), false);
        Assert.Contains("Lovelace", word.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public async Task MemberDonationTotalsAreSplitPerMemberOrCombinedPerHousehold()
    {
        var (factory, organizationId) = await SeedGiftsAsync();
        var service = new HouseholdDonationReportService(factory);

        // The end date is midnight of 31 December, yet Byron's 18:00 gift on that day is expected
        // in the totals, so the range must reach the whole last day.
        var members = await service.BuildAsync(organizationId, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), groupByHousehold: false);
        var households = await service.BuildAsync(organizationId, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), groupByHousehold: true);

        Assert.Equal(150m, members.GrandTotal);
        // Split per member there are two summaries, Ada with 120 and Byron with 30.
        Assert.Equal(2, members.Summaries.Count);
        Assert.Equal(150m, Assert.Single(households.Summaries).Total);
    }

    [Fact]
    public async Task ReportIsExportedToPdfAndExcel()
    {
        HostPlatform.Install(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N")));
        // One section with a text column and a currency column; the last row holds an empty string
        // in the currency column, which the export must accept.
        var document = new FinancialReportExportDocument("Summary", "2025", [new FinancialReportExportSection("Funds",
            [new FinancialReportExportColumn("Fund"), new FinancialReportExportColumn("Total", FinancialReportCellFormat.Currency)],
            [["General", 150m], ["Building", 25m], ["Pending", ""]])]);
        var exports = new FinancialReportExportService();

        AssertPdfRenders(await exports.ExportPdfAsync(document, "Summary"));
        using var workbook = new XLWorkbook(await exports.ExportExcelAsync(document, "Summary"));
        // Finds the cell reading General and expects its right neighbour to hold 150 as a number.
        Assert.Equal(150m, workbook.Worksheet(1).CellsUsed().Single(cell => cell.GetString() == "General").CellRight().GetValue<decimal>());
    }
}
