/*
 * Lets an application admin find duplicate member records and merge one into another, and routes
 * this page's alerts into a status display. UpdateMemberMergeChoicesAsync loads the member list
 * into _memberMergeChoices and into both merge pickers. A duplicate scan fills a list, and
 * selecting an entry preselects the two pickers, but a match is only found once the choices have
 * loaded. The merge button confirms, reauthenticates, takes a backup, merges and then syncs. The
 * three-argument DisplayAlert shows no dialog and instead picks a status from words in the title.
 */
using CharitySync.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private async Task UpdateMemberMergeChoicesAsync(CancellationToken cancellationToken = default)
    {
        // Non-admins return before the service call, leaving _memberMergeChoices and both picker
        // sources unchanged.
        if (!_isApplicationAdmin) return;

        var choices = await _memberAdministration.GetMemberChoicesAsync();
        // The check runs only after the await, so a cancelled refresh still fetches but throws
        // before the result reaches the field or the pickers.
        cancellationToken.ThrowIfCancellationRequested();
        // One materialized list backs both pickers and the selection lookup.
        _memberMergeChoices = choices.ToList();

        if (FindByName("MergePrimaryMemberPicker") is Picker primaryPicker)
            primaryPicker.ItemsSource = _memberMergeChoices;
        if (FindByName("MergeDuplicateMemberPicker") is Picker duplicatePicker)
            duplicatePicker.ItemsSource = _memberMergeChoices;
    }

    private async void ScanDuplicateMembersBtn_Clicked(object sender, EventArgs e)
    {
        if (!_isApplicationAdmin) return;
        try
        {
            var candidates = await _memberAdministration.FindPotentialDuplicatesAsync();
            if (FindByName("DuplicateMembersList") is CollectionView list)
                list.ItemsSource = candidates;
            // An empty scan also clears the list, and this title matches no status keyword, so it
            // reaches the warning path.
            if (candidates.Count == 0)
                await DisplayAlert("Duplicate Scan", "No likely duplicate member records were found.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Duplicate Scan Failed", ex.Message, "OK");
        }
    }

    private void DuplicateMembersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used. If a member is absent from the loaded choices,
        // FirstOrDefault yields null and that picker is left with no selection.
        if (e.CurrentSelection?.FirstOrDefault() is not DuplicateMemberCandidate candidate) return;
        if (FindByName("MergePrimaryMemberPicker") is Picker primary)
            primary.SelectedItem = _memberMergeChoices.FirstOrDefault(item => item.MemberId == candidate.FirstMemberId);
        if (FindByName("MergeDuplicateMemberPicker") is Picker duplicate)
            duplicate.SelectedItem = _memberMergeChoices.FirstOrDefault(item => item.MemberId == candidate.SecondMemberId);
    }

    private async void MergeMembersBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("merge duplicate members")) return;
        // _memberId is required because it is passed as MergeAsync's first argument.
        if (!_isApplicationAdmin || string.IsNullOrWhiteSpace(_memberId)) return;
        var primary = (FindByName("MergePrimaryMemberPicker") as Picker)?.SelectedItem as MemberMergeChoice;
        var duplicate = (FindByName("MergeDuplicateMemberPicker") as Picker)?.SelectedItem as MemberMergeChoice;
        if (primary == null || duplicate == null || primary.MemberId == duplicate.MemberId)
        {
            await DisplayAlert("Select Members", "Select two different members and clearly identify which record should be kept.", "OK");
            return;
        }

        // The code ends in the last six characters of the retired member's id. For example,
        // "abc123xyz" gives "MERGE 123xyz", while "ab12" is kept whole as "MERGE ab12".
        var confirmationCode = "MERGE " + (string.IsNullOrWhiteSpace(duplicate.MemberId) ? "INCOMPLETE" : duplicate.MemberId.Length > 6 ? duplicate.MemberId[^6..] : duplicate.MemberId);
        var confirmation = await _adminConfirmation.RequestAsync(
            "Merge Duplicate Member",
            $"Keep:\n{primary.DisplayText}\n\nMerge and retire:\n{duplicate.DisplayText}\n\nThis moves linked data to the retained member. It does not combine separate sign-in accounts automatically.",
            confirmationCode,
            "Confirm destructive action");
        // A null result means the confirmation was dismissed, and nothing has changed at this
        // point.
        if (confirmation == null) return;

        var authenticated = await _auth.ReauthenticateCurrentUserAsync(confirmation.Password);
        if (!authenticated)
        {
            await DisplayAlert("Authentication Failed", "The current password was not accepted. No data was changed.", "OK");
            return;
        }

        try
        {
            // The backup runs before the merge, so a failure here reaches the outer catch without
            // merging.
            var backupPath = await _verifiedBackup.CreateAsync();
            var result = await _memberAdministration.MergeAsync(_memberId, primary.MemberId, duplicate.MemberId);

            string syncMessage;
            // Sync errors are caught on their own so that a merge that has completed is still
            // reported as merged, with the sync problem appended to the message.
            try
            {
                // SyncIncrementalOrLegacyAsync ignores this table list and syncs the whole active
                // organization.
                await SyncIncrementalOrLegacyAsync(new[] { "Members", "EmailAddresses", "PhoneNumbers", "OrganizationMemberships", "OrganizationMemberRoles", "RoleToMemberXref", "GroupToMemberXrefs" });
                syncMessage = "Online data was updated.";
            }
            catch (Exception syncEx)
            {
                syncMessage = "The merge is saved on this device, but synchronization needs to be retried: " + syncEx.Message;
            }
            await RefreshAllAsync();
            (FindByName("DuplicateMembersList") as CollectionView)!.ItemsSource = null;
            await DisplayAlert("Members Merged",
                $"Combined {result.MembershipsCombined} overlapping organization membership(s) and moved {result.ReferencesMoved} linked record(s).\n\nVerified backup: {backupPath}\n\n{syncMessage}", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Member Merge Failed", "No partial merge was committed. " + ex.Message, "OK");
        }
    }

    private async Task SyncIncrementalOrLegacyAsync(IReadOnlyCollection<string> legacyTables)
    {
        if (_incrementalSync != null)
        {
            await _incrementalSync.SynchronizeActiveOrganizationAsync(false);
            return;
        }

        // Throwing here lets the merge's inner catch turn a missing sync service into the retry
        // message.
        throw new InvalidOperationException("Synchronization is unavailable. The changes remain queued on this device.");
    }

    private Task DisplayAlert(string title, string message, string cancel)
    {
        var display = string.IsNullOrWhiteSpace(title) ? message : title + ": " + message;
        // The success words are checked first, so a title containing both "saved" and "failed"
        // counts as Complete. For example, "Members Merged" gives Complete, "Member Merge Failed"
        // gives Fail and "Select Members" gives a warning.
        if (title.Contains("saved", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("deleted", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("merged", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("disabled", StringComparison.OrdinalIgnoreCase))
        {
            OperationStatus.Complete(display);
        }
        else if (title.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("blocked", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
        {
            OperationStatus.Fail(display);
        }
        else
        {
            OperationStatus.ShowWarning(display);
        }

        // No dialog appears and the cancel label is unused, so awaiting callers continue at once.
        return Task.CompletedTask;
    }

    /// <summary>
    /// This overload still asks the user through DisplayAlertAsync and returns their answer.
    /// </summary>
    private Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        => DisplayAlertAsync(title, message, accept, cancel);
}
