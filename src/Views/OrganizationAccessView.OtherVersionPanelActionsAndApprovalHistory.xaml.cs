/*
 * Code-behind for the organisation access page: it hosts two AccessViewsHostPanel instances, one
 * for granted rows and one for requests, and sends every row action from either panel into one
 * async handler. Edit and save actions move a request and its related child requests into the view
 * model's DraftRequests list and switch the row's edit mode. Approve and revoke submit the request
 * through the view model, update both panels and then write history entries. The view model,
 * panels and resolved services are fields set once in the constructor, and loading restarts each
 * time the page appears.
 */
using CharitySync.Resources;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    /// <summary>
    /// Services are resolved before the panels are built, and both panels are subscribed to the
    /// handler before their initial rows are added. The view model comes from App.Services through
    /// GetRequiredService. The other services come from Application.Current.Services through
    /// GetService with null-forgiving operators, so a missing registration leaves the field null
    /// here instead of throwing.
    /// </summary>
    public OrganizationAccessView()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<OrganizationAccessViewModel>();
        BindingContext = ViewModel;
        _featureAccessService = Application.Current!.Services!.GetService<FeatureViewAccessService>()!;
        _toastService = Application.Current!.Services!.GetService<ToastService>()!;
        _navigationService = Application.Current!.Services!.GetService<NavigationService>()!;
        // isAll is false for the granted list and true for the requests list. Apart from that
        // flag, the two instances are set up the same way.
        _grantsPanel = new AccessViewsHostPanel(isAll: false);
        _requestsPanel = new AccessViewsHostPanel(isAll: true);
        _GrantedHost.AddChild(_grantsPanel);
        _RequestsHost.AddChild(_requestsPanel);
        // Both panels raise ActionRequested into the same handler. The handler tells rows apart by
        // request Id and action key, not by sender.
        _grantsPanel.ActionRequested += OnPanelActionRequested;
        _requestsPanel.ActionRequested += OnPanelActionRequested;
        _grantsPanel.AddExisting(ViewModel.BuildInitialGrantRows());
        _requestsPanel.AddExisting(ViewModel.BuildInitialRequestRows());
        _adminAndDevSevice = Application.Current!.Services!.GetService<AdminService>()!;
        _historyService = Application.Current!.Services!.GetService<HistoryService>()!;
        // Title texts are set inside a catch-all. A failure here leaves the default texts and does
        // not stop the page from being constructed.
        try
        {
            Title = ViewName;
            _Title.Text = ViewName;
            _Description.Text = SelfServiceRequestsText;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on every appearance, so texts are refreshed and loading restarts each time. BeginLoad
    /// is called with 0, and scroll retrieval starts after it. Any exception is swallowed.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            RefreshNamedTexts();
            if (ViewModel is null)
            {
                return;
            }
            ViewModel.BeginLoad(0);
            ViewModel.BeginScrollRetrieval();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so the event returns at once.
    /// HandlePanelActionAsync wraps its whole body in a catch that reports failures as a toast.
    /// </summary>
    private void OnPanelActionRequested(object? sender, AccessViewsRowActionRequest args)
    {
        if (ViewModel is null || args is null)
        {
            return;
        }
        _ = HandlePanelActionAsync(args);
    }

    private async Task HandlePanelActionAsync(AccessViewsRowActionRequest args)
    {
        try
        {
            var vm = ViewModel;
            var request = args.Request;
            if (vm is null || request is null)
            {
                return;
            }
            var grantsPanel = _grantsPanel;
            var requestsPanel = _requestsPanel;
            // Action keys are matched ordinally. Any key other than approve or revoke goes through
            // the edit/save branch. There, an unrecognised key only has an effect when the row is
            // already in edit mode, where it closes edit mode.
            var approve = string.Equals(args.ActionKey, AccessViewsHostPanel.ActionKeyApprove, StringComparison.Ordinal);
            var revoke = string.Equals(args.ActionKey, AccessViewsHostPanel.ActionKeyRevoke, StringComparison.Ordinal);
            var edit = string.Equals(args.ActionKey, AccessViewsHostPanel.ActionKeyEdit, StringComparison.Ordinal);
            var save = string.Equals(args.ActionKey, AccessViewsHostPanel.ActionKeySave, StringComparison.Ordinal);
            // The request message is normalised once here. It is only used later, as the message
            // passed to revoke history.
            var userMessage = NormalisePresentationText(request.RequestMessage);
            if (!approve && !revoke)
            {
                // Looks up the row's editable panel in the granted list. A null result means the
                // row has no panel yet, which is handled after this block by StartEdit when the
                // action is edit.
                var rowPanel = grantsPanel.GetEditablePanelByRequestId(request.Id);
                if (rowPanel is not null)
                {
                    if (rowPanel.IsEditMode)
                    {
                        // Save always leaves edit mode. Drafts are only recorded when the view
                        // model reports unsaved changes or an existing related draft, or when the
                        // panel holds a draft policy for this view.
                        if (save)
                        {
                            var relatedDraft = vm.HasDraftRelatedFor(request);
                            var viewPolicy = rowPanel.TryGetViewDraft(request.ViewName);
                            var unsaved = await vm.HasAnyUnsavedChangesAsync(request);
                            if (unsaved || relatedDraft || viewPolicy is not null)
                            {
                                // Every add to DraftRequests in this method is guarded by an Id
                                // check, so repeated edit or save clicks never add the same Id
                                // twice.
                                if (vm.DraftRequests.All(d => d.Id != request.Id))
                                {
                                    vm.DraftRequests.Add(request);
                                }
                                var unsavedContainer = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
                                var unsavedRedraft = unsavedContainer.DraftChildRequests;
                                // Unlike the edit paths, save adds child drafts only when a
                                // related draft already existed for this request.
                                if (relatedDraft && unsavedRedraft.Count > 0)
                                {
                                    foreach (var child in unsavedRedraft)
                                    {
                                        if (vm.DraftRequests.All(d => d.Id != child.Id))
                                        {
                                            vm.DraftRequests.Add(child);
                                        }
                                    }
                                }
                                // MarkHierarchyUnsavedAsync receives the parent together with the
                                // child list fetched above.
                                if (unsaved)
                                {
                                    await vm.MarkHierarchyUnsavedAsync(request, unsavedRedraft, default(System.Threading.CancellationToken));
                                }
                                // Passes a Clone of the view draft rather than the instance
                                // TryGetViewDraft returned, or null when there is none.
                                rowPanel.LoadDraftPoliciesForCurrentView(viewPolicy?.Clone());
                                rowPanel.IsEditMode = false;
                                _toastService.ShowInfo("ChangesPendingSubmission");
                                return;
                            }
                            rowPanel.IsEditMode = false;
                            return;
                        }
                        // Any other action while the row is in edit mode, including edit itself,
                        // just leaves edit mode without recording drafts.
                        rowPanel.IsEditMode = false;
                        return;
                    }
                    // Edit on an existing row that is not in edit mode registers the request and
                    // all its child drafts. Only then does the panel load draft policies and
                    // switch into edit mode.
                    if (edit)
                    {
                        if (vm.DraftRequests.All(d => d.Id != request.Id))
                        {
                            vm.DraftRequests.Add(request);
                        }
                        var redraftContainer = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
                        var redraft = redraftContainer.DraftChildRequests;
                        if (redraft.Count > 0)
                        {
                            foreach (var child in redraft)
                            {
                                if (vm.DraftRequests.All(d => d.Id != child.Id))
                                {
                                    vm.DraftRequests.Add(child);
                                }
                            }
                        }
                        rowPanel.LoadDraftPoliciesForCurrentView();
                        rowPanel.IsEditMode = true;
                        return;
                    }
                }
                // Reached when the row has no editable panel, or when a non-edit action hits a row
                // that is not in edit mode. Only edit continues past this point.
                if (!edit)
                {
                    return;
                }
                if (vm.DraftRequests.All(d => d.Id != request.Id))
                {
                    vm.DraftRequests.Add(request);
                }
                var draftContainer = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
                var draftRequests = draftContainer.DraftChildRequests;
                if (draftRequests.Count > 0)
                {
                    foreach (var child in draftRequests)
                    {
                        if (vm.DraftRequests.All(d => d.Id != child.Id))
                        {
                            vm.DraftRequests.Add(child);
                        }
                    }
                }
                // With no editable panel yet, StartEdit on the granted list opens editing for this
                // Id. It follows the same draft registration as the branch above.
                grantsPanel.StartEdit(request.Id);
                return;
            }
            // Approve and revoke both start here. The request is submitted with approve true or
            // false, its row leaves edit mode, and its status in the requests list becomes
            // Approved or Rejected. Revoke therefore reaches its own block below with the request
            // already submitted once as rejected.
            await vm.SubmitRequestAsync(request.Id, approve);
            grantsPanel.ExitEdit(request.Id, false);
            requestsPanel.UpdateRowStatus(request.Id, approve ? AccessViewRowStatus.Approved : AccessViewRowStatus.Rejected);
            if (approve)
            {
                // On approve, each child draft is submitted with the same flag and its rows are
                // updated the same way. ToList takes a snapshot, so the loop iterates a copy
                // rather than the container's list while submissions run.
                var relatedContainer = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
                var relatedDrafts = relatedContainer.DraftChildRequests;
                foreach (var child in relatedDrafts.ToList())
                {
                    await vm.SubmitRequestAsync(child.Id, approve);
                    grantsPanel.ExitEdit(child.Id, false);
                    requestsPanel.UpdateRowStatus(child.Id, approve ? AccessViewRowStatus.Approved : AccessViewRowStatus.Rejected);
                }
                var appState = Application.Current!.Services!.GetService(typeof(AppState)) as AppState;
                // A missing AppState, or a StaffUserId of zero or less, records no approver. For
                // example, 42 gives an approver Id of 42, while 0 gives null.
                var staffIdRaw = appState?.StaffUserId ?? 0;
                var approverStaffId = staffIdRaw > 0 ? staffIdRaw : (int?)null;
                // Each view flag is an exact, case-sensitive comparison of ViewName with a fixed
                // name, so at most one flag is true. A name matching none of them writes only the
                // role entry.
                await RecordApprovalHistoryAsync(request.SystemRoleId, request.CharityOrganisationId, request.RequestingStaffId, approverStaffId, memberSummary: request.ViewName == "Member Summary", activeMembers: request.ViewName == "Active Members", orgImproveUpdateOwnOrg: request.ViewName == "Org Improve Update Own Org", licences: request.ViewName == "Licences", orgAudit: request.ViewName == "Org Audit", viewCharityApplications: request.ViewName == "View Charity Applications", verifyCharityApplications: request.ViewName == "Verify Charity Applications");
            }
            // Approve ends here; only revoke continues.
            if (!revoke)
            {
                return;
            }
            // Current policies for the request are copied onto the request's approve flags before
            // the request is added to drafts. viewKey prefers the policy's view name and falls
            // back to the request's own.
            var policy = await vm.GetPoliciesForRequestAsync(request, default(System.Threading.CancellationToken));
            PopulateRequestPolicyFlags(request, policy);
            var viewKey = policy?.ViewName ?? request.ViewName;
            if (vm.DraftRequests.All(d => d.Id != request.Id))
            {
                vm.DraftRequests.Add(request);
            }
            var menuRedraftContainer = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
            var menuRedraft = menuRedraftContainer.DraftChildRequests;
            if (menuRedraft.Count > 0)
            {
                foreach (var child in menuRedraft)
                {
                    if (vm.DraftRequests.All(d => d.Id != child.Id))
                    {
                        vm.DraftRequests.Add(child);
                    }
                }
            }
            // The parent row is put into edit mode. Draft policies are loaded first only when the
            // row was not already editing, so drafts loaded by an earlier edit are kept.
            var panel = grantsPanel.GetEditablePanelByRequestId(request.Id);
            if (panel is not null)
            {
                if (!panel.IsEditMode)
                {
                    panel.LoadDraftPoliciesForCurrentView();
                }
                panel.IsEditMode = true;
            }
            else
            {
                grantsPanel.StartEdit(request.Id);
            }
            // Child drafts are fetched again after the edit-mode changes. Each child row with a
            // panel reloads its draft policies and leaves edit mode, while a child with no panel
            // gets StartEdit.
            var relatedContainer2 = await vm.GetOrCreateDraftRelatedRequestsForAsync(request, default(System.Threading.CancellationToken));
            var relatedDraftsForRevoke = relatedContainer2.DraftChildRequests;
            foreach (var child in relatedDraftsForRevoke.ToList())
            {
                var childPanel = grantsPanel.GetEditablePanelByRequestId(child.Id);
                if (childPanel is not null)
                {
                    childPanel.LoadDraftPoliciesForCurrentView();
                    childPanel.IsEditMode = false;
                }
                else
                {
                    grantsPanel.StartEdit(child.Id);
                }
            }
            // The parent is submitted again with approve false, so its row ends as Rejected.
            // Revoke history is then written with the normalised message and the view flags
            // derived from viewKey.
            await vm.SubmitRequestAsync(request.Id, approve);
            grantsPanel.ExitEdit(request.Id, false);
            requestsPanel.UpdateRowStatus(request.Id, approve ? AccessViewRowStatus.Approved : AccessViewRowStatus.Rejected);
            await RecordRevokeHistoryAsync(request.SystemRoleId, request.CharityOrganisationId, policy, vm, request.RequestingStaffId, userMessage, memberSummary: string.Equals(viewKey, "Member Summary", StringComparison.Ordinal), activeMembers: string.Equals(viewKey, "Active Members", StringComparison.Ordinal), orgImproveUpdateOwnOrg: string.Equals(viewKey, "Org Improve Update Own Org", StringComparison.Ordinal), licences: string.Equals(viewKey, "Licences", StringComparison.Ordinal), orgAudit: string.Equals(viewKey, "Org Audit", StringComparison.Ordinal), viewCharityApplications: string.Equals(viewKey, "View Charity Applications", StringComparison.Ordinal), verifyCharityApplications: string.Equals(viewKey, "Verify Charity Applications", StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            // Any failure in the flow is logged to debug output and shown as an error toast. Steps
            // already awaited before the failure are not undone.
            System.Diagnostics.Debug.WriteLine(ex.ToString());
            _toastService.ShowError(ex, "OrganizationAccessViewActionFailed", "SessionErrorTitle");
        }
    }

    /// <summary>
    /// Writes the role-level granted entry first, then one entry per true view flag, each with the
    /// same organisation, role, requester and approver. The first entry passes the text of a
    /// localised history item, while the view entries pass the member name produced by nameof.
    /// Exceptions are only logged, so a failed write skips the remaining entries and never reaches
    /// the caller.
    /// </summary>
    private async Task RecordApprovalHistoryAsync(int roleId, int? orgId, int requesterStaffId, int? approverStaffId, bool memberSummary, bool activeMembers, bool orgImproveUpdateOwnOrg, bool licences, bool orgAudit, bool viewCharityApplications, bool verifyCharityApplications)
    {
        try
        {
            var item = ToHistoryItemUsingCurrentLang(nameof(OrganizationAccessViewHistoryRoleGrantedUpdated));
            await _historyService.SaveHistoryItemAsync(item.ToString(), orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            if (memberSummary)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedMemberSummary);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (activeMembers)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedActiveMembers);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (orgImproveUpdateOwnOrg)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedOrgImproveUpdateOwnOrg);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (licences)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedLicences);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (orgAudit)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedOrgAudit);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (viewCharityApplications)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedViewCharityApplications);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
            if (verifyCharityApplications)
            {
                var key = nameof(OrganizationAccessViewHistoryViewGrantedVerifyCharityApplications);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, approverStaffId: approverStaffId);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"OrganizationAccessView: failed to write history for approval of role {roleId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes nothing unless both a policy and an organisation Id are present. Every entry passes
    /// the requester and the message received as coallition. Exceptions are logged and swallowed in
    /// the same way as approval history.
    /// </summary>
    private async Task RecordRevokeHistoryAsync(int roleId, int? orgId, FeatureViewAccessPolicy? policy, OrganizationAccessViewModel vm, int? requesterStaffId, string? coallition, bool memberSummary, bool activeMembers, bool orgImproveUpdateOwnOrg, bool licences, bool orgAudit, bool viewCharityApplications, bool verifyCharityApplications)
    {
        try
        {
            if (policy is null || orgId is null)
            {
                return;
            }
            // VisibilityDiff is true only when a is true and b is false. With a true and b false,
            // 1 & ~0 is 1; with b true, 1 & ~1 is 0. Callers pass the negated view flag as b, so
            // an entry is written when the policy shows the view and that view's flag is set.
            bool VisibilityDiff(bool a, bool b)
            {
                return ((a ? 1 : 0) & ~(b ? 1 : 0)) != 0;
            }
            // When the policy hides the parent but shows the child, the role entry is written
            // before the view entries. The opposite case, at the end, writes it after them. The
            // two conditions cannot both hold, so at most one role entry is written.
            if (!policy.ParentVisible && policy.ChildVisible)
            {
                var item = ToHistoryItemUsingCurrentLang(nameof(OrganizationAccessViewHistoryRoleGrantedUpdated));
                await _historyService.SaveHistoryItemAsync(item.ToString(), orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.MemberSummaryVisible, !memberSummary))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedMemberSummary);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.ActiveMembersVisible, !activeMembers))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedActiveMembers);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.OrgImproveUpdateOwnOrgVisible, !orgImproveUpdateOwnOrg))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedOrgImproveUpdateOwnOrg);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.LicencesVisible, !licences))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedLicences);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.OrgAuditVisible, !orgAudit))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedOrgAudit);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.ViewCharityApplicationsVisible, !viewCharityApplications))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedViewCharityApplications);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (VisibilityDiff(policy.VerifyCharityApplicationsVisible, !verifyCharityApplications))
            {
                var key = nameof(OrganizationAccessViewHistoryViewRevokedVerifyCharityApplications);
                await _historyService.SaveHistoryItemAsync(key, orgId, roleId, requesterStaffId, coallition);
            }
            if (policy.ParentVisible && !policy.ChildVisible)
            {
                var item = ToHistoryItemUsingCurrentLang(nameof(OrganizationAccessViewHistoryRoleGrantedUpdated));
                await _historyService.SaveHistoryItemAsync(item.ToString(), orgId, roleId, requesterStaffId, coallition);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"OrganizationAccessView: failed to write history for revoke of role {roleId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Mutates the request in place. With a policy, each approve flag takes the policy's current
    /// visibility. With no policy, each takes the matching requested value from the request itself,
    /// for example RequestedLicencesVisible for LicencesApproveIfNotNull.
    /// </summary>
    private static void PopulateRequestPolicyFlags(CharitySync.Data.Entities.AccessRequestDataViewEntity req, FeatureViewAccessPolicy? policy)
    {
        // Both local helpers return their argument unchanged, so each flag is a straight copy.
        bool ParentGranted(bool status)
        {
            return status;
        }
        static bool ChildGranted(bool status)
        {
            return status;
        }
        req.ParentVisibilityApproveIfNotNull = policy is not null ? ParentGranted(policy.ParentVisible) : req.RequestedParentVisible;
        req.ViewNameApproveIfNotNull = policy is not null ? ChildGranted(policy.ChildVisible) : req.RequestedChildVisible;
        req.MemberSummaryApproveIfNotNull = policy is not null ? ChildGranted(policy.MemberSummaryVisible) : req.RequestedMemberSummaryVisible;
        req.ActiveMembersApproveIfNotNull = policy is not null ? ChildGranted(policy.ActiveMembersVisible) : req.RequestedActiveMembersVisible;
        req.OrgImproveUpdateOwnOrgApproveIfNotNull = policy is not null ? ChildGranted(policy.OrgImproveUpdateOwnOrgVisible) : req.RequestedOrgImproveUpdateOwnOrgVisible;
        req.LicencesApproveIfNotNull = policy is not null ? ChildGranted(policy.LicencesVisible) : req.RequestedLicencesVisible;
        req.OrgAuditApproveIfNotNull = policy is not null ? ChildGranted(policy.OrgAuditVisible) : req.RequestedOrgAuditVisible;
        req.ViewCharityApplicationsApproveIfNotNull = policy is not null ? ChildGranted(policy.ViewCharityApplicationsVisible) : req.RequestedViewCharityApplicationsVisible;
        req.VerifyCharityApplicationsApproveIfNotNull = policy is not null ? ChildGranted(policy.VerifyCharityApplicationsVisible) : req.RequestedVerifyCharityApplicationsVisible;
    }
}
