/*
 * Drives the whole MAUI program through text commands to test the organization access and profile
 * pages end to end. SignedInProgram rewrites a local settings file so every loopback backend
 * address points at a StandInBackend, reroutes MainThread to the host dispatcher, builds the app
 * and then signs in through the login page. Tests send command strings through Run, which waits
 * for the dispatcher to go idle after each one. Results are checked through the rendered screen
 * text, named labels, or a fresh DbContext taken from the visible page's services. xUnit shares
 * one SignedInProgram across every test in the class, so data one test adds is still there for the
 * tests after it, and the tests use distinct names.
 */
using System.Text.RegularExpressions;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.ViewModels;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

/// <summary>
/// The program as the host starts it (MauiProgram, the host's platform and commands), its
/// settings pointed at a stand-in backend, signed in as the seeded administrator or another person.
/// </summary>
public sealed class SignedInProgram : IDisposable
{
    /// <summary>
    /// Written by the constructor and deleted in Dispose, next to the test binaries.
    /// </summary>
    private readonly string _settings = Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json");
    private readonly Screen _screen;
    private readonly StandInBackend _backend;
    /// <summary>
    /// Set true only by the public constructor, which creates its own backend. Dispose disposes the
    /// backend only in that case, so a backend passed in by a caller outlives this program.
    /// </summary>
    private readonly bool _ownsBackend;
    internal StandInBackend Backend => _backend;
    public Microsoft.Maui.Controls.Window Window { get; }

    public SignedInProgram() : this(new StandInBackend(), StandInApp.AdminEmail, StandInApp.AdminPassword, ownsBackend: true)
    {
    }

    /// <summary>
    /// Lets a caller sign in as another person against a shared backend. The order matters:
    /// settings are written and MainThread is rerouted before CreateMauiApp runs, and sign-in comes
    /// last because Run needs _screen.
    /// </summary>
    internal SignedInProgram(StandInBackend backend, string email, string password, bool ownsBackend = false)
    {
        (_backend, _ownsBackend) = (backend, ownsBackend);
        // Walks up from the binaries folder until a folder holds
        // stubs/Host/appsettings.Local.json. If no folder does, root.Parent becomes null and the
        // loop throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "Host", "appsettings.Local.json")))
            root = root.Parent!;
        File.WriteAllText(_settings, Regex.Replace(File.ReadAllText(Path.Combine(root.FullName, "stubs", "Host", "appsettings.Local.json")),
            @"http://127\.0\.0\.1:\d+", _backend.BaseUrl));
        TestPlatform.NewDataFolder();
        // Other tests run MainThread work inline; the program needs its UI thread back.
        typeof(Microsoft.Maui.ApplicationModel.MainThread).GetMethod("SetCustomImplementation", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => HostPlatform.Dispatcher.IsUiThread), (Action<Action>)(action => HostPlatform.Dispatcher.Dispatch(action))]);
        // Host console output is discarded while this program is open, and Dispose restores
        // Console.Out.
        HostConsole.Out = TextWriter.Null;
        // The app is created on the host dispatcher thread. The Window that Open returns is what
        // Screen, Page, Text and Database inspect later.
        Window = HostPlatform.Open(HostPlatform.Dispatcher.Invoke(MauiProgram.CreateMauiApp));
        _screen = new Screen(Window);
        // Sign-in goes through the same command path the tests use, so the constructor returns
        // only after the login click has settled.
        Run("type LoginEmailEntry " + email, "type LoginPasswordEntry " + password, "click LoginButton");
    }

    /// <summary>Runs host commands one by one, letting the page settle after each.</summary>
    public string? Run(params string[] commands)
    {
        // Only the last command's output is returned. Earlier outputs are dropped, and null comes
        // back when no commands are passed.
        string? output = null;
        foreach (var command in commands)
        {
            // Each command runs on the UI thread through Invoke. Settle then runs on the calling
            // thread so the dispatcher can drain.
            output = HostPlatform.Dispatcher.Invoke(() => _screen.Run(command));
            Settle();
        }
        return output;
    }

    /// <summary>Answers the open alert or confirmation.</summary>
    public void Answer(string line)
    {
        // HostConsole.Answer returns false when no dialog is waiting, and that fails the test with
        // this message.
        Assert.True(HostConsole.Answer(line), "No question was open.");
        Settle();
    }

    /// <summary>
    /// The screen's text rendering, where named elements appear as "[Name]: value", which is what
    /// the Assert.Contains checks match against.
    /// </summary>
    public string Show() => HostPlatform.Dispatcher.Invoke(_screen.Show);

    /// <summary>
    /// Fails the test when the visible page is of another type; otherwise returns the page, typed.
    /// </summary>
    public T Page<T>() where T : Microsoft.Maui.Controls.Page =>
        Assert.IsType<T>(HostPlatform.Dispatcher.Invoke(() => HostPlatform.VisiblePage(Window)));

    /// <summary>
    /// Returns an empty string when the named element is missing or is not a Label, so an assertion
    /// fails on the value rather than with a null reference.
    /// </summary>
    public string Text(string name) => HostPlatform.Dispatcher.Invoke(() =>
        ((HostPlatform.VisiblePage(Window)!.FindByName(name) as Microsoft.Maui.Controls.Label)?.Text) ?? string.Empty);

    /// <summary>
    /// Creates a new context on each call from the app's own factory, so tests read the same
    /// database the pages write. Callers dispose it with using. It throws when no page or handler
    /// is visible.
    /// </summary>
    public CharitySyncDbContext Database() => HostPlatform.Dispatcher.Invoke(() =>
        HostPlatform.VisiblePage(Window)!.Handler!.MauiContext!.Services.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContext());

    /// <summary>
    /// Waits twice: once for the command's own work, then again after ShowCurrentPage, so work
    /// queued by refreshing the page also finishes before the next command.
    /// </summary>
    private void Settle()
    {
        HostPlatform.Dispatcher.WaitForIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(30));
        HostPlatform.Dispatcher.Invoke(() => HostPlatform.ShowCurrentPage(Window));
        HostPlatform.Dispatcher.WaitForIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        // Questions are closed before the window, and the console and settings file are restored
        // afterward.
        HostConsole.CloseQuestions();
        HostPlatform.Close(Window);
        HostConsole.Out = Console.Out;
        File.Delete(_settings);
        if (_ownsBackend)
            _backend.Dispose();
    }
}

/// <summary>
/// The Organization administration and My profile jobs run on their pages as the program joins
/// them, with values typed into their controls (one signed-in program per test run).
/// </summary>
public sealed class OrganizationAccessPageTests(SignedInProgram program) : IClassFixture<SignedInProgram>
{
    /// <summary>
    /// Navigates by absolute route and then clicks a tab, so each test starts from a known tab
    /// wherever the shared program was left.
    /// </summary>
    private void Open(string tab) => program.Run("go ///OrganizationAccessView", "click " + tab);

    [Fact]
    public void OverviewPreviewsEffectiveAccessAndOpensThePlanPage()
    {
        Open("TabOverviewBtn");
        program.Run("pick EffectiveAccessMemberPicker First Administrator");
        // The summary starts with the picked member's display name.
        Assert.StartsWith("First Administrator can access", program.Text("EffectiveAccessSummary"));

        // The licensing page shows the backend's decline message, and back returns to the access
        // page.
        program.Run("click PlanLicenseBtn");
        program.Page<OrganizationLicensingView>();
        Assert.Contains("The licensing server declined this request.", program.Show());
        program.Run("back");
    }

    [Fact]
    public void GroupsAreAddedWithMembersUpdatedAndDeleted()
    {
        Open("TabGroupsBtn");
        // Toggling the seeded administrator adds one member, so exactly one group-member link row
        // is expected.
        program.Run("type GroupNameEntry Choir", "toggle First Administrator", "click Add");
        using (var db = program.Database())
        {
            var choir = db.Groups.Single(group => group.GroupName == "Choir");
            Assert.Single(db.GroupToMemberXrefs.Where(link => link.GroupId == choir.GroupId));
        }

        // Update acts on the picked group; the Delete after it asks for confirmation, answered
        // with "1".
        program.Run("pick GroupsPicker Choir", "type GroupDescriptionEntry Sunday choir", "click Update");
        using (var db = program.Database())
            Assert.Equal("Sunday choir", db.Groups.Single(group => group.GroupName == "Choir").GroupDescription);

        program.Run("click Delete");
        program.Answer("1");
        using (var db = program.Database())
            Assert.False(db.Groups.Any(group => group.GroupName == "Choir"));
    }

    [Fact]
    public void RolesGetTheirOwnPageAccessTemplatesAreCopiedAndRolesDeleted()
    {
        string templateId;
        using (var db = program.Database())
        {
            // The role in a second organization serves as a copyable template with Edit access to
            // AttendanceView. Its IDs are read before SaveChanges, so the entities carry their
            // keys from construction.
            var other = new OrganizationEntity { Name = "Second Charity" };
            var template = new RoleEntity { RoleName = "Usher", OrganizationId = other.OrganizationId };
            var attendance = db.ViewNames.Single(view => view.ViewName == "AttendanceView");
            db.AddRange(other, template, new RoleToViewXrefEntity { RoleId = template.RoleId, ViewNameId = attendance.ViewNameId, AccessLevel = ViewAccessLevel.Edit });
            db.SaveChanges();
            templateId = template.RoleId;
        }
        Open("TabRolesBtn");
        // Saving with an empty name fails validation before anything is written.
        program.Run("click SaveRoleBtn");
        Assert.Contains("[StatusMessageLabel]: Role: Enter a role name.", program.Show());

        // Saves the role, then maps IncomeView to it; the tab is opened again so the role grid is
        // rendered fresh.
        program.Run("type RoleNameEntry Treasurer", "click SaveRoleBtn", "pick ViewsPicker IncomeView", "click AddRoleViewMappingBtn");
        Open("TabRolesBtn");
        var show = program.Show();
        string treasurer, admin;
        using (var db = program.Database())
        {
            treasurer = db.Roles.Single(role => role.RoleName == "Treasurer").RoleId;
            admin = db.Roles.Single(role => role.RoleName == "Admin").RoleId;
        }
        // Grid keys embed the RoleId: the new role's IncomeView access is on, while Admin's stays
        // off.
        Assert.Contains($"[OrganizationAdmin.Role.{treasurer}.View.IncomeView.Access]: on", show);
        Assert.Contains($"[OrganizationAdmin.Role.{admin}.View.IncomeView.Access]: off", show);

        program.Run("pick RoleTemplatesPicker Usher", "click CopyRoleTemplateBtn");
        using (var db = program.Database())
        {
            // Filtered by the first charity, because the template with the same name remains in
            // the second organization.
            var copy = db.Roles.Single(role => role.RoleName == "Usher" && role.OrganizationId == StandInApp.FirstCharity);
            Assert.NotEqual(templateId, copy.RoleId);
            // The copy gets a new RoleId but keeps the template's Edit mapping.
            Assert.True(db.RoleToViewXrefs.Any(map => map.RoleId == copy.RoleId && map.AccessLevel == ViewAccessLevel.Edit));
        }

        program.Run("pick RolesPicker Treasurer", "click DeleteRoleBtn");
        program.Answer("1");
        using (var db = program.Database())
            Assert.False(db.Roles.Any(role => role.RoleName == "Treasurer"));
    }

    [Fact]
    public void AMemberIsAddedThroughPeopleGivenARoleAndAnOverrideThenRemoved()
    {
        Open("TabOrgMembersBtn");
        program.Run("click AddNewOrganizationUserBtn");
        program.Page<MemberView>();
        // Adding from the members tab opens MemberView to create the person.
        program.Run("type FirstNameEntry Ada", "type LastNameEntry Lovelace", "type EmailEntry ada@example.org", "click SavePersonButton");
        // Follows the password-reset mail sent to the new address and sets the password used for
        // her sign-in later.
        program.Backend.FollowMailAsync("ada@example.org", "PASSWORD_RESET", "Ada-Pass-7a").GetAwaiter().GetResult();

        Open("TabMemberRolesBtn");
        // Grants the Admin role through her membership; the query below finds the role link by
        // membership id.
        program.Run("toggle Admin role for Ada Lovelace");
        using (var db = program.Database())
        {
            var ada = db.Members.Single(member => member.FirstName == "Ada").MemberId;
            var membership = db.OrganizationMemberships.Single(link => link.MemberId == ada).OrganizationMembershipId;
            Assert.True(db.OrganizationMemberRoles.Any(link => link.OrganizationMembershipId == membership));
        }

        // Ada holds the Admin role through her membership; once it reaches a page, she is offered
        // an override, which lists and opens the page for her.
        string admin;
        using (var db = program.Database())
            admin = db.Roles.Single(role => role.RoleName == "Admin").RoleId;
        Open("TabRolesBtn");
        program.Run($"toggle OrganizationAdmin.Role.{admin}.View.MemberView.Access");
        // The advanced toggle reveals the member access tab, where an Edit override on
        // MaintenanceView is granted to her.
        program.Run("click ToggleAdvancedAdminBtn", "click TabMemberAccessBtn",
            "pick MembersAccessPicker Ada", "pick MemberAccessViewsPicker MaintenanceView", "click GrantMemberEditViewBtn");
        Assert.Contains("Ada Lovelace: MaintenanceView", program.Show());
        program.Run("click TabOverviewBtn", "pick EffectiveAccessMemberPicker Ada Lovelace");
        // The overview's effective access lists the override as edit access.
        Assert.Contains("Maintenance — Can edit", program.Show());
        // Synchronized, the override holds across sign-ins on this install: Ada is offered the page,
        // and the administrator, signed in again, finds it listed.
        program.Run("go ///AdminDataExplorerView", "click Sync now", "click LogoutToolbarItem",
            "type LoginEmailEntry ada@example.org", "type LoginPasswordEntry Ada-Pass-7a", "click LoginButton");
        Assert.Contains("Track facility and maintenance work.", program.Show());
        program.Run("click LogoutToolbarItem", "type LoginEmailEntry " + StandInApp.AdminEmail,
            "type LoginPasswordEntry " + StandInApp.AdminPassword, "click LoginButton");
        // After signing in again, the page is reached directly because the member access tab needs
        // the advanced toggle, which Open does not click.
        program.Run("go ///OrganizationAccessView", "click ToggleAdvancedAdminBtn", "click TabMemberAccessBtn");
        Assert.Contains("Ada Lovelace: MaintenanceView", program.Show());
        // Revoking removes the listed override.
        program.Run("select MemberViewAccessList MaintenanceView", "click RevokeMemberViewBtn");
        Assert.DoesNotContain("Ada Lovelace: MaintenanceView", program.Show());

        Open("TabOrgMembersBtn");
        // Removing the member deletes her membership after confirmation; the member row itself
        // stays.
        program.Run("pick LinkedMembersPicker Ada Lovelace", "click RemoveMemberBtn");
        program.Answer("1");
        using (var db = program.Database())
        {
            var ada = db.Members.Single(member => member.FirstName == "Ada").MemberId;
            Assert.False(db.OrganizationMemberships.Any(link => link.MemberId == ada));
        }
    }

    [Fact]
    public void APersonRetiredGloballyFromPeopleCanNoLongerSignIn()
    {
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type FirstNameEntry Rex", "type LastNameEntry Gone",
            "type EmailEntry rex@example.org", "click SavePersonButton");
        program.Backend.FollowMailAsync("rex@example.org", "PASSWORD_RESET", "Rex-Pass-7a").GetAwaiter().GetResult();
        // The link call succeeds before retirement, so the later Conflict comes from the
        // retirement alone.
        Assert.True(program.Backend.CallAsync("rex@example.org", "Rex-Pass-7a", "identityLink", new { }).GetAwaiter().GetResult().IsSuccessStatusCode);

        // The confirmation phrase is RETIRE followed by the person's full name, together with the
        // administrator's password.
        program.Run("click RetireGloballyButton", "type AdminConfirmationPhrase RETIRE Rex Gone",
            "type AdminConfirmationPassword " + StandInApp.AdminPassword, "click ConfirmDestructiveAdminAction");
        Assert.Contains("globally retired and can no longer log in", program.Show());
        // The retirement's deletes reached the backend, which finds no member for the sign-in.
        Assert.Equal(System.Net.HttpStatusCode.Conflict,
            program.Backend.CallAsync("rex@example.org", "Rex-Pass-7a", "identityLink", new { }).GetAwaiter().GetResult().StatusCode);
    }

    [Fact]
    public void PeopleOptedInOnEitherLayoutReceiveAGroupEmail()
    {
        // Una opts in on the modern form and keeps it through a later edit.
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type FirstNameEntry Una", "type LastNameEntry Modern",
            "type EmailEntry una@example.org", "pick SendNotificationPicker Yes", "click SavePersonButton",
            "click EditPersonButton", "type CityEntry Springfield", "click SavePersonButton");
        // Vic is typed into the classic blank form: saved once, Active, opted in.
        program.Run("go ///AppearanceView", "pick PageLayoutPicker Classic", "click Apply");
        // The layout is switched back to Modern in finally, even when an assertion fails, because
        // later tests in the shared program type into modern controls.
        try
        {
            program.Run("go ///MemberView", "type First Vic", "type Last Classic", "type Email vic@example.org",
                "pick ClassicSendNotificationPicker Yes", "click Save");
            Assert.Contains("Member saved", program.Show());
        }
        finally
        {
            program.Run("go ///AppearanceView", "pick PageLayoutPicker Modern", "click Apply");
        }
        using (var db = program.Database())
        {
            var vic = db.Members.Single(member => member.FirstName == "Vic").MemberId;
            // A classic save creates her membership with status Active.
            Assert.Equal("Active", db.OrganizationMemberships.Single(link => link.MemberId == vic).DirectoryActivityStatus);
        }

        Open("TabGroupsBtn");
        // The group holds both people; the send must reach both, hence two emails.
        program.Run("type GroupNameEntry Ushers", "toggle Una Modern", "toggle Vic Classic", "click Add");
        program.Run("go ///MessagingView", "toggle Messaging.ChannelToggle", "pick Groups Ushers", "type Messaging.EmailSubject Rota",
            "type Messaging.MessageBody Sunday rota", "toggle Una Modern", "toggle Vic Classic", "click Send Email");
        Assert.Contains("Sent 2 email(s).", program.Show());
    }

    [Fact]
    public void AnOrphanedSignInIsDisabledFromTheIdentityAudit()
    {
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type FirstNameEntry Ivy", "type LastNameEntry Orphan",
            "type EmailEntry ivy@example.org", "click SavePersonButton");
        string membership;
        using (var db = program.Database())
        {
            var ivy = db.Members.Single(member => member.FirstName == "Ivy").MemberId;
            membership = db.OrganizationMemberships.Single(link => link.MemberId == ivy).OrganizationMembershipId;
        }
        // Another administrator's device removes her from the organization; this device has not
        // synchronized since, so it still lists her and her sign-in shows as orphaned.
        program.Backend.CallAsAdministratorAsync("syncCommand", new
        {
            OrganizationId = StandInApp.FirstCharity, Table = "OrganizationMemberships", RecordId = membership, Operation = "Delete", CommandId = Guid.NewGuid().ToString("N"),
        }).GetAwaiter().GetResult();

        // The identity audit sits behind the overview's advanced button, on the temporary password
        // tab.
        program.Run("go ///OrganizationAccessView", "click TabOverviewBtn", "click OverviewAdvancedBtn", "click TabTempPasswordBtn",
            "click AuditFirebaseIdentitiesBtn");
        // The administrator's healthy sign-in is no issue; Ivy's orphaned one is.
        Assert.Contains("[FirebaseIdentityAuditStatus]: Loaded 2 linked user(s); 1 account issue(s).", program.Show());
        // Disabling needs the phrase DISABLE plus the address, and the administrator's password.
        program.Run("select FirebaseIdentityAuditList ivy@example.org", "click DisableOrphanIdentityBtn",
            "type AdminConfirmationPhrase DISABLE ivy@example.org", "type AdminConfirmationPassword " + StandInApp.AdminPassword,
            "click ConfirmDestructiveAdminAction");
        Assert.Contains("[StatusMessageLabel]: Orphan Login Disabled: ivy@example.org was disabled", program.Show());
        // ItemsSource is read on the dispatcher because the list belongs to the UI thread. The
        // audit entry must now show as disabled.
        var audit = HostPlatform.Dispatcher.Invoke(() => (IEnumerable<Services.FirebaseIdentityAuditItem>)
            ((Microsoft.Maui.Controls.ItemsView)program.Page<OrganizationAccessView>().FindByName("FirebaseIdentityAuditList")).ItemsSource);
        Assert.True(audit.Single(item => item.Email == "ivy@example.org").Disabled);
    }

    [Fact]
    public void ReferenceListsDefaultsPeopleFieldsAndThePollIntervalAreSaved()
    {
        Open("TabReferenceDataBtn");
        // Adding a fund with no name fails validation first.
        program.Run("click AddFundBtn");
        Assert.Contains("[StatusMessageLabel]: Fund: Enter a fund name.", program.Show());
        program.Run("type NewFundEntry General", "click AddFundBtn", "pick FundsPicker General", "click SetDefaultFundBtn");
        // The column changes are checked below: household is hidden, and the first two keys are
        // lastName then firstName.
        program.Run("toggle Household", "click Down", "click SavePeopleColumnsBtn");

        Open("TabSyncSettingsBtn");
        // 20 is below the 30 to 3600 second range and is rejected; 600 is then accepted.
        program.Run("type SyncPollIntervalEntry 20", "click SaveSyncSettingsBtn");
        Assert.Contains("[StatusMessageLabel]: Sync settings: Enter a polling interval from 30 to 3600 seconds.", program.Show());
        program.Run("type SyncPollIntervalEntry 600", "click SaveSyncSettingsBtn");

        using var db = program.Database();
        var general = db.Funds.Single(fund => fund.Name == "General");
        Assert.Equal(general.FundId, db.OrganizationFinancialDefaults.Single(item => item.OrganizationId == StandInApp.FirstCharity).DefaultFundId);
        var organization = db.Organizations.Single(item => item.OrganizationId == StandInApp.FirstCharity);
        Assert.Equal(600, organization.SyncPollIntervalSeconds);
        // Parses the saved column JSON into column entries with Key and IsVisible.
        var columns = MemberListColumnCatalog.FromJson(organization.PeopleListColumnsJson);
        Assert.Equal(["lastName", "firstName"], columns.Take(2).Select(column => column.Key));
        Assert.False(columns.Single(column => column.Key == "household").IsVisible);
    }

    [Fact]
    public void MyDonationsCombineWithTheHouseholdAndSavingKeepsOneEmail()
    {
        string me;
        using (var db = program.Database())
        {
            var membership = db.OrganizationMemberships.Single(link => link.OrganizationId == StandInApp.FirstCharity);
            me = membership.MemberId;
            // Makes the administrator head of a new household with household-details giving
            // access, and adds a second approved member to it.
            var household = new Data.Entities.HouseholdEntity { Name = "Lee household", OrganizationId = StandInApp.FirstCharity };
            var spouse = new Data.Entities.MemberEntity { FirstName = "Ann", LastName = "Lee" };
            (membership.HouseholdId, membership.DateOfBirth, membership.HouseholdRelationship, membership.HouseholdGivingAccess) =
                (household.HouseholdId, new DateTime(1970, 1, 1), Data.Entities.HouseholdRelationshipType.HeadOfHousehold, Data.Entities.HouseholdGivingAccessLevel.HouseholdDetails);
            db.AddRange(household, spouse, new Data.Entities.OrganizationMembershipEntity
            {
                OrganizationId = StandInApp.FirstCharity, MemberId = spouse.MemberId, HouseholdId = household.HouseholdId,
                Status = Data.Entities.OrganizationMembershipStatus.Approved,
            });
            // One gift each today: 50 from the administrator and 30 from the other member.
            foreach (var (donor, amount) in new[] { (me, 50m), (spouse.MemberId, 30m) })
                db.Incomes.Add(new Data.Entities.IncomeEntity { DonorId = donor, Amount = amount, OrganizationId = StandInApp.FirstCharity, DonationDate = DateTime.Today });
            db.SaveChanges();
        }

        program.Run("go ///UserDetailsView");
        var profile = Assert.IsType<ViewModels.UserDetailsViewModel>(program.Page<UserDetailsView>().BindingContext);
        // Ungrouped, the year total counts only the administrator's 50. Grouped by household, it
        // adds the 30 to make 80, across two entries.
        Assert.Equal(50m, profile.DonationsByYear.First().TotalAmount);
        program.Run("toggle GroupByHousehold");
        Assert.Equal(80m, profile.DonationsByYear.First().TotalAmount);
        Assert.Equal(2, profile.DonationEntries.Count);

        // Saving the profile with a phone number must leave exactly one email row for the
        // administrator.
        program.Run("type Phone 5035550100", "click Save");
        using (var db = program.Database())
            Assert.Single(db.EmailAddresses.Where(email => email.MemberId == me));
    }
}
