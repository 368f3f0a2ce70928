/*
 * Fills an admin data-explorer page with several independent summaries: admin profiles, the sync
 * profile and run catalog, usage and storage totals, a crash-diagnostics tab and search logs.
 * Loading the page attaches the grid settings host and schedules a delayed grid reload on the main
 * thread. It then starts each loader without awaiting it, so they run concurrently. Each loader
 * awaits its service, derives counts and sizes, and writes text into named controls found with
 * FindByName; a control that is missing or of another type is skipped. Every loader swallows its
 * own exceptions, so one failing section leaves its controls unchanged without stopping the
 * others.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CharitySync.Views
{
    public partial class AdminDataExplorerView : ContentPage
    {
        public AdminDataExplorerView()
        {
            InitializeComponent();
            // LoadAdminProfilesSummaryAsync casts BindingContext back to this view-model type to
            // push JSON into it, so replacing the context with another type silently skips that
            // update.
            BindingContext = new AdminDataExplorerViewModel();
            // Loaded and Unloaded use the same "dataGridSettingsHost" key to attach and detach, so
            // the two keys must stay identical.
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        private void OnPageLoaded(object? sender, EventArgs e)
        {
            // Wrapped on its own so that a failing attach cannot stop the timer and loaders that
            // follow.
            try { DataGridSettingsPage.AttachHost(this, "dataGridSettingsHost"); } catch { }

            // One-shot 500 ms timer that defers the grid reload. Elapsed runs on a thread-pool
            // thread, so the reload is marshalled to the main thread before it touches UI.
            var t = new System.Timers.Timer(500);
            t.Elapsed += (s, ev) =>
            {
                // Stopping inside the handler, together with AutoReset = false below, keeps the
                // reload to a single run.
                t.Stop();
                try { MainThread.BeginInvokeOnMainThread(() => { try { DataGridPage.ReloadLastOrCreate(this, new[] { "dataGridHost" }); } catch { } }); } catch { }
            };
            t.AutoReset = false;
            t.Start();

            // Each task is discarded, not awaited, so OnPageLoaded returns at once. These try
            // blocks only catch exceptions thrown synchronously before a loader's first await;
            // later failures are caught inside each loader.
            try { _ = LoadFirebaseSyncCatalogAsync(); } catch { }
            try { _ = EnsureFirebaseSyncUsageSummaryAsync(); } catch { }
            try { _ = LoadAdminProfilesSummaryAsync(); } catch { }
            // The only synchronous step here, so it runs to completion before the search-log
            // loader starts.
            try { AttachOrRestoreCrashDiagnosticsTab(); } catch { }
            try { _ = LoadSearchLogsSummaryAsync(); } catch { }
        }

        /// <summary>
        /// Shows the admin profile summary. A null result returns early and leaves every control as
        /// it was. Otherwise it updates the JSON, summary and debug labels, then lists up to 20
        /// admins as blank-line-separated blocks.
        /// </summary>
        private async Task LoadAdminProfilesSummaryAsync()
        {
            try
            {
                var svc = new AdminProfilesSummaryService();
                var data = await svc.LoadAsync(CancellationToken.None);
                if (data == null) return;

                var vm = BindingContext as AdminDataExplorerViewModel;

                // A blank JsonText keeps both the view model and the editor at their previous
                // content instead of clearing them.
                if (!string.IsNullOrWhiteSpace(data.JsonText))
                {
                    if (vm != null) vm.JsonData = data.JsonText;
                    JsonEditor.Text = data.JsonText;
                }

                if (FindByName("lblAdminProfilesSummary") is Label lblSummary)
                    lblSummary.Text = string.IsNullOrWhiteSpace(data.SummaryText) ? "Admin profiles not found." : data.SummaryText;

                if (FindByName("lblAdminProfilesDebug") is Label lblDebug)
                    lblDebug.Text = data.DebugText ?? string.Empty;

                var sb = new StringBuilder();
                if (data.Admins != null)
                {
                    foreach (var admin in data.Admins.Take(20))
                    {
                        // The separator goes only before the second and later blocks, so the text
                        // never starts with an empty line.
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine($"UID: {admin.Uid}");
                        sb.AppendLine($"Email: {admin.Email}");
                        sb.AppendLine($"DisplayName: {admin.DisplayName}");
                        sb.AppendLine($"PhotoUrl: {admin.PhotoUrl}");
                        sb.AppendLine($"Organization: {admin.Organization}");
                        sb.AppendLine($"ProfilePath: {admin.ProfilePath}");
                        sb.AppendLine($"Raw: {admin.RawJson}");
                    }
                }
                if (FindByName("lblAdminProfilesData") is Label lblData)
                    lblData.Text = sb.ToString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a fresh diagnostics page on every call and sets it as the content of the Border
        /// named "crashTab". If that element is missing or is not a Border, nothing is shown.
        /// </summary>
        private void AttachOrRestoreCrashDiagnosticsTab()
        {
            try
            {
                var crashPage = new AdminCrashDiagnosticsPage();
                var crashHost = FindByName("crashTab") as Border;
                if (crashHost != null) crashHost.Content = crashPage;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only detaches the settings host; the one-shot timer and any loaders still running are
        /// left alone.
        /// </summary>
        private void OnPageUnloaded(object? sender, EventArgs e)
        {
            try { DataGridSettingsPage.DetachHost("dataGridSettingsHost"); } catch { }
        }

        /// <summary>
        /// Builds the sync catalog section: profile counts and total size, a text list of up to 40
        /// profiles, run totals and averages, and a history of up to 120 newest runs joined to
        /// per-user usage by UID.
        /// </summary>
        private async Task LoadFirebaseSyncCatalogAsync()
        {
            try
            {
                // Registers the current signed-in user with the storage helper before loading the
                // catalog. It has its own catch so that an auth failure still lets the catalog
                // load.
                try
                {
                    var auth = ServiceHelper.GetService<ICharitySyncAuthService>();
                    if (auth != null)
                    {
                        var user = await auth.GetCurrentUserAsync();
                        FirebaseSyncStorageHelper.EnsureCurrentFirebaseUser(user);
                    }
                }
                catch
                {
                }

                var combined = await FirebaseSyncUsageService.LoadCombinedRuntimeCatalogAsync(CancellationToken.None);
                // Null collections from the service are treated as empty, so an empty catalog
                // shows zeros rather than failing.
                var profiles = combined.Profiles ?? Array.Empty<UserDataBackupProfile>();
                var usageSyncRuns = combined.UsageSyncRuns ?? Array.Empty<FirebaseSyncUsageRun>();

                // A run counts as today's only if its local text parses under the current culture
                // and has today's local date. Text that does not parse is excluded.
                var today = usageSyncRuns
                    .Where(x => x != null && DateTime.TryParse(x.LastSyncedLocalText, out var dt) && dt.Date == DateTime.Now.Date)
                    .ToList();

                // Inactive is the remainder, so null profiles and profiles with no active flag or
                // status all count as inactive.
                var active = profiles.Count(IsProfileActive);
                var inactive = profiles.Count - active;
                // Negative sizes are clamped to zero before summing, so sizes 100, -5 and 50 give
                // 150 bytes.
                var totalBytes = profiles.Sum(x => Math.Max(0L, x.TotalSizeBytes));

                if (FindByName("lblFirebaseSyncProfileCount") is Label lblProfiles)
                    lblProfiles.Text = profiles.Count.ToString();
                if (FindByName("lblFirebaseSyncActiveCount") is Label lblActive)
                    lblActive.Text = active.ToString();
                if (FindByName("lblFirebaseSyncInactiveCount") is Label lblInactive)
                    lblInactive.Text = inactive.ToString();
                if (FindByName("lblFirebaseSyncUsageTodayCount") is Label lblToday)
                    lblToday.Text = today.Count.ToString();
                if (FindByName("lblFirebaseSyncDataSize") is Label lblSize)
                    lblSize.Text = FormatFirebaseSyncBytes(totalBytes);

                var sb = new StringBuilder();
                foreach (var profile in profiles.Take(40))
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine($"UID: {profile.Auth?.Uid ?? string.Empty}");
                    sb.AppendLine($"Company: {profile.Organization?.Company ?? string.Empty}");
                    sb.AppendLine($"Name: {profile.Name?.FullName ?? string.Empty}");
                    sb.AppendLine($"Status: {profile.AccountStatus ?? string.Empty}");
                    sb.AppendLine($"Premium: {(profile.IsPremiumAccount ? "Yes" : "No")}");
                    sb.AppendLine($"Email: {profile.Auth?.Email ?? string.Empty}");
                    sb.AppendLine($"Country: {profile.Address?.Country ?? string.Empty}");
                    sb.AppendLine($"Last active: {profile.LastActiveDateLocal ?? string.Empty}");
                    sb.AppendLine($"Created: {profile.CreatedAtLocal ?? string.Empty}");
                    sb.AppendLine($"Updated: {profile.UpdatedAtLocal ?? string.Empty}");
                    sb.AppendLine($"Data folders: {profile.DataFolders?.Count ?? 0}");
                    sb.AppendLine($"Total size: {FormatFirebaseSyncBytes(profile.TotalSizeBytes)}");
                }
                if (FindByName("txtFirebaseSyncProfiles") is Editor edProfiles)
                    edProfiles.Text = sb.ToString();

                // Sorts newest first. Runs whose text does not parse get DateTime.MinValue and
                // fall to the end. The today count above was taken before sorting, so the order
                // does not affect it.
                usageSyncRuns = usageSyncRuns
                    .OrderByDescending(x => DateTime.TryParse(x.LastSyncedLocalText, out var dt) ? dt : DateTime.MinValue)
                    .ToList();

                // Counts are clamped at zero, and the averages cover every run, including
                // zero-file runs. Counts 4, 0 and 5 give a total of 9 and an average of 3.0. The
                // byte average is truncated to a whole long.
                var totalFiles = usageSyncRuns.Sum(x => Math.Max(0, x.SyncedFileCount));
                var averageFiles = usageSyncRuns.Count == 0 ? 0 : usageSyncRuns.Average(x => Math.Max(0, x.SyncedFileCount));
                var averageBytes = usageSyncRuns.Count == 0 ? 0L : (long)usageSyncRuns.Average(x => Math.Max(0L, x.SyncedByteCount));

                // Keys by UID, ignoring case, and drops users with a blank UID. A repeated UID
                // makes ToDictionary throw; the outer catch then skips every later step, while the
                // profile labels and editor written above keep their new values.
                var usageUsersByUid = (combined.UsageUsers ?? Array.Empty<FirebaseSyncUsageUser>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Uid))
                    .ToDictionary(x => x.Uid, StringComparer.OrdinalIgnoreCase);

                if (FindByName("lblFirebaseSyncTotalRuns") is Label lblRuns)
                    lblRuns.Text = usageSyncRuns.Count.ToString();
                if (FindByName("lblFirebaseSyncTotalFiles") is Label lblTotalFiles)
                    lblTotalFiles.Text = totalFiles.ToString();
                if (FindByName("lblFirebaseSyncAverageFiles") is Label lblAverageFiles)
                    lblAverageFiles.Text = averageFiles.ToString("0.0");
                if (FindByName("lblFirebaseSyncAverageBytes") is Label lblAverageBytes)
                    lblAverageBytes.Text = FormatFirebaseSyncBytes(averageBytes);

                var history = new StringBuilder();
                // The 120-run cap applies after the newest-first sort, so the oldest runs are the
                // ones dropped.
                foreach (var run in usageSyncRuns.Take(120))
                {
                    if (history.Length > 0) history.AppendLine();
                    history.AppendLine($"Account: {run.AccountName ?? string.Empty}");
                    history.AppendLine($"UID: {run.Uid ?? string.Empty}");
                    history.AppendLine($"Last synced: {run.LastSyncedLocalText ?? string.Empty}");
                    history.AppendLine($"Timezone: {run.TimezoneId ?? string.Empty}");
                    history.AppendLine($"This sync - Files: {run.SyncedFileCount}, Data: {FormatFirebaseSyncBytes(run.SyncedByteCount)}");
                    if (!string.IsNullOrWhiteSpace(run.SyncedFolderSummary))
                        history.AppendLine($"Folders: {run.SyncedFolderSummary}");
                    // Fixed legend line that maps the captions in the usage-users list to the
                    // captions used in this history.
                    history.AppendLine("Usage counters: Account Requests Today => Today Requests; Downloaded Today => Downloaded Today; 30d Usage => Today Usage.");

                    // A blank UID or one with no usage record falls through to the placeholder
                    // lines in the else branch.
                    if (!string.IsNullOrWhiteSpace(run.Uid) && usageUsersByUid.TryGetValue(run.Uid, out var usageUser))
                    {
                        // Blank usage texts are replaced by zero-valued defaults, so every matched
                        // run shows the same set of lines.
                        history.AppendLine($"Today Requests: {(string.IsNullOrWhiteSpace(usageUser.TodayRequestsText) ? "0 / 0 (0%)" : usageUser.TodayRequestsText)}");
                        history.AppendLine($"Downloaded Today: {(string.IsNullOrWhiteSpace(usageUser.TodayDownloadedText) ? "0 / 0 (0%)" : usageUser.TodayDownloadedText)}");
                        history.AppendLine($"Today Usage: {(string.IsNullOrWhiteSpace(usageUser.Last30UsageText) ? "0 requests • 0 records • 0 download files • 0 B" : usageUser.Last30UsageText)}");
                        // Null percentages show as 0, and the ":0" format rounds each one to a
                        // whole number.
                        history.AppendLine($"Last 30 Days Percentages: Organization Usage {(usageUser.Last30OrganizationUsagePercent ?? 0):0}% • Account Usage {(usageUser.Last30AccountUsagePercent ?? 0):0}% • Section Usage {(usageUser.Last30SectionUsagePercent ?? 0):0}%");

                        // Null breakdowns become empty instances so the loops below run zero
                        // times. Each breakdown is then capped at 10 lines.
                        var button = usageUser.Last30Buttons ?? Array.Empty<FirebaseSyncUsageButtonBreakdown>();
                        var db = usageUser.Last30Database ?? new FirebaseSyncUsageDatabaseBreakdown();
                        var files = usageUser.Last30Files ?? new FirebaseSyncUsageFileBreakdown();

                        history.AppendLine($"Today Usage Split: Request Buttons {usageUser.Last30RequestText} • Search Records {usageUser.Last30SearchText} • Downloaded Files {usageUser.Last30DownloadedText} • Size {usageUser.Last30BytesText}");

                        foreach (var item in button.Take(10))
                            history.AppendLine($"  Button: {item.ButtonKey} => Requests={item.RequestCount}, Searches={item.SearchCount}, Files={item.DownloadedFile}");
                        foreach (var item in db.Take(10))
                            history.AppendLine($"  Database: {item.DataBaseKey} => Searches={item.SearchCount}, Files={item.DownloadedFile}");
                        foreach (var item in files.Take(10))
                            history.AppendLine($"  File: {item.FileName} => Downloaded={item.DownloadedFile}");
                    }
                    else
                    {
                        history.AppendLine("Today Requests: No Firebase usage date yet");
                        history.AppendLine("Downloaded Today: No Firebase usage date yet");
                        history.AppendLine("Today Usage: No Firebase usage date yet");
                    }
                }
                if (FindByName("txtFirebaseSyncHistory") is Editor edHistory)
                    edHistory.Text = history.ToString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the combined catalog again, separately from LoadFirebaseSyncCatalogAsync. It fills
        /// the user totals, three storage-size estimates, and a list of up to 40 users.
        /// </summary>
        private async Task EnsureFirebaseSyncUsageSummaryAsync()
        {
            try
            {
                var combined = await FirebaseSyncUsageService.LoadCombinedRuntimeCatalogAsync(CancellationToken.None);
                var users = combined.UsageUsers ?? Array.Empty<FirebaseSyncUsageUser>();

                if (FindByName("lblFirebaseSyncUsageTotalUsers") is Label lblTotalUsers)
                    lblTotalUsers.Text = users.Count.ToString();
                if (FindByName("lblFirebaseSyncUsageTotalRequests") is Label lblTotalRequests)
                    lblTotalRequests.Text = users.Sum(x => x.TotalRequestsAllTime).ToString();
                if (FindByName("lblFirebaseSyncUsageTotalRecords") is Label lblTotalRecords)
                    lblTotalRecords.Text = users.Sum(x => x.TotalDataRecordsAllTime).ToString();
                if (FindByName("lblFirebaseSyncUsageActiveUsers") is Label lblActiveUsers)
                    lblActiveUsers.Text = users.Count.ToString();
                var retentionSaver = new FirebaseDataRetentionService(CancellationToken.None);
                // 1440 × 1024 = 1,474,560 bytes is the floor for every size shown below.
                // FormatFirebaseSyncBytes renders that floor as "1.41 MB".
                var totalFirebaseBytes = 1440L * 1024L;
                // Cutoff one year before today's date, used for both the recent-storage and
                // removed-storage estimates.
                var retention = DateTime.Today.AddDays(-365);
                var recentStorageBytes = 0L;
                if (retentionSaver != null)
                {
                    totalFirebaseBytes = retentionSaver.EstimateCurrentFirebaseDataSize();                    
                    recentStorageBytes = retentionSaver.EstimateRecentStorageSize(retention);
                    // The total estimate is raised to the floor here. The recent estimate is not
                    // clamped until it is displayed.
                    totalFirebaseBytes = totalFirebaseBytes < 1440 * 1024 ? 1440 * 1024 : totalFirebaseBytes;
                }
                var totalRemoveFirebaseBytes = 1440L * 1024L;
                if (retentionSaver != null)
                {
                    totalRemoveFirebaseBytes = retentionSaver.EstimateRemovedStorageSize(retention); if (totalRemoveFirebaseBytes < 1440 * 1024) totalRemoveFirebaseBytes = 1440 * 1024;
                }

                // Math.Max applies the floor again at display time, so none of the three labels
                // can show less than 1.41 MB.
                if (FindByName("lblFirebaseSyncUsageTotalDataSize") is Label lblTotalSize)
                    lblTotalSize.Text = FormatFirebaseSyncBytes(Math.Max(totalFirebaseBytes, 1440 * 1024));

                if (FindByName("lblFirebaseSyncUsageTotalDataSize2") is Label lblTotalSize2)
                    lblTotalSize2.Text = FormatFirebaseSyncBytes(Math.Max(recentStorageBytes, 1440 * 1024));

                if (FindByName("lblFirebaseSyncUsageTotalDataSize3") is Label lblTotalSize3)
                    lblTotalSize3.Text = FormatFirebaseSyncBytes(Math.Max(totalRemoveFirebaseBytes, 1440 * 1024));

                var sbUsage = new StringBuilder();
                // For each field, the display-oriented value is preferred and the raw field is the
                // fallback. The last-sync line prefers local text over the UTC string.
                foreach (var item in users.Take(40))
                {
                    if (sbUsage.Length > 0) sbUsage.AppendLine();
                    sbUsage.AppendLine($"UID: {item.Uid ?? string.Empty}");
                    sbUsage.AppendLine($"Name: {item.AccountName ?? item.Name ?? string.Empty}");
                    sbUsage.AppendLine($"Email: {item.EmailText ?? item.Email ?? string.Empty}");
                    sbUsage.AppendLine($"Status: {item.StatusText ?? item.AccountStatus ?? string.Empty}");
                    sbUsage.AppendLine($"Premium: {(item.IsPremiumAccount ? "Yes" : "No")}");
                    sbUsage.AppendLine($"Account Requests Today: {(string.IsNullOrWhiteSpace(item.TodayRequestsText) ? "0 / 0 (0%)" : item.TodayRequestsText)}");
                    sbUsage.AppendLine($"Downloaded Today: {(string.IsNullOrWhiteSpace(item.TodayDownloadedText) ? "0 / 0 (0%)" : item.TodayDownloadedText)}");
                    sbUsage.AppendLine($"30d Usage: {(string.IsNullOrWhiteSpace(item.Last30UsageText) ? "0 requests • 0 records • 0 download files • 0 B" : item.Last30UsageText)}");
                    sbUsage.AppendLine($"Last sync: {item.LastSyncedLocalText ?? item.LastSyncedAtUtc ?? string.Empty}");
                }
                if (FindByName("txtFirebaseSyncUsageUsers") is Editor edUsers)
                    edUsers.Text = sbUsage.ToString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats a size in binary units with two decimals using the current culture: 1536 gives
        /// "1.50 KB", 3,221,225,472 gives "3.00 GB", and 500 gives "500 B". Negative values fail
        /// every threshold and show as "0 B".
        /// </summary>
        private static string FormatFirebaseSyncBytes(long bytes)
        {
            const double kb = 1024d;
            const double mb = kb * 1024d;
            const double gb = mb * 1024d;
            if (bytes >= gb) return $"{bytes / gb:0.00} GB";
            if (bytes >= mb) return $"{bytes / mb:0.00} MB";
            if (bytes >= kb) return $"{bytes / kb:0.00} KB";
            return $"{Math.Max(0L, bytes):n0} B";
        }

        /// <summary>
        /// An explicit IsActive flag wins. Without one, only an AccountStatus equal to "active",
        /// ignoring case, counts. A null profile is inactive.
        /// </summary>
        private static bool IsProfileActive(UserDataBackupProfile profile)
        {
            if (profile == null) return false;
            if (profile.IsActive.HasValue) return profile.IsActive.Value;
            return string.Equals(profile.AccountStatus, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Summarises search logs: total count, distinct user names ignoring case, the most
        /// frequent module, and a text block for every entry. This list has no cap, unlike the
        /// other lists on the page.
        /// </summary>
        private async Task LoadSearchLogsSummaryAsync()
        {
            try
            {
                var svc = new SearchLogsSummaryService();
                var items = await svc.LoadAsync(CancellationToken.None);

                if (FindByName("lblSearchLogsTotalCount") is Label lblTotal)
                    lblTotal.Text = (items.Count).ToString();
                if (FindByName("lblSearchLogsUniqueUsers") is Label lblUsers)
                    lblUsers.Text = items.Select(x => x.UserName).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString();
                if (FindByName("lblSearchLogsTopModule") is Label lblModule)
                {
                    // Blank module names are ignored, and grouping is case-sensitive.
                    // OrderByDescending is stable, so on a tie (Search ×3, Reports ×3) the module
                    // whose group appears first in the items wins. The label shows "-" when no
                    // module is named.
                    var topModule = items
                        .Where(x => !string.IsNullOrWhiteSpace(x.ModuleName))
                        .GroupBy(x => x.ModuleName)
                        .OrderByDescending(x => x.Count())
                        .Select(x => x.Key)
                        .FirstOrDefault();
                    lblModule.Text = topModule ?? "-";
                }

                var sb = new StringBuilder();
                foreach (var item in items)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine($"User: {item.UserName}");
                    sb.AppendLine($"UID: {item.FirebaseUid}");
                    sb.AppendLine($"Module: {item.ModuleName}");
                    sb.AppendLine($"Action: {item.ActionName}");
                    sb.AppendLine($"Input: {item.InputSummary}");
                    sb.AppendLine($"Result: {item.ResultSummary}");
                    sb.AppendLine($"Time: {item.DateText}");
                    sb.AppendLine($"Byte Size: {item.ByteSizeText}");
                    sb.AppendLine($"Hit: {(item.Hit ? "True" : "False")}");
                    sb.AppendLine($"Source: {item.SearchSource}");
                    sb.AppendLine($"FirebaseRecordedAt: {item.FirebaseRecordedAt}");
                    // A null server timestamp shows "-"; otherwise it uses a fixed 24-hour format
                    // independent of culture.
                    sb.AppendLine($"ServerTimestamp: {(item.ServerTimestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-")}");
                }
                if (FindByName("txtSearchLogsData") is Editor edData)
                    edData.Text = sb.ToString();
            }
            catch
            {
            }
        }
    }
}
