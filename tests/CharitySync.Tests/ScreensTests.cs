/*
 * Tests the attendance, check-in, events, minutes, bylaws, training, maintenance, messaging and
 * change-history screens by driving their view models, their pages or their HTTP services. Most
 * tests seed a fresh database with SeedAsync; the rest start a signed-in install that talks to
 * StandInBackend. SeedAsync also points MainThread, DeviceInfo and the PdfSharp font resolver at
 * in-test implementations. Loads finish asynchronously, so tests wait with Eventually instead of
 * asserting at once. Pages are shown through ShowAsync on the host dispatcher, and their private
 * click handlers are invoked by reflection. HTTP services get RecordingBackend, which keeps every
 * request body so the tests can check what was sent.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using PdfSharp.Fonts;

namespace CharitySync.Tests;

/// <summary>
/// The attendance, check-in, events, minutes, training, maintenance, messaging and change-history
/// jobs, through their view models and services on a real encrypted database.
/// </summary>
public class ScreensTests
{
    /// <summary>
    /// Creates a fresh database holding one organization, a "Choir" group and two approved members,
    /// each with one email address. It returns the factory, a DatabaseContext over it and the ids;
    /// memberIds[0] is Ada and memberIds[1] is Alan.
    /// </summary>
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, DatabaseContext Db, string OrgId, string GroupId, string[] MemberIds)> SeedAsync()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        // This must run before any view model is built, or their MainThread updates would have
        // nowhere to run.
        TestThreadIsUiThread();
        // The font resolver is global to the process. The lock and the ??= let tests running in
        // parallel set it only once.
        lock (typeof(MachineFonts)) GlobalFontSettings.FontResolver ??= new MachineFonts();
        // The non-public static DeviceInfo.SetCurrent is invoked by reflection, so the app sees a
        // desktop device. The null-forgiving operator turns a missing method into a
        // NullReferenceException.
        typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new DesktopDevice()]);
        var organization = new OrganizationEntity { Name = "Test charity" };
        // The group takes the organization's id before anything is saved, which relies on entities
        // carrying their keys from construction; the members' ids are used the same way below.
        var group = new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = organization.OrganizationId };
        var members = new[] { new MemberEntity { FirstName = "Ada", LastName = "Lovelace" }, new MemberEntity { FirstName = "Alan", LastName = "Turing" } };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(organization, group);
            db.AddRange(members);
            foreach (var member in members)
            {
                db.OrganizationMemberships.Add(new OrganizationMembershipEntity { OrganizationId = organization.OrganizationId, MemberId = member.MemberId, Status = OrganizationMembershipStatus.Approved });
                // Each address is the lowercased first name, so Ada's is the one the messaging
                // test expects.
                db.EmailAddresses.Add(new EmailAddressEntity { MemberId = member.MemberId, Email = member.FirstName.ToLowerInvariant() + "@example.org" });
            }
            await db.SaveChangesAsync();
        }
        return (factory, new DatabaseContext(factory), organization.OrganizationId, group.GroupId, members.Select(m => m.MemberId).ToArray());
    }

    // View models post their updates through MainThread; here the test thread is the UI thread.
    private static void TestThreadIsUiThread() =>
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);

    /// <summary>The page shown in the app's window as the platform shows it: the host's handlers, then Appearing.</summary>
    private static async Task<(T Page, Window Window)> ShowAsync<T>(Func<T> create) where T : Page
    {
        // The app is created on the dispatcher, and the host opens its window.
        var window = HostPlatform.Open(HostPlatform.Dispatcher.Invoke(MauiProgram.CreateMauiApp));
        var page = HostPlatform.Dispatcher.Invoke(create);
        // The page is pushed modally over the shell's page, and is then made the current page so
        // that Appearing is raised on it.
        await HostPlatform.Dispatcher.Invoke(() => window.Page!.Navigation.PushModalAsync(page));
        HostPlatform.Dispatcher.Invoke(() => HostPlatform.ShowCurrentPage(window));
        return (page, window);
    }

    internal static async Task Eventually(Func<bool> condition)
    {
        // The condition is polled up to 200 times, 25 ms apart, which is about five seconds. It is
        // then checked once more, so a timeout fails as an assertion instead of returning quietly.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task AttendanceIsTakenForANewMeetingAndSaved()
    {
        var (factory, db, orgId, groupId, memberIds) = await SeedAsync();
        var vm = new AttendanceViewModel(db);
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        // The groups load in the background after the organization message arrives.
        await Eventually(() => vm.Groups.Count == 1);

        vm.SelectedGroup = vm.Groups[0];
        vm.MeetingName = "Rehearsal";
        vm.MeetingDateTime = new DateTime(2026, 12, 6, 10, 0, 0);
        // The meeting is created, and its group's members then load asynchronously.
        await vm.CreateOrLoadMeetingAsync();
        await Eventually(() => vm.Members.Count == 2);
        vm.MarkAllPresentCommand.Execute(null);
        // After marking everyone present, Alan is set absent so that the filter and the stored
        // rows can be told apart.
        vm.Members.Single(m => m.MemberId == memberIds[1]).IsPresent = false;
        vm.SelectedAttendanceFilter = "Present";
        // The "Present" filter leaves only Ada.
        Assert.Equal(memberIds[0], Assert.Single(vm.FilteredMembers).MemberId);
        await vm.SaveAttendanceAsync();

        await using var check = await factory.CreateDbContextAsync();
        // A row is stored for each member, and only Ada's has Present set.
        var rows = await check.AttendanceRecords.Where(r => r.MeetingId == vm.SelectedMeeting!.MeetingId).ToListAsync();
        Assert.Equal([memberIds[0]], rows.Where(r => r.Present).Select(r => r.MemberId));
        Assert.Equal(2, rows.Count);
        Assert.Equal(groupId, (await check.Meetings.SingleAsync()).GroupId);
    }

    [Fact]
    public async Task AttendanceSavedAgainWithItsStoredRowsIsUpdated()
    {
        var (factory, db, orgId, groupId, memberIds) = await SeedAsync();
        // The meeting and its first attendance, with both members present, are created through
        // DatabaseContext directly, without a view model.
        var meeting = await db.CreateOrGetAttendanceMeetingAsync(groupId, new DateTime(2026, 12, 6, 10, 0, 0), orgId, "Rehearsal", "None");
        await db.SaveAttendanceAsync(meeting.MeetingId, memberIds.Select(id => new AttendanceRecordEntity { MemberId = id, Present = true }));
        await using var check = await factory.CreateDbContextAsync();
        // The rows are read untracked and changed in memory: Alan is now absent. They are passed
        // back with their stored ids.
        var stored = await check.AttendanceRecords.AsNoTracking().ToListAsync();
        stored.Single(r => r.MemberId == memberIds[1]).Present = false;

        // Saving rows that already exist must update them, not add new ones, so the count stays at
        // 2.
        await db.SaveAttendanceAsync(meeting.MeetingId, stored);
        // The check context reads untracked again, so it sees the new values and not rows it
        // cached earlier.
        Assert.Equal([memberIds[0]], check.AttendanceRecords.AsNoTracking().Where(r => r.Present).Select(r => r.MemberId));
        Assert.Equal(2, check.AttendanceRecords.Count());
    }

    [Fact]
    public async Task ALeaderStartsCheckInAndAMemberChecksInWithItsLinkAtTheBackend()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        TestThreadIsUiThread();
        // The check-in service uses the install's HTTP client, token provider and options, so both
        // the leader and the member reach the same backend.
        var checkIn = new AttendanceCheckInService(app.GetRequiredService<HttpClient>(), app.GetRequiredService<IFirebaseIdTokenProvider>(), app.GetRequiredService<IOptions<FirebaseSyncOptions>>());
        var db = app.GetRequiredService<DatabaseContext>();
        await db.AddGroupAsync(new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity });
        var vm = new AttendanceViewModel(db, checkInService: checkIn);
        vm.Receive(new SelectedOrganizationChangedMessage(StandInApp.FirstCharity));
        await Eventually(() => vm.Groups.Count == 1);
        vm.SelectedGroup = vm.Groups[0];
        vm.MeetingName = "Rehearsal";
        // The meeting is dated now, and the leader's check-in is started for it.
        vm.MeetingDateTime = DateTime.Now;
        await vm.CreateOrLoadMeetingAsync();

        await vm.CreateMemberCheckInCommand.ExecuteAsync(null);
        // The link carries the organization id and the code that the command generated.
        Assert.Equal($"charitysync://check-in?organizationId={StandInApp.FirstCharity}&code={vm.CheckInCode}", vm.NfcCheckInLink);
        await vm.CopyNfcCheckInLinkCommand.ExecuteAsync(null);
        // Copying puts the same link on the clipboard.
        Assert.Equal(vm.NfcCheckInLink, await Clipboard.Default.GetTextAsync());

        var member = new SelfCheckInViewModel(checkIn);
        // The member applies the leader's organization and code as a tapped link would, and checks
        // in through the backend.
        member.ApplyCheckInLink(StandInApp.FirstCharity, vm.CheckInCode);
        await member.CheckInCommand.ExecuteAsync(null);
        Assert.True(member.IsComplete);
        Assert.StartsWith("1 household member(s) checked in for ", member.StatusMessage);
    }

    [Fact]
    public void ACheckInLinkThatRepeatsAKeyOpensSelfCheckInWithTheFirstValue()
    {
        using var program = new SignedInProgram();
        // The link gives the code key twice, the second time with a capital C. The self check-in
        // page opens, and its entry shows the first value.
        program.Run($"link charitysync://check-in?organizationId={StandInApp.FirstCharity}&code=ABCD2345&Code=WXYZ6789");
        program.Page<SelfCheckInView>();
        Assert.Contains("[CheckInCodeEntry]: \"ABCD2345\"", program.Show());
    }

    [Fact]
    public async Task SelfCheckInResolvesTheCodeThenChecksTheChosenHouseholdIn()
    {
        // A "resolve" action gets one meeting and two household members, Ada as self and Ben; any
        // other action gets a check-in result for two members.
        var backend = new RecordingBackend(body => (string?)body["action"] switch
        {
            "resolve" => """{"selectionRequired":false,"meetingId":"m1","meetings":[{"meetingId":"m1","displayName":"Choir","meetingDate":"2026-12-06T10:00:00"}],"householdMembers":[{"memberId":"a","displayName":"Ada","isSelf":true},{"memberId":"b","displayName":"Ben","isSelf":false}]}""",
            _ => """{"meetingId":"m1","groupName":"Choir","meetingDate":"2026-12-06T10:00:00","alreadyCheckedIn":false,"checkedInCount":2}""",
        });
        var service = new AttendanceCheckInService(new HttpClient(backend), new FixedToken(),
            Options.Create(new FirebaseSyncOptions { AttendanceCheckInEndpoint = "http://127.0.0.1:1/functions/attendanceCheckIn" }));
        var vm = new SelfCheckInViewModel(service);
        // The code and organization come from the link.
        vm.ApplyCheckInLink("org1", "abcd2345");
        // The organization is switched afterwards, yet the check-in body below still names org1,
        // so the organization that came with the link is the one used.
        vm.SetOrganization("other", "Test charity");

        // The first command only resolves the code; because the household has more than one
        // member, it stops and asks for a choice.
        await vm.CheckInCommand.ExecuteAsync(null);
        Assert.Equal("Choose who is here from your household, then confirm attendance.", vm.StatusMessage);
        // Only Ben is selected here, yet both ids are sent, because Ada is the user and is
        // included without being selected.
        vm.HouseholdMembers[1].IsSelected = true;
        await vm.CheckInCommand.ExecuteAsync(null);

        Assert.True(vm.IsComplete);
        Assert.StartsWith("2 household member(s) checked in for Choir", vm.StatusMessage);
        // Bodies[1] is the second request, the check-in that follows the resolve.
        var checkIn = backend.Bodies[1];
        Assert.Equal(("check_in", "org1", "m1"), ((string?)checkIn["action"], (string?)checkIn["organizationId"], (string?)checkIn["meetingId"]));
        Assert.Equal(["a", "b"], checkIn["memberIds"]!.AsArray().Select(id => (string?)id));
    }

    [Fact]
    public async Task SelfCheckInAfterAnOrganizationSwitchDoesNotUseTheOldMeeting()
    {
        var backend = new RecordingBackend(body => (string?)body["action"] switch
        {
            "resolve" => """{"selectionRequired":false,"meetingId":"m1","meetings":[{"meetingId":"m1","displayName":"Choir","meetingDate":"2026-12-06T10:00:00"}],"householdMembers":[{"memberId":"a","displayName":"Ada","isSelf":true}]}""",
            _ => """{"meetingId":"m1","groupName":"Choir","meetingDate":"2026-12-06T10:00:00","alreadyCheckedIn":false,"checkedInCount":1}""",
        });
        var vm = new SelfCheckInViewModel(new AttendanceCheckInService(new HttpClient(backend), new FixedToken(),
            Options.Create(new FirebaseSyncOptions { AttendanceCheckInEndpoint = "http://127.0.0.1:1/functions/attendanceCheckIn" })));
        // The code is typed in this time, not taken from a link; with a single household member
        // the first command checks in straight away.
        vm.SetOrganization("org1", "Test charity");
        vm.CheckInCode = "abcd2345";
        await vm.CheckInCommand.ExecuteAsync(null);
        Assert.True(vm.IsComplete);

        // Switching organization after a finished check-in clears the code, so the next command
        // sends nothing.
        vm.SetOrganization("org2", "Other charity");
        await vm.CheckInCommand.ExecuteAsync(null);

        // Only the resolve and check-in requests from the first organization were sent.
        Assert.Equal(2, backend.Bodies.Count);
        Assert.Equal("Enter the check-in code shown at the meeting.", vm.StatusMessage);
    }

    [Fact]
    public async Task AnEventNeedsANameAndIsSavedEditedOnThePageAndDeleted()
    {
        var (factory, db, orgId, _, _) = await SeedAsync();
        var vm = new EventsCalendarViewModel(db);
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        // Saving is only possible once the load has finished and edit access is known.
        await Eventually(() => !vm.IsBusy && vm.Access.CanEdit);

        // Saving with no name is refused with an error on the name field.
        await vm.SaveDefinitionAsync();
        Assert.Equal("Event name is required.", vm.NameError);

        vm.EditingName = "Food drive";
        vm.EditorDate = new DateTime(2027, 1, 22);
        vm.EditorRecurrenceType = "Weekly";
        vm.EditorRecurrenceEndMode = "AfterOccurrences";
        // The event is weekly, starting on Friday 22 January 2027 and ending after four
        // occurrences.
        vm.EditorRecurrenceOccurrenceCount = 4;
        await vm.SaveDefinitionAsync();
        await using (var check = await factory.CreateDbContextAsync())
            Assert.Equal("Weekly", (await check.EventDefinitions.SingleAsync(e => e.Name == "Food drive")).RecurrenceType);

        // The saved event stays selected; the page's Update button saves the edit, with the
        // schedule and end chosen in the recurrence picker that the editor opens.
        var (page, window) = await ShowAsync(() => new EventsCalendarView(vm));
        // Single throws unless exactly one visible button has this text, so a hidden duplicate or
        // a missing button fails the test here.
        static void Click(Page on, string text) => ((IButtonController)on.GetVisualTreeDescendants().OfType<Button>().Single(button => button.Text == text && button.IsVisible)).SendClicked();
        // Opens the recurrence picker from the page, sets the type, then lets `choose` set the
        // type-specific field. It ends the schedule on the given date, confirms, and waits until
        // the view model holds the new type and end date. Clicking Update saves the edit, and the
        // helper returns the start times of all undeleted instances in order.
        async Task<List<DateTime>> UpdateWithRecurrenceAsync(string type, DateTime endDate, Action<CronSchedulePicker> choose)
        {
            HostPlatform.Dispatcher.Invoke(() => Click(page, "Choose recurrence"));
            // The picker opens as a page of its own, so the test waits until it is the visible
            // page before touching its controls.
            await Eventually(() => HostPlatform.Dispatcher.Invoke(() => HostPlatform.VisiblePage(window)) is CronSchedulePicker);
            HostPlatform.Dispatcher.Invoke(() =>
            {
                // The picker is made the current page, so it is appearing before its controls are
                // set.
                HostPlatform.ShowCurrentPage(window);
                var picker = (CronSchedulePicker)HostPlatform.VisiblePage(window)!;
                picker.FindByName<Picker>("TypePicker").SelectedItem = type;
                choose(picker);
                picker.FindByName<Picker>("RecurrenceEndModePicker").SelectedItem = "On date";
                picker.FindByName<DatePicker>("RecurrenceEndDatePicker").Date = endDate;
                Click(picker, "OK");
            });
            await Eventually(() => vm.EditorRecurrenceType == type && vm.EditorRecurrenceEndDate == endDate);
            HostPlatform.Dispatcher.Invoke(() => Click(page, "Update"));
            // The saved instances are only read after the Update has finished.
            await Eventually(() => !vm.OperationStatus.IsBusy);
            await using var check = await factory.CreateDbContextAsync();
            return await check.EventInstances.Where(i => !i.IsDeleted).Select(i => i.Start).OrderBy(start => start).ToListAsync();
        }
        vm.EditingName = "Food bank drive";
        var weekly = await UpdateWithRecurrenceAsync("Weekly", new DateTime(2027, 2, 28), picker => picker.FindByName<CheckBox>("Fri").IsChecked = true);
        // Fridays from 22 January to 28 February 2027 give six dates: 22 and 29 January, then 5,
        // 12, 19 and 26 February. No instance from the earlier schedule is left undeleted.
        Assert.Equal(Enumerable.Range(0, 6).Select(week => new DateTime(2027, 1, 22).AddDays(7 * week)), weekly.Select(start => start.Date));
        Assert.StartsWith("Weekly on Fri", vm.RecurrenceSummary);
        // The monthly schedule on day 22 up to 30 June gives 22 January to 22 June, six dates.
        var monthly = await UpdateWithRecurrenceAsync("Monthly", new DateTime(2027, 6, 30), picker => picker.FindByName<Entry>("MonthlyDay").Text = "22");
        Assert.Equal(Enumerable.Range(0, 6).Select(month => new DateTime(2027, 1, 22).AddMonths(month)), monthly.Select(start => start.Date));
        // The renamed definition is listed, so the name typed before the Update was saved with it.
        Assert.Contains(vm.EventDefinitions, e => e.Name == "Food bank drive");
        // The window is closed first; the deletion then runs on the view model alone.
        HostPlatform.Close(window);

        vm.SelectedDefinition = vm.EventDefinitions.Single(e => e.Name == "Food bank drive");
        await vm.DeleteDefinitionAsync();
        await using (var check = await factory.CreateDbContextAsync())
            Assert.False(await check.EventDefinitions.AnyAsync(e => !e.IsDeleted));
    }

    [Fact]
    public async Task RepeatingEventsKeepTheirScheduleAndShowInAWeekAcrossMonths()
    {
        var (factory, db, orgId, _, _) = await SeedAsync();
        var vm = new EventsCalendarViewModel(db);
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        await Eventually(() => !vm.IsBusy && vm.Access.CanEdit);
        async Task<List<DateTime>> SaveNewAsync(string name, string type, DateTime date, string? cron)
        {
            // The editor is cleared, so each event starts from empty fields; every event is given
            // an end date of 31 December 2027.
            vm.ClearEntry();
            (vm.EditingName, vm.EditorRecurrenceType, vm.EditorDate, vm.EditorRecurrenceDaysOfWeek) = (name, type, date, cron);
            vm.EditorRecurrenceEndDate = new DateTime(2027, 12, 31);
            await vm.SaveDefinitionAsync();
            await using var check = await factory.CreateDbContextAsync();
            var id = (await check.EventDefinitions.SingleAsync(e => e.Name == name)).EventDefinitionId;
            // Only this definition's instances are read, and as dates only.
            return await check.EventInstances.Where(i => i.EventDefinitionId == id).Select(i => i.Start.Date).OrderBy(start => start).ToListAsync();
        }

        // A weekly event without an editor expression repeats on its weekday, not every day.
        var weekly = await SaveNewAsync("Sunday lunch", "Weekly", new DateTime(2027, 1, 31), null);
        // 31 January 2027 is a Sunday; the next instance is 7 February, one week later, not 1
        // February.
        Assert.Equal([new DateTime(2027, 1, 31), new DateTime(2027, 2, 7)], weekly.Take(2));
        // Every two months from March leaves out January.
        var stepped = await SaveNewAsync("Board meeting", "Monthly", new DateTime(2027, 1, 1), "0 0 10 1 3/2 ? *");
        // The start date is 1 January, but the first instance is in March, and every second month
        // up to the year-end limit follows.
        Assert.Equal([3, 5, 7, 9, 11], stepped.Select(start => start.Month));

        // Wednesday 3 February in week view gives a week that starts on Sunday 31 January, across
        // the month boundary, and the January lunch must show on that day.
        vm.SelectedDate = new DateTime(2027, 2, 3);
        vm.ViewMode = CalendarViewMode.Week;
        await Eventually(() => vm.DaysInView.FirstOrDefault(d => d.Date == new DateTime(2027, 1, 31))?.Events.Count == 1);
    }

    [Fact]
    public async Task ADeletedWeeklySeriesStaysDeletedAfterARestartAndASync()
    {
        using var backend = new StandInBackend();
        // Syncs the install, builds a fresh events view model for the first charity, waits for
        // edit access and loads. Each run sees only what the sync left in the database.
        async Task<EventsCalendarViewModel> SyncedEventsAsync(ServiceProvider app)
        {
            TestThreadIsUiThread();
            var synced = await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
            // On failure the sync's own message is reported.
            Assert.True(synced.Succeeded, synced.Message);
            var events = new EventsCalendarViewModel(app.GetRequiredService<DatabaseContext>());
            events.Receive(new SelectedOrganizationChangedMessage(StandInApp.FirstCharity));
            await Eventually(() => !events.IsBusy && events.Access.CanEdit);
            await events.LoadAsync();
            return events;
        }

        await using (var app = await StandInApp.SignedInInstallAsync(backend))
        {
            var events = await SyncedEventsAsync(app);
            events.EditingName = "Weekly food bank";
            events.EditorDate = new DateTime(2027, 1, 22);
            events.EditorRecurrenceType = "Weekly";
            events.EditorRecurrenceDaysOfWeek = "Weekly:0 0 10 ? * FRI *";
            // 24 Fridays: more changes than one sync sends, so a pull comes between those sent.
            events.EditorRecurrenceEndDate = new DateTime(2027, 6, 30);
            await events.SaveDefinitionAsync();
            // The definition is reloaded so the saved series can be selected, then deleted.
            await events.LoadAsync();
            events.SelectedDefinition = Assert.Single(events.EventDefinitions);
            await events.DeleteDefinitionAsync();
        }

        // The restart reuses the same backend, so the deletion must have been stored there and
        // must not return with the pull.
        await using var restarted = await StandInApp.SignedInInstallAsync(backend, restart: true);
        Assert.Empty((await SyncedEventsAsync(restarted)).EventDefinitions);
    }

    [Fact]
    public async Task MinutesAreSavedAsRevisionsAndExportToFilesThatOpen()
    {
        var (_, db, orgId, _, _) = await SeedAsync();
        var vm = new MinutesViewModel(db, new DocumentExportService(), new PdfSharpExportService());
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        await Eventually(() => vm.Groups.Count == 1);
        vm.SelectedGroup = vm.Groups[0];
        vm.MeetingName = "December meeting";
        await vm.CreateOrLoadMeetingAsync();
        // Creating the meeting already leaves one revision, so this save makes two.
        await vm.SaveRevisionAsync("<p>Budget <b>approved</b>.</p>");

        Assert.Equal(2, vm.Revisions.Count);
        Assert.Contains("approved", vm.SelectedRevisionHtml);
        // The PDF is built from a fixed text, apart from the view model, and is only checked to
        // open with at least one page.
        var pdf = new PdfSharpExportService().ExportMinutes("Minutes", "Budget approved.");
        Assert.True(PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf)).PageCount > 0);
        // The RTF export writes a file whose path is returned, and the file must begin with the
        // RTF header.
        var rtf = await new DocumentExportService().ExportRtfAsync(vm.SelectedRevisionHtml, "minutes");
        Assert.StartsWith(@"{\rtf", await File.ReadAllTextAsync(rtf));
        var html = await new DocumentExportService().ExportHtmlAsync(vm.SelectedRevisionHtml, "minutes");
        Assert.Contains("<b>approved</b>", await File.ReadAllTextAsync(html));
    }

    [Fact]
    public async Task MinutesWrittenInThePageEditorAreSavedAsARevision()
    {
        var (_, db, orgId, _, _) = await SeedAsync();
        var vm = new MinutesViewModel(db, new DocumentExportService(), new PdfSharpExportService());
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        var (page, window) = await ShowAsync(() => new MinutesPage(vm));
        // The editor's handler is fetched on the dispatcher, so the test can type into the page's
        // web view and read its text.
        var editor = HostPlatform.Dispatcher.Invoke(() => (HostWebViewHandler)page.FindByName<WebView>("EditorWebView").Handler!);
        await Eventually(() => vm.Groups.Count == 1);
        vm.SelectedGroup = vm.Groups[0];
        vm.MeetingName = "December meeting";
        await vm.CreateOrLoadMeetingAsync();
        // The meeting's template text reaches the editor only after the load, so the test waits
        // for it before typing.
        await Eventually(() => HostPlatform.Dispatcher.Invoke(() => editor.Text).Contains("Meeting Minutes"));

        HostPlatform.Dispatcher.Invoke(() =>
        {
            editor.Type("<p>Budget <b>approved</b> for \"roof\" repairs.</p>");
            // The private Save handler is invoked by reflection with a null sender, as the button
            // would call it, on the dispatcher.
            typeof(MinutesPage).GetMethod("OnSaveClicked", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, [null, EventArgs.Empty]);
        });
        await Eventually(() => vm.Revisions.Count == 2);
        // The stored revision holds the typed HTML exactly, including its quotes.
        Assert.Equal("<p>Budget <b>approved</b> for \"roof\" repairs.</p>", vm.SelectedRevisionHtml);

        // Export HTML and Export RTF share their files, as Export Word and Export PDF do.
        var shared = Path.Combine(Path.GetDirectoryName(FileSystem.CacheDirectory)!, "Shared");
        foreach (var handler in new[] { "OnExportHtmlClicked", "OnExportRtfClicked" })
            HostPlatform.Dispatcher.Invoke(() => typeof(MinutesPage).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, [null, EventArgs.Empty]));
        // Both handlers finish in the background, so the test waits until two non-empty Minutes_
        // files exist.
        await Eventually(() => Directory.Exists(shared) && Directory.GetFiles(shared, "Minutes_*").Count(file => new FileInfo(file).Length > 0) == 2);
        Assert.Contains("<b>approved</b>", File.ReadAllText(Directory.GetFiles(shared, "Minutes_*.html").Single()));
        Assert.Contains("roof", File.ReadAllText(Directory.GetFiles(shared, "Minutes_*.rtf").Single()));
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task MinutesSavedByTheSignedInMemberAreAttributedToThatMember()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        TestThreadIsUiThread();
        var db = app.GetRequiredService<DatabaseContext>();
        // Listed ahead of First Administrator, who saves the minutes.
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
            await db.AddMemberAsync(new MemberEntity { FirstName = "Aaron", LastName = "Aaronson" }, null,
                new EmailAddressEntity { Email = "aaron@example.org", IsPrimary = true }, StandInApp.FirstCharity);
        await db.AddGroupAsync(new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity });
        var auth = app.GetRequiredService<AuthService>();
        // Passing AuthService is what lets the view model know who is saving.
        var vm = new MinutesViewModel(db, new DocumentExportService(), new PdfSharpExportService(), auth);
        vm.Receive(new SelectedOrganizationChangedMessage(StandInApp.FirstCharity));
        // Saving needs edit access, which arrives with the load.
        await Eventually(() => vm.Groups.Count == 1 && vm.Access.CanEdit);
        vm.SelectedGroup = vm.Groups[0];
        vm.MeetingName = "December meeting";
        await vm.CreateOrLoadMeetingAsync();
        await vm.SaveRevisionAsync("<p>Budget approved.</p>");

        Assert.Equal(2, vm.Revisions.Count);
        // Both revisions carry the signed-in member's id and name, not those of Aaron, who sorts
        // first.
        Assert.All(vm.Revisions, revision => Assert.Equal((auth.GetCurrentMemberId(), "First Administrator"), (revision.AuthorMemberId, revision.AuthorDisplayName)));
    }

    [Fact]
    public async Task BylawsWrittenInThePageEditorAreSavedAsRevisionsAndExported()
    {
        var (_, db, orgId, _, _) = await SeedAsync();
        var vm = new BylawsViewModel(db, new DocumentExportService(), null!);
        var (page, window) = await ShowAsync(() => new BylawsPage(vm, Microsoft.Extensions.Logging.Abstractions.NullLogger<BylawsPage>.Instance));
        // The page takes its organization from the shell. It is set on the dispatcher before the
        // load.
        HostPlatform.Dispatcher.Invoke(() => ((AppShell)window.Page!).SelectedOrganization = new OrganizationEntity { OrganizationId = orgId, Name = "Test charity" });
        await vm.LoadAsync();
        await Eventually(() => vm.SelectedGroup is not null && !vm.OperationStatus.IsBusy);
        var editor = HostPlatform.Dispatcher.Invoke(() => (HostWebViewHandler)page.FindByName<WebView>("EditorWebView").Handler!);
        const string bylaws = "<h1>Bylaws</h1><p>Article 1: the charity is named <i>Test charity</i>.</p>";
        // Typing is repeated on each poll until the editor's text reads back exactly, because the
        // editor may not be ready on the first try.
        await Eventually(() => HostPlatform.Dispatcher.Invoke(() => { editor.Type(bylaws); return editor.Text == bylaws; }));

        vm.Reason = "Initial adoption";
        void Click(string handler) => HostPlatform.Dispatcher.Invoke(() =>
            typeof(BylawsPage).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, [null, EventArgs.Empty]));
        Click("OnSaveClicked");
        await Eventually(() => vm.Revisions.Count == 1);
        Assert.Equal(bylaws, vm.Revisions[0].HtmlContent);
        // The reason typed by the user starts the revision's change summary.
        Assert.StartsWith("Initial adoption", vm.Revisions[0].DiffSummary);
        // Bylaws exports go to the export root, unlike the minutes, which go to the shared folder.
        var exports = SensitiveExportStorage.RootDirectory;
        Click("OnExportHtmlClicked");
        Click("OnExportRtfClicked");
        // The two export handlers run in the background, so the test waits for two non-empty
        // Bylaws_ files.
        await Eventually(() => Directory.Exists(exports) && Directory.GetFiles(exports, "Bylaws_*").Count(file => new FileInfo(file).Length > 0) == 2);
        Assert.Contains("<i>Test charity</i>", File.ReadAllText(Directory.GetFiles(exports, "Bylaws_*.html").Single()));
        Assert.Contains(@"{\rtf1", File.ReadAllText(Directory.GetFiles(exports, "Bylaws_*.rtf").Single()));
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task MaintenanceWorkOrdersAreAddedFilteredAndDeleted()
    {
        var (_, db, orgId, _, _) = await SeedAsync();
        var vm = new MaintenanceViewModel(db);
        await vm.InitializeAsync(orgId);
        // AddTaskAsync returns the new task's id, which the deletion below uses.
        var leakId = await vm.AddTaskAsync(new MaintenanceTaskEntity { TaskNumber = "WO-1", Reason = "Roof leak", Status = MaintenanceTaskStatus.New });
        await vm.AddTaskAsync(new MaintenanceTaskEntity { TaskNumber = "WO-2", Reason = "Paint hall", Status = MaintenanceTaskStatus.Closed });
        Assert.Equal(2, vm.Tasks.Count);
        // Only WO-1 counts as open: its status is New, while WO-2 is Closed.
        Assert.Equal(1, vm.OpenTaskCount);

        // The quick search matches "leak" in WO-1's reason.
        await vm.RefreshTasksAsync(quickSearch: "leak");
        Assert.Equal("WO-1", Assert.Single(vm.Tasks).TaskNumber);
        // Each refresh replaces the list with the rows matching its own filter only.
        await vm.RefreshTasksAsync(status: MaintenanceTaskStatus.Closed);
        Assert.Equal("WO-2", Assert.Single(vm.Tasks).TaskNumber);

        // Deleting returns true when it succeeds; a refresh with no filter then lists only WO-2.
        Assert.True(await vm.DeleteTaskAsync(leakId!));
        await vm.RefreshTasksAsync();
        Assert.Equal("WO-2", Assert.Single(vm.Tasks).TaskNumber);
    }

    [Fact]
    public async Task AFailedMaintenanceLoadShowsItsError()
    {
        var (factory, db, orgId, _, _) = await SeedAsync();
        await using (var edit = await factory.CreateDbContextAsync())
            await edit.Database.ExecuteSqlRawAsync("DROP TABLE MaintenanceTasks");
        var vm = new MaintenanceViewModel(db);

        await vm.InitializeAsync(orgId);

        // The failure is reported through OperationStatus, and InitializeAsync does not throw.
        Assert.True(vm.OperationStatus.IsError);
    }

    [Fact]
    public async Task AMessageNeedsARecipientAndGoesThroughTheGatewayAsTextCallOrEmail()
    {
        var (factory, db, orgId, groupId, memberIds) = await SeedAsync();
        await using (var edit = await factory.CreateDbContextAsync())
        {
            var cell = new TypeOfPhoneLineEntity { TypeOfPhone = "Cell" };
            var landline = new TypeOfPhoneLineEntity { TypeOfPhone = "Landline", IsLandLine = true };
            // Ada has a cell phone and Alan a landline, both set to receive notifications. Only
            // Ada's email is, and the group has a number of its own.
            edit.AddRange(cell, landline, new GroupPhoneNumberEntity { GroupId = groupId, OrganizationId = orgId, GroupPhoneNumber = "5550199" },
                new PhoneNumberEntity { MemberId = memberIds[0], Number = "5550101", TypeOfPhoneLineId = cell.TypeOfPhoneLineId, SendNotification = true },
                new PhoneNumberEntity { MemberId = memberIds[1], Number = "5550102", TypeOfPhoneLineId = landline.TypeOfPhoneLineId, SendNotification = true });
            (await edit.EmailAddresses.SingleAsync(e => e.MemberId == memberIds[0])).SendNotification = true;
            await edit.SaveChangesAsync();
        }
        // Every request is accepted.
        var backend = new RecordingBackend(_ => """{"accepted":true}""");
        var gateway = new FirebaseNotificationGateway(new HttpClient(backend), new FixedToken(),
            Options.Create(new NotificationGatewayOptions { Enabled = true, Endpoint = "http://127.0.0.1:1/functions/notifications" }));
        var vm = new MessagingViewModel(db, new MessageLogService(factory), gateway);
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        await Eventually(() => vm.Groups.Count == 1);
        // With the organization override on, the refresh lists recipients from across the
        // organization.
        vm.UseOrganizationOverride = true;
        await vm.RefreshRecipientsAsync();
        vm.MessageText = "Rehearsal is at 7pm.";

        await vm.SendMessageCommand.ExecuteAsync(null);
        // Sending with nothing selected is refused before any request is made.
        Assert.Equal("Select at least one eligible recipient.", vm.RecipientsError);

        // Selecting both phones sends a text to Ada's cell and a call to Alan's landline; the kind
        // follows the line type.
        vm.ToPhoneNumbers.ForEach(number => number.IsSelected = true);
        await vm.SendMessageCommand.ExecuteAsync(null);
        vm.ShowEmailChannelCommand.Execute(null);
        vm.EmailSubject = "Rehearsal moved";
        // Only Ada's address can receive notifications, so only her email goes out.
        Assert.Equal("Ada Lovelace", Assert.Single(vm.ToEmailAddresses, e => e.IsNotificationEligible).DisplayName);
        vm.ToEmailAddresses.ForEach(address => address.IsSelected = true);
        await vm.SendMessageCommand.ExecuteAsync(null);

        // The requests arrive in the order they were sent: text, then call, then email, each
        // naming its recipient.
        Assert.Equal([("sms", "5550101", memberIds[0]), ("call", "5550102", memberIds[1]), ("email", "ada@example.org", memberIds[0])],
            backend.Bodies.Select(sent => ((string?)sent["kind"], (string?)sent["to"], (string?)sent["recipientMemberId"])));
        await using var check = await factory.CreateDbContextAsync();
        // Each delivery adds a successful log row tied to the group, three in all.
        Assert.Equal(3, await check.MessageLogs.CountAsync(log => log.IsSuccess && log.GroupId == groupId));
    }

    [Fact]
    public async Task TrainingSessionIsSavedWithItsAttendeeAndPrintsASignInSheet()
    {
        var (factory, _, orgId, _, memberIds) = await SeedAsync();
        var vm = new TrainingViewModel(new TrainingApplicationService(factory), new PdfSharpExportService());
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        // Members load in the background after the organization message arrives.
        await Eventually(() => vm.OrgMembers.Count == 2);
        vm.Session.Course = "First aid";
        vm.AddRowCommand.Execute(null);
        // An empty attendee row is added, then given Ada as its member and an agency.
        vm.AssignAttendeeMember(vm.Attendees[0], vm.OrgMembers.Single(m => m.MemberId == memberIds[0]));
        vm.Attendees[0].Agency = "Red Cross";
        await vm.SaveAsync();

        await using var check = await factory.CreateDbContextAsync();
        var session = await check.TrainingSessions.SingleAsync();
        Assert.Equal("First aid", session.Course);
        Assert.Equal(memberIds[0], (await check.TrainingAttendances.SingleAsync(a => a.TrainingSessionId == session.TrainingSessionId)).MemberId);
        // The sign-in sheet is built from the view model's current session and attendees.
        Assert.True(PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(new PdfSharpExportService().ExportTraining(vm))).PageCount > 0);
    }

    [Fact]
    public async Task AnotherSessionWhoseAttendeesFailToLoadShowsNoneOfThePreviousOnes()
    {
        var (factory, _, orgId, _, memberIds) = await SeedAsync();
        // Only First aid has an attendee, Ada; CPR has none.
        var firstAid = new TrainingSessionEntity { OrganizationId = orgId, Course = "First aid" };
        await using (var edit = await factory.CreateDbContextAsync())
        {
            edit.AddRange(firstAid, new TrainingSessionEntity { OrganizationId = orgId, Course = "CPR" },
                new TrainingAttendanceEntity { TrainingSessionId = firstAid.TrainingSessionId, MemberId = memberIds[0] });
            await edit.SaveChangesAsync();
        }
        var vm = new TrainingViewModel(new TrainingApplicationService(factory), new PdfSharpExportService());
        vm.Receive(new SelectedOrganizationChangedMessage(orgId));
        await Eventually(() => vm.PriorSessions.Count == 2);
        vm.SelectedSession = vm.PriorSessions.Single(s => s.Course == "First aid");
        // Selecting First aid loads its one attendee.
        await Eventually(() => vm.Attendees.Count == 1);
        await using (var edit = await factory.CreateDbContextAsync())
            await edit.Database.ExecuteSqlRawAsync("DROP TABLE TrainingAttendances");

        vm.SelectedSession = vm.PriorSessions.Single(s => s.Course == "CPR");

        await Eventually(() => vm.OperationStatus.IsError);
        // The failed load for CPR leaves the attendee list empty, not holding Ada from First aid.
        Assert.Empty(vm.Attendees);
    }

    [Fact]
    public async Task TrainingDocumentsAreOpenedAndRemovedThroughTheDocumentFunction()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        TestThreadIsUiThread();
        var options = app.GetRequiredService<IOptions<FirebaseSyncOptions>>();
        // The documents endpoint is set on the shared options object, so the service built next
        // sends its requests to the backend.
        options.Value.TrainingDocumentEndpoint = backend.BaseUrl + "/functions/trainingDocuments";
        var documents = new FirebaseTrainingDocumentService(app.GetRequiredService<HttpClient>(), app.GetRequiredService<IFirebaseIdTokenProvider>(), options);
        var vm = new TrainingViewModel(new TrainingApplicationService(app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>()), new PdfSharpExportService(), documents);
        vm.Receive(new SelectedOrganizationChangedMessage(StandInApp.FirstCharity));
        vm.Session.Course = "First aid";
        // Saving gives the session the id that the upload needs.
        await vm.SaveAsync();
        // A file picked on the device is read by the platform; here it is handed to the same function.
        await documents.UploadAsync(StandInApp.FirstCharity, vm.Session.TrainingSessionId!, Guid.NewGuid().ToString("N"), "handout.txt", "text/plain", new MemoryStream("Bring a pen"u8.ToArray()));
        // The second save lists the uploaded document in vm.Documents.
        await vm.SaveAsync();

        var shown = new StringWriter();
        // The host's console output is captured, so the line the launcher writes can be checked.
        // It is restored in the finally block.
        CharitySync.Host.HostConsole.Out = shown;
        try { await vm.OpenDocumentAsync(vm.Documents[0]); }
        finally { CharitySync.Host.HostConsole.Out = Console.Out; }
        // Opening a document launches a file URL served by the backend.
        Assert.Contains($"[Launcher] {backend.BaseUrl}/files/", shown.ToString());
        await vm.RemoveDocumentAsync(vm.Documents[0]);
        Assert.Empty(vm.Documents);
        // Removal empties both the view model's list and the backend's list.
        Assert.Empty(await documents.ListAsync(StandInApp.FirstCharity, vm.Session.TrainingSessionId!));
    }

    [Fact]
    public async Task AnOrganizationAdministratorRestoresAnEarlierVersion()
    {
        var (factory, db, orgId, _, memberIds) = await SeedAsync();
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = orgId };
        await using (var edit = await factory.CreateDbContextAsync())
        {
            // Only Ada is given the Admin role; Alan has none.
            var admin = new RoleEntity { RoleName = "Admin", OrganizationId = orgId };
            var membership = await edit.OrganizationMemberships.SingleAsync(m => m.MemberId == memberIds[0]);
            edit.AddRange(admin, account, new OrganizationMemberRoleEntity { OrganizationMembershipId = membership.OrganizationMembershipId, RoleId = admin.RoleId });
            await edit.SaveChangesAsync();
            // Renaming and saving again records a change that can be restored.
            account.AccountName = "Renamed by mistake";
            edit.Update(account);
            await edit.SaveChangesAsync();
        }
        var history = new ChangeHistoryService(new ApplicationDataSessionFactory(factory), db);

        // Alan has no admin role, so reading the history is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => history.GetRecentAsync(orgId, memberIds[1], null));
        // Filtered to bank accounts, Ada sees exactly one restorable change, the rename.
        var change = Assert.Single(await history.GetRecentAsync(orgId, memberIds[0], "BankAccount"), h => h.IsRestorable);
        await history.RestoreAsync(change.ChangeHistoryId, memberIds[0]);

        await using var check = await factory.CreateDbContextAsync();
        // The restore puts back the name from before the rename.
        Assert.Equal("Operating", (await check.BankAccounts.SingleAsync()).AccountName);
        // A restore that has already been applied cannot be applied again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => history.RestoreAsync(change.ChangeHistoryId, memberIds[0]));
    }

    /// <summary>Answers each JSON request through the given function and keeps the request bodies.</summary>
    private sealed class RecordingBackend(Func<JsonObject, string> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The bodies are kept in the order their requests were sent.
        /// </summary>
        public List<JsonObject> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Each body is parsed as a JSON object, so an empty or non-object body throws here.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!.AsObject();
            Bodies.Add(body);
            // Every reply is 200 with the JSON returned by the function.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(body), Encoding.UTF8, "application/json") };
        }
    }

    private sealed class FixedToken : IFirebaseIdTokenProvider
    {
        /// <summary>
        /// Returns the same token string every time.
        /// </summary>
        public Task<string> GetIdTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult("test-token");
    }

    /// <summary>PDF pages are set in this machine's DejaVu fonts.</summary>
    private sealed class MachineFonts : IFontResolver
    {
        /// <summary>
        /// Every family maps to DejaVuSans, and bold maps to its bold face; the italic flag is not
        /// used.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");
        /// <summary>
        /// The face is read from the system's DejaVu font folder; a missing file throws.
        /// </summary>
        public byte[]? GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/dejavu/{faceName}.ttf");
    }

    /// <summary>
    /// Reports a physical desktop device of unknown platform.
    /// </summary>
    private sealed class DesktopDevice : IDeviceInfo
    {
        public string Model => "Test";
        public string Manufacturer => "Test";
        public string Name => "Test";
        public string VersionString => "1.0";
        public Version Version => new(1, 0);
        public DevicePlatform Platform => DevicePlatform.Unknown;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }
}
